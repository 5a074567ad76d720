/*
 * Sequential pair of unsigned ints naming a parameter and its value for native calls.
 */
using System;
using System.Runtime.InteropServices;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct SCONFIG
    {
        internal uint Parameter;
        internal uint Value;
    }
}
