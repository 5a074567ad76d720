internal partial class ProtocolConstants
{
  /// <summary>
  /// 4294967294 is uint.MaxValue minus one and does not fit in int, so it is held as long and can
  /// be compared or added to without unsigned wraparound.
  /// </summary>
  internal const long ValueUintMaxMinusOne = 4294967294L;
  /// <summary>
  /// Equals uint.MaxValue; as a long, adding one gives 4294967296 rather than wrapping to 0 as it
  /// would in uint arithmetic.
  /// </summary>
  internal const long ValueUintMax = 4294967295L;
  /// <summary>
  /// The Index, Slot, Channel and Bank constants repeat 0, 1 and 2 under separate names, but all
  /// are plain int, so the compiler accepts one kind where another is meant.
  /// </summary>
  internal const int IndexZero = 0;
  internal const int IndexOne = 1;
  internal const int IndexTwo = 2;
  internal const int SlotZero = 0;
  internal const int SlotOne = 1;
  internal const int ChannelZero = 0;
  internal const int ChannelOne = 1;
  internal const int ChannelTwo = 2;
  internal const int BankZero = 0;
  internal const int BankOne = 1;
  internal const int BankTwo = 2;
  /// <summary>
  /// Typed long so that an expression such as x * LongThree is computed in long arithmetic even
  /// when x is an int, which avoids int overflow.
  /// </summary>
  internal const long LongZero = 0L;
  internal const long LongOne = 1L;
  internal const long LongTwo = 2L;
  internal const long LongThree = 3L;
  /// <summary>
  /// These limits are uint; comparing one with an int operand promotes both to long, so a negative
  /// int compares as smaller instead of wrapping to a large value.
  /// </summary>
  internal const uint Limit100 = 100u;
  internal const uint Limit500 = 500u;
  internal const uint Limit250 = 250u;

  /// <summary>
  /// The constants and nested types are reached through the type name, e.g.
  /// ProtocolConstants.IndexOne, not through an instance.
  /// </summary>
  public ProtocolConstants()
  {
  }

  internal class ResultCodes
  {
    public ResultCodes()
    {
    }

    /// <summary>
    /// No member has the value 0, so default(OperationKind), such as an unassigned field, is a
    /// value Enum.IsDefined reports as undefined.
    /// </summary>
    internal enum OperationKind : uint
    {
      Operation1 = 1u,
      Operation2 = 2u,
      Operation3 = 3u,
      Operation4 = 4u,
      Operation5 = 5u,
      Operation6 = 6u,
      Operation7 = 7u,
      Operation8 = 8u,
      Operation9 = 9u,
      Operation10 = 10u,
    }

    /// <summary>
    /// A cast from any int to this enum succeeds, so Enum.IsDefined is needed to check that a
    /// received number is one of these members.
    /// </summary>
    internal enum ErrorKind : int
    {
      Error1 = 1,
      Error2 = 2,
      Error3 = 3,
      Error4 = 4,
      Error5 = 5,
      Error6 = 6,
      Error7 = 7,
      Error8 = 8,
      Error9 = 9,
      Error10 = 10,
      Error11 = 11,
      Error12 = 12,
      Error13 = 13,
      Error14 = 14,
      Error147456 = 147456,
    }

    /// <summary>
    /// Declaration order does not set values: Status41 sits between Status16 and Status18, and 2
    /// and 17 are absent, so casting 2 or 17 yields an undefined value.
    /// </summary>
    internal enum StatusKind : int
    {
      Status1 = 1,
      Status3 = 3,
      Status4 = 4,
      Status5 = 5,
      Status6 = 6,
      Status7 = 7,
      Status8 = 8,
      Status9 = 9,
      Status10 = 10,
      Status11 = 11,
      Status12 = 12,
      Status13 = 13,
      Status14 = 14,
      Status15 = 15,
      Status16 = 16,
      Status41 = 41,
      Status18 = 18,
      Status19 = 19,
      Status20 = 20,
      Status21 = 21,
      Status22 = 22,
      Status23 = 23,
      Status24 = 24,
      Status25 = 25,
      Status26 = 26,
      Status27 = 27,
      Status28 = 28,
      Status29 = 29,
      Status30 = 30,
      Status31 = 31,
      Status32 = 32,
      Status33 = 33,
      Status34 = 34,
      Status35 = 35,
      Status36 = 36,
      Status37 = 37,
      Status42 = 42,
      Status43 = 43,
      Status44 = 44,
      Status45 = 45,
      Status46 = 46,
      Status47 = 47,
      Status48 = 48,
    }
  }

  internal class DeviceCodes
  {
    public DeviceCodes()
    {
    }

    internal class ExtendedCodes
    {
      public ExtendedCodes()
      {
      }

      /// <summary>
      /// The values run 32831 to 32835 without gaps, so the range check 32831 &lt;= v &amp;&amp; v
      /// &lt;= 32835 matches Enum.IsDefined for this type.
      /// </summary>
      internal enum ExtendedStatus : int
      {
        Extended32831 = 32831,
        Extended32832 = 32832,
        Extended32833 = 32833,
        Extended32834 = 32834,
        Extended32835 = 32835,
      }
    }

    /// <summary>
    /// StatusCode and ResponseCode both declare Code32768 to Code32781, but as separate types they
    /// cannot be compared directly; cast one to the other or both to int.
    /// </summary>
    internal enum StatusCode : int
    {
      Code32768 = 32768,
      Code32769 = 32769,
      Code32770 = 32770,
      Code32771 = 32771,
      Code32772 = 32772,
      Code32773 = 32773,
      Code32774 = 32774,
      Code32775 = 32775,
      Code32776 = 32776,
      Code32777 = 32777,
      Code32778 = 32778,
      Code32779 = 32779,
      Code32780 = 32780,
      Code32781 = 32781,
      Code32782 = 32782,
      /// <summary>
      /// Code49153 here and FailureCode.Code49153 share a value; converting between the two types
      /// needs an explicit cast.
      /// </summary>
      Code49152 = 49152,
      Code49153 = 49153,
      Code49183 = 49183,
    }

    internal enum ResponseCode : int
    {
      Code32768 = 32768,
      Code32769 = 32769,
      Code32770 = 32770,
      Code32771 = 32771,
      Code32772 = 32772,
      Code32773 = 32773,
      Code32774 = 32774,
      Code32775 = 32775,
      Code32776 = 32776,
      Code32777 = 32777,
      Code32778 = 32778,
      Code32779 = 32779,
      Code32780 = 32780,
      Code32781 = 32781,
    }

    /// <summary>
    /// Shares 32768 and 32769 with StatusCode and ResponseCode, then leaves 32770 to 32783 and
    /// 32787 to 32799 undefined.
    /// </summary>
    internal enum ConfigCode : int
    {
      Code32768 = 32768,
      Code32769 = 32769,
      Code32784 = 32784,
      Code32785 = 32785,
      Code32786 = 32786,
      Code32800 = 32800,
      Code32801 = 32801,
      Code32802 = 32802,
      Code32803 = 32803,
      Code32804 = 32804,
      Code32805 = 32805,
      Code32806 = 32806,
      Code32807 = 32807,
    }

    /// <summary>
    /// Runs 32808 to 32817 without gaps, starting right after ConfigCode's last value 32807, so the
    /// two ranges do not overlap.
    /// </summary>
    internal enum DiagnosticCode : int
    {
      Code32808 = 32808,
      Code32809 = 32809,
      Code32810 = 32810,
      Code32811 = 32811,
      Code32812 = 32812,
      Code32813 = 32813,
      Code32814 = 32814,
      Code32815 = 32815,
      Code32816 = 32816,
      Code32817 = 32817,
    }

    internal enum AckCode : int
    {
      Code32829 = 32829,
      Code32830 = 32830,
    }

    /// <summary>
    /// Runs 49153 to 49162 without gaps; only its first value overlaps StatusCode.
    /// </summary>
    internal enum FailureCode : int
    {
      Code49153 = 49153,
      Code49154 = 49154,
      Code49155 = 49155,
      Code49156 = 49156,
      Code49157 = 49157,
      Code49158 = 49158,
      Code49159 = 49159,
      Code49160 = 49160,
      Code49161 = 49161,
      Code49162 = 49162,
    }

    /// <summary>
    /// Every integer from 1 to 73 is a member, so for an int v Enum.IsDefined equals 1 &lt;= v
    /// &amp;&amp; v &lt;= 73; 0 is not a member.
    /// </summary>
    internal enum RequestCode : int
    {
      Request1 = 1,
      Request2 = 2,
      Request3 = 3,
      Request4 = 4,
      Request5 = 5,
      Request6 = 6,
      Request7 = 7,
      Request8 = 8,
      Request9 = 9,
      Request10 = 10,
      Request11 = 11,
      Request12 = 12,
      Request13 = 13,
      Request14 = 14,
      Request15 = 15,
      Request16 = 16,
      Request17 = 17,
      Request18 = 18,
      Request19 = 19,
      Request20 = 20,
      Request21 = 21,
      Request22 = 22,
      Request23 = 23,
      Request24 = 24,
      Request25 = 25,
      Request26 = 26,
      Request27 = 27,
      Request28 = 28,
      Request29 = 29,
      Request30 = 30,
      Request31 = 31,
      Request32 = 32,
      Request33 = 33,
      Request34 = 34,
      Request35 = 35,
      Request36 = 36,
      Request37 = 37,
      Request38 = 38,
      Request39 = 39,
      Request40 = 40,
      Request41 = 41,
      Request42 = 42,
      Request43 = 43,
      Request44 = 44,
      Request45 = 45,
      Request46 = 46,
      Request47 = 47,
      Request48 = 48,
      Request49 = 49,
      Request50 = 50,
      Request51 = 51,
      Request52 = 52,
      Request53 = 53,
      Request54 = 54,
      Request55 = 55,
      Request56 = 56,
      Request57 = 57,
      Request58 = 58,
      Request59 = 59,
      Request60 = 60,
      Request61 = 61,
      Request62 = 62,
      Request63 = 63,
      Request64 = 64,
      Request65 = 65,
      Request66 = 66,
      Request67 = 67,
      Request68 = 68,
      Request69 = 69,
      Request70 = 70,
      Request71 = 71,
      Request72 = 72,
      Request73 = 73,
    }
  }

  internal class LookupTables
  {
    /// <summary>
    /// static readonly fixes each array reference, but any code in the assembly can still reassign
    /// the elements.
    /// </summary>
    internal static readonly ProtocolConstants.LookupTables.TableIndex[] ColumnTable;
    internal static readonly ProtocolConstants.LookupTables.TableIndex[] RowTable;
    internal static readonly ProtocolConstants.LookupTables.TableIndex[] SelectTable;
    internal static readonly ProtocolConstants.LookupTables.TableIndex[] OffsetTable;
    internal static readonly ProtocolConstants.LookupTables.TableIndex[] MaskTable;

    public LookupTables()
    {
    }

    /// <summary>
    /// 65536 and 196608 to 196610 also appear in OptionFlags or ModeCode, so a raw int alone does
    /// not tell which of these enums it came from.
    /// </summary>
    internal enum ControlFlags : int
    {
      Flag65536 = 65536,
      Flag65537 = 65537,
      Flag65538 = 65538,
      Flag65539 = 65539,
      Flag65540 = 65540,
      Flag65541 = 65541,
      Flag65552 = 65552,
      Flag65553 = 65553,
      Flag65554 = 65554,
      Flag65555 = 65555,
      Flag65556 = 65556,
      Flag65557 = 65557,
      Flag65792 = 65792,
      Flag65793 = 65793,
      Flag196608 = 196608,
      Flag196609 = 196609,
      Flag196610 = 196610,
      Flag536870912 = 536870912,
      Flag536870913 = 536870913,
      Flag536870914 = 536870914,
      Flag536870915 = 536870915,
      Flag132096 = 132096,
      Flag132097 = 132097,
      Flag132098 = 132098,
      Flag132099 = 132099,
      Flag132100 = 132100,
      Flag132101 = 132101,
      Flag132102 = 132102,
      Flag132103 = 132103,
      Flag132104 = 132104,
      Flag132105 = 132105,
      Flag132352 = 132352,
      Flag132353 = 132353,
      Flag132608 = 132608,
      Flag132609 = 132609,
      Flag132610 = 132610,
      Flag132611 = 132611,
      Flag132612 = 132612,
      Flag132613 = 132613,
      Flag132614 = 132614,
      Flag132615 = 132615,
      Flag132864 = 132864,
    }

    /// <summary>
    /// Index0 to Index22 map in order to 0 to 22, so casting any int from 0 to 22 gives a declared
    /// member, and default(TableIndex) is Index0.
    /// </summary>
    internal enum TableIndex : int
    {
      Index0 = 0,
      Index1 = 1,
      Index2 = 2,
      Index3 = 3,
      Index4 = 4,
      Index5 = 5,
      Index6 = 6,
      Index7 = 7,
      Index8 = 8,
      Index9 = 9,
      Index10 = 10,
      Index11 = 11,
      Index12 = 12,
      Index13 = 13,
      Index14 = 14,
      Index15 = 15,
      Index16 = 16,
      Index17 = 17,
      Index18 = 18,
      Index19 = 19,
      Index20 = 20,
      Index21 = 21,
      Index22 = 22,
    }

    /// <summary>
    /// 268435456 to 268435460 are consecutive, so OR-ing two of them can produce a third, e.g.
    /// 268435457 | 268435458 = 268435459.
    /// </summary>
    internal enum OptionFlags : int
    {
      Flag268435456 = 268435456,
      Flag268435457 = 268435457,
      Flag268435458 = 268435458,
      Flag268435459 = 268435459,
      Flag268435460 = 268435460,
      Flag65536 = 65536,
      Flag131072 = 131072,
    }

    /// <summary>
    /// Mode196608 to Mode196623 run without gaps before the jump to 196864 and 196865; the first
    /// three share their values with ControlFlags members.
    /// </summary>
    internal enum ModeCode : int
    {
      Mode196608 = 196608,
      Mode196609 = 196609,
      Mode196610 = 196610,
      Mode196611 = 196611,
      Mode196612 = 196612,
      Mode196613 = 196613,
      Mode196614 = 196614,
      Mode196615 = 196615,
      Mode196616 = 196616,
      Mode196617 = 196617,
      Mode196618 = 196618,
      Mode196619 = 196619,
      Mode196620 = 196620,
      Mode196621 = 196621,
      Mode196622 = 196622,
      Mode196623 = 196623,
      Mode196864 = 196864,
      Mode196865 = 196865,
    }
  }

  /// <summary>
  /// Flag512Alt equals Flag512 and Flag268435456Alt equals Flag268435456, so a switch cannot list
  /// both names as cases and ToString may return either name; the distinct values are single powers
  /// of two and OR together without overlap.
  /// </summary>
  internal enum AccessFlags : uint
  {
    Flag256 = 256u,
    Flag512 = 512u,
    Flag512Alt = 512u,
    Flag2048 = 2048u,
    Flag4096 = 4096u,
    Flag268435456 = 268435456u,
    Flag268435456Alt = 268435456u,
    Flag536870912 = 536870912u,
    Flag1073741824 = 1073741824u,
    Flag134217728 = 134217728u,
  }

  /// <summary>
  /// Property2Alt and Property128Alt are the same constants as Property2 and Property128, so the
  /// same switch and ToString limits apply; the distinct values are single powers of two.
  /// </summary>
  internal enum PropertyFlags : int
  {
    Property1 = 1,
    Property2 = 2,
    Property2Alt = 2,
    Property4 = 4,
    Property8 = 8,
    Property16 = 16,
    Property128 = 128,
    Property128Alt = 128,
    Property262144 = 262144,
    Property131072 = 131072,
    Property65536 = 65536,
  }

  /// <summary>
  /// State1124073472 is not a single power of two, so a test (x &amp; State1124073472) != 0 is true
  /// when any one of its bits is set.
  /// </summary>
  internal enum StateFlags : int
  {
    State64 = 64,
    State512 = 512,
    State1024 = 1024,
    State4194304 = 4194304,
    State8388608 = 8388608,
    State268435456 = 268435456,
    State1124073472 = 1124073472,
  }

  /// <summary>
  /// Result3 equals Result1 | Result2, so a bit test for Result1 also matches Result3; only
  /// equality comparison keeps them apart.
  /// </summary>
  internal enum ResultFlags : int
  {
    Result1 = 1,
    Result2 = 2,
    Result3 = 3,
    Result268435461 = 268435461,
    Result268435462 = 268435462,
  }

  /// <summary>
  /// Declared public, but nesting in an internal class limits it to the assembly.
  /// </summary>
  public enum CommandCode : uint
  {
    Command1 = 1u,
    Command2 = 2u,
    Command18 = 18u,
    Command32 = 32u,
    Command33 = 33u,
    Command34 = 34u,
    Command35 = 35u,
    Command36 = 36u,
    Command37 = 37u,
    Command38 = 38u,
    Command64 = 64u,
    Command65 = 65u,
    Command80 = 80u,
    Command81 = 81u,
    Command82 = 82u,
    Command83 = 83u,
    Command96 = 96u,
    Command97 = 97u,
    Command112 = 112u,
    Command113 = 113u,
    Command65281 = 65281u,
    Command65282 = 65282u,
    Command65283 = 65283u,
  }

  /// <summary>
  /// Also limited to the assembly; State0 is 0, so default(ProcessState), such as a newly created
  /// field, is State0.
  /// </summary>
  public enum ProcessState : int
  {
    State0 = 0,
    State1 = 1,
    State2 = 2,
  }
}
