/*
 * Copies a structure into newly allocated unmanaged memory and back again. MarshalFrom returns a
 * caller-owned HGlobal block, or IntPtr.Zero if allocation or copying fails. MarshalTo reads the
 * structure from a pointer and then frees that block, so a pointer from MarshalFrom should be
 * passed to MarshalTo once.
 */
using System;
using System.Runtime.InteropServices;

namespace FENLAVIA.DAD
{

    public static class GenericMarshal
    {
        //converts any struc to an IntPtr
        public static IntPtr MarshalFrom<T>(T structure)
        {
            IntPtr block = IntPtr.Zero;
            try
            {
                block = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            }
            catch (OutOfMemoryException)
            {
                return IntPtr.Zero;
            }

            try
            {
                // false is passed because the block is freshly allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(structure, block, false);
            }
            catch (ArgumentException)
            {
                Marshal.FreeHGlobal(block);
                return IntPtr.Zero;
            }

            return block;
        }

        //converts any struc from an IntPtr
        public static T MarshalTo<T>(IntPtr pointer)
        {
            try
            {
                T result = (T)Marshal.PtrToStructure(pointer, typeof(T));
                Marshal.FreeHGlobal(pointer);
                pointer = IntPtr.Zero;
                return result;
            }
            catch (Exception ex)
            {
                // The block is freed even when reading fails, and then the original exception is
                // rethrown.
                if (pointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pointer);
                    pointer = IntPtr.Zero;
                }
                throw;
            }
        }
    }
}
