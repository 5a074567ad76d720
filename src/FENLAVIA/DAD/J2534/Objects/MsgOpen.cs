/*
 * Command struct carrying an unsigned command id and an unsigned mode.
 */
using System;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    public struct MsgOpen
    {
        public uint CommandId;

        public uint Mode;
    }
}
