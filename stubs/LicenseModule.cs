// STAND-IN: the licence module that ILLicenseModule calls is not part of these sources. This
// stand-in always refuses: every call throws, as an unlicensed copy would.
using System;

namespace e
{
    internal static class m
    {
        internal static void SLV0fFIsptsZtjvFft17()
        {
            throw new UnauthorizedAccessException("No licence.");
        }
    }
}
