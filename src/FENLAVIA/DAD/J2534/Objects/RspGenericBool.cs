/*
 * Response struct with a command id and a State held as uint.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    public struct RspGenericBool
    {
        public uint CommandId;
        public uint State;
    }
}
