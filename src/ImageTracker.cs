/*
 * Declares ImageTrackers with sequential, ANSI-charset interop layout, and ImageTracker, both with
 * no members.
 */
using System.Runtime.InteropServices;

namespace BioImageOperation {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public unsafe struct ImageTrackers {
    }
    unsafe struct ImageTracker {
    }
}
