/*
 * Converts between SecureString and Base64 text through DPAPI via ProtectedData. Text is encoded
 * as UTF-16, and fixed entropy bytes are added to both calls, so both sides must use the same
 * bytes. Machine scope lets any account on the same machine decrypt, but another machine cannot.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace SelviTo
{
    class Encryption
    {
        private static byte[] entropy = Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");

        public static string EncryptString(SecureString input)
        {
            return Convert.ToBase64String(
                ProtectedData.Protect(
                    Encoding.Unicode.GetBytes(ToInsecureString(input)),
                    entropy,
                    DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// Any failure, such as bad Base64, different entropy or another machine, returns an empty
        /// SecureString instead of throwing, so callers cannot tell it from an empty secret.
        /// </summary>
        public static SecureString DecryptString(string encryptedData)
        {
            try
            {
                byte[] decryptedData = ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    entropy,
                    DataProtectionScope.LocalMachine);
                return ToSecureString(Encoding.Unicode.GetString(decryptedData));
            }
            catch
            {
                return new SecureString();
            }
        }

        public static SecureString ToSecureString(string input)
        {
            SecureString secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            // The returned SecureString is locked against further changes.
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            // The plaintext is copied into unmanaged BSTR memory; the finally block wipes and
            // frees it even if the conversion throws.
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }
    }
}
