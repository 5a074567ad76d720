/*
 * Converts PASSTHRU_MSG values into the other shapes the rest of the code uses: header-only
 * PASSTHRU_RO_MSG copies, MPASSTHRU_RO_MSG copies that also take the payload through SetData,
 * blocks of unmanaged memory, and flat byte arrays. Callers that hand MPASSTHRU_RO_MSG or
 * unmanaged blocks to native code bring payloads back with CopyDataBackToMessage(s). Every block
 * they get from an Allocate method stays theirs to release with FreeBuffer.
 */
using FENLAVIA.DAD.J2534.Objects;
using System;
using System.Runtime.InteropServices;

internal static class PassthruMarshal
{
    /// <summary>
    /// Copies only the header fields; the payload is not carried over. An empty input gives an
    /// empty output.
    /// </summary>
    internal static PASSTHRU_RO_MSG[] ToReadOnlyMessages(PASSTHRU_MSG[] messages)
    {
        PASSTHRU_RO_MSG[] output = new PASSTHRU_RO_MSG[messages.Length];
        for (int i = 0; i < messages.Length; i += 1)
        {
            output[i].DataSize = messages[i].DataSize;
            output[i].ExtraDataIndex = messages[i].ExtraDataIndex;
            output[i].ProtocolID = messages[i].ProtocolID;
            output[i].Timestamp = messages[i].Timestamp;
            output[i].TxFlags = messages[i].TxFlags;
            output[i].RxStatus = messages[i].RxStatus;
        }

        return output;
    }

    internal static PASSTHRU_RO_MSG ToReadOnlyMessage(PASSTHRU_MSG message) => new()
    {
        DataSize = message.DataSize,
        ExtraDataIndex = message.ExtraDataIndex,
        ProtocolID = message.ProtocolID,
        Timestamp = message.Timestamp,
        TxFlags = message.TxFlags,
        RxStatus = message.RxStatus,
    };

    /// <summary>
    /// Each entry's payload goes through SetData before the header fields are assigned.
    /// </summary>
    internal static MPASSTHRU_RO_MSG[] ToMarshalledMessages(PASSTHRU_MSG[] messages)
    {
        MPASSTHRU_RO_MSG[] output = new MPASSTHRU_RO_MSG[messages.Length];
        for (int i = 0; i < messages.Length; i += 1)
        {
            output[i].SetData(messages[i].Data);
            output[i].ProtocolID = messages[i].ProtocolID;
            output[i].ExtraDataIndex = messages[i].ExtraDataIndex;
            output[i].Timestamp = messages[i].Timestamp;
            output[i].DataSize = messages[i].DataSize;
            output[i].TxFlags = messages[i].TxFlags;
            output[i].RxStatus = messages[i].RxStatus;
        }

        return output;
    }

    internal static MPASSTHRU_RO_MSG ToMarshalledMessage(PASSTHRU_MSG message)
    {
        MPASSTHRU_RO_MSG output = new()
        {
            ProtocolID = message.ProtocolID,
            ExtraDataIndex = message.ExtraDataIndex,
            Timestamp = message.Timestamp,
            DataSize = message.DataSize,
            TxFlags = message.TxFlags,
            RxStatus = message.RxStatus,
        };
        output.SetData(message.Data);

        return output;
    }

    internal static void CopyDataBackToMessages(ref PASSTHRU_MSG[] messages, MPASSTHRU_RO_MSG[] source)
    {
        // Copies messages[i].Data.Length bytes, not DataSize, into the existing managed arrays. source
        // needs at least as many entries as messages.
        for (int i = 0; i < messages.Length; i += 1)
            Marshal.Copy(source[i].Data, messages[i].Data, 0, messages[i].Data.Length);
    }

    /// <summary>
    /// source.Data is read as an unmanaged pointer, and message.Data.Length bytes are read from it
    /// into the existing array, so the array's current length sets how much is copied back.
    /// </summary>
    internal static void CopyDataBackToMessage(ref PASSTHRU_MSG message, MPASSTHRU_RO_MSG source)
    {
        Marshal.Copy(source.Data, message.Data, 0, message.Data.Length);
    }

    /// <summary>
    /// The returned block is unmanaged and is not collected; release it with FreeBuffer. A message
    /// that cannot be marshalled frees the block before the error goes on.
    /// </summary>
    internal static IntPtr AllocateMessage(PASSTHRU_MSG message)
    {
        IntPtr block = Marshal.AllocHGlobal(PASSTHRU_MSG.Size);
        try
        {
            // fDeleteOld is false because the block is freshly allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(message, block, false);
        }
        catch
        {
            Marshal.FreeHGlobal(block);
            throw;
        }

        return block;
    }

    internal static IntPtr AllocateMessages(PASSTHRU_MSG[] messages)
    {
        // One contiguous block with records at fixed strides of PASSTHRU_MSG.Size. For example,
        // with three messages the third starts at offset 2 * PASSTHRU_MSG.Size.
        IntPtr block = Marshal.AllocHGlobal(PASSTHRU_MSG.Size * messages.Length);
        try
        {
            for (int i = 0; i < messages.Length; i += 1)
                Marshal.StructureToPtr(messages[i], IntPtr.Add(block, i * PASSTHRU_MSG.Size), false);
        }
        catch
        {
            // A failure part-way through frees the whole block, including records already written.
            Marshal.FreeHGlobal(block);
            throw;
        }

        return block;
    }

    internal static IntPtr AllocateBytes(byte[] data)
    {
        IntPtr ptr = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, ptr, data.Length);
        return ptr;
    }

    /// <summary>
    /// Zeroing the caller's variable through ref stops it from holding the freed address.
    /// </summary>
    internal static void FreeBuffer(ref IntPtr buffer)
    {
        Marshal.FreeHGlobal(buffer);
        buffer = IntPtr.Zero;
    }

    /// <summary>
    /// Packs fields in this order: ProtocolID, RxStatus, TxFlags, Timestamp, DataSize,
    /// ExtraDataIndex, then Data. BitConverter uses the machine's byte order. Bytes after the
    /// payload stay zero, and a payload longer than the space left makes Array.Copy throw.
    /// </summary>
    internal static byte[] SerializeMessage(PASSTHRU_MSG message)
    {
        byte[] src;
        int i = 0;
        byte[] output = new byte[PASSTHRU_MSG.Size];

        src = BitConverter.GetBytes(message.ProtocolID);
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        src = BitConverter.GetBytes(message.RxStatus);
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        src = BitConverter.GetBytes(message.TxFlags);
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        src = BitConverter.GetBytes(message.Timestamp);
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        src = BitConverter.GetBytes(message.DataSize);
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        src = BitConverter.GetBytes(message.ExtraDataIndex);
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        src = message.Data;
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        return output;
    }

    internal static byte[] SerializeMessages(PASSTHRU_MSG[] messages)
    {
        byte[] output = new byte[PASSTHRU_MSG.Size * messages.Length];
        for (int i = 0; i < messages.Length; i += 1)
        {
            byte[] innerArray = SerializeMessage(messages[i]);
            // innerArray.Length is always PASSTHRU_MSG.Size, so the records are packed back to
            // back with no gaps.
            Array.Copy(innerArray, 0, output, i * innerArray.Length, innerArray.Length);
        }

        return output;
    }
}
