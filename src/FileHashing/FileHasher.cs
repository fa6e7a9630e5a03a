/*
 * Hashes a file's full contents with MD5, SHA-256 or SHA-1 and returns the digest as an upper-case
 * hex string built by Crypto.BytesToHexString. Each method swallows every exception in its empty
 * catch, so an unreadable or missing file gives null rather than an error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using SelbeRia;


namespace FileHashing
{
    internal class FileHasher
    {
        public static string ComputeMd5(string filePath)
        {
            string result = null;

            try
            {
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                // The whole file is loaded into memory before hashing, so memory use grows with
                // file size, and a failed read here ends in a null return.
                byte[] fileBytes = File.ReadAllBytes(filePath);
                result = Crypto.BytesToHexString(md5.ComputeHash(fileBytes)).ToUpper();
            }
            catch { }

            return result;
        }

        public static string ComputeSha256(string filePath)
        {
            string result = null;

            try
            {
                SHA256 sha256 = SHA256.Create();
                byte[] fileBytes = File.ReadAllBytes(filePath);
                result = Crypto.BytesToHexString(sha256.ComputeHash(fileBytes)).ToUpper();
            }
            catch { }

            return result;
        }

        public static string ComputeSha1(string filePath)
        {
            string result = null;

            try
            {
                SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                byte[] fileBytes = File.ReadAllBytes(filePath);
                result = Crypto.BytesToHexString(sha1.ComputeHash(fileBytes)).ToUpper();
            }
            catch { }

            return result;
        }

    }
}
