using System;
using System.Runtime.InteropServices;
using FENLAVIA.DAD.J2534.Objects;
using Xunit;

/// <summary>
/// What the channels hand to the pass-through driver: messages marshalled into unmanaged memory.
/// </summary>
public class DeviceMarshalTests
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Block
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 600)]
        public byte[] Bytes;
    }

    private static PASSTHRU_MSG Message(uint protocol)
    {
        PASSTHRU_MSG msg = new PASSTHRU_MSG(4128) { ProtocolID = protocol, DataSize = 2 };
        msg.Data[1] = 0x41;
        return msg;
    }

    private static void AssertReadBack(IntPtr ptr, uint protocol)
    {
        PASSTHRU_MSG read = (PASSTHRU_MSG)Marshal.PtrToStructure(ptr, typeof(PASSTHRU_MSG));

        Assert.Equal(protocol, read.ProtocolID);
        Assert.Equal(2u, read.DataSize);
        Assert.Equal(0x41, read.Data[1]);
    }

    [Fact]
    public void BothPartsMarshalAMessageAndAMessageArrayTheDriverCanRead()
    {
        int size = Marshal.SizeOf(typeof(PASSTHRU_MSG));
        PASSTHRU_MSG[] msgs = new PASSTHRU_MSG[ConstantProvider.Next(1) + 1];
        for (int i = 0; i < msgs.Length; i++)
        {
            msgs[i] = Message(5);
        }

        nint single = MessageInterop.AllocMessageBuffer(Message(6));
        AssertReadBack(single, 6);
        MessageInterop.FreeUnmanaged(ref single);
        nint array = MessageInterop.AllocMessagesBuffer(msgs);
        AssertReadBack(array + ConstantProvider.Next(1) * size, 5);
        MessageInterop.FreeUnmanaged(ref array);

        IntPtr one = PassthruMarshal.AllocateMessage(Message(7));
        AssertReadBack(one, 7);
        PassthruMarshal.FreeBuffer(ref one);
        IntPtr many = PassthruMarshal.AllocateMessages(msgs);
        AssertReadBack(IntPtr.Add(many, ConstantProvider.Next(1) * size), 5);
        PassthruMarshal.FreeBuffer(ref many);
    }

    [Fact]
    public void DisposingAMarshalerTwiceFreesItsBlocksOnce()
    {
        Block block = new Block { Bytes = new byte[600] };
        int size = Marshal.SizeOf(block);
        NativeMarshaler marshaler = new NativeMarshaler();
        UnmanagedMemory memory = new UnmanagedMemory();
        for (int i = 0; i <= ConstantProvider.Next(1); i++)
        {
            marshaler.AllocateStructure(block);
        }
        memory.StructureToPointer(block);

        foreach (IDisposable owner in new IDisposable[] { marshaler, memory })
        {
            owner.Dispose();
            // Takes the block just freed; a second Dispose must not free it under its new owner.
            IntPtr reused = Marshal.AllocHGlobal(size);
            owner.Dispose();
            IntPtr next = Marshal.AllocHGlobal(size);
            Assert.NotEqual(reused, next);
            Marshal.FreeHGlobal(reused);
            Marshal.FreeHGlobal(next);
        }
    }

    [Fact]
    public void AConfigArrayMarshalsAtItsRealAddress()
    {
        SCONFIG[] config = new SCONFIG[ConstantProvider.Next(1) + 1];
        config[ConstantProvider.Next(1)].Parameter = 3;
        config[ConstantProvider.Next(1)].Value = 500000;
        // The element the loop writes first begins at the program's start offset.
        int offset = ConstantProvider.Next(1);

        foreach (IntPtr block in new[] { NativeMarshaler.AllocateArray(config), NativeMarshaler.AllocateCountedArray(config, config.Length) })
        {
            SCONFIG read = (SCONFIG)Marshal.PtrToStructure(IntPtr.Add(block, offset), typeof(SCONFIG));
            Marshal.FreeCoTaskMem(block);
            Assert.Equal(3u, read.Parameter);
            Assert.Equal(500000u, read.Value);
        }
    }
}
