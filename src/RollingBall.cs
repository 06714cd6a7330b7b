/*
 * Declares RollingBall, a public unsafe struct with no members, marked not CLS-compliant.
 */
using System;

using cv;

namespace BioImageOperation {
    [CLSCompliant(false)]
    public unsafe struct RollingBall {
    }
}
