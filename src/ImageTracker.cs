using System.Runtime.InteropServices;
using BioImageOperation;

namespace BioImageOperation {
    /// <summary>
    /// Sequential layout with ANSI strings fixes field order and string marshalling when passed to
    /// native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public unsafe struct ImageTrackers {
    }
    unsafe struct ImageTracker {
    }
}

public static unsafe partial class Globals
{
	public static void ImageTrackers_reset(ImageTrackers *trackers)
	{
	}

	public static void ImageTracker_clearTrackers(ImageTrackers *trackers)
	{
	}
}
