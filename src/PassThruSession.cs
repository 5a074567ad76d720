/*
 * Opens a J2534 pass-through channel, installs receive filters on it, sends requests and gathers
 * the replies into AutoMapping results. TryConnect picks OpenStandardIdChannel or
 * OpenExtendedIdChannel. Both set ConnectionFlags and ProtocolId, then call OpenChannel.
 * OpenChannel routes on a flag bit to ConnectStandard or ConnectExtended and, after a successful
 * connect, runs StartFilter, which sends a request through MapMessage. Every Map* entry point ends
 * in ExecuteRequest, which sends through SubmitPayload and SendFrame and polls ReadMessagesUpTo
 * into the shared Messages buffer. ChannelId, MessageFlags, MessageIds, FilterIds and
 * ScratchBuffer come from the base class and carry state between these calls, so request methods
 * depend on a connect having set ChannelId first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElroLio.IIMClean;
using FENLAVIA.DAD;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.J2534.Objects;

/// <summary>
/// Builds on PassThruChannelBase. Uses its DeviceHandle, ChannelId, Messages and filter-id arrays
/// rather than holding its own channel state.
/// </summary>
internal class PassThruSession : PassThruChannelBase
{
    internal const int ModeRead = 2;
    internal const int ModeWrite = 1;
    /// <summary>
    /// Per-read wait that ExecuteRequest passes to ReadMessagesUpTo. It is also part of the
    /// timeout-extension test, so changing it shifts when extensions happen.
    /// </summary>
    private uint readTimeout = (uint)ConstantProvider.Next(11);
    internal PassThruSession()
    {
        // ConnectExtended uses this buffer as a tally indexed by a received data byte, then scans
        // it to decide which addresses get filters.
        ScratchBuffer = new byte[ConstantProvider.Next(73)];
    }

    internal override bool TryConnect()
    {
        // The parameterless overload takes its path from a constant, not from a caller.
        return TryConnect(ConstantProvider.Next(1) != 0);
    }

    /// <summary>
    /// The flag only chooses the connect path. OpenExtendedIdChannel forces the extended-addressing bit,
    /// OpenStandardIdChannel leaves it clear.
    /// </summary>
    internal override bool TryConnect(bool extendedIds)
    {
        if (extendedIds)
        {
            return OpenExtendedIdChannel();
        }
        else
        {
            return OpenStandardIdChannel();
        }
    }

    /// <summary>
    /// The request is a fresh, zero-filled byte array with the pid at one position. Its length is
    /// the same constant ExecuteRequest compares against, so the call takes the single-request path
    /// there.
    /// </summary>
    internal override AutoMapping MapMessage(int protocol, byte pid, uint timeout)
    {
        byte[] request = new byte[ConstantProvider.Next(3)];
        request[ConstantProvider.Next(1)] = pid;
        return ExecuteRequest(protocol, new List<byte>(request), new List<byte[]>(), timeout);
    }

    /// <summary>
    /// Forwards the caller's bytes unchanged with an empty payload list. The number of bytes
    /// decides which ExecuteRequest path runs.
    /// </summary>
    internal override AutoMapping MapMessageBytes(int protocol, IList<byte> command, uint timeout)
    {
        return ExecuteRequest(protocol, command, new List<byte[]>(), timeout);
    }

    /// <summary>
    /// Builds the same request shape as MapMessage but keeps the caller's payloads, which the
    /// single-request path hands to the AutoMapping constructor.
    /// </summary>
    internal override AutoMapping MapMessagePayloads(int protocol, byte pid, IList<byte[]> payloads, uint timeout)
    {
        byte[] request = new byte[ConstantProvider.Next(3)];
        request[ConstantProvider.Next(1)] = pid;
        return ExecuteRequest(protocol, new List<byte>(request), payloads, timeout);
    }

    internal override AutoMapping MapMessageBytesPayloads(int protocol, IList<byte> command, IList<byte[]> payloads, uint timeout)
    {
        return ExecuteRequest(protocol, command, payloads, timeout);
    }

    internal bool OpenStandardIdChannel()
    {
        // ConnectionFlags is overwritten rather than modified, so a bit left over from an earlier
        // extended open cannot send OpenChannel down the extended path.
        ConnectionFlags = (uint)ConstantProvider.Next(1);
        ProtocolId = (uint)ConstantProvider.Next(5);
        if (OpenChannel(ConnectionFlags) == 0)
        {
            return ConstantProvider.Next(3) != 0;
        }
        // OpenChannel can fail after a channel was already connected, for example in a filter step
        // or StartFilter. The disconnect releases that channel, and uint.MaxValue then marks
        // ChannelId as not connected.
        PassThruSupport.Instance.DisconnectChannel(ChannelId);
        ChannelId = uint.MaxValue;
        return ConstantProvider.Next(1) != 0;
    }

    internal bool OpenExtendedIdChannel()
    {
        ConnectionFlags = (uint)ConstantProvider.Next(1);
        ProtocolId = (uint)ConstantProvider.Next(5);
        // ORs in the same constant that OpenChannel masks and compares against, so this open
        // always reaches ConnectExtended.
        ConnectionFlags |= (uint)ConstantProvider.Next(73);
        if (OpenChannel(ConnectionFlags) == 0)
        {
            return ConstantProvider.Next(3) != 0;
        }
        PassThruSupport.Instance.DisconnectChannel(ChannelId);
        ChannelId = uint.MaxValue;
        return ConstantProvider.Next(1) != 0;
    }

    /// <summary>
    /// Connects with ProtocolId, applies two configuration parameters through an ioctl, then starts
    /// a series of flow-control filters. It returns the first non-zero status it meets, or the
    /// status of the last step.
    /// </summary>
    private uint ConnectStandard(uint flags)
    {
        PASSTHRU_MSG mask = new PASSTHRU_MSG(ConstantProvider.Next(70));
        PASSTHRU_MSG pattern = new PASSTHRU_MSG(ConstantProvider.Next(70));
        PASSTHRU_MSG flowControl = new PASSTHRU_MSG(ConstantProvider.Next(70));
        // A local is passed by ref and then copied back, so the id the driver writes ends up in
        // ChannelId.
        uint channel = ChannelId;
        uint response = (uint)PassThruSupport.Instance.ConnectChannel(DeviceHandle, ProtocolId, flags, (uint)ConstantProvider.Next(326), ref channel);
        ChannelId = channel;
        // A failed connect returns before MessageFlags or any filter is touched.
        if (response != 0)
        {
            return response;
        }
        MessageFlags = (uint)ConstantProvider.Next(19);

        mask.ProtocolID = ProtocolId;
        mask.TxFlags = MessageFlags;
        mask.DataSize = (uint)ConstantProvider.Next(8);
        mask.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(77);
        mask.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(77);
        mask.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(77);
        mask.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(77);

        pattern.ProtocolID = ProtocolId;
        pattern.TxFlags = MessageFlags;
        pattern.DataSize = (uint)ConstantProvider.Next(8);
        pattern.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
        pattern.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(1);
        pattern.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(21);
        pattern.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(300);

        flowControl.ProtocolID = ProtocolId;
        flowControl.TxFlags = MessageFlags;
        flowControl.DataSize = (uint)ConstantProvider.Next(8);
        flowControl.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
        flowControl.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(1);
        flowControl.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(21);
        flowControl.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(292);

        NativeMarshaler marshaler = new NativeMarshaler();
        marshaler.AllocateStructure(mask);
        marshaler.AllocateStructure(pattern);
        marshaler.AllocateStructure(flowControl);

        // Two parameter/value pairs go into unmanaged memory, with an SCONFIG_LIST pointing at
        // them. NumOfParams tells the driver how many entries to read, so it must not exceed the
        // array's length.
        SCONFIG[] config = new SCONFIG[ConstantProvider.Next(7)];
        config[ConstantProvider.Next(1)].Parameter = (uint)ConstantProvider.Next(129);
        config[ConstantProvider.Next(1)].Value = (uint)ConstantProvider.Next(9);
        config[ConstantProvider.Next(3)].Parameter = (uint)ConstantProvider.Next(160);
        config[ConstantProvider.Next(3)].Value = (uint)ConstantProvider.Next(325);
        SCONFIG_LIST configList = new SCONFIG_LIST();
        configList.NumOfParams = (uint)ConstantProvider.Next(6);
        configList.ConfigPtr = NativeMarshaler.AllocateArray(config);
        IntPtr listPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
        Marshal.StructureToPtr(configList, listPtr, ConstantProvider.Next(3) != 0);
        // The ioctl status is kept in response. A failure here makes the loop below start no
        // filters and becomes the method's result.
        response = (uint)PassThruSupport.Instance.PassThruIoctl(ChannelId, (uint)ConstantProvider.Next(6), listPtr, IntPtr.Zero);
        // Both unmanaged blocks stay alive until the ioctl returns and are freed right after it.
        // ConfigPtr is released with FreeHGlobal, so NativeMarshaler.AllocateArray must allocate
        // in a way FreeHGlobal can free.
        Marshal.FreeHGlobal(configList.ConfigPtr);
        Marshal.FreeHGlobal(listPtr);

        // Each pass steps the same data byte in the flow-control and pattern messages. That byte, masked,
        // also picks the MessageIds slot, so each filter gets its own id.
        while (flowControl.Data[ConstantProvider.Next(7)] < ConstantProvider.Next(300) && response == 0)
        {
            // The loop stops at the first filter call that returns non-zero, so later filters are
            // not started and that status is returned.
            response = (uint)PassThruSupport.Instance.PassThruStartMsgFilter(ChannelId, (uint)ConstantProvider.Next(7), ref mask, ref pattern, ref flowControl, ref MessageIds[flowControl.Data[ConstantProvider.Next(7)] & ConstantProvider.Next(17)]);
            flowControl.Data[ConstantProvider.Next(7)] += (byte)ConstantProvider.Next(3);
            pattern.Data[ConstantProvider.Next(7)] += (byte)ConstantProvider.Next(3);
        }
        return response;
    }

    /// <summary>
    /// Works in two phases. The probe phase connects on a constant protocol, starts a filter
    /// without flow control, sends a request and tallies replying addresses in ScratchBuffer. It
    /// then disconnects, reconnects with ProtocolId, configures the channel and starts one
    /// flow-control filter per tallied address.
    /// </summary>
    private uint ConnectExtended(uint flags)
    {
        PASSTHRU_MSG mask = new PASSTHRU_MSG(ConstantProvider.Next(70));
        PASSTHRU_MSG pattern = new PASSTHRU_MSG(ConstantProvider.Next(70));
        PASSTHRU_MSG flowControl = new PASSTHRU_MSG(ConstantProvider.Next(70));
        PASSTHRU_MSG[] received = new PASSTHRU_MSG[ConstantProvider.Next(3)];
        uint response, receivedCount;
        // Counts qualifying probe replies. If it is still at its start value after the probe, the
        // method gives up after having already closed the channel.
        int responders = ConstantProvider.Next(1);
        uint channel = ChannelId;
        response = (uint)PassThruSupport.Instance.ConnectChannel(DeviceHandle, (uint)ConstantProvider.Next(5), flags, (uint)ConstantProvider.Next(326), ref channel);
        ChannelId = channel;
        if (response != 0)
        {
            return response;
        }
        MessageFlags = (uint)ConstantProvider.Next(73);

        mask.ProtocolID = ProtocolId;
        mask.TxFlags = MessageFlags;
        mask.DataSize = (uint)ConstantProvider.Next(8);
        mask.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(77);
        mask.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(77);
        mask.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        mask.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(1);

        pattern.ProtocolID = ProtocolId;
        pattern.TxFlags = MessageFlags;
        pattern.DataSize = (uint)ConstantProvider.Next(8);
        pattern.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(45);
        pattern.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(147);
        pattern.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        pattern.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(1);

        PassThruSupport.Instance.PassThruStartMsgFilterNoFlowControl(ChannelId, (uint)ConstantProvider.Next(3), ref mask, ref pattern, IntPtr.Zero, ref FilterIds[ConstantProvider.Next(1)]);
        // ScratchBuffer is rewritten before the probe, so tallies from an earlier connect attempt
        // do not carry over into the address scan.
        ArrayHelper.FillStrided(ref ScratchBuffer, (byte)ConstantProvider.Next(1), ScratchBuffer.Length);
        // The probe request goes through ExecuteRequest. The loop below then reads whatever
        // further replies reach the channel.
        MapMessage(ConstantProvider.Next(3), (byte)ConstantProvider.Next(1));

        DateTime start = DateTime.Now;
        do
        {
            // PassThruReadMsgs writes back the number of messages it actually read, so the
            // requested count has to be reset before each call.
            receivedCount = (uint)ConstantProvider.Next(3);
            PassThruSupport.Instance.PassThruReadMsgs(ChannelId, received, ref receivedCount, (uint)ConstantProvider.Next(76));
            // A reply counts only if it has enough data and one byte matches a constant.
            if (receivedCount != 0 && received[ConstantProvider.Next(1)].DataSize > (uint)ConstantProvider.Next(9) && received[ConstantProvider.Next(1)].Data[ConstantProvider.Next(9)] == ConstantProvider.Next(64))
            {
                // The index byte can be anything from 0 to 255. ScratchBuffer needs a slot for
                // every value that can arrive here, or the increment throws
                // IndexOutOfRangeException.
                ScratchBuffer[received[ConstantProvider.Next(1)].Data[ConstantProvider.Next(7)]] += (byte)ConstantProvider.Next(3);
                responders += ConstantProvider.Next(3);
            }
            // Elapsed time is measured from before the first read. The loop ends on an empty read
            // or once J2534Session.ConnectTimeout is passed, whichever comes first.
            TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - start.Ticks);
            if (elapsed.TotalMilliseconds > J2534Session.ConnectTimeout)
            {
                break;
            }
        } while (receivedCount != 0);
        // The probe filter and channel are torn down before the real connection is made. ChannelId
        // holds uint.MaxValue in between.
        PassThruSupport.Instance.PassThruStopMsgFilter(ChannelId, FilterIds[ConstantProvider.Next(1)]);
        PassThruSupport.Instance.DisconnectChannel(ChannelId);
        ChannelId = uint.MaxValue;
        if (responders == 0)
        {
            return (uint)ConstantProvider.Next(3);
        }

        // The local still holds the old id. ConnectChannel overwrites it with the new channel's
        // id.
        response = (uint)PassThruSupport.Instance.ConnectChannel(DeviceHandle, ProtocolId, flags, (uint)ConstantProvider.Next(326), ref channel);
        ChannelId = channel;
        if (response != 0)
        {
            return response;
        }

        // Same unmanaged configuration pattern as ConnectStandard, here with three parameter
        // slots. NumOfParams has to stay within the array's length.
        SCONFIG[] config = new SCONFIG[ConstantProvider.Next(7)];
        config[ConstantProvider.Next(1)].Parameter = (uint)ConstantProvider.Next(24);
        config[ConstantProvider.Next(1)].Value = (uint)ConstantProvider.Next(9);
        config[ConstantProvider.Next(3)].Parameter = (uint)ConstantProvider.Next(119);
        config[ConstantProvider.Next(3)].Value = (uint)ConstantProvider.Next(9);
        config[ConstantProvider.Next(3)].Parameter = (uint)ConstantProvider.Next(160);
        config[ConstantProvider.Next(3)].Value = (uint)ConstantProvider.Next(325);
        SCONFIG_LIST configList = new SCONFIG_LIST();
        configList.NumOfParams = (uint)ConstantProvider.Next(7);
        configList.ConfigPtr = NativeMarshaler.AllocateArray(config);
        IntPtr listPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
        Marshal.StructureToPtr(configList, listPtr, ConstantProvider.Next(3) != 0);
        response = (uint)PassThruSupport.Instance.PassThruIoctl(ChannelId, (uint)ConstantProvider.Next(6), listPtr, IntPtr.Zero);
        Marshal.FreeHGlobal(configList.ConfigPtr);
        Marshal.FreeHGlobal(listPtr);
        // The new MessageFlags feeds the TxFlags of the real filters below. The earlier value
        // applied only to the probe filter and the probe request.
        MessageFlags = (uint)ConstantProvider.Next(327);

        // mask and pattern are reused from the probe. Every data position set during the probe is
        // written again here, so no probe value reaches the real filters.
        mask.ProtocolID = ProtocolId;
        mask.TxFlags = MessageFlags;
        mask.DataSize = (uint)ConstantProvider.Next(8);
        mask.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(77);
        mask.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(77);
        mask.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(77);
        mask.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(77);

        pattern.ProtocolID = ProtocolId;
        pattern.TxFlags = MessageFlags;
        pattern.DataSize = (uint)ConstantProvider.Next(8);
        pattern.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(45);
        pattern.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(147);
        pattern.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(145);
        pattern.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(1);

        flowControl.ProtocolID = ProtocolId;
        flowControl.TxFlags = MessageFlags;
        flowControl.DataSize = (uint)ConstantProvider.Next(8);
        flowControl.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(45);
        flowControl.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(147);
        flowControl.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        flowControl.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(145);

        int address = ConstantProvider.Next(1);
        // filterIndex advances only when a filter is started, so each responding address takes the
        // next MessageIds slot. The loop also stops at a constant limit. For example, replies
        // tallied at two addresses start two filters in consecutive slots.
        for (int filterIndex = ConstantProvider.Next(1); address < ScratchBuffer.Length && filterIndex < ConstantProvider.Next(20); address += ConstantProvider.Next(3))
        {
            if (ScratchBuffer[address] != 0)
            {
                // The responding address goes into different data positions of the pattern and
                // flow-control messages.
                pattern.Data[ConstantProvider.Next(7)] = (byte)address;
                flowControl.Data[ConstantProvider.Next(6)] = (byte)address;
                // Statuses from these filter starts are not folded into response. The method
                // returns the configuration ioctl's status.
                PassThruSupport.Instance.PassThruStartMsgFilter(ChannelId, (uint)ConstantProvider.Next(7), ref mask, ref pattern, ref flowControl, ref MessageIds[filterIndex++]);
            }
        }
        return response;
    }

    /// <summary>
    /// Reads up to a constant number of messages into Messages, logs the timeout, the elapsed time
    /// and the count, and logs each message read. Messages must have room for that many entries,
    /// since the driver fills the array directly.
    /// </summary>
    protected internal override uint ReadMessagesUpTo(uint timeout)
    {
        DiagnosticLogger.Instance.LogStringMessage((DiagnosticLogger.ChannelKind)ConstantProvider.Next(6), (ProtocolConstants.StatusMapper.Phase)ProtocolId, StringTable.Lookup(25418) + timeout.ToString());
        uint count = (uint)ConstantProvider.Next(24);
        DateTime start = DateTime.Now;
        // count is both input and output. On return it holds how many entries in Messages are
        // valid.
        int status = PassThruSupport.Instance.PassThruReadMsgs(ChannelId, Messages, ref count, timeout);
        TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - start.Ticks);
        Console.WriteLine(StringTable.Lookup(25387) + elapsed.TotalMilliseconds.ToString() + StringTable.Lookup(25830) + count.ToString());
        // Only this one status throws. Any other status falls through and returns whatever count
        // the driver wrote.
        if (status == ConstantProvider.Next(22))
        {
            throw new InvalidOperationException(StringTable.Lookup(25818));
        }
        for (int i = ConstantProvider.Next(1); i < count; i += ConstantProvider.Next(3))
        {
            DiagnosticLogger.Instance.LogPassThruMessage((DiagnosticLogger.ChannelKind)ConstantProvider.Next(1), J2534Session.Instance.ProtocolId, Messages[i]);
        }
        return count;
    }

    /// <summary>
    /// Tests the extended bit with a mask-and-compare, so the extended path runs only when every
    /// bit of that constant is set.
    /// </summary>
    private uint OpenChannel(uint flags)
    {
        uint response;
        if (((int)flags & ConstantProvider.Next(73)) == ConstantProvider.Next(73))
        {
            response = ConnectExtended(flags);
        }
        else
        {
            response = ConnectStandard(flags);
        }
        // StartFilter runs only after a successful connect, and its result becomes the method's
        // result. Any connect failure is replaced by one constant code, so callers never see the
        // driver's original status.
        if (response == 0)
        {
            response = StartFilter();
        }
        else
        {
            response = (uint)ConstantProvider.Next(22);
        }
        return response;
    }

    internal uint SubmitPayload(int protocol, IList<byte> command)
    {
        // Uses a constant timeout in place of any value the caller holds.
        return SendFrame(protocol, command, (uint)ConstantProvider.Next(11));
    }

    /// <summary>
    /// Copies the command into a fixed-size, zero-filled buffer, hands six of its bytes and a
    /// length to FillFlowControlMessage, then sends through ExecuteApi. A command longer than that
    /// buffer throws IndexOutOfRangeException in the copy loop.
    /// </summary>
    internal uint SendFrame(int protocol, IList<byte> command, uint timeout)
    {
        uint status = (uint)ConstantProvider.Next(3);
        PassThruSupport.Instance.PassThruIoctl(ChannelId, (uint)ConstantProvider.Next(22), IntPtr.Zero, IntPtr.Zero);
        byte[] payload = new byte[ConstantProvider.Next(22)];
        int i = ConstantProvider.Next(1);
        for (; i < command.Count(); i += ConstantProvider.Next(3))
        {
            payload[i] = command[i];
        }
        // Casting the difference to uint is a single-compare range test. It passes exactly when
        // protocol lies between the first constant and that constant plus the second. For example,
        // with bounds 5 and 2, protocol 6 gives 1 and passes, while protocol 4 wraps to
        // uint.MaxValue and fails. Two further protocol values also take this branch.
        if ((uint)(protocol - ConstantProvider.Next(7)) <= (uint)ConstantProvider.Next(3) || protocol == ConstantProvider.Next(21) || protocol == ConstantProvider.Next(20))
        {
            FillFlowControlMessage(command.Count, (byte)protocol, payload[ConstantProvider.Next(1)], payload[ConstantProvider.Next(3)], payload[ConstantProvider.Next(6)], payload[ConstantProvider.Next(7)], payload[ConstantProvider.Next(8)], payload[ConstantProvider.Next(9)]);
        }
        else
        {
            // Other protocols report a length larger than the command by a constant.
            FillFlowControlMessage(command.Count + ConstantProvider.Next(3), (byte)protocol, payload[ConstantProvider.Next(1)], payload[ConstantProvider.Next(3)], payload[ConstantProvider.Next(6)], payload[ConstantProvider.Next(7)], payload[ConstantProvider.Next(8)], payload[ConstantProvider.Next(9)]);
        }
        // status is passed by ref and may be changed by ExecuteApi, but only ExecuteApi's return
        // value becomes the result.
        return (uint)ExecuteApi(ref status, timeout);
    }

    protected internal override uint StartFilter()
    {
        // Success is judged only by how many mappings the single request produced, compared with a
        // constant.
        if (MapMessage(ConstantProvider.Next(3), (byte)ConstantProvider.Next(1)).MappingCount > ConstantProvider.Next(1))
        {
            return (uint)ConstantProvider.Next(1);
        }
        return (uint)ConstantProvider.Next(21);
    }

    /// <summary>
    /// Two modes, chosen by the command's length. A command of exactly the constant length is sent
    /// as one request and polled until replies go quiet. A longer command first probes each code
    /// through a recursive single-request call, then sends the whole command and feeds replies to
    /// ProcessFilterMessage. A shorter command returns an empty AutoMapping.
    /// </summary>
    private AutoMapping ExecuteRequest(int protocol, IList<byte> command, IList<byte[]> payloads, uint requestTimeout)
    {
        uint response;
        AutoMapping mapping;
        uint received, index;
        new EcuResultSource();
        StopMessageStream();
        // The polling window comes from the session's EffectiveTimeout. requestTimeout is only
        // forwarded to the recursive probe calls.
        uint timeout = J2534Session.Instance.EffectiveTimeout;
        // Upper bound on how far the single-request path may extend its timeout.
        uint maxTimeout = (uint)ConstantProvider.Next(93);
        // Counts consecutive empty reads on the single-request path.
        uint idleCount = (uint)ConstantProvider.Next(1);

        if (command.Count() != ConstantProvider.Next(3))
        {
            if (command.Count() <= ConstantProvider.Next(3))
            {
                return new AutoMapping();
            }
            mapping = new AutoMapping();
            PidEntry[] states = new PidEntry[command.Count()];
            for (int i = ConstantProvider.Next(1); i < states.Length; i += ConstantProvider.Next(3))
            {
                states[i] = Tables.CodeTable.GetEntry(command[i]);
                // Entries that neither need a probe nor are enabled are not probed and keep their
                // table state.
                if (!states[i].NeedsProbe && !states[i].IsEnabled)
                {
                    continue;
                }
                // The probe request has the same constant length that the check above compares
                // against, so the recursive call always takes the single-request path.
                byte[] single = new byte[ConstantProvider.Next(3)];
                single[ConstantProvider.Next(1)] = states[i].Id;
                EcuResultSource result = ExecuteRequest(protocol, single, payloads, requestTimeout).BuildComResponse();
                // A default or one specific CommResult counts as a usable reply. Any other result
                // falls to the else-if, where only entries that already have a DataLength survive.
                if (result.CommResult == default(DT_Com_Result) || (int)result.CommResult == ConstantProvider.Next(6))
                {
                    if (result.Data.Length != 0)
                    {
                        for (int j = ConstantProvider.Next(1); j < result.Data.Length; j += ConstantProvider.Next(3))
                        {
                            if (result.Data[j].Data.Length != 0 && ((EcuData)(object)result.Data[j]).CommResult == default(DT_Com_Result))
                            {
                                // The entry takes the length of the first successful data item as
                                // its DataLength and is marked enabled.
                                states[i].DataLength = (byte)result.Data[j].Data.Length;
                                states[i].IsEnabled = ConstantProvider.Next(1) != 0;
                                break;
                            }
                        }
                        // An entry still without a DataLength after a usable reply, or after a failed
                        // one, stops the whole request with FormatException.
                        if (states[i].DataLength == 0)
                        {
                            throw new FormatException(StringTable.Lookup(27197) + states[i].Id.ToString(StringTable.Lookup(27636)));
                        }
                    }
                }
                else if (states[i].DataLength == 0)
                {
                    throw new FormatException(StringTable.Lookup(27197) + states[i].Id.ToString(StringTable.Lookup(27636)));
                }
            }
            // The full command is sent once, after every entry has been probed or skipped.
            response = SubmitPayload(protocol, command);
            if (response == 0)
            {
                DateTime sendTime = DateTime.Now;
                // Polls until timeout has passed since the send. It returns early once the mapping
                // is enabled, has an enabled mapping and has no secondary mapping; otherwise it
                // returns whatever was gathered.
                while (new TimeSpan(DateTime.Now.Ticks - sendTime.Ticks).TotalMilliseconds < timeout)
                {
                    received = ReadMessagesUpTo(readTimeout);
                    for (index = (uint)ConstantProvider.Next(1); index < received; index += (uint)ConstantProvider.Next(3))
                    {
                        mapping.ProcessFilterMessage((byte)protocol, command.ToArray(), Messages[(int)index], states);
                    }
                    if (mapping.MappingEnabled && mapping.HasAnyEnabledMapping() && !mapping.HasAnySecondaryMapping())
                    {
                        return mapping;
                    }
                }
                return mapping;
            }
            // On a send failure, the status is logged and the mapping is returned without any
            // replies.
            DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(27635) + response.ToString());
            return mapping;
        }

        mapping = new AutoMapping(payloads, (byte)protocol, command[ConstantProvider.Next(1)]);
        response = SubmitPayload(protocol, command);
        if (response != 0)
        {
            return mapping;
        }
        // Two clocks run here. ParseResponse can move lastResponse forward, which keeps the loop
        // alive while replies arrive, while startTime caps the total time. For example, with
        // timeout 1000 and a reply at 900 ms, the loop condition would allow 1900 ms, but the
        // startTime check returns at 1000.
        DateTime startTime = DateTime.Now;
        DateTime lastResponse = DateTime.Now;
        while (new TimeSpan(DateTime.Now.Ticks - lastResponse.Ticks).TotalMilliseconds < timeout)
        {
            if (ElapsedMilliseconds(startTime) > timeout)
            {
                return mapping;
            }
            received = ReadMessagesUpTo(readTimeout);
            for (index = (uint)ConstantProvider.Next(1); index < received; index += (uint)ConstantProvider.Next(3))
            {
                mapping.ParseResponse((byte)protocol, command[ConstantProvider.Next(1)], Messages[(int)index], ref lastResponse);
            }
            // While replies are still pending, the idle logic is skipped. The timeout grows by a
            // constant only while it is below both a multiple of EffectiveTimeout and maxTimeout,
            // and the last reply is old enough. timeout - readTimeout is unsigned, so a
            // readTimeout larger than timeout wraps to a large value.
            if (mapping.PendingCount > ConstantProvider.Next(1))
            {
                double sinceResponse = new TimeSpan(DateTime.Now.Ticks - lastResponse.Ticks).TotalMilliseconds;
                if (timeout < (uint)(ConstantProvider.Next(7) * (int)J2534Session.Instance.EffectiveTimeout)
                    && timeout < maxTimeout
                    && timeout - readTimeout > (uint)ConstantProvider.Next(1)
                    && sinceResponse > (uint)((int)timeout - ConstantProvider.Next(6) * (int)readTimeout))
                {
                    timeout += (uint)ConstantProvider.Next(203);
                }
                continue;
            }
            // Any non-empty read resets the idle counter, so only consecutive empty reads count.
            if (received > (uint)ConstantProvider.Next(1))
            {
                idleCount = (uint)ConstantProvider.Next(1);
            }
            else
            {
                idleCount += (uint)ConstantProvider.Next(3);
                if (mapping.MappingEnabled)
                {
                    if (mapping.HasAnyEnabledMapping() && !mapping.HasAnySecondaryMapping())
                    {
                        // One extra read confirms that the mapping is complete. More data sends
                        // the loop around again, while an empty read is the only exit that
                        // registers the mapping with DiagnosticLogger.
                        received = ReadMessagesUpTo(readTimeout);
                        if (received > (uint)ConstantProvider.Next(1))
                        {
                            for (index = (uint)ConstantProvider.Next(1); index < received; index += (uint)ConstantProvider.Next(3))
                            {
                                mapping.ParseResponse((byte)protocol, command[ConstantProvider.Next(1)], Messages[(int)index], ref lastResponse);
                            }
                        }
                        else
                        {
                            DiagnosticLogger.Instance.AddAutoMapping(mapping);
                            return mapping;
                        }
                    }
                }
                else if (idleCount >= (uint)ConstantProvider.Next(6) && mapping.PendingCount == 0 && !mapping.HasAnySecondaryMapping())
                {
                    return mapping;
                }
            }
        }
        // Reached when no reply moved lastResponse within the timeout window.
        return mapping;
    }

    /// <summary>
    /// Members have explicit values, so anything that casts these enums to or from int depends on
    /// those numbers staying fixed.
    /// </summary>
    internal enum ChannelState : int
    {
        Connecting = 2,
        Connected = 4,
        Disconnecting = 5,
        Faulted = 6,
    }

    internal enum MessageFlag : int
    {
        Start = 3,
        Stop = 4,
        Pause = 5,
        Resume = 6,
    }
}
