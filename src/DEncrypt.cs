/*
 * Supplies the decryption used for the stored password and the MD5 hex digest used in request
 * signatures. Decrypt turns Base64 text into bytes, derives a TripleDES key from the MD5 of the
 * key text, and decodes the plaintext with the given encoding.
 */
using System;
using System.Text;
using System.Security;
using System.Security.Cryptography;//加密空间
namespace MIVOVEX.DllDelphiCall
{
    public static class  DEncrypt
    {
 

        /// <summary>
        /// 解密
        /// </summary>
        public static string Decrypt(this string original)
        {
            // Uses a fixed key and Encoding.Default for both the key bytes and the result, so the
            // output depends on the platform's default encoding.
            return Decrypt(original, "YOUR_DECRYPT_KEY", Encoding.Default);
        }
        public static string Decrypt(string encrypted, string key, System.Text.Encoding encoding)
        {
            byte[] encryptedBytes = Convert.FromBase64String(encrypted);
            byte[] keyBytes = Encoding.Default.GetBytes(key);

            return encoding.GetString(Decrypt(encryptedBytes, keyBytes));
        }
         /// <summary>
         /// MD5密码
         /// </summary>
        public static string GetMD5Hash(this string input)
        {
            string output = string.Empty;
            try
            {
                byte[] hash = Encoding.GetEncoding("GB2312").GetBytes(input.Trim());
                hash = new MD5CryptoServiceProvider().ComputeHash(hash);
                for (int i = 0; i < hash.Length; i++)
                {
                    // Each byte becomes two lowercase hex digits (0x0a gives "0a"), so the 16-byte
                    // digest is always 32 characters.
                    output += hash[i].ToString("x").PadLeft(2, '0');
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return output;
        }
        private static byte[] Decrypt(byte[] encrypted, byte[] key)
        {
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            // The 16-byte MD5 digest serves as a two-key TripleDES key. With ECB and the default
            // PKCS7 padding, the input must be a whole number of 8-byte blocks.
            des.Key = MakeMD5(key);
            des.Mode = CipherMode.ECB;
            return des.CreateDecryptor().TransformFinalBlock(
           encrypted, 0, encrypted.Length);
        }
        private static byte[] MakeMD5(byte[] original)
        {
            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
            byte[] keyhash = hashmd5.ComputeHash(original);
            hashmd5 = null;
            return keyhash;
        }
    }
}
