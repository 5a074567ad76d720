/*
 * Command struct with a command id, a template id, a DuplicationCheck value and 506 bytes of
 * template data inlined by value.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    public struct MsgSetTemplate
    {
        public uint CommandId;
        public uint Id;
        public uint DuplicationCheck;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 506, ArraySubType = UnmanagedType.U1)]
        public byte[] Data;

    }

}
