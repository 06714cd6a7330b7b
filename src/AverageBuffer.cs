/*
 * Declares the five-value DrawPosition enum and two empty unsafe structs, AverageBuffer and
 * AccumBuffer.
 */
namespace BioImageOperation
{
    public enum DrawPosition { Full, TopLeft, BottomLeft, TopRight, BottomRight }
    public unsafe struct AverageBuffer
    {
    }
    public unsafe struct AccumBuffer
    {
    }
}
