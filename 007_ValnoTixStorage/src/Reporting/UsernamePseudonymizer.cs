/*
 * Turns a domain user name into a stable pseudonym: the name is trimmed and lowercased, hashed
 * with HMAC-SHA256 under a fixed key, base32-encoded and prefixed with "anon-", so the same user
 * always yields the same token.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ValnoTix.Storage.Reporting
{
    /// <summary>
    /// Deterministic username pseudonyms for privacy-aware reports: HMAC-SHA256 over the
    /// normalized user name, rendered base32-lowercase and prefixed "anon-".
    /// </summary>
    public static class UsernamePseudonymizer
    {
        public const string TokenPrefix = "anon-";

        private const string StorageContractHmacKey = "REPLACE_WITH_PSEUDONYM_HMAC_KEY";
        private const int TokenLength = 16;
        private const string Alphabet = "abcdefghijklmnopqrstuvwxyz234567";

        public static string GetToken(string domainUser)
        {
            if (string.IsNullOrWhiteSpace(domainUser))
            {
                return null;
            }

            string normalized = domainUser.Trim().ToLowerInvariant();
            byte[] key = Encoding.UTF8.GetBytes(StorageContractHmacKey);
            byte[] hash;
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(normalized));
            }

            // Clears the local copy of the key bytes once hashing is done.
            Array.Clear(key, 0, key.Length);
            return TokenPrefix + ToBase32(hash, TokenLength);
        }

        public static bool IsToken(string value)
        {
            // Checks only the prefix; the rest of the string is not validated.
            return !string.IsNullOrEmpty(value) && value.StartsWith(TokenPrefix, StringComparison.Ordinal);
        }

        /// <summary>RFC 4648 base32 (no padding), lowercased.</summary>
        private static string ToBase32(byte[] bytes, int length)
        {
            StringBuilder builder = new StringBuilder((length * 8 + 4) / 5);
            int buffer = 0;
            int bitsLeft = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                // buffer is never masked, so older bits shift off the top of the int, but each
                // read uses at most its lowest 12 bits, so the overflow does not reach the output.
                buffer = (buffer << 8) | bytes[i];
                bitsLeft += 8;
                while (bitsLeft >= 5)
                {
                    bitsLeft -= 5;
                    builder.Append(Alphabet[(buffer >> bitsLeft) & 31]);
                }
            }

            if (bitsLeft > 0)
            {
                // Leftover bits are padded with zeros on the right to fill a final 5-bit group; a
                // 32-byte hash leaves one bit, which is padded with four zeros.
                builder.Append(Alphabet[(buffer << (5 - bitsLeft)) & 31]);
            }

            return builder.ToString();
        }
    }
}
