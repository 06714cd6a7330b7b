/*
 * Declares BackgroundSubtract, a public unsafe struct with no members, marked not CLS-compliant.
 */
using System;

namespace BioImageOperation
{
    [CLSCompliant(false)]
    public unsafe struct BackgroundSubtract
    {
    }
}
