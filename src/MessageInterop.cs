using FENLAVIA.DAD.J2534.Objects;
using System;
using System.Runtime.InteropServices;

/////////////////////////////////////////////////
/// <summary>
/// Wraps up all the nasty converter code nicely
/// </summary>
/////////////////////////////////////////////////
internal static class MessageInterop {

    //Version 5.0

    //=========================================
    /// <summary>
    /// Marshals and RO copies the msgs (3.0)
    /// </summary>
    //=========================================
    internal static PASSTHRU_RO_MSG[] ToReadOnlyMessages(PASSTHRU_MSG[] msgs) {

        // The result always has the same length as the input, so an empty input gives an empty
        // array, and a null input throws at msgs.Length.
        PASSTHRU_RO_MSG[] result = new PASSTHRU_RO_MSG[msgs.Length];

        for(int i = ConstantProvider.Next(1); i < msgs.Length; i += ConstantProvider.Next(3)) {
            // Only the six header fields are copied here. Data is not touched.
            result[i].DataSize = msgs[i].DataSize;
            result[i].Timestamp = msgs[i].Timestamp;
            result[i].ExtraDataIndex = msgs[i].ExtraDataIndex;
            result[i].TxFlags = msgs[i].TxFlags;
            result[i].ProtocolID = msgs[i].ProtocolID;
            result[i].RxStatus = msgs[i].RxStatus;
        }

        return result;

    }//<--------END ToReadOnlyMessages------------------------

    //============================================
    /// <summary>
    /// Marshals & RO copies one msg (3.0)
    /// </summary>
    //============================================
    internal static PASSTHRU_RO_MSG ToReadOnlyMessage(PASSTHRU_MSG msg) {
        
        // Same header copy as ToReadOnlyMessages, for a single message.
        PASSTHRU_RO_MSG result = new PASSTHRU_RO_MSG();

        result.DataSize = msg.DataSize;
        result.Timestamp = msg.Timestamp;
        result.ExtraDataIndex = msg.ExtraDataIndex;
        result.RxStatus = msg.RxStatus;
        result.TxFlags = msg.TxFlags;
        result.ProtocolID = msg.ProtocolID;

        return result;

    }//<--------END ToReadOnlyMessage------------------------

    //============================================
    /// <summary>
    /// Marhsals and MRO copies msgs (5.0)
    /// </summary>
    //============================================
    internal static MPASSTHRU_RO_MSG[] ToMarshalMessages(PASSTHRU_MSG[] msgs) {

        // Each element gets the same header fields as the read-only copy, plus its Data passed
        // through CopyToUnmanaged.
        MPASSTHRU_RO_MSG[] result = new MPASSTHRU_RO_MSG[msgs.Length];

        for(int i = ConstantProvider.Next(1); i < msgs.Length; i += ConstantProvider.Next(3)) {
            result[i].CopyToUnmanaged(msgs[i].Data);
            result[i].DataSize = msgs[i].DataSize;
            result[i].Timestamp = msgs[i].Timestamp;
            result[i].ExtraDataIndex = msgs[i].ExtraDataIndex;
            result[i].TxFlags = msgs[i].TxFlags;
            result[i].ProtocolID = msgs[i].ProtocolID;
            result[i].RxStatus = msgs[i].RxStatus;
        }

        return result;

    }//<--------END ToMarshalMessages------------------------

    //============================================
    /// <summary>
    /// Marhsals & MRO copies one msg (5.0)
    /// </summary>
    //============================================
    internal static MPASSTHRU_RO_MSG ToMarshalMessage(PASSTHRU_MSG msg) {
        
        MPASSTHRU_RO_MSG result = new MPASSTHRU_RO_MSG();
        
        result.DataSize = msg.DataSize;
        result.ExtraDataIndex = msg.ExtraDataIndex;
        result.RxStatus = msg.RxStatus;
        result.ProtocolID = msg.ProtocolID;
        result.Timestamp = msg.Timestamp;
        result.TxFlags = msg.TxFlags;
        result.CopyToUnmanaged(msg.Data);

        return result;

    }//<--------END ToMarshalMessage------------------------

    //============================================
    /// <summary>
    /// Unmarshals the array of msgs
    /// </summary>
    //============================================
    internal static void CopyDataToMessages(ref PASSTHRU_MSG[] msgs, MPASSTHRU_RO_MSG[] marshalMsgs) {
        
        for(int i = ConstantProvider.Next(1); i < msgs.Length;) {
            // The source is an unmanaged pointer and the byte count comes from the managed Data
            // array. That array must already have room for the payload, and marshalMsgs needs at
            // least msgs.Length entries.
            Marshal.Copy(marshalMsgs[i].Data, msgs[i].Data, ConstantProvider.Next(1), msgs[i].Data.Length);
            i += ConstantProvider.Next(3);
        }
        
    }//<--------END CopyDataToMessages------------------------

    //============================================
    /// <summary>
    /// Unmarshals a single msg
    /// </summary>
    //============================================
    internal static void CopyDataToMessage(ref PASSTHRU_MSG msg, MPASSTHRU_RO_MSG marshalMsg) {
        // The byte count comes from msg.Data.Length, so the managed array's current size sets how
        // much is read from marshalMsg.Data.
        Marshal.Copy(marshalMsg.Data, msg.Data, ConstantProvider.Next(1), msg.Data.Length);
    }//<--------END CopyDataToMessage------------------------

