/*
 * Sequential interop header for a byte buffer: a byte count and a raw pointer to the bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace FENLAVIA.DAD.J2534.Objects
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct SBYTE_ARRAY
    {
        /// <summary>
        /// In a 64-bit process the 8-byte pointer after this 4-byte count gets 4 bytes of padding,
        /// giving 16 bytes in all; in a 32-bit process the struct is 8 bytes.
        /// </summary>
        internal uint NumOfBytes;
        internal IntPtr BytePtr;
    }
}
