/*
 * Converts between SecureString and plain strings and compares two SecureStrings by their plain
 * text; both conversions pass null through as null.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Draberia.Extensions
{
    internal static class SecureStringExtensions
    {
        /// <summary>
        /// Compares the characters of both strings; false when either side is null.
        /// </summary>
        internal static bool IsEqualTo(this SecureString value, SecureString other)
        {
            if (value == null || other == null)
            {
                return false;
            }

            // Comparing the lengths first avoids copying either value into a plain string when
            // they cannot match.
            return value.Length == other.Length && value.ToUnsecureString() == other.ToUnsecureString();
        }

        internal static string ToUnsecureString(this SecureString value)
        {
            if (value == null)
            {
                return null;
            }

            IntPtr pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                // Runs even when the copy fails, and zeroes the unmanaged buffer before freeing
                // it, so only the returned managed string keeps the characters.
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        internal static SecureString ToSecureString(this string value)
        {
            if (value == null)
            {
                return null;
            }

            var secure = new SecureString();
            foreach (char c in value)
            {
                secure.AppendChar(c);
            }
            return secure;
        }
    }
}
