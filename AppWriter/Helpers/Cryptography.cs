using System.Security.Cryptography;
using System.Text;

namespace AppWriter.Helpers
{
    public static class Cryptography
    {
        /// <summary>
        /// The MD5 hash of the data as lower-case hex.
        /// </summary>
        public static string MD5(byte[] data)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var hash = md5.ComputeHash(data);
                var result = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    result.Append(b.ToString("x2"));
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Decrypts AES (CBC, PKCS7 padding) data with the given key and IV into UTF-8 text.
        /// </summary>
        public static string DecryptBytes(byte[] data, byte[] key, byte[] iv)
        {
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(key, iv))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
