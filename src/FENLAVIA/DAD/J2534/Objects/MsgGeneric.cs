using System;

namespace FENLAVIA.DAD.J2534.Objects
{
    /// <summary>
    /// Request with a single uint CommandId of 4 bytes, the request twin of RspGeneric.
    /// </summary>
    [Serializable]
    public struct MsgGeneric
    {
        public uint CommandId;
    }
}
