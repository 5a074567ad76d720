using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElroLio.IIMClean;
using FENLAVIA.DAD;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.J2534.Objects;

/// <summary>
/// Pass-through session that opens a channel in standard or extended addressing, installs receive
/// filters and runs diagnostic requests. ChannelId holds uint.MaxValue whenever no channel is open.
/// </summary>
internal class PassThruSession : PassThruChannelBase
{
    internal const int ModeRead = 2;
    internal const int ModeWrite = 1;
    /// <summary>
    /// Wait passed to every ReadMessagesUpTo call in ExecuteRequest, so it sets how often the
    /// timeout and pending checks run.
    /// </summary>
    private uint TIME_FOR_ELM_SETUP = (uint)ConstantProvider.Next(11);
    internal PassThruSession()
    {
        // Sized once. ConnectExtended clears it before each probe and indexes it by a byte taken
        // from probe replies.
        ScratchBuffer = new byte[ConstantProvider.Next(73)];
    }

    internal override bool TryConnect()
    {
        return TryConnect(ConstantProvider.Next(1) != 0);
    }

    /// <summary>
    /// The flag only chooses the connect path. CheckLinkRetry forces the extended-addressing bit,
    /// CheckLinkAcknowledged leaves it clear.
    /// </summary>
    internal override bool TryConnect(bool elm)
    {
        if (elm)
        {
            return CheckLinkRetry();
        }
        else
        {
            return CheckLinkAcknowledged();
        }
    }

    /// <summary>
    /// Wraps the single request byte in a short array so it reaches the single-byte branch of
    /// ExecuteRequest, whose length test matches this array size.
    /// </summary>
    internal override AutoMapping MapMessage(int Protocol, byte Message, uint lengthToAccept)
    {
        byte[] Message1 = new byte[ConstantProvider.Next(3)];
        Message1[ConstantProvider.Next(1)] = Message;
        return ExecuteRequest(Protocol, new List<byte>(Message1), new List<byte[]>(), lengthToAccept);
    }

    internal override AutoMapping MapMessageBytes(int Protocol, IList<byte> Command, uint lengthToAccept)
    {
        return ExecuteRequest(Protocol, Command, new List<byte[]>(), lengthToAccept);
    }

    internal override AutoMapping MapMessagePayloads(int Protocol, byte Message, IList<byte[]> mask, uint lengthToAccept)
    {
        byte[] Message1 = new byte[ConstantProvider.Next(3)];
        Message1[ConstantProvider.Next(1)] = Message;
        return ExecuteRequest(Protocol, new List<byte>(Message1), mask, lengthToAccept);
    }

    internal override AutoMapping MapMessageBytesPayloads(int Protocol, IList<byte> Command, IList<byte[]> mask, uint lengthToAccept)
    {
        return ExecuteRequest(Protocol, Command, mask, lengthToAccept);
    }

    /// <summary>
    /// On a failed open the channel is disconnected and ChannelId reset, so a later attempt starts
    /// with no channel.
    /// </summary>
    internal bool CheckLinkAcknowledged()
    {
        ConnectionFlags = (uint)ConstantProvider.Next(1);
        ProtocolId = (uint)ConstantProvider.Next(5);
        if (OpenChannel(ConnectionFlags) == 0)
        {
            return ConstantProvider.Next(3) != 0;
        }
        PassThruSupport.Instance.DisconnectChannel(ChannelId);
        ChannelId = uint.MaxValue;
        return ConstantProvider.Next(1) != 0;
    }

