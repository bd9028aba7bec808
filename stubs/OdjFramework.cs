// STAND-IN: Jalvaro.Odj.Framework is a protection call injected into the Calculator tile
// (UIComponentCalculator, CalculatorCommands) and UIComponentAudio; its code is not part of these sources. It is
// treated as a licence check, and this stand-in always refuses: every call throws, as an
// unlicensed copy would.
using System;

namespace Jalvaro.Odj
{
    internal static class Framework
    {
        internal static void Sbp()
        {
            throw new UnauthorizedAccessException("No licence.");
        }
    }
}
