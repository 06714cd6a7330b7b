/*
 * Declares the five-value PathDrawMode enum and CaptureSource, an unsafe struct with no members.
 */
namespace BioImageOperation
{
    public enum PathDrawMode { Age, Usage, Usage2, Links, LinksMove }
    unsafe struct CaptureSource
    {
    }
}
