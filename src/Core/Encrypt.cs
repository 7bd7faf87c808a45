using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Core.Common
{
    /// <summary>
    /// Encrypts the landing-page query (AES with the key of the "encryptKey" setting). The result is
    /// put raw into a URL inside XML, so it is written in URL- and XML-safe base64.
    /// </summary>
    public class Encrypt
    {
        public string Encrypt_QueryString(string queryString)
        {
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["encryptKey"] ?? ""));
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(queryString ?? "");
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] whole = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, whole, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, whole, aes.IV.Length, cipher.Length);
                return Convert.ToBase64String(whole).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }
    }
}
