using System;
using System.Runtime.InteropServices;

namespace FENLAVIA.DAD
{

    public static class GenericMarshal
    {
        //converts any struc to an IntPtr
        public static IntPtr MarshalFrom<T>(T t)
        {
            IntPtr returnLocation = new IntPtr();
            IntPtr p = IntPtr.Zero;
            try
            {
                // The caller owns this block and must free it with FreeHGlobal, for example
                // through MarshalTo.
                p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            }
            catch (OutOfMemoryException)
            {
                // Both failure paths return IntPtr.Zero, so callers must check for it.
                return returnLocation;
            }

            try
            {
                Marshal.StructureToPtr(t, p, false);
            }
            catch (ArgumentException)
            {
                Marshal.FreeHGlobal(p);
                p = IntPtr.Zero;
                returnLocation = p;
                return returnLocation;
            }

            return p;
        }

        //converts any struc from an IntPtr
        public static T MarshalTo<T>(IntPtr pOtherway)
        {
            // The block is freed whether or not reading succeeds, so the pointer must come from
            // AllocHGlobal and is invalid afterwards.
            try
            {
                T returnme = (T)Marshal.PtrToStructure(pOtherway, typeof(T));
                Marshal.FreeHGlobal(pOtherway);
                pOtherway = IntPtr.Zero;
                return returnme;
            }
            catch (Exception ex)
            {
                if (pOtherway != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOtherway);
                    pOtherway = IntPtr.Zero;
                }
                throw;
            }
        }
    }
}
