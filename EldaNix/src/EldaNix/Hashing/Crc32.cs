using System;
using System.Security.Cryptography;

namespace EldaNix.Hashing
{
    /// <summary>
    /// Computes the standard CRC-32 checksum of a byte array, in 4 bytes, most significant first
    /// </summary>
    public class Crc32 : HashAlgorithm
    {
        private ICSharpCode.SharpZipLib.Checksum.Crc32 crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();

        public Crc32()
        {
            // HashSizeValue is in bits, so ComputeHash returns 4 bytes, as HashFinal builds them.
            HashSizeValue = 32;
        }

        public override void Initialize()
        {
            crc.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // Only the given slice is fed, not the whole array.
            crc.Update(new ArraySegment<byte>(array, ibStart, cbSize));
        }

        protected override byte[] HashFinal()
        {
            uint value = (uint)crc.Value;
            // Most significant byte first: a CRC of 0x12345678 gives 12 34 56 78.
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
