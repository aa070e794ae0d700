/*
 * Adds bytes into a 16-bit running sum that starts from the seed, so the result wraps modulo
 * 65536.
 */
namespace RalriVel
{
    public class LRC
    {
        public static ushort Calc(ushort seed, byte[] data, int length, int offset)
        {
            ushort lrc = seed;
            for (int i = offset; i < offset + length; i++)
                lrc += data[i];
            return lrc;
        }

        public static ushort Calc(ushort seed, byte[] data, int length)
        {
            return Calc(seed, data, length, 0);
        }

        public static ushort Calc(ushort seed, byte[] data)
        {
            return Calc(seed, data, data.Length, 0);
        }
    }
}
