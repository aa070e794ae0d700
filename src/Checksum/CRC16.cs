namespace RalriVel.Checksum
{
    public class CRC16
    {
        /// <summary>
        /// Reflected CCITT CRC-16 (polynomial 0x8408) of the bytes, starting from seed, with no
        /// final XOR. A block that ends with the complement of the CRC of the rest, low byte first,
        /// gives 0xF0B8 from the same seed, whatever that seed is.
        /// </summary>
        public static ushort Calc(ushort seed, byte[] data, int length, int offset)
        {
            ushort crc = seed;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = ((crc & 1) != 0) ? (ushort)((crc >> 1) ^ 0x8408) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
