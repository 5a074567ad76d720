/*
 * Owns native memory made for interop calls. StructureToPointer copies a structure into an HGlobal
 * block, and PinObject pins a managed object. Both record what they create, so Dispose, or the
 * finalizer if Dispose is never called, releases it all at once. FindPinnedHandle and
 * ReadStructure work on those results while the instance is alive. The static array copiers return
 * CoTaskMem blocks that are not recorded here.
 */
using System;
using System.Runtime.InteropServices;

class UnmanagedMemory : IDisposable
{
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);

    }
    /// <summary>
    /// The disposing flag is not checked, so the finalizer path frees the same blocks and handles
    /// as an explicit Dispose. Each release sits in its own empty catch, so one failure does not
    /// leave the rest unfreed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        foreach (object item in allocs)
        {
            try
            {
                AllocatedBlock block = (AllocatedBlock)item;
                // DestroyStructure first frees memory that marshalled fields, such as strings,
                // allocated and point to from inside the block. FreeHGlobal alone would release
                // only the block itself.
                Marshal.DestroyStructure(block.pointer, block.elementType);
                Marshal.FreeHGlobal(block.pointer);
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
                GCHandle handle = (GCHandle)gchandles[i];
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
    
    /// <summary>
    /// The block is recorded in allocs before the copy, so if StructureToPtr throws, the block is
    /// still freed at Dispose. Passing false tells StructureToPtr that the fresh block holds no old
    /// structure to destroy.
    /// </summary>
    internal IntPtr StructureToPointer(object data)
    {
        bool allocated = false;

        IntPtr result = IntPtr.Zero;
        try
        {
            result = Marshal.AllocHGlobal(Marshal.SizeOf(data));
            allocated = true;
            allocs.Add(new AllocatedBlock() { pointer = result, elementType = data.GetType() });
            Marshal.StructureToPtr(data, result, false);
            return result;
        }
        catch (Exception)
        {
            if (allocated)
            { 
                if (result != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(result, data.GetType());
                }
            }
            throw;
        }
    }
    /// <summary>
    /// The handle is recorded before the address is returned, and the address stays fixed until
    /// Dispose frees the handle. GCHandle.Alloc throws for objects that cannot be pinned, and then
    /// nothing is recorded.
    /// </summary>
    internal IntPtr PinObject(object data)
    {
        GCHandle handle = default(GCHandle);
        bool pinned = false;
        try
        {
            handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            gchandles.Add(handle);
            pinned = true;
        }
        catch (Exception)
        {
            if (pinned)
            {
                if (handle.IsAllocated) 
                { 
                    handle.Free();
                }
            }
            throw;
        }
        return handle.AddrOfPinnedObject();
    }
    /// <summary>
    /// Searches by address in order. When nothing matches, it returns a default handle whose
    /// IsAllocated is false.
    /// </summary>
    internal GCHandle FindPinnedHandle(IntPtr pointer)
    {
        for (int i = 0; i < gchandles.Count; i++)
        {
            GCHandle handle = (GCHandle)gchandles[i];
            if (pointer == handle.AddrOfPinnedObject())
            {
                return (GCHandle)gchandles[i];
            }
        }
         return default(GCHandle);
    }

    /// <summary>
    /// Only the runtime type of template is used, and the result is a new object read from the
    /// native memory.
    /// </summary>
    internal object ReadStructure(IntPtr pointer, object template)
    {
        return Marshal.PtrToStructure(pointer, template.GetType());
    }

    /// <summary>
    /// The caller owns the CoTaskMem block. It is not tracked, so Dispose never frees it. An empty
    /// array throws on items[0]. For example, 3 elements of 8 bytes take 24 bytes, at offsets 0, 8 and
    /// 16.
    /// </summary>
    internal static IntPtr CopyArrayToUnmanaged<T>(T[] items) 
    {
        IntPtr result = default(IntPtr);
        int elementSize = Marshal.SizeOf<T>(items[0]);
        result = Marshal.AllocCoTaskMem(items.Length * elementSize);
        int offset = 0;
        int j = 0;
        for (; j < items.Length; j++)
        {
            Marshal.StructureToPtr<T>(items[j], IntPtr.Add(result, offset), false);
            offset += elementSize;
        }
        return result;
    }
    /// <summary>
    /// Copies only the first elementCount items, which must not exceed items.Length. The caller owns
    /// the returned block.
    /// </summary>
    internal static IntPtr CopyArrayToUnmanagedWithCount<T>(T[] items, int elementCount)
    {
        IntPtr result = default(IntPtr);
        int offset = 0;
        int j = 0;
        // The size comes from the first element, so an empty array throws here. The block
        // allocated is elementCount times that size.
        int elementSize = Marshal.SizeOf<T>(items[0]);
        result = Marshal.AllocCoTaskMem(elementCount * elementSize);
        for (; j < elementCount; j++)
        {
            Marshal.StructureToPtr<T>(items[j], IntPtr.Add(result, offset), false);
            offset += elementSize;
        }
        return result;
    }
    /// <summary>
    /// allocs holds AllocatedBlock entries and gchandles holds boxed GCHandle values. Dispose
    /// empties both.
    /// </summary>
    private System.Collections.ArrayList allocs = new System.Collections.ArrayList();
    private System.Collections.ArrayList gchandles  = new System.Collections.ArrayList();

}
/// <summary>
/// Pairs a block with the type written into it, so Dispose can pass that type to DestroyStructure.
/// </summary>
class AllocatedBlock
{
    internal IntPtr pointer;
    internal Type elementType;
}
