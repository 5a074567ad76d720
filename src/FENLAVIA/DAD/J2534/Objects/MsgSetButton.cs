/*
 * Command struct giving a command id, a button number and the value to assign.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    public struct MsgSetButton
    {
        public uint CommandId;
        public uint ButtonNumber;
        public uint Value;
    }
}
