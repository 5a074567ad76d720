/*
 * Smallest response struct here, holding only an unsigned command id.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    public struct RspGeneric
    {
        public uint CommandId;

    }
}
