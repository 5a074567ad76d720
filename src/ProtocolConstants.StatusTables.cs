/*
 * Gathers numeric constants, a status-mapping helper and many enums used as named protocol values,
 * grouped in nested classes. MapStatus is the only method; it turns three status numbers into
 * negative codes and sends every other input to -1. The enums are separate types, so equal numbers
 * in different enums do not compare without casts. Several enums have gaps, aliases or a
 * declaration order that differs from numeric order, and these affect range checks and name
 * lookups.
 */
using System;

internal partial class ProtocolConstants
{
    /// <summary>
    /// Both values exceed int.MaxValue, so they are typed long. UIntMax equals uint.MaxValue and
    /// UIntMaxMinusOne is one less.
    /// </summary>
    internal const long UIntMaxMinusOne = 4294967294L;
    internal const long UIntMax = 4294967295L;
    /// <summary>
    /// These are const, so their values are copied into callers at compile time; changing one
    /// requires rebuilding every assembly that uses it.
    /// </summary>
    internal const int Code0 = 0;
    internal const int Code1 = 1;
    internal const int Code2 = 2;
    internal const int Mode0 = 0;
    internal const int Mode1 = 1;
    internal const int Kind0 = 0;
    internal const int Kind1 = 1;
    internal const int Kind2 = 2;
    internal const int Flag0 = 0;
    internal const int Flag1 = 1;
    internal const int Flag2 = 2;
    internal const long Count0 = 0L;
    internal const long Count1 = 1L;
    internal const long Count2 = 2L;
    internal const long Count3 = 3L;
    /// <summary>
    /// The delays are uint, so they cannot be negative, and mixing them with int arithmetic needs
    /// explicit casts.
    /// </summary>
    internal const uint Delay100 = 100u;
    internal const uint Delay500 = 500u;
    internal const uint Delay250 = 250u;

