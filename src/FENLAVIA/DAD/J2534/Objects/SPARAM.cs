/*
 * Sequential triple of unsigned ints: a parameter, its value and a Supported field.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct SPARAM
    {
        internal uint Parameter;
        internal uint Value;
        internal uint Supported;
    }
}
