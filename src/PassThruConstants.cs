/*
 * Groups numeric constants for the pass-thru layer: single-bit masks in two identical series, a
 * combined mask, a fifteen-value parameter id enum and two small data structs.
 */
#pragma warning disable
internal class PassThruConstants
{
    /// <summary>
    /// 241 is 0xF1, the union of ModeBit128, ModeBit64, ModeBit32, ModeBit16 and ModeBit1.
    /// </summary>
    internal const int FlagsMask = 241;

    internal const int ModeBit1 = 1;
    internal const int ModeBit2 = 2;
    internal const int ModeBit4 = 4;
    internal const int ModeBit8 = 8;
    internal const int ModeBit16 = 16;
    internal const int ModeBit32 = 32;
    internal const int ModeBit64 = 64;
    internal const int ModeBit128 = 128;

    internal const int OptionBit1 = 1;
    internal const int OptionBit2 = 2;
    internal const int OptionBit4 = 4;
    internal const int OptionBit8 = 8;
    internal const int OptionBit16 = 0x10;
    internal const int OptionBit32 = 0x20;
    internal const int OptionBit64 = 0x40;
    internal const int OptionBit128 = 0x80;

    internal enum ParamId : int
    {
        Slot0 = 0,
        Slot1 = 1,
        Slot2 = 2,
        Slot3 = 3,
        Slot4 = 4,
        Slot5 = 5,
        Slot6 = 6,
        Slot7 = 7,
        Slot8 = 8,
        Slot9 = 9,
        Slot10 = 10,
        Slot11 = 11,
        Slot12 = 12,
        Slot13 = 13,
        Slot14 = 14
    }

    /// <summary>
    /// With the default sequential layout the byte is followed by one padding byte, so Index sits
    /// at offset 2, Count at offset 4, and the struct is six bytes.
    /// </summary>
    internal struct ConfigEntry
    {
        internal byte Flags;
        internal ushort Index;
        internal ushort Count;
    }

    internal struct VoltagePair
    {
        internal short Low;
        internal short High;
    }

    private enum ModeState : int
    {
        Off = 0,
        On = 1
    }
}
#pragma warning restore
