using System;
using System.Runtime.InteropServices;

namespace FENLAVIA.DAD.J2534.Objects
{
    /// <remarks>
    /// 0x1038 is 4152 bytes which is the length of the full message (including DataSize, ExtraDataIndex for the j2534v5 ChannelSets).
    /// </remarks>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Size=0x1038)]
    [Serializable]
    internal struct PASSTHRU_RO_MSG
    {
        internal uint ProtocolID;
        internal uint RxStatus;
        internal uint TxFlags;
        internal uint Timestamp;
        /// <summary>
        /// Counts the valid bytes in Data, which cannot exceed the 4128-byte buffer.
        /// </summary>
        internal uint DataSize;
        internal uint ExtraDataIndex;

        /// <summary>
        /// The six uints take 24 bytes, and 24 + 4128 = 4152, exactly the Size above.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
        internal byte[] Data;

    }
}