    internal bool CheckLinkRetry()
    {
        ConnectionFlags = (uint)ConstantProvider.Next(1);
        ProtocolId = (uint)ConstantProvider.Next(5);
        // ORs in the same bit that OpenChannel tests, which sends this attempt through
        // ConnectExtended.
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
    /// Connects with ProtocolId, applies the configuration list, then installs filters one by one
    /// until the stepped byte reaches its bound or a call fails. Returns the first non-zero status.
    /// </summary>
    private uint ConnectStandard(uint flags)
    {
        PASSTHRU_MSG MaskMsg_IO = new PASSTHRU_MSG(ConstantProvider.Next(70));
        PASSTHRU_MSG OutputMsg_IO = new PASSTHRU_MSG(ConstantProvider.Next(70));
        PASSTHRU_MSG InputMsg_IO = new PASSTHRU_MSG(ConstantProvider.Next(70));
        uint tmpChannel = ChannelId;
        uint response = (uint)PassThruSupport.Instance.ConnectChannel(DeviceHandle, ProtocolId, flags, (uint)ConstantProvider.Next(326), ref tmpChannel);
        ChannelId = tmpChannel;
        if (response != 0)
        {
            return response;
        }
        MessageFlags = (uint)ConstantProvider.Next(19);

        MaskMsg_IO.ProtocolID = ProtocolId;
        MaskMsg_IO.TxFlags = MessageFlags;
        MaskMsg_IO.DataSize = (uint)ConstantProvider.Next(8);
        MaskMsg_IO.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(77);
        MaskMsg_IO.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(77);
        MaskMsg_IO.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(77);
        MaskMsg_IO.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(77);

        OutputMsg_IO.ProtocolID = ProtocolId;
        OutputMsg_IO.TxFlags = MessageFlags;
        OutputMsg_IO.DataSize = (uint)ConstantProvider.Next(8);
        OutputMsg_IO.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
        OutputMsg_IO.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(1);
        OutputMsg_IO.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(21);
        OutputMsg_IO.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(300);

        InputMsg_IO.ProtocolID = ProtocolId;
        InputMsg_IO.TxFlags = MessageFlags;
        InputMsg_IO.DataSize = (uint)ConstantProvider.Next(8);
        InputMsg_IO.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
        InputMsg_IO.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(1);
        InputMsg_IO.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(21);
        InputMsg_IO.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(292);

        NativeMarshaler marshaler = new NativeMarshaler();
        marshaler.AllocateStructure(MaskMsg_IO);
        marshaler.AllocateStructure(OutputMsg_IO);
        marshaler.AllocateStructure(InputMsg_IO);

        SCONFIG[] IOCTL_COMMANDS = new SCONFIG[ConstantProvider.Next(7)];
        IOCTL_COMMANDS[ConstantProvider.Next(1)].Parameter = (uint)ConstantProvider.Next(129);
        IOCTL_COMMANDS[ConstantProvider.Next(1)].Value = (uint)ConstantProvider.Next(9);
        IOCTL_COMMANDS[ConstantProvider.Next(3)].Parameter = (uint)ConstantProvider.Next(160);
        IOCTL_COMMANDS[ConstantProvider.Next(3)].Value = (uint)ConstantProvider.Next(325);
        SCONFIG_LIST tmpList = new SCONFIG_LIST();
        tmpList.NumOfParams = (uint)ConstantProvider.Next(6);
        // The array and the list structure are unmanaged blocks. Both are released right after the
        // ioctl call, whatever it returns.
        tmpList.ConfigPtr = NativeMarshaler.AllocateArray(IOCTL_COMMANDS);
        IntPtr listPtr = Marshal.AllocHGlobal(Marshal.SizeOf(tmpList));
        Marshal.StructureToPtr(tmpList, listPtr, ConstantProvider.Next(3) != 0);
        response = (uint)PassThruSupport.Instance.PassThruIoctlBuffers(ChannelId, (uint)ConstantProvider.Next(6), listPtr, IntPtr.Zero);
        Marshal.FreeHGlobal(tmpList.ConfigPtr);
        Marshal.FreeHGlobal(listPtr);

        // Each pass steps the same data byte in the input and output patterns. That byte, masked,
        // also picks the MessageIds slot, so each filter gets its own id.
        while (InputMsg_IO.Data[ConstantProvider.Next(7)] < ConstantProvider.Next(300) && response == 0)
        {
            response = (uint)PassThruSupport.Instance.PassThruStartMsgFilter(ChannelId, (uint)ConstantProvider.Next(7), ref MaskMsg_IO, ref OutputMsg_IO, ref InputMsg_IO, ref MessageIds[InputMsg_IO.Data[ConstantProvider.Next(7)] & ConstantProvider.Next(17)]);
            InputMsg_IO.Data[ConstantProvider.Next(7)] += (byte)ConstantProvider.Next(3);
            OutputMsg_IO.Data[ConstantProvider.Next(7)] += (byte)ConstantProvider.Next(3);
        }
        return response;
    }

    /// <summary>
    /// Two phases. A probe on a separate channel records which addresses answer, then the real
    /// channel is opened with ProtocolId and gets one filter per recorded address.
    /// </summary>
    private uint ConnectExtended(uint flags)
    {
        PASSTHRU_MSG MaskMsg_IO = new PASSTHRU_MSG(ConstantProvider.Next(70));
        PASSTHRU_MSG OutputMsg_IO = new PASSTHRU_MSG(ConstantProvider.Next(70));
        PASSTHRU_MSG InputMsg_IO = new PASSTHRU_MSG(ConstantProvider.Next(70));
        PASSTHRU_MSG[] received = new PASSTHRU_MSG[ConstantProvider.Next(3)];
        uint response, receivedCount;
        int responders = ConstantProvider.Next(1);
        uint tmpChannel = ChannelId;
        response = (uint)PassThruSupport.Instance.ConnectChannel(DeviceHandle, (uint)ConstantProvider.Next(5), flags, (uint)ConstantProvider.Next(326), ref tmpChannel);
        ChannelId = tmpChannel;
        if (response != 0)
        {
            return response;
        }
        MessageFlags = (uint)ConstantProvider.Next(73);

        MaskMsg_IO.ProtocolID = ProtocolId;
        MaskMsg_IO.TxFlags = MessageFlags;
        MaskMsg_IO.DataSize = (uint)ConstantProvider.Next(8);
        MaskMsg_IO.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(77);
        MaskMsg_IO.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(77);
        MaskMsg_IO.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        MaskMsg_IO.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(1);

        OutputMsg_IO.ProtocolID = ProtocolId;
        OutputMsg_IO.TxFlags = MessageFlags;
        OutputMsg_IO.DataSize = (uint)ConstantProvider.Next(8);
        OutputMsg_IO.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(45);
        OutputMsg_IO.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(147);
        OutputMsg_IO.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        OutputMsg_IO.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(1);

        PassThruSupport.Instance.PassThruStartPeriodic(ChannelId, (uint)ConstantProvider.Next(3), ref MaskMsg_IO, ref OutputMsg_IO, IntPtr.Zero, ref FilterIds[ConstantProvider.Next(1)]);
        // Clears earlier marks so only addresses that answer this probe count as responders.
        ArrayHelper.FillStrided(ref ScratchBuffer, (byte)ConstantProvider.Next(1), ScratchBuffer.Length);
        MapMessage(ConstantProvider.Next(3), (byte)ConstantProvider.Next(1));

        DateTime start = DateTime.Now;
        // Reads until a read returns nothing or ConnectTimeout passes. A steady stream of replies
        // ends only by the time check.
        do
        {
            receivedCount = (uint)ConstantProvider.Next(3);
            PassThruSupport.Instance.PassThruReadMsgs(ChannelId, received, ref receivedCount, (uint)ConstantProvider.Next(76));
            if (receivedCount != 0 && received[ConstantProvider.Next(1)].DataSize > (uint)ConstantProvider.Next(9) && received[ConstantProvider.Next(1)].Data[ConstantProvider.Next(9)] == ConstantProvider.Next(64))
            {
                // Marks the slot indexed by a byte of the reply. Repeated replies from one address
                // hit the same slot but still add to responders.
                ScratchBuffer[received[ConstantProvider.Next(1)].Data[ConstantProvider.Next(7)]] += (byte)ConstantProvider.Next(3);
                responders += ConstantProvider.Next(3);
            }
            TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - start.Ticks);
            if (elapsed.TotalMilliseconds > J2534Session.ConnectTimeout)
            {
                break;
            }
        } while (receivedCount != 0);
        PassThruSupport.Instance.PassThruStopMsgFilter(ChannelId, FilterIds[ConstantProvider.Next(1)]);
        // The probe channel is always closed. The real channel is opened again below only if
        // something answered.
        PassThruSupport.Instance.DisconnectChannel(ChannelId);
        ChannelId = uint.MaxValue;
        // With no responders a non-zero status goes back to OpenChannel, which turns any failure
        // into its own single code.
        if (responders == 0)
        {
            return (uint)ConstantProvider.Next(3);
        }

        response = (uint)PassThruSupport.Instance.ConnectChannel(DeviceHandle, ProtocolId, flags, (uint)ConstantProvider.Next(326), ref tmpChannel);
        ChannelId = tmpChannel;
        if (response != 0)
        {
            return response;
        }

        SCONFIG[] IOCTL_COMMANDS = new SCONFIG[ConstantProvider.Next(7)];
        IOCTL_COMMANDS[ConstantProvider.Next(1)].Parameter = (uint)ConstantProvider.Next(24);
        IOCTL_COMMANDS[ConstantProvider.Next(1)].Value = (uint)ConstantProvider.Next(9);
        IOCTL_COMMANDS[ConstantProvider.Next(3)].Parameter = (uint)ConstantProvider.Next(119);
        IOCTL_COMMANDS[ConstantProvider.Next(3)].Value = (uint)ConstantProvider.Next(9);
        IOCTL_COMMANDS[ConstantProvider.Next(3)].Parameter = (uint)ConstantProvider.Next(160);
        IOCTL_COMMANDS[ConstantProvider.Next(3)].Value = (uint)ConstantProvider.Next(325);
        SCONFIG_LIST tmpList = new SCONFIG_LIST();
        tmpList.NumOfParams = (uint)ConstantProvider.Next(7);
        tmpList.ConfigPtr = NativeMarshaler.AllocateArray(IOCTL_COMMANDS);
        IntPtr listPtr = Marshal.AllocHGlobal(Marshal.SizeOf(tmpList));
        Marshal.StructureToPtr(tmpList, listPtr, ConstantProvider.Next(3) != 0);
        response = (uint)PassThruSupport.Instance.PassThruIoctlBuffers(ChannelId, (uint)ConstantProvider.Next(6), listPtr, IntPtr.Zero);
        Marshal.FreeHGlobal(tmpList.ConfigPtr);
        Marshal.FreeHGlobal(listPtr);
        MessageFlags = (uint)ConstantProvider.Next(327);

        MaskMsg_IO.ProtocolID = ProtocolId;
        MaskMsg_IO.TxFlags = MessageFlags;
        MaskMsg_IO.DataSize = (uint)ConstantProvider.Next(8);
        MaskMsg_IO.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(77);
        MaskMsg_IO.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(77);
        MaskMsg_IO.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(77);
        MaskMsg_IO.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(77);

        OutputMsg_IO.ProtocolID = ProtocolId;
        OutputMsg_IO.TxFlags = MessageFlags;
        OutputMsg_IO.DataSize = (uint)ConstantProvider.Next(8);
        OutputMsg_IO.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(45);
        OutputMsg_IO.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(147);
        OutputMsg_IO.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(145);
        OutputMsg_IO.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(1);

        InputMsg_IO.ProtocolID = ProtocolId;
        InputMsg_IO.TxFlags = MessageFlags;
        InputMsg_IO.DataSize = (uint)ConstantProvider.Next(8);
        InputMsg_IO.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(45);
        InputMsg_IO.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(147);
        InputMsg_IO.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        InputMsg_IO.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(145);

        int address = ConstantProvider.Next(1);
        // filterIndex advances only when a filter is installed, so MessageIds fills from the start
        // without gaps. The second bound caps the filter count.
        for (int filterIndex = ConstantProvider.Next(1); address < ScratchBuffer.Length && filterIndex < ConstantProvider.Next(20); address += ConstantProvider.Next(3))
        {
            if (ScratchBuffer[address] != 0)
            {
                // The responding address goes into different data positions of the output and
                // input patterns.
                OutputMsg_IO.Data[ConstantProvider.Next(7)] = (byte)address;
                InputMsg_IO.Data[ConstantProvider.Next(6)] = (byte)address;
                PassThruSupport.Instance.PassThruStartMsgFilter(ChannelId, (uint)ConstantProvider.Next(7), ref MaskMsg_IO, ref OutputMsg_IO, ref InputMsg_IO, ref MessageIds[filterIndex++]);
            }
        }
        return response;
    }

