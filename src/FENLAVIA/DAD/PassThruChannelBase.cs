/*
 * Wraps one J2534 pass-thru channel: it builds outgoing frames, sends and reads them through
 * function pointers on PassThruLoader.Instance, and picks values out of the replies. The channel
 * id, device id, flags, protocol id and the Messages array all live on the AdapterSession
 * singleton, so every instance works on the same channel and buffers, while the periodic message
 * id and IsEnabled are kept per instance. BuildCanMessage and BuildIsoMessage fill the slot of
 * Messages that SendMessage logs and StartPeriodicMessage registers, so a build must come right
 * before its send. Reads fill Messages, CollectFrames and HasMatchingFrame scan them at an offset
 * chosen from the protocol id, and the PID queries call CreateMapping before each CollectFrames.
 * Configuration and ioctl calls marshal their arguments into unmanaged memory and free it after
 * the call, and Close and Reset stop the periodic message before handing off to
 * ConnectionController.
 */
using System;
using System.Collections.Generic;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.J2534.Objects;

namespace FENLAVIA.DAD;

internal partial class PassThruChannelBase
{
    protected const uint ShortTimeoutMs = 250;

    protected const uint LongTimeoutMs = 1250;

    protected const int BufferSize = 512;

    protected const int MaxFrameCount = 241;

    /// <summary>
    /// Per-instance arrays sized in the constructor, unlike Messages, which is shared through
    /// AdapterSession.
    /// </summary>
    protected uint[] FilterIds;

    protected uint[] MessageIds;

    /// <summary>
    /// Three per-instance messages, all built in the constructor with the same size argument; the
    /// build, send and read methods here work on Messages instead.
    /// </summary>
    protected PASSTHRU_MSG RequestMessage;

    protected PASSTHRU_MSG ResponseMessage;

    protected PASSTHRU_MSG WorkMessage;

    protected byte[] PayloadBuffer;

    protected const int RetryLimit = 10;

    protected const int ProtocolNone = 0;

    protected const int FlagClear = 0;

    protected const int FlagSet = 1;

    protected const int FlagTrue = 1;

    /// <summary>
    /// Kept on the instance rather than on AdapterSession, so channel objects can differ in this
    /// flag even though they share one channel id.
    /// </summary>
    private bool isEnabled;

    /// <summary>
    /// Tracked per instance although ChannelId is shared, so StopPeriodicMessage on one instance
    /// does nothing about a periodic message another instance started.
    /// </summary>
    private uint periodicMessageId;

    /// <summary>
    /// These properties hold no state of their own; they read and write fields of the
    /// AdapterSession singleton. Every channel instance therefore shares one message array, channel
    /// id, flag set and protocol id, and a change made through one is seen by all. ProtocolId is
    /// stored in protocolId, which is also the field the read and send methods log.
    /// </summary>
    protected PASSTHRU_MSG[] Messages
    {
        get
        {
            return AdapterSession.Instance.Messages;
        }
        set
        {
            AdapterSession.Instance.Messages = value;
        }
    }

    protected uint ChannelId
    {
        get
        {
            return AdapterSession.Instance.channelId;
        }
        set
        {
            AdapterSession.Instance.channelId = value;
        }
    }

    protected uint TxFlags
    {
        get
        {
            return AdapterSession.Instance.txFlags;
        }
        set
        {
            AdapterSession.Instance.txFlags = value;
        }
    }

    protected uint ProtocolId
    {
        get
        {
            return AdapterSession.Instance.protocolId;
        }
        set
        {
            AdapterSession.Instance.protocolId = value;
        }
    }

    internal uint ConnectFlags
    {
        get
        {
            return AdapterSession.Instance.connectFlags;
        }
        set
        {
            AdapterSession.Instance.connectFlags = value;
        }
    }

    internal bool IsEnabled
    {
        get
        {
            return isEnabled;
        }
        set
        {
            isEnabled = value;
        }
    }

    private uint PeriodicMessageId
    {
        get
        {
            return periodicMessageId;
        }
        set
        {
            periodicMessageId = value;
        }
    }

    /// <summary>
    /// Read-only here; StopPeriodicMessage treats uint.MaxValue as no open device and returns
    /// early.
    /// </summary>
    internal uint DeviceId => AdapterSession.Instance.deviceId;

