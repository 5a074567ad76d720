/*
 * Response struct returning a command id plus 506 bytes of data inlined in the struct when
 * marshalled.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    public struct RspGenericGetData
    {
        public uint CommandId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 506, ArraySubType = UnmanagedType.U1)]
        public byte[] Data;
    }

}
