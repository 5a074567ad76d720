/*
 * Response struct with no command id, only a 66-byte inline data block.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    public struct RspTempTest
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=66, ArraySubType = UnmanagedType.U1)]
        public byte[] Data;

    }
}
