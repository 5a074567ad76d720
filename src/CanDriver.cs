/*
 * Drives a CAN channel through the PassThruSupport wrapper. It opens and configures the channel,
 * installs message filters, and exchanges request frames whose replies are gathered into
 * AutoMapping results. Both TryConnect paths reach ConfigureChannel, which routes by
 * ConnectionFlags to ConnectStandardIds or ConnectExtendedIds. On success it runs StartFilter,
 * which itself performs a MapMessage exchange over the new channel. All the Map* methods funnel
 * into ExchangeMessages, which sends through SendFrame and reads replies until a timeout.
 * ChannelId, ProtocolId, MessageFlags, ConnectionFlags, the filter id arrays and ScratchBuffer are
 * not declared in this class but are shared by all these steps, and ChannelId is set to
 * uint.MaxValue after every disconnect here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FENLAVIA.DAD;

internal class CanDriver : PassThruChannelBase {
    internal const int DriverType = 1;
    /// <summary>
    /// Per-read wait passed to ReadMessagesUpTo in ExchangeMessages; it is also subtracted in the
    /// test that decides whether to extend the wait window.
    /// </summary>
    private uint responseTimeout = (uint)ConstantProvider.Next(11);
    /// <summary>
    /// Constructor for the CanDriver
    /// </summary>
    internal CanDriver() {
        // ScratchBuffer must exist before an extended-ID connect, because ConnectExtendedIds
        // refills it, counts probe replies into it by index and then scans it to decide which IDs
        // get flow-control filters.
        ScratchBuffer = new byte[ConstantProvider.Next(73)];
    }
    /// <summary>
    /// Initialize using the existing instance variables
    /// </summary>
    /// <returns>True on success, false on Driver Connect failure</returns>
    internal override bool TryConnect() {
        // The no-argument form takes its extended-ID choice from a ConstantProvider value compared
        // with zero, not from the caller.
        return TryConnect(ConstantProvider.Next(1) != 0);
    }
    /// <summary>
    /// Either branch stores ConnectionFlags and ProtocolId before calling ConfigureChannel, so the
    /// choice made here decides which connect method runs.
    /// </summary>
    internal override bool TryConnect(bool extendedIds) {
        // The extended-ID open differs only in the extra ConnectionFlags bits set before ConfigureChannel.
        return extendedIds ? OpenExtendedIdChannel() : OpenChannel();
    }
    internal override FENLAVIA.DAD.DTObjects.AutoMapping MapMessage(int mode, byte pid, uint timeout) {
        // The request buffer is sized from ConstantProvider and the PID goes into one slot; every
        // other slot keeps the array default of zero.
        byte[] request = new byte[ConstantProvider.Next(3)];
        request[ConstantProvider.Next(1)] = pid;
        // An empty payload list is passed, so the mapping is built from the PID request alone.
        return ExchangeMessages(mode, new List<byte>(request), new List<byte[]>(), timeout);
    }
    internal override FENLAVIA.DAD.DTObjects.AutoMapping MapMessageBytes(int mode, IList<byte> request, uint timeout) {
        // Passes the caller's request bytes through unchanged, with no payloads.
        return ExchangeMessages(mode, request, new List<byte[]>(), timeout);
    }
    internal override FENLAVIA.DAD.DTObjects.AutoMapping MapMessagePayloads(int mode, byte pid, IList<byte[]> payloads, uint timeout) {
        // Same PID request layout as MapMessage, but the caller's payloads are handed on to the
        // mapping.
        byte[] request = new byte[ConstantProvider.Next(3)];
        request[ConstantProvider.Next(1)] = pid;
        return ExchangeMessages(mode, new List<byte>(request), payloads, timeout);
    }
    internal override FENLAVIA.DAD.DTObjects.AutoMapping MapMessageBytesPayloads(int mode, IList<byte> request, IList<byte[]> payloads, uint timeout) {
        // Passes both request bytes and payloads straight through to ExchangeMessages.
        return ExchangeMessages(mode, request, payloads, timeout);
    }
    internal bool OpenChannel() {
        //ChannelId is the active Channel ID and ProtocolId is the active Protocol ID.

        ConnectionFlags = (uint)ConstantProvider.Next(1);
        // ProtocolId is stored before ConfigureChannel because ConnectStandardIds reads it when
        // opening the channel and when filling the filter messages.
        ProtocolId = (uint)ConstantProvider.Next(5);
        // A nonzero status from either the connect step or StartFilter closes the channel and sets
        // ChannelId to uint.MaxValue, the same value used after every disconnect in this class.
        if (ConfigureChannel(ConnectionFlags) != 0) {
            PassThruSupport.Instance.DisconnectChannel(ChannelId);
            ChannelId = uint.MaxValue;
            return ConstantProvider.Next(1) != 0;
        }
        return ConstantProvider.Next(3) != 0;
    }
    internal bool OpenExtendedIdChannel() {
        ConnectionFlags = (uint)ConstantProvider.Next(1);
        ProtocolId = (uint)ConstantProvider.Next(5);
        // OR-ing in the same mask that ConfigureChannel tests makes (flags & mask) == mask always
        // true, so this path always goes through ConnectExtendedIds.
        ConnectionFlags |= (uint)ConstantProvider.Next(73);
        // Success and failure are tested in the opposite order from OpenChannel, but the cleanup
        // on failure is the same.
        if (ConfigureChannel(ConnectionFlags) == 0)
            return ConstantProvider.Next(3) != 0;

        PassThruSupport.Instance.DisconnectChannel(ChannelId);
        ChannelId = uint.MaxValue;
        return ConstantProvider.Next(1) != 0;
    }
    private byte ReadScratchByte(uint index) {
        // Bounds-checked read that returns a ConstantProvider fallback byte instead of throwing.
        // With an 8-byte buffer, for example, index 7 reads the last byte and index 8 returns the
        // fallback.
        return index < ScratchBuffer.LongLength ? ScratchBuffer[index] : (byte)ConstantProvider.Next(1);
    }
    /// <summary>
    /// Opens the channel, applies three configuration parameters, then starts a run of flow-control
    /// filters. The status from the first step that fails is returned.
    /// </summary>
    private uint ConnectStandardIds(uint flags) {
        FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG mask = new FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG(ConstantProvider.Next(70));
        FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG pattern = new FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG(ConstantProvider.Next(70));
        FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG flowControl = new FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG(ConstantProvider.Next(70));
        uint channel = ChannelId;
        // ConnectChannel takes the id by ref, so a local copy is passed in and written back to
        // ChannelId even when the connect fails.
        uint status = (uint)PassThruSupport.Instance.ConnectChannel(DeviceHandle, ProtocolId, flags, (uint)ConstantProvider.Next(326), ref channel);
        ChannelId = channel;
        if (status != 0)
            return status;

        // Three SCONFIG entries are filled. NumOfParams is set from the same ConstantProvider call
        // that sized the array, so the count given to the driver matches the array length.
        FENLAVIA.DAD.J2534.Objects.SCONFIG[] config = new FENLAVIA.DAD.J2534.Objects.SCONFIG[ConstantProvider.Next(7)];
        config[ConstantProvider.Next(1)].Parameter = (uint)ConstantProvider.Next(129);
        config[ConstantProvider.Next(1)].Value = (uint)ConstantProvider.Next(9);

        config[ConstantProvider.Next(3)].Parameter = (uint)ConstantProvider.Next(119);
        config[ConstantProvider.Next(3)].Value = (uint)ConstantProvider.Next(9);

        config[ConstantProvider.Next(6)].Parameter = (uint)ConstantProvider.Next(160);
        config[ConstantProvider.Next(6)].Value = (uint)ConstantProvider.Next(325);
        FENLAVIA.DAD.J2534.Objects.SCONFIG_LIST configList = default;
        configList.NumOfParams = (uint)ConstantProvider.Next(7);
        // Both the SCONFIG array and the SCONFIG_LIST that points to it sit in unmanaged memory
        // for the Ioctl call. Both are freed only after the Ioctl returns.
        configList.ConfigPtr = NativeMarshaler.AllocateArray<FENLAVIA.DAD.J2534.Objects.SCONFIG>(config);
        nint configListPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
        Marshal.StructureToPtr(configList, configListPtr, ConstantProvider.Next(3) != 0);
        // This Ioctl status feeds the filter loop condition below, so a failed configuration
        // starts no filters and its code is returned.
        status = (uint)PassThruSupport.Instance.PassThruIoctl(ChannelId, (uint)ConstantProvider.Next(6), configListPtr, IntPtr.Zero);
        Marshal.FreeHGlobal(configList.ConfigPtr);
        Marshal.FreeHGlobal(configListPtr);
        // MessageFlags is set after configuration and copied into the TxFlags of all three filter
        // messages.
        MessageFlags = (uint)ConstantProvider.Next(19);

        // mask, pattern and flowControl share ProtocolId, TxFlags and DataSize. Their Data bytes
        // are set one index at a time, and pattern and flowControl are then varied through the
        // byte at the last of those indices.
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

        // The three structures are handed to a NativeMarshaler before the loop. The loop itself
        // passes them to PassThruStartMsgFilter by ref.
        NativeMarshaler marshaler = new NativeMarshaler();
        marshaler.AllocateStructure((object)mask);
        marshaler.AllocateStructure((object)pattern);
        marshaler.AllocateStructure((object)flowControl);

        // Each pass starts one filter and then advances the last ID byte of both flowControl and
        // pattern by the same step, so their offset never changes. The MessageIds slot is that
        // byte ANDed with a ConstantProvider mask, so the slot index never exceeds the mask. The
        // loop stops at the bound or at the first nonzero filter status.
        while (flowControl.Data[ConstantProvider.Next(7)] < ConstantProvider.Next(300) && status == 0) {
            status = (uint)PassThruSupport.Instance.PassThruStartMsgFilter(ChannelId, (uint)ConstantProvider.Next(7), ref mask, ref pattern, ref flowControl, ref MessageIds[flowControl.Data[ConstantProvider.Next(7)] & ConstantProvider.Next(17)]);
            flowControl.Data[ConstantProvider.Next(7)] = (byte)(flowControl.Data[ConstantProvider.Next(7)] + ConstantProvider.Next(3));
            pattern.Data[ConstantProvider.Next(7)] = (byte)(pattern.Data[ConstantProvider.Next(7)] + ConstantProvider.Next(3));
        }
        return status;
    }
    /// <summary>
    /// Works in two phases. First, a probe channel opened with a different protocol value listens
    /// through one filter without flow control while a one-byte request is sent; each matching
    /// reply marks a ScratchBuffer slot. If any reply matched, the real channel is then opened,
    /// configured and given one flow-control filter per marked slot.
    /// </summary>
    private uint ConnectExtendedIds(uint flags) {
        FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG mask = new FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG(ConstantProvider.Next(70));
        FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG pattern = new FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG(ConstantProvider.Next(70));
        FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG flowControl = new FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG(ConstantProvider.Next(70));
        // Read buffer for the probe. The count passed with it limits how many messages
        // PassThruReadMsgs may place in it.
        FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG[] received = new FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG[ConstantProvider.Next(3)];
        // Counts probe replies that pass the match test. If it is still zero after the probe, the
        // method returns a ConstantProvider code without opening the real channel.
        int responses = ConstantProvider.Next(1);
        uint channel = ChannelId;
        uint status = (uint)PassThruSupport.Instance.ConnectChannel(DeviceHandle, (uint)ConstantProvider.Next(9), flags, (uint)ConstantProvider.Next(326), ref channel);
        ChannelId = channel;
        if (status != 0)
            return status;

        // ProtocolId is set only after the connect succeeds, because the probe filter messages
        // below copy it into ProtocolID.
        ProtocolId = (uint)ConstantProvider.Next(9);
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
        // The probe filter id is kept in a fixed FilterIds slot so that the same slot can be
        // stopped after the read loop. The status of this call is not checked.
        PassThruSupport.Instance.PassThruStartMsgFilterNoFlowControl(ChannelId, (uint)ConstantProvider.Next(3), ref mask, ref pattern, IntPtr.Zero, ref FilterIds[ConstantProvider.Next(1)]);
        // ScratchBuffer is refilled with one value across its whole length before the probe, so
        // any slot marked below was marked by this run.
        ArrayHelper.FillStrided<byte>(ref ScratchBuffer, (byte)ConstantProvider.Next(1), ScratchBuffer.Length);
        List<byte> request = new List<byte>();
        request.Add((byte)ConstantProvider.Next(1));

        // The read loop runs only if the one-byte request was sent; a failed send leaves responses
        // at its starting value.
        if (SendFrame(ConstantProvider.Next(3), request) == 0) {
            DateTime started = DateTime.Now;
            uint count;
            do {
                // count is reset before every read because PassThruReadMsgs takes it by ref, both
                // as the number of slots it may fill and to report how many it filled.
                count = (uint)ConstantProvider.Next(3);
                PassThruSupport.Instance.PassThruReadMsgs(ChannelId, received, ref count, (uint)ConstantProvider.Next(76));
                // A reply counts only if its DataSize is large enough for the tested byte and that
                // byte matches. The slot to increment comes from a different byte of the same
                // reply.
                if (count != 0 && received[ConstantProvider.Next(1)].DataSize > (uint)ConstantProvider.Next(9) && received[ConstantProvider.Next(1)].Data[ConstantProvider.Next(9)] == ConstantProvider.Next(64)) {
                    int slot = received[ConstantProvider.Next(1)].Data[ConstantProvider.Next(7)];
                    ScratchBuffer[slot] = (byte)(ScratchBuffer[slot] + ConstantProvider.Next(3));
                    responses += ConstantProvider.Next(3);
                }
                // Ticks are 100 ns units, so 10,000 ticks is 1 ms. The loop ends at ConnectTimeout
                // even while replies keep arriving; otherwise it ends after the first read that
                // returns no messages.
                if (new TimeSpan(DateTime.Now.Ticks - started.Ticks).TotalMilliseconds > J2534Session.ConnectTimeout)
                    break;
            } while (count != 0);
        }

        // The probe filter and the probe channel are closed, and ChannelId reset, before responses
        // is checked. Both outcomes therefore start without an open channel.
        PassThruSupport.Instance.PassThruStopMsgFilter(ChannelId, FilterIds[ConstantProvider.Next(1)]);
        PassThruSupport.Instance.DisconnectChannel(ChannelId);
        ChannelId = uint.MaxValue;
        if (responses == 0)
            return (uint)ConstantProvider.Next(3);

        ProtocolId = (uint)ConstantProvider.Next(5);
        // The real channel reuses the local id variable and writes it back the same way the probe
        // connect did.
        status = (uint)PassThruSupport.Instance.ConnectChannel(DeviceHandle, ProtocolId, flags, (uint)ConstantProvider.Next(326), ref channel);
        ChannelId = channel;
        if (status != 0)
            return status;

        // Same three-parameter configuration as in ConnectStandardIds, allocated and freed in the
        // same order.
        FENLAVIA.DAD.J2534.Objects.SCONFIG[] config = new FENLAVIA.DAD.J2534.Objects.SCONFIG[ConstantProvider.Next(7)];
        config[ConstantProvider.Next(1)].Parameter = (uint)ConstantProvider.Next(129);
        config[ConstantProvider.Next(1)].Value = (uint)ConstantProvider.Next(9);

        config[ConstantProvider.Next(3)].Parameter = (uint)ConstantProvider.Next(119);
        config[ConstantProvider.Next(3)].Value = (uint)ConstantProvider.Next(9);

        config[ConstantProvider.Next(6)].Parameter = (uint)ConstantProvider.Next(160);
        config[ConstantProvider.Next(6)].Value = (uint)ConstantProvider.Next(325);
        FENLAVIA.DAD.J2534.Objects.SCONFIG_LIST configList = default;
        configList.NumOfParams = (uint)ConstantProvider.Next(7);
        configList.ConfigPtr = NativeMarshaler.AllocateArray<FENLAVIA.DAD.J2534.Objects.SCONFIG>(config);
        nint configListPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
        Marshal.StructureToPtr(configList, configListPtr, ConstantProvider.Next(3) != 0);
        status = (uint)PassThruSupport.Instance.PassThruIoctl(ChannelId, (uint)ConstantProvider.Next(6), configListPtr, IntPtr.Zero);
        Marshal.FreeHGlobal(configList.ConfigPtr);
        Marshal.FreeHGlobal(configListPtr);
        // The real channel's filters use a different MessageFlags value from the standard-ID path.
        MessageFlags = (uint)ConstantProvider.Next(327);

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
        // bufferIndex walks ScratchBuffer, while filterIndex picks the next MessageIds slot; the
        // two advance separately.
        int bufferIndex = ConstantProvider.Next(1);

        int filterIndex;
        // For each nonzero slot, its index is written into the last pattern byte and into a
        // flowControl byte, and a filter is started. filterIndex advances only when a filter is
        // started, so its bound caps the number of filters, not the number of slots scanned. For
        // example, if only slots 3 and 9 were marked, their filters go into the first two filter
        // slots.
        for (filterIndex = ConstantProvider.Next(1); bufferIndex < ScratchBuffer.Length && filterIndex < ConstantProvider.Next(20); bufferIndex += ConstantProvider.Next(3)) {
            if (ScratchBuffer[bufferIndex] != 0) {
                pattern.Data[ConstantProvider.Next(7)] = (byte)bufferIndex;
                flowControl.Data[ConstantProvider.Next(6)] = (byte)bufferIndex;
                PassThruSupport.Instance.PassThruStartMsgFilter(ChannelId, (uint)ConstantProvider.Next(7), ref mask, ref pattern, ref flowControl, ref MessageIds[filterIndex]);
                filterIndex += ConstantProvider.Next(3);
            }
        }
        // The status returned is the one from the configuration Ioctl; the filter starts in the
        // loop do not change it.
        return status;
    }
    private uint ConfigureChannel(uint flags) {
        uint status;
        // The extended path is taken only when every bit of the ConstantProvider mask is set in
        // flags; any other flags value takes the standard-ID path.
        if (((int)flags & ConstantProvider.Next(73)) == ConstantProvider.Next(73))
            status = ConnectExtendedIds(flags);
        else
            status = ConnectStandardIds(flags);
        // StartFilter runs only after a successful connect, and its status becomes the result. A
        // connect failure is replaced by one fixed ConstantProvider code, so the specific connect
        // status does not reach the caller.
        if (status == 0)
            status = StartFilter();
        else
            status = (uint)ConstantProvider.Next(22);
        return status;
    }
    #region CAN SPECIFIC FUNCTIONS
    /// <summary>
    /// The probe runs only when ConnectionFlags carries the extended bits, and its outcome is decided
    /// by StartFilterById. The probe filter and channel are closed either way, before the real
    /// channel is opened.
    /// </summary>
    private uint ConnectCanChannel() {
        uint status;
        uint channel = ChannelId;
        if ((uint)((int)ConnectionFlags & ConstantProvider.Next(73)) > (uint)ConstantProvider.Next(1)) {
            status = (uint)PassThruSupport.Instance.ConnectChannel(DeviceHandle, (uint)ConstantProvider.Next(9), ConnectionFlags, (uint)ConstantProvider.Next(326), ref channel);
            ChannelId = channel;
            if (status != 0)
                return status;
            ProtocolId = (uint)ConstantProvider.Next(9);
            MessageFlags = (uint)ConstantProvider.Next(73);
            // Unlike the connect methods above, this method uses the class-level TxMessage,
            // RxMessage and FlowControlMessage, so their contents persist after it returns.
            TxMessage.ProtocolID = ProtocolId;
            TxMessage.TxFlags = MessageFlags;
            TxMessage.DataSize = (uint)ConstantProvider.Next(8);
            TxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(77);
            TxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(77);
            TxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
            TxMessage.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(1);
            RxMessage.ProtocolID = ProtocolId;
            RxMessage.TxFlags = MessageFlags;
            RxMessage.DataSize = (uint)ConstantProvider.Next(8);
            RxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(45);
            RxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(147);
            RxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
            RxMessage.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(1);
            PassThruSupport.Instance.PassThruStartMsgFilterNoFlowControl(ChannelId, (uint)ConstantProvider.Next(3), ref TxMessage, ref RxMessage, IntPtr.Zero, ref FilterIds[ConstantProvider.Next(1)]);
            status = StartFilterById(ConstantProvider.Next(141));
            PassThruSupport.Instance.PassThruStopMsgFilter(ChannelId, FilterIds[ConstantProvider.Next(1)]);
            PassThruSupport.Instance.DisconnectChannel(ChannelId);
            ChannelId = uint.MaxValue;
            if (status != 0)
                return (uint)ConstantProvider.Next(3);
        }
        // The real channel is opened whether or not the probe ran; a failed probe has already
        // returned by this point.
        ProtocolId = (uint)ConstantProvider.Next(5);
        status = (uint)PassThruSupport.Instance.ConnectChannel(DeviceHandle, ProtocolId, ConnectionFlags, (uint)ConstantProvider.Next(326), ref channel);
        ChannelId = channel;
        if (status != 0)
            return status;

        // Same three-parameter configuration as in the other connect methods.
        FENLAVIA.DAD.J2534.Objects.SCONFIG[] config = new FENLAVIA.DAD.J2534.Objects.SCONFIG[ConstantProvider.Next(7)];
        config[ConstantProvider.Next(1)].Parameter = (uint)ConstantProvider.Next(129);
        config[ConstantProvider.Next(1)].Value = (uint)ConstantProvider.Next(9);
        config[ConstantProvider.Next(3)].Parameter = (uint)ConstantProvider.Next(119);
        config[ConstantProvider.Next(3)].Value = (uint)ConstantProvider.Next(9);
        config[ConstantProvider.Next(6)].Parameter = (uint)ConstantProvider.Next(160);
        config[ConstantProvider.Next(6)].Value = (uint)ConstantProvider.Next(325);
        FENLAVIA.DAD.J2534.Objects.SCONFIG_LIST configList = default;
        configList.NumOfParams = (uint)ConstantProvider.Next(7);
        configList.ConfigPtr = NativeMarshaler.AllocateArray<FENLAVIA.DAD.J2534.Objects.SCONFIG>(config);
        nint configListPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
        Marshal.StructureToPtr(configList, configListPtr, ConstantProvider.Next(3) != 0);
        status = (uint)PassThruSupport.Instance.PassThruIoctl(ChannelId, (uint)ConstantProvider.Next(6), configListPtr, IntPtr.Zero);
        Marshal.FreeHGlobal(configList.ConfigPtr);
        Marshal.FreeHGlobal(configListPtr);
        // Chooses between the per-slot loop driven by ScratchBuffer and the fixed-range loop. This
        // test checks the masked flags against zero, which is a different comparison from the one
        // that gates the probe.
        if (((int)ConnectionFlags & ConstantProvider.Next(73)) != 0) {
            MessageFlags = (uint)ConstantProvider.Next(327);
            TxMessage.ProtocolID = ProtocolId;
            TxMessage.TxFlags = MessageFlags;
            TxMessage.DataSize = (uint)ConstantProvider.Next(8);
            TxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(77);
            TxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(77);
            TxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(77);
            TxMessage.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(77);
            RxMessage.ProtocolID = ProtocolId;
            RxMessage.TxFlags = MessageFlags;
            RxMessage.DataSize = (uint)ConstantProvider.Next(8);
            RxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(45);
            RxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(147);
            RxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(145);
            RxMessage.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(1);
            FlowControlMessage.ProtocolID = ProtocolId;
            FlowControlMessage.TxFlags = MessageFlags;
            FlowControlMessage.DataSize = (uint)ConstantProvider.Next(8);
            FlowControlMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(45);
            FlowControlMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(147);
            FlowControlMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
            FlowControlMessage.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(145);
            int filterIndex = ConstantProvider.Next(1);
            int bufferIndex = ConstantProvider.Next(1);
            // This loop reads slot marks from ScratchBuffer, but the probe in this method never
            // writes them; only ConnectExtendedIds does. The bound is a ConstantProvider value,
            // the same argument the constructor uses to size the buffer.
            for (; bufferIndex < ConstantProvider.Next(73) && filterIndex < ConstantProvider.Next(20); bufferIndex += ConstantProvider.Next(3)) {
                if (ScratchBuffer[bufferIndex] != 0) {
                    RxMessage.Data[ConstantProvider.Next(7)] = (byte)bufferIndex;
                    FlowControlMessage.Data[ConstantProvider.Next(6)] = (byte)bufferIndex;
                    PassThruSupport.Instance.PassThruStartMsgFilter(ChannelId, (uint)ConstantProvider.Next(7), ref TxMessage, ref RxMessage, ref FlowControlMessage, ref MessageIds[filterIndex]);
                    filterIndex += ConstantProvider.Next(3);
                }
            }
        } else {
            MessageFlags = (uint)ConstantProvider.Next(19);
            TxMessage.ProtocolID = ProtocolId;
            TxMessage.TxFlags = MessageFlags;
            TxMessage.DataSize = (uint)ConstantProvider.Next(8);
            TxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(77);
            TxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(77);
            TxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(77);
            TxMessage.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(77);
            RxMessage.ProtocolID = ProtocolId;
            RxMessage.TxFlags = MessageFlags;
            RxMessage.DataSize = (uint)ConstantProvider.Next(8);
            RxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
            RxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(1);
            RxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(21);
            RxMessage.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(300);
            FlowControlMessage.ProtocolID = ProtocolId;
            FlowControlMessage.TxFlags = MessageFlags;
            FlowControlMessage.DataSize = (uint)ConstantProvider.Next(8);
            FlowControlMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
            FlowControlMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(1);
            FlowControlMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(21);
            FlowControlMessage.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(292);
            NativeMarshaler marshaler = new NativeMarshaler();
            FlowControlMessage.Data[ConstantProvider.Next(7)] = (byte)ConstantProvider.Next(292);
            // Same paired advance as the loop in ConnectStandardIds. Here, though, filter statuses
            // are not checked, so the loop always runs to its bound, and the three messages are
            // given to the marshaler on every pass.
            while (FlowControlMessage.Data[ConstantProvider.Next(7)] < ConstantProvider.Next(300)) {
                marshaler.AllocateStructure((object)TxMessage);
                marshaler.AllocateStructure((object)RxMessage);
                marshaler.AllocateStructure((object)FlowControlMessage);
                PassThruSupport.Instance.PassThruStartMsgFilter(ChannelId, (uint)ConstantProvider.Next(7), ref TxMessage, ref RxMessage, ref FlowControlMessage, ref MessageIds[FlowControlMessage.Data[ConstantProvider.Next(7)] & ConstantProvider.Next(17)]);
                FlowControlMessage.Data[ConstantProvider.Next(7)] = (byte)(FlowControlMessage.Data[ConstantProvider.Next(7)] + ConstantProvider.Next(3));
                RxMessage.Data[ConstantProvider.Next(7)] = (byte)(RxMessage.Data[ConstantProvider.Next(7)] + ConstantProvider.Next(3));
            }
        }
        // The final status comes from StartFilterById and replaces the configuration Ioctl status.
        status = StartFilterById(ConstantProvider.Next(141));
        return status;
    }

    #endregion
    /// <summary>
    /// Sends an OBDII request with one PID or DTC code.
    /// </summary>
    /// <param name="mode">The Mode of DT_DataType</param>
    /// <param name="request">The PID or DTC code bytes</param>
    /// <returns>The driver status code of the send.</returns>
    internal uint SendFrame(int mode, IList<byte> request) {
        // Uses a fixed ConstantProvider timeout that is independent of responseTimeout.
        return SendFrameWithTimeout(mode, request, (uint)ConstantProvider.Next(11));
    }
    internal uint SendFrameWithTimeout(int mode, IList<byte> request, uint timeout) {
        // count is passed by ref to ExecuteApi.
        uint count = (uint)ConstantProvider.Next(3);
        // A PassThruIoctl with no input or output runs on the channel before every send; its
        // status is not checked.
        PassThruSupport.Instance.PassThruIoctl(ChannelId, (uint)ConstantProvider.Next(22), IntPtr.Zero, IntPtr.Zero);
        // Request bytes are copied into a fixed-size buffer, so positions past the request stay
        // zero when they are passed to FillFlowControlMessage. The request must not be longer than
        // this buffer, because every byte is copied by index.
        byte[] data = new byte[ConstantProvider.Next(22)];
        int index = ConstantProvider.Next(1);
        for (; index < request.Count(); index += ConstantProvider.Next(3))
            data[index] = request[index];

        // The first test is the unsigned range idiom: mode minus a base, cast to uint, is at most
        // a width only when mode lies in [base, base+width]. With base 5 and width 2, for example,
        // mode 6 gives 1 and passes, while mode 4 wraps to 4294967295 and fails.
        if ((uint)(mode - ConstantProvider.Next(7)) <= (uint)ConstantProvider.Next(3) || mode == ConstantProvider.Next(21) || mode == ConstantProvider.Next(20)) {
            FillFlowControlMessage(request.Count(), (byte)mode, data[ConstantProvider.Next(1)], data[ConstantProvider.Next(3)], data[ConstantProvider.Next(6)], data[ConstantProvider.Next(7)], data[ConstantProvider.Next(8)], data[ConstantProvider.Next(9)]);
        }
        else {
            // Modes outside that set pass the request length plus a ConstantProvider increment as
            // the frame length.
            FillFlowControlMessage(request.Count() + ConstantProvider.Next(3), (byte)mode, data[ConstantProvider.Next(1)], data[ConstantProvider.Next(3)], data[ConstantProvider.Next(6)], data[ConstantProvider.Next(7)], data[ConstantProvider.Next(8)], data[ConstantProvider.Next(9)]);
        }
        // The status from ExecuteApi is returned as the send result.
        return (uint)ExecuteApi(ref count, timeout);
    }
    protected internal override uint StartFilter() {
        // Checks the channel by running a real MapMessage exchange. One code is returned when
        // MappingCount exceeds the threshold, and another otherwise.
        if (MapMessage(ConstantProvider.Next(3), (byte)ConstantProvider.Next(1)).MappingCount > ConstantProvider.Next(1))
            return (uint)ConstantProvider.Next(1);
        return (uint)ConstantProvider.Next(21);
    }
    #region DT_Function Communication Processors

    private FENLAVIA.DAD.DTObjects.AutoMapping ExchangeMessages(int mode, IList<byte> request, IList<byte[]> payloads, uint timeout) {
        uint status;
        FENLAVIA.DAD.DTObjects.AutoMapping mapping = default(FENLAVIA.DAD.DTObjects.AutoMapping);
        StopMessageStream();
        uint count = (uint)ConstantProvider.Next(1);
        uint index = (uint)ConstantProvider.Next(1);
        // waitTime starts at the session's EffectiveTimeout and can be extended below, up to
        // waitLimit.
        uint waitTime = J2534Session.Instance.EffectiveTimeout;
        uint waitLimit = (uint)ConstantProvider.Next(93);

        // A request of exactly this length is treated as a single item: one frame is sent and
        // every reply is parsed against its first byte.
        if (request.Count() == ConstantProvider.Next(3)) {
            mapping = new FENLAVIA.DAD.DTObjects.AutoMapping(payloads, (byte)mode, request[ConstantProvider.Next(1)]);
            status = SendFrame(mode, request);
            if (status == 0) {
                DateTime started = DateTime.Now;
                while (new TimeSpan(DateTime.Now.Ticks - started.Ticks).TotalMilliseconds < waitTime) {
                    if (ElapsedMilliseconds(started) > J2534Session.Instance.EffectiveTimeout)
                        break;
                    // ReadMessagesUpTo fills Messages and returns how many it read.
                    count = ReadMessagesUpTo(responseTimeout);
                    // started is passed by ref, so ParseResponse can move the start of the wait
                    // window that both loop tests measure from.
                    for (index = (uint)ConstantProvider.Next(1); index < count; index += (uint)ConstantProvider.Next(3))
                        mapping.ParseResponse((byte)mode, request[ConstantProvider.Next(1)], Messages[(int)index], ref started);

                    // While replies are still pending, the window grows by a fixed step only if
                    // all four tests hold. waitTime must be below both a multiple of
                    // EffectiveTimeout and waitLimit, waitTime minus responseTimeout must exceed a
                    // threshold, and elapsed time must already be past the window end minus a
                    // multiple of responseTimeout. That subtraction is unsigned, so waitTime 100
                    // with responseTimeout 150 wraps to 4294967246 and passes.
                    if (mapping.PendingCount > ConstantProvider.Next(1)) {
                        double elapsed = new TimeSpan(DateTime.Now.Ticks - started.Ticks).TotalMilliseconds;
                        if (waitTime < (uint)(ConstantProvider.Next(7) * (int)J2534Session.Instance.EffectiveTimeout)
                            && waitTime < waitLimit
                            && waitTime - responseTimeout > (uint)ConstantProvider.Next(1)
                            && elapsed > (uint)((int)waitTime - ConstantProvider.Next(6) * (int)responseTimeout))
                            waitTime += (uint)ConstantProvider.Next(203);
                    } else if (count <= (uint)ConstantProvider.Next(1) && mapping.MappingEnabled && mapping.HasAnyEnabledMapping()) {
                        // Nothing is pending here, but some entries are already enabled, so one
                        // more read decides. If it returns messages they are parsed and the loop
                        // continues; if not, the mapping is logged and returned at once.
                        count = ReadMessagesUpTo(responseTimeout);
                        if (count > (uint)ConstantProvider.Next(1)) {
                            for (index = (uint)ConstantProvider.Next(1); index < count; index += (uint)ConstantProvider.Next(3))
                                mapping.ParseResponse((byte)mode, request[ConstantProvider.Next(1)], Messages[(int)index], ref started);
                        } else {
                            DiagnosticLogger.Instance.AddAutoMapping(mapping);
                            return mapping;
                        }
                    }
                }
            }
            // Returned after the window closes or when the send fails. Only the early return above
            // logs the mapping.
            return mapping;
        }

        // Reached only when the request length differs from the single-item length, so a shorter
        // request returns a new AutoMapping without sending anything.
        if (request.Count() <= ConstantProvider.Next(3))
            return new FENLAVIA.DAD.DTObjects.AutoMapping();

        mapping = new FENLAVIA.DAD.DTObjects.AutoMapping();
        PidEntry[] entries = new PidEntry[request.Count()];
        for (int entry = ConstantProvider.Next(1); entry < entries.Length; entry += ConstantProvider.Next(3)) {
            // Each request byte is looked up in CodeTable. The resulting entries are later handed
            // to ProcessFilterMessage together with the whole request.
            entries[entry] = Tables.CodeTable.GetEntry(request[entry]);

            // Entries that neither need a probe nor are enabled are skipped but stay in the array
            // passed to ProcessFilterMessage.
            if (!entries[entry].NeedsProbe && !entries[entry].IsEnabled)
                continue;

            // The one-PID array is sized with the same ConstantProvider.Next(3) call that the
            // single-item branch compares against, and it carries the entry's Id rather than the
            // raw request byte.
            byte[] single = new byte[ConstantProvider.Next(3)];
            single[ConstantProvider.Next(1)] = entries[entry].Id;
            // Each entry that needs a probe or is enabled is exchanged on its own through a
            // recursive call, and BuildComResponse reduces the reply to a result.
            EcuResultSource result = ExchangeMessages(mode, single, payloads, timeout).BuildComResponse();
            // Success is a CommResult of zero or one other ConstantProvider code. For any other
            // result, an exception is thrown only if the entry has no DataLength yet.
            if (result.CommResult == (ElroLio.IIMClean.DT_Com_Result)0 || (int)result.CommResult == ConstantProvider.Next(6)) {
                if (result.Data.Length != 0) {
                    for (int item = ConstantProvider.Next(1); item < result.Data.Length; item += ConstantProvider.Next(3))
                        if (result.Data[item].Data.Length != 0 && ((EcuData)(object)result.Data[item]).CommResult == (ElroLio.IIMClean.DT_Com_Result)0) {
                            // The length of the first successful data item is stored as DataLength. A
                            // DataLength still at zero afterwards means no item gave usable data.
                            entries[entry].DataLength = (byte)result.Data[item].Data.Length;
                            entries[entry].IsEnabled = ConstantProvider.Next(1) != 0;
                            break;
                        }

                    // If the exchange succeeded but nothing set DataLength, this throws
                    // FormatException naming the id.
                    if (entries[entry].DataLength == 0) {
                        byte level = entries[entry].Id;
                        throw new FormatException(StringTable.Lookup(23492) + level.ToString(StringTable.Lookup(23309)));
                    }
                }
            } else if (entries[entry].DataLength == 0) {
                byte level = entries[entry].Id;
                throw new FormatException(StringTable.Lookup(23492) + level.ToString(StringTable.Lookup(23309)));
            }
        }

        // After probing, the whole request is sent as one frame, and each reply is matched against
        // every entry, skipped ones included.
        status = SendFrame(mode, request);
        if (status == 0) {
            DateTime started = DateTime.Now;
            // Ends as soon as mapping has an enabled entry; otherwise it reads until
            // EffectiveTimeout and returns whatever was collected.
            while (new TimeSpan(DateTime.Now.Ticks - started.Ticks).TotalMilliseconds < J2534Session.Instance.EffectiveTimeout) {
                count = ReadMessagesUpTo(responseTimeout);
                for (index = (uint)ConstantProvider.Next(1); index < count; index += (uint)ConstantProvider.Next(3))
                    mapping.ProcessFilterMessage((byte)mode, request.ToArray(), Messages[(int)index], entries);

                if (mapping.MappingEnabled && mapping.HasAnyEnabledMapping())
                    return mapping;
            }
            return mapping;
        }

        // A failed send of the combined request is logged with its status, and the mapping is
        // returned with no replies processed.
        DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(23304) + status.ToString());
        return mapping;
    }
    #endregion

    internal enum ChannelMode : int {
        ModeA = 3,
        ModeB = 5,
        ModeC = 6,
        ModeD = 7,
    }
}
