/*
 * Declares the FrameType enum (Image, Video, Capture) and FrameSource, an unsafe struct with no
 * members.
 */
namespace BioImageOperation
{
    public enum FrameType { Image, Video, Capture }
    unsafe struct FrameSource
    {
    }
}