    /// <summary>
    /// Wraps MapStatus and three enums, which callers reach as ProtocolConstants.StatusMapper
    /// members.
    /// </summary>
    internal class StatusMapper
    {
        /// <summary>
        /// For example, MapStatus(84) returns -23 and MapStatus(0) returns -1. Every unlisted
        /// input, negative ones included, gives -1, so a caller cannot recover the original status
        /// from a -1.
        /// </summary>
        internal static int MapStatus(int status)
        {
            switch (status)
            {
                case 75:
                    return -21;
                case 84:
                    return -23;
                case 89:
                    return -24;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// No member is 0, so default(Phase) and a zero-initialized field hold an unnamed value
        /// that Enum.IsDefined rejects.
        /// </summary>
        internal enum Phase : uint
        {
            Value1 = 1u,
            Value2 = 2u,
            Value3 = 3u,
            Value4 = 4u,
            Value5 = 5u,
            Value6 = 6u,
            Value7 = 7u,
            Value8 = 8u,
            Value9 = 9u,
            Value10 = 10u,
        }

        /// <summary>
        /// Members 1 to 14 are contiguous, but Value147456 lies far outside them, so a numeric
        /// range check over 1 to 14 does not cover every member.
        /// </summary>
        internal enum Channel : int
        {
            Value1 = 1,
            Value2 = 2,
            Value3 = 3,
            Value4 = 4,
            Value5 = 5,
            Value6 = 6,
            Value7 = 7,
            Value8 = 8,
            Value9 = 9,
            Value10 = 10,
            Value11 = 11,
            Value12 = 12,
            Value13 = 13,
            Value14 = 14,
            Value147456 = 147456,
        }

        /// <summary>
        /// Declaration order is not numeric: Value41 sits between Value16 and Value18. The numbers
        /// 2, 17, 38, 39 and 40 have no member, so casting them to Opcode gives undefined values.
        /// </summary>
        internal enum Opcode : int
        {
            Value1 = 1,
            Value3 = 3,
            Value4 = 4,
            Value5 = 5,
            Value6 = 6,
            Value7 = 7,
            Value8 = 8,
            Value9 = 9,
            Value10 = 10,
            Value11 = 11,
            Value12 = 12,
            Value13 = 13,
            Value14 = 14,
            Value15 = 15,
            Value16 = 16,
            Value41 = 41,
            Value18 = 18,
            Value19 = 19,
            Value20 = 20,
            Value21 = 21,
            Value22 = 22,
            Value23 = 23,
            Value24 = 24,
            Value25 = 25,
            Value26 = 26,
            Value27 = 27,
            Value28 = 28,
            Value29 = 29,
            Value30 = 30,
            Value31 = 31,
            Value32 = 32,
            Value33 = 33,
            Value34 = 34,
            Value35 = 35,
            Value36 = 36,
            Value37 = 37,
            Value42 = 42,
            Value43 = 43,
            Value44 = 44,
            Value45 = 45,
            Value46 = 46,
            Value47 = 47,
            Value48 = 48,
        }
    }

    /// <summary>
    /// Groups the status-code enums. Their number ranges overlap, so an int must be checked against
    /// the specific enum it is meant for.
    /// </summary>
    internal class StatusTables
    {
        /// <summary>
        /// Exists only to hold ResponseCode, which callers reach as
        /// StatusTables.ResponseCodes.ResponseCode.
        /// </summary>
        internal class ResponseCodes
        {
            internal enum ResponseCode : int
            {
                Value32831 = 32831,
                Value32832 = 32832,
                Value32833 = 32833,
                Value32834 = 32834,
                Value32835 = 32835,
            }
        }

        /// <summary>
        /// Values 32768 to 32782 share numbers with WarningCode and SensorCode, and Value49153
        /// shares its number with ErrorCode.Value49153. Casting one enum to another keeps the
        /// number, not the member's meaning.
        /// </summary>
        internal enum FaultCode : int
        {
            Value32768 = 32768,
            Value32769 = 32769,
            Value32770 = 32770,
            Value32771 = 32771,
            Value32772 = 32772,
            Value32773 = 32773,
            Value32774 = 32774,
            Value32775 = 32775,
            Value32776 = 32776,
            Value32777 = 32777,
            Value32778 = 32778,
            Value32779 = 32779,
            Value32780 = 32780,
            Value32781 = 32781,
            Value32782 = 32782,
            Value49152 = 49152,
            Value49153 = 49153,
            Value49183 = 49183,
        }

        /// <summary>
        /// Covers exactly 32768 to 32781 with no gaps, the same numbers as the first fourteen
        /// FaultCode members.
        /// </summary>
        internal enum WarningCode : int
        {
            Value32768 = 32768,
            Value32769 = 32769,
            Value32770 = 32770,
            Value32771 = 32771,
            Value32772 = 32772,
            Value32773 = 32773,
            Value32774 = 32774,
            Value32775 = 32775,
            Value32776 = 32776,
            Value32777 = 32777,
            Value32778 = 32778,
            Value32779 = 32779,
            Value32780 = 32780,
            Value32781 = 32781,
        }

        /// <summary>
        /// The numbers have gaps (32770 to 32783 and 32787 to 32799 are absent), so stepping
        /// through the range by one reaches undefined values.
        /// </summary>
        internal enum SensorCode : int
        {
            Value32768 = 32768,
            Value32769 = 32769,
            Value32784 = 32784,
            Value32785 = 32785,
            Value32786 = 32786,
            Value32800 = 32800,
            Value32801 = 32801,
            Value32802 = 32802,
            Value32803 = 32803,
            Value32804 = 32804,
            Value32805 = 32805,
            Value32806 = 32806,
            Value32807 = 32807,
        }

        /// <summary>
        /// Runs from 32808 to 32817 without gaps and starts just after SensorCode's highest member,
        /// 32807.
        /// </summary>
        internal enum ConfigCode : int
        {
            Value32808 = 32808,
            Value32809 = 32809,
            Value32810 = 32810,
            Value32811 = 32811,
            Value32812 = 32812,
            Value32813 = 32813,
            Value32814 = 32814,
            Value32815 = 32815,
            Value32816 = 32816,
            Value32817 = 32817,
        }

        /// <summary>
        /// Holds only 32829 and 32830; ResponseCode continues directly at 32831.
        /// </summary>
        internal enum AlarmCode : int
        {
            Value32829 = 32829,
            Value32830 = 32830,
        }

        /// <summary>
        /// Contiguous from 49153 to 49162, so a range check over these bounds matches
        /// Enum.IsDefined for this type.
        /// </summary>
        internal enum ErrorCode : int
        {
            Value49153 = 49153,
            Value49154 = 49154,
            Value49155 = 49155,
            Value49156 = 49156,
            Value49157 = 49157,
            Value49158 = 49158,
            Value49159 = 49159,
            Value49160 = 49160,
            Value49161 = 49161,
            Value49162 = 49162,
        }

        /// <summary>
        /// Contiguous from 1 to 73, so a range check over 1 to 73 matches Enum.IsDefined. Zero is
        /// not a member.
        /// </summary>
        internal enum DataCode : int
        {
            Value1 = 1,
            Value2 = 2,
            Value3 = 3,
            Value4 = 4,
            Value5 = 5,
            Value6 = 6,
            Value7 = 7,
            Value8 = 8,
            Value9 = 9,
            Value10 = 10,
            Value11 = 11,
            Value12 = 12,
            Value13 = 13,
            Value14 = 14,
            Value15 = 15,
            Value16 = 16,
            Value17 = 17,
            Value18 = 18,
            Value19 = 19,
            Value20 = 20,
            Value21 = 21,
            Value22 = 22,
            Value23 = 23,
            Value24 = 24,
            Value25 = 25,
            Value26 = 26,
            Value27 = 27,
            Value28 = 28,
            Value29 = 29,
            Value30 = 30,
            Value31 = 31,
            Value32 = 32,
            Value33 = 33,
            Value34 = 34,
            Value35 = 35,
            Value36 = 36,
            Value37 = 37,
            Value38 = 38,
            Value39 = 39,
            Value40 = 40,
            Value41 = 41,
            Value42 = 42,
            Value43 = 43,
            Value44 = 44,
            Value45 = 45,
            Value46 = 46,
            Value47 = 47,
            Value48 = 48,
            Value49 = 49,
            Value50 = 50,
            Value51 = 51,
            Value52 = 52,
            Value53 = 53,
            Value54 = 54,
            Value55 = 55,
            Value56 = 56,
            Value57 = 57,
            Value58 = 58,
            Value59 = 59,
            Value60 = 60,
            Value61 = 61,
            Value62 = 62,
            Value63 = 63,
            Value64 = 64,
            Value65 = 65,
            Value66 = 66,
            Value67 = 67,
            Value68 = 68,
            Value69 = 69,
            Value70 = 70,
            Value71 = 71,
            Value72 = 72,
            Value73 = 73,
        }
    }

    internal class EcuTables
    {
        /// <summary>
        /// readonly fixes only the array reference; the Index elements of an assigned array can
        /// still be changed in place.
        /// </summary>
        internal static readonly Index[] Table1;
        internal static readonly Index[] Table2;
        internal static readonly Index[] Table3;
        internal static readonly Index[] Table4;
        internal static readonly Index[] Table5;

        /// <summary>
        /// There is no Flags attribute, so ToString on a value that is not a declared member prints
        /// the number rather than combined names.
        /// </summary>
        internal enum FlagSet : int
        {
            Value65536 = 65536,
            Value65537 = 65537,
            Value65538 = 65538,
            Value65539 = 65539,
            Value65540 = 65540,
            Value65541 = 65541,
            Value65552 = 65552,
            Value65553 = 65553,
            Value65554 = 65554,
            Value65555 = 65555,
            Value65556 = 65556,
            Value65557 = 65557,
            Value65792 = 65792,
            Value65793 = 65793,
            Value196608 = 196608,
            Value196609 = 196609,
            Value196610 = 196610,
            Value536870912 = 536870912,
            Value536870913 = 536870913,
            Value536870914 = 536870914,
            Value536870915 = 536870915,
            Value132096 = 132096,
            Value132097 = 132097,
            Value132098 = 132098,
            Value132099 = 132099,
            Value132100 = 132100,
            Value132101 = 132101,
            Value132102 = 132102,
            Value132103 = 132103,
            Value132104 = 132104,
            Value132105 = 132105,
            Value132352 = 132352,
            Value132353 = 132353,
            Value132608 = 132608,
            Value132609 = 132609,
            Value132610 = 132610,
            Value132611 = 132611,
            Value132612 = 132612,
            Value132613 = 132613,
            Value132614 = 132614,
            Value132615 = 132615,
            Value132864 = 132864,
        }

        /// <summary>
        /// Contiguous from 0 to 22, so default(Index) is Value0, which is a valid member.
        /// </summary>
        internal enum Index : int
        {
            Value0 = 0,
            Value1 = 1,
            Value2 = 2,
            Value3 = 3,
            Value4 = 4,
            Value5 = 5,
            Value6 = 6,
            Value7 = 7,
            Value8 = 8,
            Value9 = 9,
            Value10 = 10,
            Value11 = 11,
            Value12 = 12,
            Value13 = 13,
            Value14 = 14,
            Value15 = 15,
            Value16 = 16,
            Value17 = 17,
            Value18 = 18,
            Value19 = 19,
            Value20 = 20,
            Value21 = 21,
            Value22 = 22,
        }

        /// <summary>
        /// Declaration order is not numeric: the two smaller values come last, so code that relies
        /// on member order must sort first.
        /// </summary>
        internal enum ModeFlags : int
        {
            Value268435456 = 268435456,
            Value268435457 = 268435457,
            Value268435458 = 268435458,
            Value268435459 = 268435459,
            Value268435460 = 268435460,
            Value65536 = 65536,
            Value131072 = 131072,
        }

        /// <summary>
        /// Value196608 to Value196610 share their numbers with FlagSet members, and the last two
        /// members jump from 196623 to 196864.
        /// </summary>
        internal enum SubModes : int
        {
            Value196608 = 196608,
            Value196609 = 196609,
            Value196610 = 196610,
            Value196611 = 196611,
            Value196612 = 196612,
            Value196613 = 196613,
            Value196614 = 196614,
            Value196615 = 196615,
            Value196616 = 196616,
            Value196617 = 196617,
            Value196618 = 196618,
            Value196619 = 196619,
            Value196620 = 196620,
            Value196621 = 196621,
            Value196622 = 196622,
            Value196623 = 196623,
            Value196864 = 196864,
            Value196865 = 196865,
        }
    }

    /// <summary>
    /// Two names share each of 512 and 268435456, so ToString or Enum.GetName on those values may
    /// return either alias.
    /// </summary>
    internal enum BusFlags : uint
    {
        Value256 = 256u,
        Value512 = 512u,
        Value512Alias = 512u,
        Value2048 = 2048u,
        Value4096 = 4096u,
        Value268435456 = 268435456u,
        Value268435456Alias = 268435456u,
        Value536870912 = 536870912u,
        Value1073741824 = 1073741824u,
        Value134217728 = 134217728u,
    }

    /// <summary>
    /// Value2Alias and Value128Alias duplicate 2 and 128, so name lookups for those numbers may
    /// return either name.
    /// </summary>
    internal enum Options : int
    {
        Value1 = 1,
        Value2 = 2,
        Value2Alias = 2,
        Value4 = 4,
        Value8 = 8,
        Value16 = 16,
        Value128 = 128,
        Value128Alias = 128,
        Value262144 = 262144,
        Value131072 = 131072,
        Value65536 = 65536,
    }

    /// <summary>
    /// Uses an int backing type, unlike BusFlags, which uses uint, so combining members of the two
    /// needs explicit conversions.
    /// </summary>
    internal enum Masks : int
    {
        Value64 = 64,
        Value512 = 512,
        Value1024 = 1024,
        Value4194304 = 4194304,
        Value8388608 = 8388608,
        Value268435456 = 268435456,
        Value1124073472 = 1124073472,
    }

    /// <summary>
    /// The two large members sit next to the same base as ModeFlags' first members, but as separate
    /// types they do not compare without casts.
    /// </summary>
    internal enum Kinds : int
    {
        Value1 = 1,
        Value2 = 2,
        Value3 = 3,
        Value268435461 = 268435461,
        Value268435462 = 268435462,
    }

    /// <summary>
    /// Declared public, but it is nested inside an internal class, so it is still not visible
    /// outside the assembly.
    /// </summary>
    public enum PacketType : uint
    {
        Value1 = 1u,
        Value2 = 2u,
        Value18 = 18u,
        Value32 = 32u,
        Value33 = 33u,
        Value34 = 34u,
        Value35 = 35u,
        Value36 = 36u,
        Value37 = 37u,
        Value38 = 38u,
        Value64 = 64u,
        Value65 = 65u,
        Value80 = 80u,
        Value81 = 81u,
        Value82 = 82u,
        Value83 = 83u,
        Value96 = 96u,
        Value97 = 97u,
        Value112 = 112u,
        Value113 = 113u,
        Value65281 = 65281u,
        Value65282 = 65282u,
        Value65283 = 65283u,
    }

    /// <summary>
    /// default(Status) is Value0, a declared member; like PacketType, it is public in name only
    /// because the enclosing class is internal.
    /// </summary>
    public enum Status : int
    {
        Value0 = 0,
        Value1 = 1,
        Value2 = 2,
    }
}
