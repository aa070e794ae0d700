/*
 * Checks both CRC routines against the nine-digit ASCII check string. It also checks that CRC32
 * results chain as seeds across split calls, and that a bank ending in its own complemented CRC16
 * gives the fixed 0xF0B8 residue.
 */
using System.Text;
using RalriVel.Checksum;

namespace RalriVel.Tests
{
    public class ChecksumTests
    {
        private static readonly byte[] Check = Encoding.ASCII.GetBytes("123456789");

        [Fact]
        public void Crc32X366GivesTheCheckValueAndChains()
        {
            // The seed is 0xFFFFFFFF and there is no final XOR, so the expected value is the
            // bitwise complement of the usual CRC-32 check value for this string.
            Assert.Equal(0x340BC6D9u, CRC32.CalcX366(0xFFFFFFFF, Check, 9));

            // FillHeader chains calls: one call's result is the next call's seed.
            uint first = CRC32.CalcX366(0, Check, 4, 0);
            Assert.Equal(CRC32.CalcX366(0, Check, 9, 0), CRC32.CalcX366(first, Check, 5, 4));
        }

        [Fact]
        public void Crc16GivesTheCheckValueAndTheGoodFcsResidue()
        {
            Assert.Equal(0x2189, CRC16.Calc(0, Check, 9, 0));

            byte[] bank = new byte[FirmwareFileUtils.BankSize];
            new Random(7).NextBytes(bank);
            // This is the complement of the CRC over all but the last two bytes, stored low byte
            // first, which is what the residue rule needs.
            ushort crc = (ushort)~CRC16.Calc(0, bank, bank.Length - 2, 0);
            bank[bank.Length - 2] = (byte)crc;
            bank[bank.Length - 1] = (byte)(crc >> 8);
            Assert.Equal(0xF0B8, CRC16.Calc(0, bank, bank.Length, 0));
        }
    }
}
