/*
 * Sequential interop header pairing a parameter count with a raw pointer to the parameter entries.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct SPARAM_LIST
    {
        internal uint NumOfParameters;
        internal IntPtr SParamPtr;
    }
}
