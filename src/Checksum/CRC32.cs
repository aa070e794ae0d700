namespace RalriVel.Checksum
{
    public class CRC32
    {
        /// <summary>
        /// ANSI X3.66 CRC-32 (reflected polynomial 0xEDB88320) of the bytes, starting from seed,
        /// with no final XOR, so one call's result can be the next call's seed.
        /// </summary>
        public static uint CalcX366(uint seed, byte[] data, int length, int offset)
        {
            uint crc = seed;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = ((crc & 1) != 0) ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return crc;
        }

        public static uint CalcX366(uint seed, byte[] data, int length)
        {
            return CalcX366(seed, data, length, 0);
        }
    }
}
