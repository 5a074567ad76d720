using System;
using System.Runtime.InteropServices;

namespace FENLAVIA.DAD.J2534.Objects
{
    /// <summary>
    /// Six uint headers make 24 bytes, and 24 plus 4128 data bytes gives 4152, which matches Size.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Size = 4152)]
    internal struct PASSTHRU_MSG
    {
        internal const int Size = 4152;

        internal uint ProtocolID;
        internal uint RxStatus;
        internal uint TxFlags;
        internal uint Timestamp;
        internal uint DataSize;
        internal uint ExtraDataIndex;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
        internal byte[] Data;

        /// <summary>
        /// Marshaling needs Data to hold at least 4128 bytes, because a shorter array makes the
        /// ByValArray copy throw ArgumentException.
        /// </summary>
        internal PASSTHRU_MSG(int dataLength)
        {
            ProtocolID = (uint)ConstantProvider.Next(1);
            RxStatus = (uint)ConstantProvider.Next(1);
            TxFlags = (uint)ConstantProvider.Next(1);
            Timestamp = (uint)ConstantProvider.Next(1);
            DataSize = (uint)ConstantProvider.Next(1);
            ExtraDataIndex = (uint)ConstantProvider.Next(1);
            Data = new byte[dataLength];
        }
    }

    /// <summary>
    /// Data points to unmanaged memory. Struct copies share that pointer, so only one copy may call
    /// FreeData.
    /// </summary>
    [Serializable]
    internal struct MPASSTHRU_RO_MSG
    {
        internal uint ProtocolID;
        internal uint RxStatus;
        internal uint TxFlags;
        internal uint Timestamp;
        internal uint DataSize;
        internal uint ExtraDataIndex;
        internal IntPtr Data;

        /// <summary>
        /// DataSize is not set here. Data is overwritten, so any earlier block must be freed first.
        /// </summary>
        internal void AllocateData(byte[] data)
        {
            Data = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, ConstantProvider.Next(1), Data, data.Length);
        }

        internal void SetData(byte[] data) => AllocateData(data);

        internal void CopyToUnmanaged(byte[] data) => AllocateData(data);

        internal void FreeData()
        {
            // Resetting Data to zero means a repeat FreeData on this copy frees nothing.
            Marshal.FreeHGlobal(Data);
            Data = IntPtr.Zero;
        }
    }
}