    /// <summary>
    /// * Default constructor
    /// </summary>
    internal PassThruChannelBase()
    {
        // Sizes are read from ConstantProvider each time an instance is built.
        FilterIds = new uint[ConstantProvider.GetValue(6)];
        
        RequestMessage = new PASSTHRU_MSG(ConstantProvider.GetValue(72));
        
        ResponseMessage = new PASSTHRU_MSG(ConstantProvider.GetValue(72));
        
        WorkMessage = new PASSTHRU_MSG(ConstantProvider.GetValue(72));
        
        MessageIds = new uint[ConstantProvider.GetValue(20)];
        // uint.MaxValue marks that no periodic message is running; StartPeriodicMessage and
        // StopPeriodicMessage test for this value.
        PeriodicMessageId = uint.MaxValue;
        // IsEnabled starts from a comparison of a provider constant with zero rather than from a
        // literal.
        IsEnabled = ConstantProvider.GetValue(1) != 0;
    }

    /// <summary>
    /// Subtracts raw tick counts, so start must also come from DateTime.Now; a DateTime.UtcNow
    /// value would be off by the local UTC offset. At 10,000 ticks per millisecond, a start taken
    /// 1,500,000 ticks earlier gives 150.0. A change of the local clock between the two readings
    /// shifts the result and can make it negative.
    /// </summary>
    protected double ElapsedMilliseconds(DateTime start)
    {
        return new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalMilliseconds;
    }

    /// <summary>
    /// Forwards to the three-argument overload with AdapterSession.Instance.EffectiveTimeout, read
    /// at call time, so a later change of the session timeout affects the next mapping.
    /// </summary>
    internal virtual AutoMapping CreateMapping(int service, byte parameter)
    {
        return CreateMapping(service, parameter, AdapterSession.Instance.EffectiveTimeout);
    }

    protected internal virtual uint ReadMessages()
    {
        // In J2534 reads the count goes in as the number of messages asked for and comes back as
        // the number actually read; here the wait time is a fixed provider constant rather than a
        // parameter.
        uint count = (uint)ConstantProvider.GetValue(24);
        // count is passed by ref and afterwards bounds the logging loop, so the count written back
        // decides how many entries are logged and returned. Only the one compared result code
        // throws; every other result returns count as it stands.
        if (PassThruLoader.Instance.readMessagesFn(ChannelId, Messages, ref count, (uint)ConstantProvider.GetValue(74)) == ConstantProvider.GetValue(22))
        {
            // This overload throws a plain Exception while the timeout overload throws
            // InvalidOperationException, so a handler around both must catch the base type.
            throw new Exception(StringTable.GetString(28130));
        }

        // Each received message is logged with the same channel kind and the session protocol id
        // before the count is returned.
        for (int i = ConstantProvider.GetValue(1); i < count; i += ConstantProvider.GetValue(3))
        {
            DiagnosticLog.Instance.LogPassThruMessage((DiagnosticLog.ChannelKind)ConstantProvider.GetValue(1), AdapterSession.Instance.protocolId, Messages[i]);
        }

        return count;
    }

    /// <summary>
    /// Same as the parameterless read except that the caller's timeout is used and logged first,
    /// and failure raises InvalidOperationException. CollectFrames and HasMatchingFrame both read
    /// through this overload, so an override changes both scanners.
    /// </summary>
    protected internal virtual uint ReadMessages(uint timeout)
    {
        uint count = (uint)ConstantProvider.GetValue(24);
        // ProtocolId is cast to OperationKind only to tag the log line; the text is a table string
        // followed by the timeout.
        DiagnosticLog.Instance.LogStringMessage((DiagnosticLog.ChannelKind)ConstantProvider.GetValue(6), (ProtocolConstants.ResultCodes.OperationKind)ProtocolId, StringTable.GetString(26991) + timeout);
        if (PassThruLoader.Instance.readMessagesFn(ChannelId, Messages, ref count, timeout) == ConstantProvider.GetValue(22))
        {
            throw new InvalidOperationException(StringTable.GetString(26993));
        }

        for (int i = ConstantProvider.GetValue(1); i < count; i += ConstantProvider.GetValue(3))
        {
            DiagnosticLog.Instance.LogPassThruMessage((DiagnosticLog.ChannelKind)ConstantProvider.GetValue(1), AdapterSession.Instance.protocolId, Messages[i]);
        }

        return count;
    }

    /// <summary>
    /// Sends from the Messages array and returns the raw driver code; count is the number of
    /// messages asked to send and, in J2534 writes, comes back as the number sent.
    /// </summary>
    protected internal int SendMessage(ref uint count, uint timeout)
    {
        // Only the slot the Build methods fill is logged, whatever count holds.
        DiagnosticLog.Instance.LogPassThruMessage((DiagnosticLog.ChannelKind)ConstantProvider.GetValue(3), AdapterSession.Instance.protocolId, Messages[ConstantProvider.GetValue(1)]);
        J2534Result result = new J2534Result((uint)PassThruLoader.Instance.writeMessagesFn(ChannelId, Messages, ref count, timeout));
        // Only the one compared result code raises; any other non-success code is returned for the
        // caller to check.
        if ((int)result.ErrCode == ConstantProvider.GetValue(22))
        {
            throw new InvalidOperationException(StringTable.GetString(26928));
        }

        return (int)result.ErrCode;
    }

