namespace RalriVel.GeneralUtility
{
		/// <summary>
		/// Class that wraps functions that handle manipulation of words and bytes
		/// </summary>
		public class ByteManip
		{
				#region Public Static Functions

				/// <summary>
				/// Swaps bytes in a word.  Returns a word that has the LSB and MSB exchanged for the source
				/// </summary>
				/// <param name="word">Value to swap the bytes in</param>
				/// <returns>Input word with the bytes swapped</returns>
				public static ushort SwapBytesInWord(ushort word)
				{
						// The shift widens to int, so the mask keeps the old low byte as the new
						// high byte. For example, 0x1234 gives 0x3400 here and 0x3412 after the
						// next line.
						ushort tmpWord = (ushort)((word << 8) & 0xFF00);
						tmpWord |= (ushort)((word >> 8) & 0xFF);

						return tmpWord;
				}

				/// <summary>
				/// Retrieves the highest order byte of a word variable
				/// </summary>
				/// <param name="word">The input word</param>
				public static byte GetHighByte(ushort word)
				{
						// The cast to byte keeps the low 8 bits of the shifted value. For example,
						// 0x1234 gives 0x12.
						return (byte)(word >> 8);
				}

				/// <summary>
				/// Retrieves the lower byte from the input word
				/// </summary>
				public static byte GetLowByte(ushort word)
				{
						// The narrowing cast drops the high byte. For example, 0x1234 gives 0x34.
						return (byte)word;
				}


				#endregion
		}
}
