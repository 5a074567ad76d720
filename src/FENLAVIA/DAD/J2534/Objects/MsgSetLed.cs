/*
 * Command struct holding a command id and the requested LED state.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    public struct MsgSetLed
    {
        public uint CommandId;
        public uint LedState;
    }
}
