using System;

namespace FENLAVIA.DAD.J2534.Objects
{
    /// <summary>
    /// Eight bytes, CommandId followed by Id, kept in this order; the request twin of RspGenericId.
    /// </summary>
    [Serializable]
    public struct MsgGenericId
    {
        public uint CommandId;
        public uint Id;
    }
}