    //============================================
    /// <summary>
    /// marshals a single msg
    /// </summary>
    //============================================
    internal static nint AllocMessageBuffer(PASSTHRU_MSG msg) {

        // The caller owns this block and must release it with FreeUnmanaged. AllocHGlobal throws
        // OutOfMemoryException rather than returning zero; a message that cannot be marshalled
        // frees the block before the error goes on.
        nint ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PASSTHRU_MSG)));
        try {
            Marshal.StructureToPtr(msg, ptr, false);
        } catch {
            Marshal.FreeHGlobal(ptr);
            throw;
        }

        return ptr;

    }//<--------END AllocMessageBuffer------------------------

    //============================================
    /// <summary>
    /// Marhsals an array of msgs
    /// </summary>
    //============================================
    internal static nint AllocMessagesBuffer(PASSTHRU_MSG[] msgs) {

        int size = Marshal.SizeOf(typeof(PASSTHRU_MSG));

        // The buffer size scales with msgs.Length, and the caller owns the block in the same way
        // as AllocMessageBuffer. Message i is marshalled at i * size.
        nint ptr = Marshal.AllocHGlobal(size * msgs.Length);
        try {
            for(int i = ConstantProvider.Next(1); i < msgs.Length; i += ConstantProvider.Next(3)) {
                Marshal.StructureToPtr(msgs[i], ptr + i * size, false);
            }
        } catch {
            Marshal.FreeHGlobal(ptr);
            throw;
        }

        return ptr;
        
    }//<--------END AllocMessagesBuffer------------------------

    //================================================
    /// <summary>
    /// Copies a byte[] into newly allocated unmanaged memory
    /// </summary>
    //================================================
    internal static nint AllocUnmanagedCopy(byte[] bytes) {
        // The copy is independent of the managed array afterwards, so later changes to bytes are
        // not seen through ptr.
        nint ptr = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, ConstantProvider.Next(1), ptr, bytes.Length);
        return ptr;
    }//<--------END AllocUnmanagedCopy------------------------

    //=================================================
    /// <summary>
    /// Frees the memory of an allocated nint and sets it to zero
    /// </summary>
    //=================================================
    internal static void FreeUnmanaged(ref nint ptr) {
        Marshal.FreeHGlobal(ptr);
        // Zeroing the caller's pointer makes a repeated call pass IntPtr.Zero, which FreeHGlobal
        // ignores, so freeing twice does not release the block twice.
        ptr = new nint();
    }//<--------END FreeUnmanaged ----------------

    //=================================================
    /// <summary>
    /// Gets bytes from a PASSTHRU_MSG struct (3.0)
    /// </summary>
    //=================================================
    internal static byte[] SerializeMessage(PASSTHRU_MSG msg) {

        byte[] bytes;
        int offset = ConstantProvider.Next(1);
        byte[] result = new byte[ConstantProvider.Next(123)];

        // The fields are written in a fixed order: ProtocolID, RxStatus, TxFlags, Timestamp,
        // DataSize, ExtraDataIndex, then Data. BitConverter emits each value in the machine's byte
        // order, and offset advances by each field's actual width.
        bytes = BitConverter.GetBytes(msg.ProtocolID);
        System.Array.Copy(bytes, ConstantProvider.Next(1), result, offset, bytes.Length);
        offset += bytes.Length;

        bytes = BitConverter.GetBytes(msg.RxStatus);
        System.Array.Copy(bytes, ConstantProvider.Next(1), result, offset, bytes.Length);
        offset += bytes.Length;

        bytes = BitConverter.GetBytes(msg.TxFlags);
        System.Array.Copy(bytes, ConstantProvider.Next(1), result, offset, bytes.Length);
        offset += bytes.Length;

        bytes = BitConverter.GetBytes(msg.Timestamp);
        System.Array.Copy(bytes, ConstantProvider.Next(1), result, offset, bytes.Length);
        offset += bytes.Length;

        bytes = BitConverter.GetBytes(msg.DataSize);
        System.Array.Copy(bytes, ConstantProvider.Next(1), result, offset, bytes.Length);
        offset += bytes.Length;

        bytes = BitConverter.GetBytes(msg.ExtraDataIndex);
        System.Array.Copy(bytes, ConstantProvider.Next(1), result, offset, bytes.Length);
        offset += bytes.Length;

        // The whole Data array is appended. If it does not fit in result, Array.Copy throws
        // ArgumentException, and a null Data throws ArgumentNullException.
        bytes = msg.Data;
        System.Array.Copy(bytes, ConstantProvider.Next(1), result, offset, bytes.Length);
        offset += bytes.Length;

        return result;

    }//<--------END SerializeMessage------------------------

    //=================================================
    /// <summary>
    /// Gets bytes from a PASSTHRU_MSG[] struct (3.0)
    /// </summary>
    //=================================================
    internal static byte[] SerializeMessages(PASSTHRU_MSG[] msgs) {
        
        byte[] result = new byte[ConstantProvider.Next(123) * msgs.Length];

        for(int i = ConstantProvider.Next(1); i < msgs.Length; i += ConstantProvider.Next(3)) {
            byte[] bytes = SerializeMessage(msgs[i]);
            // Each message's slot starts at i times its own serialized length, so the slots line
            // up only while every message serializes to the same length.
            System.Array.Copy(bytes, ConstantProvider.Next(1), result, i * bytes.Length, bytes.Length);
        }

        return result;

    }//<--------END SerializeMessages------------------------

}//<---------------END IM_cleansed--------------