    /// <summary>
    /// Sets count to the buffer capacity before the read. The API replaces it with the number read,
    /// and only that many Messages are logged.
    /// </summary>
    protected internal override uint ReadMessagesUpTo(uint timeout)
    {
        DiagnosticLogger.Instance.LogStringMessage((DiagnosticLogger.ChannelKind)ConstantProvider.Next(6), (ProtocolConstants.StatusMapper.Phase)ProtocolId, StringTable.Lookup(25418) + timeout.ToString());
        uint count = (uint)ConstantProvider.Next(24);
        DateTime start = DateTime.Now;
        int status = PassThruSupport.Instance.PassThruReadMsgs(ChannelId, Messages, ref count, timeout);
        TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - start.Ticks);
        Console.WriteLine(StringTable.Lookup(25387) + elapsed.TotalMilliseconds.ToString() + StringTable.Lookup(25830) + count.ToString());
        // This one status is treated as fatal for the whole exchange and is raised as an
        // exception, not returned.
        if (status == ConstantProvider.Next(22))
        {
            throw new InvalidOperationException(StringTable.Lookup(25818));
        }
        for (int i = ConstantProvider.Next(1); i < count; i += ConstantProvider.Next(3))
        {
            DiagnosticLogger.Instance.LogPassThruMessage((DiagnosticLogger.ChannelKind)ConstantProvider.Next(1), J2534Session.Instance.Length, Messages[i]);
        }
        return count;
    }

    /// <summary>
    /// Connect failures from either path become one fixed code. StartFilter runs only after a
    /// connect returns zero.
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

    internal uint SubmitPayload(int Protocol, IList<byte> Command)
    {
        return SendFrame(Protocol, Command, (uint)ConstantProvider.Next(11));
    }

    /// <summary>
    /// Command bytes are copied into a fixed buffer, so a command longer than it throws
    /// IndexOutOfRangeException. Shorter commands leave the rest zero.
    /// </summary>
    internal uint SendFrame(int Protocol, IList<byte> Command, uint lengthToAccept)
    {
        uint status = (uint)ConstantProvider.Next(3);
        PassThruSupport.Instance.PassThruIoctlBuffers(ChannelId, (uint)ConstantProvider.Next(22), IntPtr.Zero, IntPtr.Zero);
        byte[] payload = new byte[ConstantProvider.Next(22)];
        int i = ConstantProvider.Next(1);
        for (; i < Command.Count(); i += ConstantProvider.Next(3))
        {
            payload[i] = Command[i];
        }
        // The unsigned subtraction tests a small protocol range in one comparison, and values
        // below the range wrap high and fail it. Those protocols and two others use the plain
        // command length, all others a longer one.
        if ((uint)(Protocol - ConstantProvider.Next(7)) <= (uint)ConstantProvider.Next(3) || Protocol == ConstantProvider.Next(21) || Protocol == ConstantProvider.Next(20))
        {
            FillFlowControlMessage(Command.Count, (byte)Protocol, payload[ConstantProvider.Next(1)], payload[ConstantProvider.Next(3)], payload[ConstantProvider.Next(6)], payload[ConstantProvider.Next(7)], payload[ConstantProvider.Next(8)], payload[ConstantProvider.Next(9)]);
        }
        else
        {
            FillFlowControlMessage(Command.Count + ConstantProvider.Next(3), (byte)Protocol, payload[ConstantProvider.Next(1)], payload[ConstantProvider.Next(3)], payload[ConstantProvider.Next(6)], payload[ConstantProvider.Next(7)], payload[ConstantProvider.Next(8)], payload[ConstantProvider.Next(9)]);
        }
        return (uint)ExecuteApi(ref status, lengthToAccept);
    }

    /// <summary>
    /// Succeeds only if a single-byte probe maps more entries than the threshold.
    /// </summary>
    protected internal override uint StartFilter()
    {
        if (MapMessage(ConstantProvider.Next(3), (byte)ConstantProvider.Next(1)).MappingCount > ConstantProvider.Next(1))
        {
            return (uint)ConstantProvider.Next(1);
        }
        return (uint)ConstantProvider.Next(21);
    }

    /// <summary>
    /// Commands shorter than the single-request length return an empty mapping and nothing is sent.
    /// That length is probed directly. Longer commands resolve each entry's state first, then are
    /// sent as one.
    /// </summary>
    private AutoMapping ExecuteRequest(int Protocol, IList<byte> Command, IList<byte[]> mask, uint lengthToAccept)
    {
        uint response;
        AutoMapping tmpSetup;
        uint received, index;
        new EcuResultSource();
        // Runs before every request, including the nested per-entry requests below.
        StopMessageStream();
        uint timeout = J2534Session.Instance.EffectiveTimeout;
        uint maxTimeout = (uint)ConstantProvider.Next(93);
        uint idleCount = (uint)ConstantProvider.Next(1);

        if (Command.Count() != ConstantProvider.Next(3))
        {
            if (Command.Count() <= ConstantProvider.Next(3))
            {
                return new AutoMapping();
            }
            tmpSetup = new AutoMapping();
            ConnectionState[] states = new ConnectionState[Command.Count()];
            for (int i = ConstantProvider.Next(1); i < states.Length; i += ConstantProvider.Next(3))
            {
                states[i] = Tables.CodeTable.GetEntry(Command[i]);
                // Entries that are neither connected nor enabled are not probed and keep their
                // table state.
                if (!states[i].IsConnected && !states[i].IsEnabled)
                {
                    continue;
                }
                byte[] single = new byte[ConstantProvider.Next(3)];
                single[ConstantProvider.Next(1)] = states[i].Level;
                // Nested call with a one-byte command. It always takes the single-byte branch, so
                // this recursion goes one level deep.
                EcuResultSource result = ExecuteRequest(Protocol, single, mask, lengthToAccept).BuildComResponse();
                if (result.CommResult == default(DT_Com_Result) || (int)result.CommResult == ConstantProvider.Next(6))
                {
                    if (result.Data.Length != 0)
                    {
                        for (int j = ConstantProvider.Next(1); j < result.Data.Length; j += ConstantProvider.Next(3))
                        {
                            if (result.Data[j].Data.Length != 0 && ((EcuData)(object)result.Data[j]).CommResult == default(DT_Com_Result))
                            {
                                // The entry takes the length of the first successful data item as
                                // its Timeout and is marked enabled.
                                states[i].Timeout = (byte)result.Data[j].Data.Length;
                                states[i].IsEnabled = ConstantProvider.Next(1) != 0;
                                break;
                            }
                        }
                        // An entry still without a Timeout after a usable reply, or after a failed
                        // one, stops the whole request with FormatException.
                        if (states[i].Timeout == 0)
                        {
                            throw new FormatException(StringTable.Lookup(27197) + states[i].Level.ToString(StringTable.Lookup(27636)));
                        }
                    }
                }
                else if (states[i].Timeout == 0)
                {
                    throw new FormatException(StringTable.Lookup(27197) + states[i].Level.ToString(StringTable.Lookup(27636)));
                }
            }
            response = SubmitPayload(Protocol, Command);
            if (response == 0)
            {
                DateTime sendTime = DateTime.Now;
                // Returns as soon as the mapping is complete. Otherwise the partial mapping comes
                // back once the timeout passes.
                while (new TimeSpan(DateTime.Now.Ticks - sendTime.Ticks).TotalMilliseconds < timeout)
                {
                    received = ReadMessagesUpTo(TIME_FOR_ELM_SETUP);
                    for (index = (uint)ConstantProvider.Next(1); index < received; index += (uint)ConstantProvider.Next(3))
                    {
                        tmpSetup.ProcessFilterMessage((byte)Protocol, Command.ToArray(), Messages[(int)index], states);
                    }
                    if (tmpSetup.MappingEnabled && tmpSetup.HasAnyEnabledMapping() && !tmpSetup.HasAnySecondaryMapping())
                    {
                        return tmpSetup;
                    }
                }
                return tmpSetup;
            }
            DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(27635) + response.ToString());
            return tmpSetup;
        }

        tmpSetup = new AutoMapping(mask, (byte)Protocol, Command[ConstantProvider.Next(1)]);
        response = SubmitPayload(Protocol, Command);
        if (response != 0)
        {
            return tmpSetup;
        }
        DateTime startTime = DateTime.Now;
        DateTime lastResponse = DateTime.Now;
        // ParseResponse can move lastResponse forward, so each reply restarts this wait. The check
        // below caps the total time from startTime against the current, possibly extended,
        // timeout.
        while (new TimeSpan(DateTime.Now.Ticks - lastResponse.Ticks).TotalMilliseconds < timeout)
        {
            if (ElapsedMilliseconds(startTime) > timeout)
            {
                return tmpSetup;
            }
            received = ReadMessagesUpTo(TIME_FOR_ELM_SETUP);
            for (index = (uint)ConstantProvider.Next(1); index < received; index += (uint)ConstantProvider.Next(3))
            {
                tmpSetup.ParseResponse((byte)Protocol, Command[ConstantProvider.Next(1)], Messages[(int)index], ref lastResponse);
            }
            // While answers are pending the idle checks are skipped, so a slow unit is not taken
            // as silent.
            if (tmpSetup.PendingCount > ConstantProvider.Next(1))
            {
                double sinceResponse = new TimeSpan(DateTime.Now.Ticks - lastResponse.Ticks).TotalMilliseconds;
                // Extends only while the timeout is under both a multiple of the session timeout
                // and maxTimeout, and only once the quiet time nears the current limit. Each step
                // adds a fixed amount.
                if (timeout < (uint)(ConstantProvider.Next(7) * (int)J2534Session.Instance.EffectiveTimeout)
                    && timeout < maxTimeout
                    && timeout - TIME_FOR_ELM_SETUP > (uint)ConstantProvider.Next(1)
                    && sinceResponse > (uint)((int)timeout - ConstantProvider.Next(6) * (int)TIME_FOR_ELM_SETUP))
                {
                    timeout += (uint)ConstantProvider.Next(203);
                }
                continue;
            }
            if (received > (uint)ConstantProvider.Next(1))
            {
                idleCount = (uint)ConstantProvider.Next(1);
            }
            else
            {
                idleCount += (uint)ConstantProvider.Next(3);
                if (tmpSetup.MappingEnabled)
                {
                    if (tmpSetup.HasAnyEnabledMapping() && !tmpSetup.HasAnySecondaryMapping())
                    {
                        // One more read before returning a complete mapping picks up late frames.
                        // The mapping is logged and returned only if that read is empty.
                        received = ReadMessagesUpTo(TIME_FOR_ELM_SETUP);
                        if (received > (uint)ConstantProvider.Next(1))
                        {
                            for (index = (uint)ConstantProvider.Next(1); index < received; index += (uint)ConstantProvider.Next(3))
                            {
                                tmpSetup.ParseResponse((byte)Protocol, Command[ConstantProvider.Next(1)], Messages[(int)index], ref lastResponse);
                            }
                        }
                        else
                        {
                            DiagnosticLogger.Instance.AddAutoMapping(tmpSetup);
                            return tmpSetup;
                        }
                    }
                }
                else if (idleCount >= (uint)ConstantProvider.Next(6) && tmpSetup.PendingCount == 0 && !tmpSetup.HasAnySecondaryMapping())
                {
                    return tmpSetup;
                }
            }
        }
        return tmpSetup;
    }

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
