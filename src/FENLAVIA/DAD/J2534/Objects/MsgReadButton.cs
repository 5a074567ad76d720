/*
 * Command struct naming a command id and the button number to read.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    public struct MsgReadButton
    {
        public uint CommandId;
        public uint ButtonNumber;
    }
}
