using FENLAVIA.DAD.J2534.Objects;
using System;
using System.Runtime.InteropServices;

internal static class PassthruMarshal
{
    /// <summary>
    /// Only the header fields are carried over; Data is left out.
    /// </summary>
    internal static PASSTHRU_RO_MSG[] ToReadOnlyMessages(PASSTHRU_MSG[] t)
    {
        PASSTHRU_RO_MSG[] output = new PASSTHRU_RO_MSG[t.Length];
        for (int i = 0; i < t.Length; i += 1)
        {
            output[i].DataSize = t[i].DataSize;
            output[i].ExtraDataIndex = t[i].ExtraDataIndex;
            output[i].ProtocolID = t[i].ProtocolID;
            output[i].Timestamp = t[i].Timestamp;
            output[i].TxFlags = t[i].TxFlags;
            output[i].RxStatus = t[i].RxStatus;
        }

        return output;
    }

    internal static PASSTHRU_RO_MSG ToReadOnlyMessage(PASSTHRU_MSG t) => new()
    {
        DataSize = t.DataSize,
        ExtraDataIndex = t.ExtraDataIndex,
        ProtocolID = t.ProtocolID,
        Timestamp = t.Timestamp,
        TxFlags = t.TxFlags,
        RxStatus = t.RxStatus,
    };

    internal static MPASSTHRU_RO_MSG[] ToMarshalledMessages(PASSTHRU_MSG[] t)
    {
        MPASSTHRU_RO_MSG[] output = new MPASSTHRU_RO_MSG[t.Length];
        for (int i = 0; i < t.Length; i += 1)
        {
            output[i].SetData(t[i].Data);
            output[i].ProtocolID = t[i].ProtocolID;
            output[i].ExtraDataIndex = t[i].ExtraDataIndex;
            output[i].Timestamp = t[i].Timestamp;
            output[i].DataSize = t[i].DataSize;
            output[i].TxFlags = t[i].TxFlags;
            output[i].RxStatus = t[i].RxStatus;
        }

        return output;
    }

    internal static MPASSTHRU_RO_MSG ToMarshalledMessage(PASSTHRU_MSG t)
    {
        MPASSTHRU_RO_MSG output = new()
        {
            ProtocolID = t.ProtocolID,
            ExtraDataIndex = t.ExtraDataIndex,
            Timestamp = t.Timestamp,
            DataSize = t.DataSize,
            TxFlags = t.TxFlags,
            RxStatus = t.RxStatus,
        };
        output.SetData(t.Data);

        return output;
    }

    internal static void CopyDataBackToMessages(ref PASSTHRU_MSG[] t, MPASSTHRU_RO_MSG[] source)
    {
        // Copies t[i].Data.Length bytes, not DataSize, into the existing managed arrays. source
        // needs at least as many entries as t.
        for (int i = 0; i < t.Length; i += 1)
            Marshal.Copy(source[i].Data, t[i].Data, 0, t[i].Data.Length);
    }

    internal static void CopyDataBackToMessage(ref PASSTHRU_MSG t, MPASSTHRU_RO_MSG source)
    {
        Marshal.Copy(source.Data, t.Data, 0, t.Data.Length);
    }

    /// <summary>
    /// The returned block is unmanaged and is not collected; release it with FreeBuffer. A message
    /// that cannot be marshalled frees the block before the error goes on.
    /// </summary>
    internal static IntPtr AllocateMessage(PASSTHRU_MSG t)
    {
        IntPtr item1 = Marshal.AllocHGlobal(PASSTHRU_MSG.Size);
        try
        {
            Marshal.StructureToPtr(t, item1, false);
        }
        catch
        {
            Marshal.FreeHGlobal(item1);
            throw;
        }

        return item1;
    }

    internal static IntPtr AllocateMessages(PASSTHRU_MSG[] t)
    {
        IntPtr item1 = Marshal.AllocHGlobal(PASSTHRU_MSG.Size * t.Length);
        try
        {
            for (int i = 0; i < t.Length; i += 1)
                Marshal.StructureToPtr(t[i], IntPtr.Add(item1, i * PASSTHRU_MSG.Size), false);
        }
        catch
        {
            Marshal.FreeHGlobal(item1);
            throw;
        }

        return item1;
    }

    /// <summary>
    /// The caller owns the returned block and must release it with FreeBuffer.
    /// </summary>
    internal static IntPtr AllocateBytes(byte[] t)
    {
        IntPtr ptr = Marshal.AllocHGlobal(t.Length);
        Marshal.Copy(t, 0, ptr, t.Length);
        return ptr;
    }

    /// <summary>
    /// Resetting to IntPtr.Zero makes a second call on the same variable do nothing, because
    /// FreeHGlobal ignores a zero pointer.
    /// </summary>
    internal static void FreeBuffer(ref IntPtr t)
    {
        Marshal.FreeHGlobal(t);
        t = IntPtr.Zero;
    }

    /// <summary>
    /// Writes ProtocolID, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex and then Data, in
    /// that order, using the machine's byte order. Bytes after Data stay zero, and a Data array
    /// longer than the space left makes Array.Copy throw.
    /// </summary>
    internal static byte[] SerializeMessage(PASSTHRU_MSG t)
    {
        byte[] src;
        int i = 0;
        byte[] output = new byte[PASSTHRU_MSG.Size];

        src = BitConverter.GetBytes(t.ProtocolID);
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        src = BitConverter.GetBytes(t.RxStatus);
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        src = BitConverter.GetBytes(t.TxFlags);
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        src = BitConverter.GetBytes(t.Timestamp);
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        src = BitConverter.GetBytes(t.DataSize);
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        src = BitConverter.GetBytes(t.ExtraDataIndex);
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        src = t.Data;
        Array.Copy(src, 0, output, i, src.Length);
        i += src.Length;

        return output;
    }

    internal static byte[] SerializeMessages(PASSTHRU_MSG[] t)
    {
        byte[] output = new byte[PASSTHRU_MSG.Size * t.Length];
        for (int i = 0; i < t.Length; i += 1)
        {
            byte[] innerArray = SerializeMessage(t[i]);
            // Each block is always PASSTHRU_MSG.Size bytes, so message i starts at i * Size; with
            // three messages, the third starts at 2 * Size.
            Array.Copy(innerArray, 0, output, i * innerArray.Length, innerArray.Length);
        }

        return output;
    }
}
