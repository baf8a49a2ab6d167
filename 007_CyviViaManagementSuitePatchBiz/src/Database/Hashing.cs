using System;
using System.IO;
using System.Security.Cryptography;

namespace CyviVia.ManagementSuite.Database
{
    /// <summary>CRC-32 (IEEE 802.3 polynomial) as a hash algorithm: four bytes, high byte first.</summary>
    public class CRC32 : HashAlgorithm
    {
        static readonly uint[] table = MakeTable();
        uint crc = 0xFFFFFFFF;

        public CRC32()
        {
            HashSizeValue = 32;
        }

        static uint[] MakeTable()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }

        public override void Initialize()
        {
            crc = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
                crc = table[(crc ^ array[i]) & 0xFF] ^ (crc >> 8);
        }

        protected override byte[] HashFinal()
        {
            uint value = crc ^ 0xFFFFFFFF;
            crc = 0xFFFFFFFF;
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }

    /// <summary>
    /// The MD5 of a file, Base64 like the other hashes of the patch content (the product computed
    /// it in a native hash library; this is the same digest in managed code).
    /// </summary>
    public class Hasherizer : IDisposable
    {
        MD5 md5 = MD5.Create();

        /// <summary>MD5 of the file's bytes as Base64. The flag is the caller's; the digest does not depend on it.</summary>
        public string Hasherize(string fileName, bool flag)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                return Convert.ToBase64String(md5.ComputeHash(fs));
        }

        public void Dispose()
        {
            md5.Dispose();
        }
    }
}