    /// <summary>
    /// Reads replies with the given timeout and copies a decoded value out of each matching frame
    /// into values, in arrival order. count is both in and out: on entry it caps how many values
    /// are stored, so it must not exceed values.Length; on return it holds the number found. The
    /// result is one provider constant when nothing matched and another when at least one value was
    /// stored, the same pair HasMatchingFrame returns.
    /// </summary>
    protected internal virtual uint CollectFrames(short serviceId, short parameterId, short valueSize, uint[] values, ref short count,
        short timeout)
    {
        short found = (short)ConstantProvider.GetValue(1);
        // Position of the response service byte, which depends on the current protocol id.
        short offset = GetResponseServiceOffset();
        uint received = ReadMessages((uint)timeout);
        short index = (short)ConstantProvider.GetValue(1);
        // Stops at the end of the messages read or once count values are stored, whichever comes
        // first.
        while (index < (int)received && found < count)
        {
            // A frame matches when it is longer than the offset, its service byte equals serviceId
            // plus a fixed constant and the following byte equals parameterId; other frames are
            // skipped without any error.
            if (Messages[index].DataSize > offset && Messages[index].Data[offset] == (byte)serviceId + ConstantProvider.GetValue(19) && Messages[index].Data[offset + ConstantProvider.GetValue(3)] == parameterId)
            {
                // The value starts a fixed distance past the service byte and is valueSize bytes
                // wide, decoded with the first byte most significant.
                values[found] = DecodeBigEndian(valueSize, Messages[index].Data, offset + ConstantProvider.GetValue(6));
                found = (short)(found + ConstantProvider.GetValue(3));
            }

            index = (short)(index + ConstantProvider.GetValue(3));
        }

        // Overwrites the caller's capacity with the number of matches.
        count = found;
        if (found == 0)
        {
            return (uint)ConstantProvider.GetValue(3);
        }

        return (uint)ConstantProvider.GetValue(1);
    }

    /// <summary>
    /// Makes up to two request-and-collect rounds, each preceded by CreateMapping, and succeeds
    /// when more than a threshold of values came back and the first is non-zero. A second round is
    /// made only when the first returned status zero; any other status ends the probe. Failure
    /// returns the same provider constant that QuerySupportedPids uses.
    /// </summary>
    private uint ProbeSupportedPids()
    {
        uint status;
        uint[] values = new uint[ConstantProvider.GetValue(8)];
        CreateMapping(ConstantProvider.GetValue(3), (byte)ConstantProvider.GetValue(1));
        // count starts as the full array length, but after the first round it holds the number
        // found and is not reset, so the second round can store at most that many values. Values
        // from the first round also stay in the array.
        short count = (short)values.Length;
        status = CollectFrames((short)ConstantProvider.GetValue(3), (short)ConstantProvider.GetValue(1), (short)ConstantProvider.GetValue(8), values, ref count,
            (short)ConstantProvider.GetValue(143));
        // The first stored value must be non-zero, so a matching reply that decodes to zero still
        // counts as failure.
        if (count > ConstantProvider.GetValue(1) && values[ConstantProvider.GetValue(1)] != 0u)
        {
            return status;
        }

        if (status == 0u)
        {
            CreateMapping(ConstantProvider.GetValue(3), (byte)ConstantProvider.GetValue(1));
            status = CollectFrames((short)ConstantProvider.GetValue(3), (short)ConstantProvider.GetValue(1), (short)ConstantProvider.GetValue(8), values, ref count,
                (short)ConstantProvider.GetValue(143));
            if (count > ConstantProvider.GetValue(1) && values[ConstantProvider.GetValue(1)] != 0u)
            {
                return status;
            }
        }

        return (uint)ConstantProvider.GetValue(21);
    }

    /// <summary>
    /// One request-and-collect round with the caller's timeout, on a smaller array than
    /// ProbeSupportedPids. The timeout is cast to short and then to uint in ReadMessages, so values
    /// above 32767 wrap: 40000 becomes -25536 and then 4294941760.
    /// </summary>
    protected internal virtual uint QuerySupportedPids(int timeout)
    {
        uint[] values = new uint[ConstantProvider.GetValue(6)];
        short count = (short)ConstantProvider.GetValue(6);
        CreateMapping(ConstantProvider.GetValue(3), (byte)ConstantProvider.GetValue(1));
        // The count and value checks run only when CollectFrames returned zero, through
        // short-circuit evaluation.
        if (CollectFrames((short)ConstantProvider.GetValue(3), (short)ConstantProvider.GetValue(1), (short)ConstantProvider.GetValue(8), values, ref count,
                (short)timeout) == 0u
            && count > ConstantProvider.GetValue(1) && values[ConstantProvider.GetValue(1)] != 0u)
        {
            return (uint)ConstantProvider.GetValue(1);
        }

        return (uint)ConstantProvider.GetValue(21);
    }

