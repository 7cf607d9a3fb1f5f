using System;
using System.Security.Cryptography;
using System.Text;

namespace velmeTor
{
    public static class DataProtectionExtensions
    {

        /// <summary>
        /// Encrypts string data using Microsoft's Data Protection API (DPAPI) with salt and returns a base64 encrypted string.
        /// </summary>
        /// <param name="clearText">Text to be encrypted.</param>
        /// <param name="optionalEntropy">Optional salt/entropy that would be passed to the Protect method.</param>
        /// <param name="scope">Scope of the protection (user or machine-wide).</param>
        /// <returns>Returns a base64 encrypted string; throws an ArgumentNullException if the data is null.</returns>
        public static string Protect(this string clearText, string optionalEntropy = null, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            // Null is rejected with an exception, but an empty string is encrypted.
            if (clearText == null)
            {
                throw new ArgumentNullException("clearText");
            }

            byte[] data = Encoding.UTF8.GetBytes(clearText);
            // A null or empty entropy means no entropy. Unprotect has to treat it exactly the same
            // way, or decryption fails.
            byte[] entropy = string.IsNullOrEmpty(optionalEntropy) ? null : Encoding.UTF8.GetBytes(optionalEntropy);

            // ProtectedData is in the System.Security DLL
            // We are encrypting the data using the Windows Data Protection Api (DPAPI) 
            return Convert.ToBase64String(ProtectedData.Protect(data, entropy, scope));
        }

        /// <summary>
        /// Decrypts the string using Microsoft's Data Protection API (DPAPI).
        /// </summary>
        /// <param name="encryptedText">Base64 string with data encrypted using DPAPI.</param>
        /// <param name="optionalEntropy">Optional salt/entropy that would be passed to the Unprotect method.</param>
        /// <param name="scope">Scope of the de-protection (user or machine-wide).</param>
        /// <returns>Returned back the data decrypted in a human readable string.</returns>
        public static string Unprotect(this string encryptedText, string optionalEntropy = null, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            if (encryptedText == null)
            {
                throw new ArgumentNullException("encryptedText");
            }
 
            // Reverse the process demonstrated by Protect
            byte[] data = Convert.FromBase64String(encryptedText);
            byte[] entropy = string.IsNullOrEmpty(optionalEntropy) ? null : Encoding.UTF8.GetBytes(optionalEntropy);
            // Throws a CryptographicException when the data was protected by another user or with
            // different entropy.
            byte[] plainBytes = ProtectedData.Unprotect(data, entropy, scope);

            // Return the decrypted data
            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
