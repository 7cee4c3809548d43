/*
 * Computes an MD5 digest of a whole byte array in the constructor and compares it with another
 * digest; only the first 8 of the 16 digest bytes take part in the comparison.
 */
using System.Security.Cryptography;

namespace BFU.Core
{
    class FileHash
    {
        public byte[] Hash { get; set; }

        public FileHash(byte[] data)
        {
            MD5CryptoServiceProvider md5csp = new MD5CryptoServiceProvider();
            // The whole array goes through TransformBlock, so the final block call gets zero bytes
            // and only finishes the digest.
            md5csp.TransformBlock(data, 0, data.Length, data, 0);
            md5csp.TransformFinalBlock(data, 0, 0);

            Hash = md5csp.Hash;
        }

        public bool Compare(FileHash compHash)
        {
            return Compare(compHash.Hash);
        }

        public bool Compare(byte[] compHash)
        {
            bool result = true;

            for (int i = 0; i < 8; i++)
                if (compHash[i] != Hash[i])
                    result = false;
            return result;
        }
    }
}
