/*
 * Declares OutputStream as an unsafe struct with no fields or members.
 */
namespace BioImageOperation
{
    unsafe struct OutputStream
    {
    }
}
