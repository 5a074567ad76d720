using System.Runtime.InteropServices;
using FENLAVIA.DAD.J2534.Objects;

// ReSharper disable EmptyNamespace
namespace FENLAVIA.DAD {
// ReSharper restore EmptyNamespace
    public static class GenericMarshal
    {
        /// <summary>
        /// Returns IntPtr.Zero if allocation or marshalling fails; otherwise the caller owns the
        /// unmanaged block, which MarshalTo releases.
        /// </summary>
        public static IntPtr MarshalFrom<T>(T t) 
        {
            // get a pointer for the structure
            var ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            }
            catch (OutOfMemoryException)
            {
                return IntPtr.Zero;
            }

            try
            {
                Marshal.StructureToPtr(t, ptr, fDeleteOld: false);
            }
            catch (ArgumentException)
            {
                Marshal.FreeHGlobal(ptr);
                ptr = IntPtr.Zero;
            }

            return ptr;
        }

        /// <summary>
        /// Frees the passed block both on success and before rethrowing, so the pointer must not be
        /// used afterwards.
        /// </summary>
        public static T? MarshalTo<T>(IntPtr pOtherway) {
            try
            {
                var res = (T?)Marshal.PtrToStructure(pOtherway, typeof(T));
                Marshal.FreeHGlobal(pOtherway);
                pOtherway = IntPtr.Zero;
                return res;

            }
            catch(Exception)
            {
                if(pOtherway != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOtherway);
                    pOtherway = IntPtr.Zero;
                }
                throw;
            }
        }
    } }
