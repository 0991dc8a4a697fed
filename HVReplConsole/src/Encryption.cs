using System;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;

namespace HVReplConsole
{
    /// <summary>
    /// Used to encrypt and decrypt strings that are locked to the computer they're encrypted on.
    /// </summary>
    class Encryption
    {
        /// <summary>
        /// The same entropy must be passed to Unprotect; changing it makes every previously stored
        /// value undecryptable.
        /// </summary>
        static byte[] entropy = Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");

        public static string EncryptString(SecureString input)
        {
            // LocalMachine scope means any account on this computer can decrypt the value, but no
            // other computer can.
            byte[] encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(ToInsecureString(input)),
                entropy,
                DataProtectionScope.LocalMachine);
            return System.Convert.ToBase64String(encryptedData);
        }

        /// <summary>
        /// Any failure, such as bad Base64 or data protected on another machine, yields an empty
        /// SecureString rather than an exception.
        /// </summary>
        public static SecureString DecryptString(string encryptedData)
        {
            try
            {
                byte[] decryptedData = ProtectedData.Unprotect(
                    System.Convert.FromBase64String(encryptedData),
                    entropy,
                    DataProtectionScope.LocalMachine);
                return ToSecureString(Encoding.Unicode.GetString(decryptedData));
            }
            catch
            {
                return new SecureString();
            }
        }

        /// <summary>
        /// Converts an unprotected 0x0-terminated string into a SecureString.
        /// </summary>
        /// <param name="input">The unprotected string.</param>
        /// <returns>A SecureString built up from an unprotected string.</returns>
        public static SecureString ToSecureString(string input)
        {
            SecureString secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            // Made read-only so the returned value cannot be altered by callers.
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Converts a secured string into an unsecured string.
        /// </summary>
        /// <param name="input">The SecureString to unsecure.</param>
        /// <returns>An unprotected 0x0-terminated string.</returns>
        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                // The unmanaged BSTR copy is zeroed and freed even if the conversion throws; the
                // returned managed string is not cleared.
                Marshal.ZeroFreeBSTR(ptr);
            }

            return returnValue;
        }
    }

}
