using System;
using System.Security.Cryptography;
using System.Text;

namespace SelbeRia
{
    /// <summary>
    /// The format of the agent's settings files: base64 text of AES-256-CBC with PKCS7 padding,
    /// under the fixed key and IV below.
    /// </summary>
    public static class Crypto
    {
        private const string KEY_HEX = "5f3a9c1e7b2d4086a1c3e5f7092b4d6f8e0a2c4e6081a3c5e7f9b1d3f5a7c9e1";
        private const string IV_HEX = "0f1e2d3c4b5a69788796a5b4c3d2e1f0";

        public static string BytesToHexString(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }

        public static string Decrypt(string cipherText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromHexString(KEY_HEX);
                aes.IV = Convert.FromHexString(IV_HEX);
                byte[] plain = aes.DecryptCbc(Convert.FromBase64String(cipherText), aes.IV, PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
