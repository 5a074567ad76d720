/*
 * Sequential interop header pairing a parameter count with a raw pointer to the entries.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct SCONFIG_LIST
    {
        internal uint NumOfParams;
        internal IntPtr ConfigPtr;
    }
}
