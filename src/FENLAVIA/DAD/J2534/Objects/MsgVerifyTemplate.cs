/*
 * Command struct with a command id, a template id and 506 bytes of inline data, marshalled as
 * unsigned bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    public struct MsgVerifyTemplate
    {
        public uint CommandId;

        public uint Id;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst=506, ArraySubType = UnmanagedType.U1)]
        public byte[] Data;

    }

}
