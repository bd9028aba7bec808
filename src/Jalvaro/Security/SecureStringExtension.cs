/*
 * Turns a plain string into a read-only SecureString, and turns one back into a managed string by
 * copying it through a zeroed unmanaged buffer.
 */
namespace Jalvaro.Security
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;




    public static class SecureStringExtension
    {
        public static SecureString ConvertToSecureString(this string insecurePassword)
        {
            SecureString securePassword = null;

            // Null or empty input returns null rather than an empty SecureString, so callers must
            // handle a null result.
            if (!string.IsNullOrEmpty(insecurePassword))
            {
                securePassword = new SecureString();

                foreach (char c in insecurePassword)
                {
                    securePassword.AppendChar(c);
                }

                securePassword.MakeReadOnly();
            }

            return securePassword;
        }

        public static string ConvertToUnsecureString(this SecureString securePassword)
        {
            string insecurePassword;
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                insecurePassword = Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                // Runs in finally so the unmanaged copy is zeroed and freed even when
                // PtrToStringUni throws.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }

            return insecurePassword;
        }
    }
}
