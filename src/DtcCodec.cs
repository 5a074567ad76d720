/*
 * Helpers that turn a byte into indexable bits and a two-byte pair into a trouble code string.
 */
using System.Collections;

internal class DtcCodec
{
	/// <summary>
	/// Index 0 of the result is the least significant bit, so index 7 is the top bit of the byte.
	/// </summary>
	internal static BitArray ToBitArray(byte value)
	{
		return new BitArray(new byte[1] { value });
	}

	/// <summary>
	/// The top two bits of highByte pick the letter, bits 5–4 the first digit and the low nibble
	/// the second, and lowByte gives two hex digits: 0x01, 0x33 gives P0133, and 0x41, 0x33 gives
	/// C0133.
	/// </summary>
	internal static string FormatDtcCode(byte highByte, byte lowByte)
	{
		string text = string.Empty;
		int category = (highByte & 0xC0) >> 6;
		switch (category)
		{
		case 0:
			text += "P";
			break;
		case 1:
			text += "C";
			break;
		case 2:
			text += "B";
			break;
		case 3:
			text += "U";
			break;
		}
		int secondDigit = highByte & 0xF;
		int firstDigit = ((highByte & 0x30) >> 4) & 0xF;
		text = text + firstDigit.ToString("X") + secondDigit.ToString("X") + lowByte.ToString("X2");
		return text;
	}
}
