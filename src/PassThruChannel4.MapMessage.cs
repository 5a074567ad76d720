/*
 * Opens a pass-through channel, sets up two message filters and checks the link by running a
 * mapping request, which it then serves through a send, poll and parse loop. Control runs from
 * TryConnect to OpenChannel and then StartFilter, which calls back into MapMessage; every
 * MapMessage overload ends in CollectMappings, which drives SendPayload and ReadMessagesUpTo.
 * These share ChannelId, ProtocolId, the reusable TxMessage and RxMessage structures, FilterIds
 * and the Messages buffer filled by each read. OpenChannel must succeed before any send or read,
 * because both use the ChannelId it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENLAVIA.DAD;
using FENLAVIA.DAD.DTObjects;

internal partial class PassThruChannel4 : PassThruChannelBase
{
    /// <summary>
    /// Explicit values fix the numeric form of each state.
    /// </summary>
    internal enum ConnectionState
    {
        Opening = 2,
        Open = 3,
        Closing = 4,
        Closed = 5
    }

    internal const int ApiVersion = 1;

    /// <summary>
    /// Timeout passed to every ReadMessagesUpTo call in CollectMappings; it also sets how close to
    /// the wait limit the loop may get before that limit is extended.
    /// </summary>
    private uint readTimeout = (uint)ConstantProvider.Next(11);

    /// <summary>
    /// Resend spacing; it is multiplied by the number of sends so far, so each resend moves the
    /// next one further out.
    /// </summary>
    private uint resendInterval = (uint)ConstantProvider.Next(330);

    /// <summary>
    /// Quiet time at or beyond this value stops any further resends.
    /// </summary>
    private uint resendWindow = (uint)ConstantProvider.Next(332);

    internal PassThruChannel4()
    {
    }

    /// <summary>
    /// Sets flags and protocol, then opens the channel; OpenChannel assigns ProtocolId again before
    /// it connects.
    /// </summary>
    internal override bool TryConnect()
    {
        ConnectionFlags = (uint)ConstantProvider.Next(1);
        ProtocolId = (uint)ConstantProvider.Next(6);
        if (OpenChannel() != 0)
        {
            // On failure the channel is disconnected and ChannelId is set to uint.MaxValue, so
            // later calls do not use the failed handle.
            PassThruSupport.Instance.DisconnectChannel(ChannelId);
            ChannelId = uint.MaxValue;
            return ConstantProvider.Next(1) != 0;
        }
        return ConstantProvider.Next(3) != 0;
    }

    /// <summary>
    /// The reconnect flag has no effect; both overloads take the same path.
    /// </summary>
    internal override bool TryConnect(bool reconnect)
    {
        return TryConnect();
    }

    internal override AutoMapping MapMessage(int service, byte identifier, uint timeout)
    {
        // Builds a zero-filled request of fixed length with the identifier placed at one index;
        // CollectMappings accepts only requests of exactly this length.
        byte[] request = new byte[ConstantProvider.Next(3)];
        request[ConstantProvider.Next(1)] = identifier;
        return CollectMappings(service, new List<byte>(request), new List<byte[]>(), timeout);
    }

    internal override AutoMapping MapMessageBytes(int service, IList<byte> request, uint timeout)
    {
        return CollectMappings(service, request, new List<byte[]>(), timeout);
    }

    internal override AutoMapping MapMessagePayloads(int service, byte identifier, IList<byte[]> payloads, uint timeout)
    {
        byte[] request = new byte[ConstantProvider.Next(3)];
        request[ConstantProvider.Next(1)] = identifier;
        return CollectMappings(service, new List<byte>(request), payloads, timeout);
    }

    internal override AutoMapping MapMessageBytesPayloads(int service, IList<byte> request, IList<byte[]> payloads, uint timeout)
    {
        return CollectMappings(service, request, payloads, timeout);
    }

    /// <summary>
    /// Returns the driver's connect status when it is nonzero, without setting up filters;
    /// otherwise it returns the result of StartFilter.
    /// </summary>
    private uint OpenChannel()
    {
        // Routed through a local so the channel id written by ConnectChannel can be stored back.
        uint channelId = ChannelId;
        ProtocolId = (uint)ConstantProvider.Next(3);
        uint result = (uint)PassThruSupport.Instance.ConnectChannel(DeviceHandle, ProtocolId, ConnectionFlags, (uint)ConstantProvider.Next(324), ref channelId);
        ChannelId = channelId;
        if (result != 0)
            return result;
        DeviceBridge.ResetSlot();

        // TxMessage and RxMessage are scratch structures: each filter overwrites their protocol,
        // flags, size and three data bytes before the call.
        MessageFlags = (uint)ConstantProvider.Next(1);
        TxMessage.ProtocolID = ProtocolId;
        TxMessage.TxFlags = MessageFlags;
        TxMessage.DataSize = (uint)ConstantProvider.Next(7);
        TxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
        TxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(320);
        TxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        RxMessage.ProtocolID = ProtocolId;
        RxMessage.TxFlags = MessageFlags;
        RxMessage.DataSize = (uint)ConstantProvider.Next(7);
        RxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
        RxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(150);
        RxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        // Starts the first filter with no flow-control message, storing its id in one FilterIds
        // slot.
        PassThruSupport.Instance.PassThruStartMsgFilterNoFlowControl(ChannelId, (uint)ConstantProvider.Next(3), ref TxMessage, ref RxMessage, IntPtr.Zero, ref FilterIds[ConstantProvider.Next(1)]);

        TxMessage.ProtocolID = ProtocolId;
        TxMessage.TxFlags = MessageFlags;
        TxMessage.DataSize = (uint)ConstantProvider.Next(7);
        TxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
        TxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(77);
        TxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        RxMessage.ProtocolID = ProtocolId;
        RxMessage.TxFlags = MessageFlags;
        RxMessage.DataSize = (uint)ConstantProvider.Next(7);
        RxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
        RxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(145);
        RxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        // The second filter reuses the same two structures with different bytes and stores its id
        // in another FilterIds slot.
        PassThruSupport.Instance.PassThruStartMsgFilterNoFlowControl(ChannelId, (uint)ConstantProvider.Next(3), ref TxMessage, ref RxMessage, IntPtr.Zero, ref FilterIds[ConstantProvider.Next(3)]);

        // Two ioctls with no input or output run before the link check in StartFilter.
        PassThruSupport.Instance.PassThruIoctl(ChannelId, (uint)ConstantProvider.Next(21), IntPtr.Zero, IntPtr.Zero);
        PassThruSupport.Instance.PassThruIoctl(ChannelId, (uint)ConstantProvider.Next(22), IntPtr.Zero, IntPtr.Zero);
        result = StartFilter();
        return result;
    }

    internal uint SendPayload(int service, IList<byte> payload)
    {
        // Uses a fixed default timeout.
        return SendPayloadTimed(service, payload, (uint)ConstantProvider.Next(72));
    }

    internal uint SendPayloadTimed(int service, IList<byte> payload, uint timeout)
    {
        uint messageCount = (uint)ConstantProvider.Next(3);
        // Issues the same parameterless ioctl as OpenChannel before every send.
        PassThruSupport.Instance.PassThruIoctl(ChannelId, (uint)ConstantProvider.Next(22), IntPtr.Zero, IntPtr.Zero);
        // The payload is copied into a fixed-size buffer so the six data bytes read below exist
        // even when the payload is shorter.
        byte[] data = new byte[ConstantProvider.Next(22)];
        int index = ConstantProvider.Next(1);
        for (; index < payload.Count(); index += ConstantProvider.Next(3))
            data[index] = payload[index];
        // The unsigned cast checks a range in one comparison: a service below the lower bound
        // wraps to a huge uint and fails. Services in that range, or equal to either of two other
        // values, use the payload length unchanged; all others add a constant to it.
        if ((uint)(service - ConstantProvider.Next(7)) <= (uint)ConstantProvider.Next(3) || service == ConstantProvider.Next(21) || service == ConstantProvider.Next(20))
            FillFlowControlMessage(payload.Count, (byte)service, data[ConstantProvider.Next(1)], data[ConstantProvider.Next(3)], data[ConstantProvider.Next(6)], data[ConstantProvider.Next(7)], data[ConstantProvider.Next(8)], data[ConstantProvider.Next(9)]);
        else
            FillFlowControlMessage(payload.Count + ConstantProvider.Next(3), (byte)service, data[ConstantProvider.Next(1)], data[ConstantProvider.Next(3)], data[ConstantProvider.Next(6)], data[ConstantProvider.Next(7)], data[ConstantProvider.Next(8)], data[ConstantProvider.Next(9)]);
        // messageCount is passed by reference, so the API can update it.
        return (uint)ExecuteApi(ref messageCount, timeout);
    }

    protected internal override uint StartFilter()
    {
        // The channel counts as started only when a probe mapping returns more mappings than the
        // threshold.
        if (MapMessage(ConstantProvider.Next(3), (byte)ConstantProvider.Next(1)).MappingCount > ConstantProvider.Next(1))
            return (uint)ConstantProvider.Next(1);
        return (uint)ConstantProvider.Next(21);
    }

    protected internal override uint ReadMessagesUpTo(uint timeout)
    {
        DiagnosticLogger.Instance.LogStringMessage((DiagnosticLogger.ChannelKind)ConstantProvider.Next(6), (ProtocolConstants.StatusMapper.Phase)ProtocolId, StringTable.Lookup(23937) + timeout);
        // Sets how many messages the read may return; the driver replaces it with the number
        // actually read.
        uint count = (uint)ConstantProvider.Next(24);
        DateTime dateTime = DateTime.Now;
        int status = PassThruSupport.Instance.PassThruReadMsgs(ChannelId, Messages, ref count, timeout);
        string text = StringTable.Lookup(23878);
        DateTime now = DateTime.Now;
        // Time spent inside the read call is written to the console with the message count.
        TimeSpan timeSpan = new TimeSpan(now.Ticks - dateTime.Ticks);
        double totalMilliseconds = timeSpan.TotalMilliseconds;
        Console.WriteLine(text + totalMilliseconds + StringTable.Lookup(23849) + count);
        // One specific read status raises an exception; any other status returns count as the
        // driver left it.
        if (status == ConstantProvider.Next(22))
            throw new InvalidOperationException(StringTable.Lookup(24311));
        for (int i = ConstantProvider.Next(1); i < count; i += ConstantProvider.Next(3))
            DiagnosticLogger.Instance.LogPassThruMessage((DiagnosticLogger.ChannelKind)ConstantProvider.Next(1), J2534Session.Instance.ProtocolId, Messages[i]);
        return count;
    }

    private AutoMapping CollectMappings(int service, IList<byte> request, IList<byte[]> payloads, uint timeout)
    {
        // Works on a copy of the payload list, so the caller's list is not changed.
        payloads = CopyPayloads(payloads);
        // The instance is discarded; only its constructor runs.
        new EcuResultSource();
        StopMessageStream();
        uint waitLimit = J2534Session.Instance.EffectiveTimeout;
        uint maxWait = (uint)ConstantProvider.Next(56);
        uint received;
        // A request shorter than the required length yields an empty mapping, and a longer one
        // throws.
        if (request.Count() != ConstantProvider.Next(3))
        {
            if (request.Count() <= ConstantProvider.Next(3))
                return new AutoMapping();
            throw new ApplicationException(StringTable.Lookup(24179));
        }
        AutoMapping result = new AutoMapping(payloads, (byte)service, request[ConstantProvider.Next(1)]);
        // If the first send fails, the mapping is returned without any response parsed.
        if (SendPayload(service, request) != 0)
            return result;

        DateTime start = DateTime.Now;
        DateTime lastResponse = DateTime.Now;
        int sends = ConstantProvider.Next(3);
        // The loop has no other exit than these returns: too long without a response, total time
        // over the limit, or a quiet read with enabled mappings.
        while (true)
        {
            DateTime now = DateTime.Now;
            TimeSpan sinceResponse = new TimeSpan(now.Ticks - lastResponse.Ticks);
            double quietTime = sinceResponse.TotalMilliseconds;
            if (quietTime >= waitLimit)
                return result;
            if (ElapsedMilliseconds(start) > waitLimit)
                return result;
            // The cast to long keeps the product from overflowing uint.
            if (quietTime > sends * (long)resendInterval && quietTime < resendWindow)
            {
                SendPayload(service, request);
                sends += ConstantProvider.Next(3);
            }
            received = ReadMessagesUpTo(readTimeout);
            for (uint index = (uint)ConstantProvider.Next(1); index < received; index += (uint)ConstantProvider.Next(3))
                result.ParseResponse((byte)service, request[ConstantProvider.Next(1)], Messages[(int)index], ref lastResponse);
            // While responses are still pending, the wait limit grows by a fixed step, but only
            // below a multiple of the session timeout and below maxWait, and only when the quiet
            // time is within a few read timeouts of the limit.
            if (result.PendingCount > ConstantProvider.Next(1))
            {
                DateTime checkTime = DateTime.Now;
                TimeSpan pendingSpan = new TimeSpan(checkTime.Ticks - lastResponse.Ticks);
                double pendingQuiet = pendingSpan.TotalMilliseconds;
                if (waitLimit < (uint)(ConstantProvider.Next(7) * (int)J2534Session.Instance.EffectiveTimeout)
                    && waitLimit < maxWait
                    && waitLimit - readTimeout > (uint)ConstantProvider.Next(1)
                    && pendingQuiet > (uint)((int)waitLimit - ConstantProvider.Next(6) * (int)readTimeout))
                {
                    waitLimit += (uint)ConstantProvider.Next(203);
                }
            }
            else if (received <= (uint)ConstantProvider.Next(1) && result.MappingEnabled && result.HasAnyEnabledMapping())
            {
                received = ReadMessagesUpTo(readTimeout);
                if (received > (uint)ConstantProvider.Next(1))
                {
                    for (uint index = (uint)ConstantProvider.Next(1); index < received; index += (uint)ConstantProvider.Next(3))
                        result.ParseResponse((byte)service, request[ConstantProvider.Next(1)], Messages[(int)index], ref lastResponse);
                }
                else
                {
                    DiagnosticLogger.Instance.AddAutoMapping(result);
                    return result;
                }
            }
        }
    }
}
