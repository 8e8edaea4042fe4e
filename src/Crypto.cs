using System;
using System.Security.Cryptography;
using System.Text;

namespace Crypto
{
    public class Crypto
    {
        // The program's key text. Passwords are stored as Base64 of TripleDES (ECB, PKCS7) under
        // this key, or under its MD5 hash when useHashing is true; README.md shows how to make one.
        private const string _key = "SQLCDCAppPasswordKey2026";

        public static string Decrypt(string cipherString, bool useHashing)
        {
            byte[] _cipher = Convert.FromBase64String(cipherString);
            if (_cipher.Length == 0)
            {
                return "";
            }
            byte[] _keybytes = Encoding.UTF8.GetBytes(_key);
            if (useHashing)
            {
                using (MD5 md5 = MD5.Create())
                {
                    _keybytes = md5.ComputeHash(_keybytes);
                }
            }
            using (TripleDES tdes = TripleDES.Create())
            {
                tdes.Key = _keybytes;
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform transform = tdes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(transform.TransformFinalBlock(_cipher, 0, _cipher.Length));
                }
            }
        }
    }
}
