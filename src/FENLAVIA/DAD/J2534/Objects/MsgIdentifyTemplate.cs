/*
 * Command struct pairing a command id with a 506-byte inline array, marshalled by value as
 * unsigned bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    public struct MsgIdentifyTemplate
    {
        public uint CommandId;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 506, ArraySubType = UnmanagedType.U1)]
        public byte[] Data;
    }

}
