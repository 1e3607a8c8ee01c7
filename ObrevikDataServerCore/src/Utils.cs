/*
 * Hashes the UTF-8 bytes of a string with MD5 and returns the 16-byte digest as 32 uppercase hex
 * characters, two per byte; for example, byte 10 becomes 0A.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Obrevik.DataServer.Core
{
    public static class Utils
    {
        public static String CalculateMD5Hash(String input)
        {
            using MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.UTF8.GetBytes(input); 
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }    
    }
}
