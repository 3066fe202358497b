using System;
using System.Security.Cryptography;
using System.Text;

namespace LordeVan.Utilities.Security
{
    public static class Crypto
    {
        /// <summary>HMAC-SHA256 of the UTF-8 message with the UTF-8 key, Base64 encoded.</summary>
        public static string GetHMAC(string message, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)));
            }
        }
    }
}
