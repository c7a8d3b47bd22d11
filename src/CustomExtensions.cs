using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Small helpers used across the library.
    /// </summary>
    public static class CustomExtensions
    {
        /// <summary>
        /// Gives the name of the calling method, for tracing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string CurrentMethodName()
        {
            var method = new StackFrame(1).GetMethod();
            return method == null ? string.Empty : method.Name;
        }

        /// <summary>
        /// Gives the exception with its type, message, stack trace and inner exceptions.
        /// </summary>
        public static string VerboseExceptionString(this Exception ex)
        {
            return ex == null ? "NULL" : ex.ToString();
        }

        /// <summary>
        /// Gives the plain text of a SecureString, or null for null.
        /// </summary>
        public static string ReadString(this SecureString secureString)
        {
            if (secureString == null)
            {
                return null;
            }

            IntPtr pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        /// <summary>
        /// Decodes Base64 text.
        /// </summary>
        public static byte[] FromBase64(this string base64)
        {
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Joins the values with the delimiter.
        /// </summary>
        public static string ToDelimitedString(this IEnumerable<string> values, string delimiter)
        {
            return values == null ? string.Empty : string.Join(delimiter, values);
        }

        /// <summary>
        /// Drops control characters such as CR and LF from the text.
        /// </summary>
        public static string RemoveControlCharacters(this string text)
        {
            return text == null ? null : new string(text.Where(c => !char.IsControl(c)).ToArray());
        }
    }
}