    /// <summary>
    /// Returns the list itself, not a copy, when the connection protocol passes the range test
    /// below; otherwise builds a new list holding, for each item, a single-byte array with that
    /// item's byte at a fixed index. The protocol id here comes from ConnectionController.Instance,
    /// not from the AdapterSession value the rest of this class uses, so the two can disagree.
    /// </summary>
    protected internal IList<byte[]> CloneBuffers(IList<byte[]> buffers)
    {
        ProtocolConstants.ResultCodes.OperationKind kind = (ProtocolConstants.ResultCodes.OperationKind)ConnectionController.Instance.ProtocolId;
        // Each unsigned comparison is a range test: subtracting the lower bound and casting to
        // uint makes ids below the bound wrap to huge values, so one comparison checks both ends.
        // The pass-through case needs the id outside the first range and inside the second;
        // ExtractPayload uses the identical test and must stay in step.
        if ((uint)((int)(uint)kind - ConstantProvider.GetValue(3)) > (uint)ConstantProvider.GetValue(7)
            && (uint)((int)(uint)kind - ConstantProvider.GetValue(9)) <= (uint)ConstantProvider.GetValue(3))
        {
            return buffers;
        }

        List<byte[]> list = new List<byte[]>();
        // foreach on a null list throws NullReferenceException here, whereas the pass-through
        // branch hands null back unchanged.
        foreach (byte[] item in buffers)
        {
            byte[] copy = new byte[ConstantProvider.GetValue(3)];
            copy[ConstantProvider.GetValue(1)] = item[ConstantProvider.GetValue(1)];
            list.Add(copy);
        }

        return list;
    }

    /// <summary>
    /// Copies payload bytes of a received message into a new array: two bytes when the CloneBuffers
    /// range test holds, one byte otherwise. The byte positions are fixed and DataSize is not
    /// consulted.
    /// </summary>
    protected internal byte[] ExtractPayload(PASSTHRU_MSG message)
    {
        ProtocolConstants.ResultCodes.OperationKind kind = (ProtocolConstants.ResultCodes.OperationKind)ConnectionController.Instance.ProtocolId;
        if ((uint)((int)(uint)kind - ConstantProvider.GetValue(3)) > (uint)ConstantProvider.GetValue(7)
            && (uint)((int)(uint)kind - ConstantProvider.GetValue(9)) <= (uint)ConstantProvider.GetValue(3))
        {
            byte[] twoBytes = new byte[ConstantProvider.GetValue(6)];
            twoBytes[ConstantProvider.GetValue(1)] = message.Data[ConstantProvider.GetValue(6)];
            twoBytes[ConstantProvider.GetValue(3)] = message.Data[ConstantProvider.GetValue(7)];
            return twoBytes;
        }

        byte[] oneByte = new byte[ConstantProvider.GetValue(3)];
        oneByte[ConstantProvider.GetValue(1)] = message.Data[ConstantProvider.GetValue(6)];
        return oneByte;
    }

    /// <summary>
    /// Registers one periodic message on the shared channel, built by BuildIsoMessage into the
    /// Messages slot, and returns the raw driver status. Because the build overwrites that slot,
    /// anything prepared there for SendMessage is lost.
    /// </summary>
    protected internal uint StartPeriodicMessage()
    {
        uint messageId = (uint)ConstantProvider.GetValue(1);
        // An earlier periodic message of this instance is stopped first so its id is not
        // overwritten while it is still running.
        if (PeriodicMessageId != uint.MaxValue)
        {
            StopPeriodicMessage();
        }

        // The same argument-free ioctl that StopPeriodicMessage sends after stopping, issued here
        // before the new message is built.
        PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.GetValue(22), IntPtr.Zero, IntPtr.Zero);
        // The data bytes after the first are all one constant and the length is fixed; the
        // protocol-specific layout is chosen inside BuildIsoMessage from the current ProtocolId.
        BuildIsoMessage(ConstantProvider.GetValue(6), (byte)ConstantProvider.GetValue(3), (byte)ConstantProvider.GetValue(1), (byte)ConstantProvider.GetValue(1), (byte)ConstantProvider.GetValue(1), (byte)ConstantProvider.GetValue(1), (byte)ConstantProvider.GetValue(1),
            (byte)ConstantProvider.GetValue(1));
        PASSTHRU_MSG message = Messages[ConstantProvider.GetValue(1)];
        // messageId is passed by ref. The value written back becomes PeriodicMessageId only when the
        // call returns zero; on any other result PeriodicMessageId keeps its previous value.
        int status = PassThruLoader.Instance.startPeriodicMsgFn(ChannelId, ref message, ref messageId, (uint)ConstantProvider.GetValue(144));
        if (status == 0)
        {
            PeriodicMessageId = messageId;
        }

