using System.Text;

namespace KeyDerivation
{
    internal class KeyDeriver
    {
        static int Iterations = 1000;
        static int KeyLength = 20;

        /// <summary>
        /// PBKDF2 over the UTF-8 salt. The same password and salt always give the same 20 bytes, returned as Base64.
        /// </summary>
        public static string DeriveKey(string password, string salt)
        {
            byte[] saltBytes = Encoding.UTF8.GetBytes(salt);
            byte[] keyBytes
                = new System.Security.Cryptography.Rfc2898DeriveBytes(password, saltBytes, Iterations)
                .GetBytes(KeyLength);
            return System.Convert.ToBase64String(keyBytes);
        }
    }
}
