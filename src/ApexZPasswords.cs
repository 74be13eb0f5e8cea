/*
 * Hashes passwords with HMAC-SHA1, using the salt string as the key, and writes the result as
 * lowercase hex. SetPassword and CheckPassword both go through CreateHash, so a User's stored
 * password and salt can be set and later checked. GenerateSalt supplies a random salt when the
 * user has none.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using ApexZDriver.v200.Concretes;

// ReSharper disable once CheckNamespace
namespace ApexZDriver.v200
{
    /// <summary>
    ///     Extension methods for handling passwords
    /// </summary>
    public static class ApexZPasswords
    {
        /// <summary>
        /// Each byte becomes two lowercase hex chars, high nibble first. For a nibble b, (b - 10
        /// &gt;&gt; 31) is all ones when b &lt; 10, which adds -39: b = 3 gives 87 + 3 - 39 = 51
        /// ('3'), and b = 11 gives 87 + 11 = 98 ('b').
        /// </summary>
        public static string ByteToHex(byte[] bytes)
        {
            var c = new char[bytes.Length * 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                var b = bytes[i] >> 4;
                c[i * 2] = (char)(87 + b + ((b - 10 >> 31) & -39));
                b = bytes[i] & 0xF;
                c[i * 2 + 1] = (char)(87 + b + ((b - 10 >> 31) & -39));
            }
            return new string(c);
        }

        public static bool CheckPassword(string password, string hash, string salt)
        {
            if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(hash) || string.IsNullOrWhiteSpace(salt))
            {
                throw new Exception("password, hash, and salt are required to compare a password to a hash.");
            }

            var newHash = CreateHash(password, salt);
            // The comparison is exact and ordinal, so a stored hash matches only if it is
            // lowercase hex as CreateHash produces.
            return hash == newHash;
        }

        public static bool CheckPassword(this User user, string password)
        {
            return CheckPassword(password, user.password, user.salt);
        }

        public static bool SetPassword(this User user, string password, bool updateSalt = false)
        {
            string hash;
            var realSalt = user.salt;

            try
            {
                // An existing salt is kept unless updateSalt asks to replace it. A whitespace-only
                // salt is not null, so it reaches CreateHash and throws. The method then returns
                // false and leaves the user unchanged.
                if (updateSalt || realSalt == null)
                {
                    realSalt = GenerateSalt();
                }

                hash = CreateHash(password, realSalt);
            }
            catch (Exception)
            {
                return false;
            }

            user.password = hash;
            user.salt = realSalt;

            return true;
        }

        public static string CreateHash(string password, string salt)
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                throw new Exception("Value is required to create a hash.");
            }

            if (string.IsNullOrWhiteSpace(salt))
            {
                throw new Exception("Value is required to create a hash.");
            }

            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(salt)))
            {
                return ByteToHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(password)));
            }
        }

        public static string GenerateSalt()
        {
            using (var provider = new RNGCryptoServiceProvider())
            {
                // 64 random bytes become a 128-character hex salt.
                var bytes = new byte[64];
                provider.GetBytes(bytes);
                return ByteToHex(bytes);
            }
        }
    }
}