        return (uint)status;
    }

    /// <summary>
    /// Does nothing unless a device, a channel and a periodic message id are all set, so repeated
    /// calls after a successful stop return at once. On success the id is cleared; on failure it is
    /// kept, so a later call tries the same id again.
    /// </summary>
    protected internal void StopPeriodicMessage()
    {
        if (DeviceId == uint.MaxValue)
        {
            return;
        }

        if (ChannelId == uint.MaxValue)
        {
            return;
        }

        if (PeriodicMessageId == uint.MaxValue)
        {
            return;
        }

        // Waits before the stop call and again after it on either branch; the waits are provider
        // constants in milliseconds, as Thread.Sleep takes.
        System.Threading.Thread.Sleep(ConstantProvider.GetValue(24));
        if (PassThruLoader.Instance.stopPeriodicMsgFn(ChannelId, PeriodicMessageId) == 0)
        {
            PeriodicMessageId = uint.MaxValue;
            System.Threading.Thread.Sleep(ConstantProvider.GetValue(50));
        }
        else
        {
            System.Threading.Thread.Sleep(ConstantProvider.GetValue(50));
        }

        // Runs whenever the guards passed, whether the stop succeeded or not.
        PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.GetValue(22), IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Sends one ioctl whose input and output are SBYTE_ARRAY structures pointing at pinned managed
    /// arrays, then stores two reply bytes on AdapterSession.Instance.Buffer rather than returning
    /// them. The return value is the driver status of that main ioctl; the two follow-up ioctls
    /// have their results ignored. The structures live in HGlobal blocks that the finally block
    /// frees.
    /// </summary>
    protected internal uint InvokeIoctl()
    {
        SBYTE_ARRAY output = default(SBYTE_ARRAY);
        System.Runtime.InteropServices.GCHandle requestHandle = default(System.Runtime.InteropServices.GCHandle);
        System.Runtime.InteropServices.GCHandle replyHandle = default(System.Runtime.InteropServices.GCHandle);
        uint status = 0;
        uint result = 0;
        IntPtr inputPtr = IntPtr.Zero;
        IntPtr outputPtr = IntPtr.Zero;
        try
        {
            // Both arrays share one provider length; only the first request byte is set, and
            // input.NumOfBytes tells the driver how many request bytes to read.
            byte[] request = new byte[ConstantProvider.GetValue(13)];
            byte[] reply = new byte[ConstantProvider.GetValue(13)];
            SBYTE_ARRAY input = default(SBYTE_ARRAY);
            request[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(145);
            input.NumOfBytes = (uint)ConstantProvider.GetValue(3);
            // NumOfBytes gets the same constant as reply's length, so change both together.
            output.NumOfBytes = (uint)ConstantProvider.GetValue(13);
            // Pinning keeps the arrays at a fixed address while the driver reads and writes them
            // through BytePtr; the structures themselves are copied into unmanaged memory by
            // StructureToPtr.
            requestHandle = System.Runtime.InteropServices.GCHandle.Alloc(request, (System.Runtime.InteropServices.GCHandleType)ConstantProvider.GetValue(7));
            input.BytePtr = requestHandle.AddrOfPinnedObject();
            inputPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(input));
            System.Runtime.InteropServices.Marshal.StructureToPtr(input, inputPtr, ConstantProvider.GetValue(3) != 0);
            replyHandle = System.Runtime.InteropServices.GCHandle.Alloc(reply, (System.Runtime.InteropServices.GCHandleType)ConstantProvider.GetValue(7));
            output.BytePtr = replyHandle.AddrOfPinnedObject();
            outputPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(output));
            System.Runtime.InteropServices.Marshal.StructureToPtr(output, outputPtr, ConstantProvider.GetValue(3) != 0);
            byte[] logged = new byte[ConstantProvider.GetValue(3)];
            logged[ConstantProvider.GetValue(1)] = request[ConstantProvider.GetValue(1)];
            // Only the one request byte that was set is logged.
            DiagnosticLog.Instance.LogRawBytes((DiagnosticLog.ChannelKind)ConstantProvider.GetValue(3), AdapterSession.Instance.protocolId, logged);
            status = (uint)PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.GetValue(8), inputPtr, outputPtr);
            byte[] buffer = new byte[ConstantProvider.GetValue(6)];
            // The reply is read back through the handle target, which is the array the driver
            // wrote, and its two bytes are stored in swapped order.
            buffer[ConstantProvider.GetValue(1)] = ((byte[])replyHandle.Target)[ConstantProvider.GetValue(3)];
            buffer[ConstantProvider.GetValue(3)] = ((byte[])replyHandle.Target)[ConstantProvider.GetValue(1)];
            AdapterSession.Instance.Buffer = buffer;
            // The handles have to stay allocated until the ioctl and the reads above have
            // finished, since BytePtr points into the pinned arrays.
            requestHandle.Free();
            replyHandle.Free();
            PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.GetValue(21), IntPtr.Zero, IntPtr.Zero);
            PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.GetValue(22), IntPtr.Zero, IntPtr.Zero);
            // result is assigned only after every call above completes; an exception propagates
            // once the finally block has freed the unmanaged blocks.
            result = status;
        }
        finally
        {
            // A block that was never allocated still holds IntPtr.Zero and is skipped.
            if (outputPtr != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(outputPtr);
            }

            if (inputPtr != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(inputPtr);
            }
        }

        return result;
    }

    /// <summary>
    /// Chooses where the service byte of a reply sits from the shared protocol id: two protocol
    /// values have their own offsets and every other value gets a default. Both frame scanners
    /// depend on it, and an override changes both.
    /// </summary>
    protected internal virtual short GetResponseServiceOffset()
    {
        uint protocol = ProtocolId;
        if ((int)protocol == ConstantProvider.GetValue(9))
        {
            return (short)ConstantProvider.GetValue(9);
        }

        if ((int)protocol == ConstantProvider.GetValue(5))
        {
            return (short)ConstantProvider.GetValue(8);
        }

        return (short)ConstantProvider.GetValue(7);
    }

    /// <summary>
    /// Delegates with a provider constant turned into the flag, so the default framing depends on
    /// that constant rather than on a literal.
    /// </summary>
    protected internal virtual short GetPayloadOffset()
    {
        return GetPayloadOffset(ConstantProvider.GetValue(1) != 0);
    }

    /// <summary>
    /// Only one protocol value distinguishes extended from normal framing. Another value always
    /// gets the same offset as the extended case, and all remaining values get the same offset as
    /// the non-extended case.
    /// </summary>
    protected internal virtual short GetPayloadOffset(bool extended)
    {
        uint protocol = ProtocolId;
        if ((int)protocol == ConstantProvider.GetValue(8))
        {
            if (!extended)
            {
                return (short)ConstantProvider.GetValue(9);
            }

            return (short)ConstantProvider.GetValue(5);
        }

        if ((int)protocol == ConstantProvider.GetValue(5))
        {
            return (short)ConstantProvider.GetValue(5);
        }

        return (short)ConstantProvider.GetValue(9);
    }

    /// <summary>
    /// Assembles a uint with the byte at offset as most significant, reading as many bytes as size
    /// selects. Any size outside the listed cases, including zero or negative, falls to the
    /// four-byte case, so data must hold four bytes from offset; no bounds check is made beyond the
    /// array's own.
    /// </summary>
    protected internal uint DecodeBigEndian(short size, byte[] data, int offset)
    {
        switch (size - ConstantProvider.GetValue(3))
        {
            case 0:
                return data[offset];
            case 1:
                return (uint)data[offset] << ConstantProvider.GetValue(22) | data[offset + ConstantProvider.GetValue(3)];
            case 2:
                return (uint)data[offset] << ConstantProvider.GetValue(18) | (uint)data[offset + ConstantProvider.GetValue(3)] << ConstantProvider.GetValue(22) |
                       data[offset + ConstantProvider.GetValue(6)];
            default:
                return (uint)data[offset] << ConstantProvider.GetValue(45) | (uint)data[offset + ConstantProvider.GetValue(3)] << ConstantProvider.GetValue(18) | (uint)data[offset + ConstantProvider.GetValue(6)] << ConstantProvider.GetValue(22) |
                       data[offset + ConstantProvider.GetValue(7)];
        }
    }

    /// <summary>
    /// Sets one configuration value on the shared channel by wrapping a single SCONFIG in an
    /// SCONFIG_LIST, both copied into HGlobal memory for the ioctl.
    /// </summary>
    protected internal uint SetConfigParameter(int parameter, uint value)
    {
        SCONFIG config = default(SCONFIG);
        SCONFIG_LIST configList = default(SCONFIG_LIST);
        config.Parameter = (uint)parameter;
        uint result;
        IntPtr configPtr=default, listPtr=default;
        
        config.Value = value;
        configList.NumOfParams = (uint)ConstantProvider.GetValue(3);
        configPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(config));
        System.Runtime.InteropServices.Marshal.StructureToPtr(config, configPtr, ConstantProvider.GetValue(3) != 0);
        // The list holds a pointer to the unmanaged copy of config, not to the managed struct, so
        // config must be marshalled before the list.
        configList.ConfigPtr = configPtr;
        listPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(configList));
        System.Runtime.InteropServices.Marshal.StructureToPtr(configList, listPtr, ConstantProvider.GetValue(3) != 0);
        // ConfigPtr points into configPtr, so it may only be freed after this call. Both blocks are
        // released afterwards, and the raw ioctl result is passed through.
        result = (uint)PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.GetValue(6), listPtr, IntPtr.Zero);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(configPtr);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(listPtr);
        return result;
    }

    /// <summary>
    /// Reads with the given timeout and reports whether any received frame passes the test,
    /// returning at the first one. Return values are the same pair as CollectFrames: one constant
    /// on a match, another when none matched or nothing was read.
    /// </summary>
    protected internal uint HasMatchingFrame(short serviceId, short timeout)
    {
        uint received = default(uint);
        short index = default(short);
        short offset = GetResponseServiceOffset();
        received = ReadMessages((uint)timeout);
        index = (short)ConstantProvider.GetValue(1);
        while (index < received)
        {
            // The test needs DataSize to differ from the response offset and a fixed byte position
            // to hold a fixed value; the offset is not used to locate that byte.
            if ((long)Messages[index].DataSize != offset && Messages[index].Data[ConstantProvider.GetValue(5)] == ConstantProvider.GetValue(119))
            {
                return (uint)ConstantProvider.GetValue(1);
            }

            index += (short)ConstantProvider.GetValue(3);
        }

        return (uint)ConstantProvider.GetValue(3);
    }

    /// <summary>
    /// Writes a complete outgoing frame into the shared Messages slot from a header, a length and
    /// eight data bytes. A default layout is written first; four protocol values then rewrite parts
    /// of it, and any other protocol keeps the default. Bytes beyond DataSize are left over from
    /// earlier builds and are not cleared.
    /// </summary>
    protected void BuildCanMessage(short length, short header, byte data0, byte data1, byte data2, byte data3, byte data4, byte data5, byte data6, byte data7)
    {
        Messages[ConstantProvider.GetValue(1)].ProtocolID = ProtocolId;
        Messages[ConstantProvider.GetValue(1)].TxFlags = TxFlags;
        // length counts only the data bytes; DataSize adds a fixed header length to it.
        Messages[ConstantProvider.GetValue(1)].DataSize = (uint)(ConstantProvider.GetValue(8) + length);
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(146);
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(3)] = (byte)header;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(6)] = (byte)ConstantProvider.GetValue(147);
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(7)] = data0;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(8)] = data1;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(9)] = data2;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(5)] = data3;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(21)] = data4;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(22)] = data5;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(32)] = data6;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(20)] = data7;
        // Cases 1 and 3 only replace the first header byte.
        switch ((int)ProtocolId - ConstantProvider.GetValue(3))
        {
            case 1:
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(11);
                break;
            case 3:
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(148);
                break;
            // This layout has a fixed DataSize regardless of length, splits header over two bytes
            // with the shifted part first, and stores the length before the data. data7 is not
            // carried: its position is overwritten by data5.
            case 4:
                Messages[ConstantProvider.GetValue(1)].DataSize = (uint)ConstantProvider.GetValue(35);
                // The TxFlags bit test picks between two fixed leading byte pairs.
                if ((TxFlags & ConstantProvider.GetValue(75)) != 0)
                {
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(45);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(3)] = (byte)ConstantProvider.GetValue(149);
                }
                else
                {
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(1);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(3)] = (byte)ConstantProvider.GetValue(1);
                }

                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(6)] = (byte)(header >> ConstantProvider.GetValue(22));
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(7)] = (byte)header;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(8)] = (byte)length;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(9)] = data0;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(5)] = data1;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(21)] = data2;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(22)] = data3;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(32)] = data4;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(20)] = data5;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(48)] = data6;
                break;
            // Like case 4, but DataSize follows length again and all eight data bytes are kept.
            // When the flag bit is set, four fixed bytes replace the header entirely, so the
            // header argument is ignored; otherwise the header is split as in case 4.
            case 5:
            {
                Messages[ConstantProvider.GetValue(1)].TxFlags = TxFlags;
                Messages[ConstantProvider.GetValue(1)].DataSize = (uint)(ConstantProvider.GetValue(9) + length);
                if ((TxFlags & ConstantProvider.GetValue(75)) != 0)
                {
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(45);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(3)] = (byte)ConstantProvider.GetValue(150);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(6)] = (byte)ConstantProvider.GetValue(145);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(7)] = (byte)ConstantProvider.GetValue(147);
                }
                else
                {
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(1);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(3)] = (byte)ConstantProvider.GetValue(1);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(6)] = (byte)(header >> ConstantProvider.GetValue(22));
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(7)] = (byte)header;
                }

                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(8)] = data0;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(9)] = data1;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(5)] = data2;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(21)] = data3;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(22)] = data4;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(32)] = data5;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(20)] = data6;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(48)] = data7;
                break;
            }
        }
    }

    /// <summary>
    /// Same scheme as BuildCanMessage with seven data bytes and fixed header bytes instead of a
    /// header parameter; StartPeriodicMessage builds through it. Four protocol values rewrite the
    /// default layout.
    /// </summary>
    protected void BuildIsoMessage(int length, byte data0, byte data1, byte data2, byte data3, byte data4, byte data5, byte data6)
    {
        Messages[ConstantProvider.GetValue(1)].ProtocolID = ProtocolId;
        Messages[ConstantProvider.GetValue(1)].TxFlags = TxFlags;
        Messages[ConstantProvider.GetValue(1)].DataSize = (uint)(ConstantProvider.GetValue(7) + length);
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(151);
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(3)] = (byte)ConstantProvider.GetValue(152);
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(6)] = (byte)ConstantProvider.GetValue(147);
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(7)] = data0;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(8)] = data1;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(9)] = data2;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(5)] = data3;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(21)] = data4;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(22)] = data5;
        Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(32)] = data6;
        switch ((int)ProtocolId - ConstantProvider.GetValue(3))
        {
            case 1:
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(132);
                break;
            case 3:
                // This case encodes the length into the first header byte by adding it to a
                // constant.
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)(ConstantProvider.GetValue(153) + length);
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(3)] = (byte)ConstantProvider.GetValue(145);
                break;
            // Fixed DataSize, the length in its own byte and the data shifted one position on.
            // Both flag branches write four fixed leading bytes, and the flag-set four match those
            // of BuildCanMessage case 5.
            case 4:
                Messages[ConstantProvider.GetValue(1)].DataSize = (uint)ConstantProvider.GetValue(35);
                if ((TxFlags & ConstantProvider.GetValue(75)) != 0)
                {
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(45);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(3)] = (byte)ConstantProvider.GetValue(150);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(6)] = (byte)ConstantProvider.GetValue(145);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(7)] = (byte)ConstantProvider.GetValue(147);
                }
                else
                {
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(1);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(3)] = (byte)ConstantProvider.GetValue(1);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(6)] = (byte)ConstantProvider.GetValue(21);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(7)] = (byte)ConstantProvider.GetValue(154);
                }

                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(8)] = (byte)length;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(9)] = data0;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(5)] = data1;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(21)] = data2;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(22)] = data3;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(32)] = data4;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(20)] = data5;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(48)] = data6;
                break;
            // DataSize follows length again, and data starts one position earlier than in case 4
            // because no length byte is stored.
            case 5:
            {
                Messages[ConstantProvider.GetValue(1)].DataSize = (uint)(ConstantProvider.GetValue(8) + length);
                if ((TxFlags & ConstantProvider.GetValue(75)) != 0)
                {
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(45);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(3)] = (byte)ConstantProvider.GetValue(150);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(6)] = (byte)ConstantProvider.GetValue(145);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(7)] = (byte)ConstantProvider.GetValue(147);
                }
                else
                {
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(1)] = (byte)ConstantProvider.GetValue(1);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(3)] = (byte)ConstantProvider.GetValue(1);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(6)] = (byte)ConstantProvider.GetValue(21);
                    Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(7)] = (byte)ConstantProvider.GetValue(154);
                }

                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(8)] = data0;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(9)] = data1;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(5)] = data2;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(21)] = data3;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(22)] = data4;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(32)] = data5;
                Messages[ConstantProvider.GetValue(1)].Data[ConstantProvider.GetValue(20)] = data6;
                break;
            }
        }
    }

    internal void Close()
    {
        // The periodic message is stopped first because StopPeriodicMessage does nothing once
        // DeviceId or ChannelId holds uint.MaxValue.
        StopPeriodicMessage();
        // Runs even when StopPeriodicMessage returned early.
        ConnectionController.Instance.Shutdown();
    }

    internal void Reset()
    {
        // Same order as Close, so the periodic message is stopped while the handles are still
        // set.
        StopPeriodicMessage();
        // Unlike Close, calls ReleaseCurrent rather than Shutdown on the controller.
        ConnectionController.Instance.ReleaseCurrent();
    }

    internal ElroLio.IIMClean.DT_Com_Result GetLastResult()
    {
        // The result comes from ConnectionController.Instance, not from any state of this channel.
        return ConnectionController.Instance.GetResult();
    }
}
