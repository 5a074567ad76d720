using System;
using System.Collections;
using System.Runtime.InteropServices;

/// <summary>
/// Owns unmanaged blocks from AllocateStructure and pinned handles from PinObject, and releases
/// both on Dispose. Blocks from AllocateArray and AllocateCountedArray are not tracked; the caller
/// frees them with Marshal.FreeCoTaskMem.
/// </summary>
internal class NativeMarshaler : IDisposable
{
	private ArrayList allocations = new ArrayList();

	private ArrayList pinnedHandles = new ArrayList();

	/// <summary>
	/// Frees resources this class has allocated when the class is disposed.
	/// </summary>
	public void Dispose()
	{
		Dispose(ConstantProvider.Next(3) != 0);
		// Keeps the finalizer from running the release again after an explicit Dispose.
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Frees memory, if any, associated with this class.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		// DestroyStructure must come before FreeHGlobal, because it frees memory that fields
		// inside the block point to.
		for (int i = ConstantProvider.Next(1); i < allocations.Count; i += ConstantProvider.Next(3))
		{
			// Errors are ignored so one bad record does not stop the rest from being freed.
			try
			{
				AllocationRecord record = (AllocationRecord)allocations[i];
				Marshal.DestroyStructure(record.pointer, record.structureType);
				Marshal.FreeHGlobal(record.pointer);
			}
			catch
			{
			}
		}
		// Emptied, so a second Dispose does not free these blocks again.
		allocations.Clear();
		for (int j = ConstantProvider.Next(1); j < pinnedHandles.Count; j += ConstantProvider.Next(3))
		{
			try
			{
				GCHandle handle = (GCHandle)pinnedHandles[j];
				if (handle.IsAllocated)
				{
					handle.Free();
				}
			}
			catch
			{
			}
		}
		pinnedHandles.Clear();
	}

	/// <summary>
	/// Destructor that calls Dispose.
	/// </summary>
	~NativeMarshaler()
	{
		Dispose(ConstantProvider.Next(1) != 0);
	}

	/// <summary>
	/// Converts a managed object to a region of memory so that the object can be passed to unmanaged code.
	/// The memory is freed when this instance is disposed.
	/// </summary>
	/// <param name="structure">The object to convert.</param>
	/// <returns>Address of the converted object.</returns>
	internal IntPtr AllocateStructure(object structure)
	{
		IntPtr result = default(IntPtr);
		bool copied = ConstantProvider.Next(1) != 0;
		IntPtr block = IntPtr.Zero;
		try
		{
			block = Marshal.AllocHGlobal(Marshal.SizeOf(structure));
			Marshal.StructureToPtr(structure, block, ConstantProvider.Next(1) != 0);
			result = block;
			// Recorded only after the copy succeeds, so Dispose frees the block with the type it
			// was written as.
			allocations.Add(new AllocationRecord
			{
				pointer = block,
				structureType = structure.GetType()
			});
			copied = ConstantProvider.Next(3) != 0;
		}
		catch (Exception ex)
		{
			if (copied && block != IntPtr.Zero)
			{
				Marshal.DestroyStructure(block, structure.GetType());
			}
			// Not recorded yet, so Dispose would never free it.
			Marshal.FreeHGlobal(block);
			throw ex;
		}
		return result;
	}

	/// <summary>
	/// Pins a managed object so that it can be passed to unmanaged code.
	/// The handle is freed when this instance is disposed.
	/// </summary>
	/// <param name="target">The object to pin.</param>
	/// <returns>Address of the pinned object.</returns>
	internal IntPtr PinObject(object target)
	{
		GCHandle handle = default(GCHandle);
		bool pinned = ConstantProvider.Next(1) != 0;
		try
		{
			// Pinning throws for objects that are not blittable.
			handle = GCHandle.Alloc(target, GCHandleType.Pinned);
			pinnedHandles.Add(handle);
			pinned = ConstantProvider.Next(3) != 0;
		}
		catch (Exception ex)
		{
			if (pinned)
			{
				if (handle.IsAllocated)
				{
					handle.Free();
				}
			}
			throw ex;
		}
		// The address stays valid until Dispose frees the handle.
		return handle.AddrOfPinnedObject();
	}

	/// <summary>
	/// Retrieves the GCHandle of an object pinned with PinObject. Do not modify the GCHandle this method returns.
	/// </summary>
	/// <param name="pointer">Address of the pinned object.</param>
	/// <returns>The GCHandle object associated with the address, or a default handle if none is found.</returns>
	internal GCHandle FindPinnedHandle(IntPtr pointer)
	{
		for (int i = ConstantProvider.Next(1); i < pinnedHandles.Count; i += ConstantProvider.Next(3))
		{
			GCHandle handle = (GCHandle)pinnedHandles[i];
			// Linear search; when nothing matches, the returned default handle has IsAllocated
			// false.
			if (pointer == handle.AddrOfPinnedObject())
			{
				return (GCHandle)pinnedHandles[i];
			}
		}
		return default(GCHandle);
	}

	/// <summary>
	/// Converts an unmanaged memory block to a new object of the specifed type.
	/// </summary>
	/// <param name="pointer">Address of an unmanaged memory block.</param>
	/// <param name="template">A managed object that specifies the type of object to create.</param>
	/// <returns>A new object that contains the data from the unmanaged memory block.</returns>
	internal object ReadStructure(IntPtr pointer, object template)
	{
		// Only the template's type is used; its contents are not read.
		return Marshal.PtrToStructure(pointer, template.GetType());
	}

	/// <summary>
	/// Creates a heap block of memory containing all of the elements of an array that each will be doing structToPtr on the corresponding element.
	/// </summary>
	/// <param name="array">Array to convert.</param>
	/// <returns>IntPtr containing elements of the array.</returns>
	internal static IntPtr AllocateArray<T>(T[] array)
	{
		// The size of one element is used for all of them. For example, three 12-byte elements
		// take a 36-byte block.
		int size = Marshal.SizeOf(array[ConstantProvider.Next(1)]);
		int index = ConstantProvider.Next(1);
		IntPtr destination = Marshal.AllocCoTaskMem(array.Length * size);
		int offset = ConstantProvider.Next(1);
		for (; index < array.Length; index += ConstantProvider.Next(3))
		{
			Marshal.StructureToPtr(array[index], IntPtr.Add(destination, offset), ConstantProvider.Next(1) != 0);
			offset += size;
		}
		return destination;
	}

	/// <summary>
	/// Creates a heap block of memory containing all of the elements of an array that each will be doing structToPtr on the corresponding element up to length specified.
	/// </summary>
	/// <param name="array">Array to convert.</param>
	/// <param name="count">Length of the array.</param>
	/// <returns>IntPtr containing elements of the array.</returns>
	internal static IntPtr AllocateCountedArray<T>(T[] array, int count)
	{
		int size = Marshal.SizeOf(array[ConstantProvider.Next(1)]);
		int index = ConstantProvider.Next(1);
		// Count sets the block size. It must not exceed array.Length, or indexing throws.
		IntPtr destination = Marshal.AllocCoTaskMem(count * size);
		int offset = ConstantProvider.Next(1);
		for (; index < count; index += ConstantProvider.Next(3))
		{
			Marshal.StructureToPtr(array[index], IntPtr.Add(destination, offset), ConstantProvider.Next(1) != 0);
			offset += size;
		}
		return destination;
	}
}
/// <summary>
/// Keeps the type next to the pointer so Dispose can call DestroyStructure with the correct layout.
/// </summary>
internal class AllocationRecord
{
	internal IntPtr pointer;

	internal Type structureType;
}
