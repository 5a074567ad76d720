using System;
using System.Runtime.InteropServices;

/// <summary>
/// Tracks the HGlobal blocks and pinned handles it hands out and releases them all in Dispose or
/// the finalizer. An error on one release is swallowed so the rest are still freed.
/// </summary>
class UnmanagedMemory : IDisposable
{
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);

    }
    protected virtual void Dispose(bool dispose)
    {
        foreach (object item in allocs)
        {
            try
            {
                AllocatedBlock o = (AllocatedBlock)item;
                Marshal.DestroyStructure(o.pointer, o.elementType);
                Marshal.FreeHGlobal(o.pointer);
            }
            catch
            {

            }
        }
        // Emptied, so a second Dispose does not free these blocks again.
        allocs.Clear();
        for (int i = 0; i < gchandles.Count; i++)
        {
            try
            {
                System.Runtime.InteropServices.GCHandle handle = (global::System.Runtime.InteropServices.GCHandle)gchandles[i];
                if (handle.IsAllocated)
                {
                    handle.Free();
                }
            }
            catch 
            {
            }
        }
        gchandles.Clear();
    }
    ~UnmanagedMemory()
    {
        Dispose(false);
    }
    
    internal IntPtr StructureToPointer(object data)
    {
        bool fClean = false;

        IntPtr result = IntPtr.Zero;
        try
        {
            result = Marshal.AllocHGlobal(Marshal.SizeOf(data));
            fClean = true;
            // The block is recorded before the copy, so Dispose still frees it if StructureToPtr
            // throws.
            allocs.Add(new AllocatedBlock() { pointer = result, elementType = data.GetType() });
            Marshal.StructureToPtr(data, result, false);
            return result;
        }
        catch (Exception)
        {
            if (fClean)
            { 
                if (result != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(result, data.GetType());
                }
            }
            throw;
        }
    }
    internal IntPtr PinObject(object data)
    {
        System.Runtime.InteropServices.GCHandle g = default(System.Runtime.InteropServices.GCHandle);
        bool fClean = false;
        try
        {
            g = System.Runtime.InteropServices.GCHandle.Alloc(data, GCHandleType.Pinned);
            gchandles.Add(g);
            fClean = true;
        }
        catch (Exception)
        {
            if (fClean)
            {
                if (g.IsAllocated) 
                { 
                    g.Free();
                }
            }
            throw;
        }
        return g.AddrOfPinnedObject();
    }
    /// <summary>
    /// Returns a default handle, with IsAllocated false, when no pinned object has that address.
    /// </summary>
    internal GCHandle FindPinnedHandle(IntPtr ptr)
    {
        for (int i = 0; i < gchandles.Count; i++)
        {
            IntPtr compare = ptr;
            GCHandle handle = (GCHandle)gchandles[i];
            if (compare == handle.AddrOfPinnedObject())
            {
                return (GCHandle)gchandles[i];
            }
        }
         return default(GCHandle);
    }

    internal object ReadStructure(IntPtr o, object p)
    {
        return Marshal.PtrToStructure(o, p.GetType());
    }

    /// <summary>
    /// The caller owns the CoTaskMem block. It is not tracked, so Dispose never frees it. An empty
    /// array throws on o[0]. For example, 3 elements of 8 bytes take 24 bytes, at offsets 0, 8 and
    /// 16.
    /// </summary>
    internal static IntPtr CopyArrayToUnmanaged<T0>(T0[] o) 
    {
        IntPtr result = default(IntPtr);
        int elementsize = Marshal.SizeOf<T0>(o[0]);
        result = Marshal.AllocCoTaskMem(o.Length * elementsize);
        int i = 0;
        int j = 0;
        T0[] c = o;
        for (; j < c.Length; j++)
        {
            Marshal.StructureToPtr<T0>(c[j], IntPtr.Add(result, i), false);
            i += elementsize;
        }
        return result;
    }
    /// <summary>
    /// Copies only the first elementcount items, which must not exceed o.Length. The caller owns
    /// the returned block.
    /// </summary>
    internal static IntPtr CopyArrayToUnmanagedWithCount<T0>(T0[] o, int elementcount)
    {
        IntPtr result = default(IntPtr);
        int i = 0;
        int j = 0;
        int x = Marshal.SizeOf<T0>(o[0]);
        result = Marshal.AllocCoTaskMem(elementcount * x);
        for (; j < elementcount; j++)
        {
            Marshal.StructureToPtr<T0>(o[j], IntPtr.Add(result, i), false);
            i += x;
        }
        return result;
    }
    private System.Collections.ArrayList allocs = new System.Collections.ArrayList();
    private System.Collections.ArrayList gchandles  = new System.Collections.ArrayList();

}
class AllocatedBlock
{
    internal IntPtr pointer;
    internal Type elementType;
}
