/*
 * Response struct with a command id and a returned unsigned Id.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    public struct RspGenericId
    {
        public uint CommandId;
        public uint Id;
    }
}
