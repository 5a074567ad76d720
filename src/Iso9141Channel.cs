/*
 * Opens and configures a J2534 pass-thru channel on protocol ID 3, which J2534 assigns to ISO
 * 9141, and runs single-byte request/response exchanges over it. Connecting tries a configured
 * flag set first and falls back to zero flags. Each open runs ConnectWith, then ConfigureChannel,
 * then StartFilter. ConfigureChannel sends six SET_CONFIG parameters and installs a pass filter.
 * StartFilter probes the link through the same ExchangeMessage path that callers use. ChannelId,
 * ConnectionFlags, ProtocolId, FilterIds and Messages come from the base class and are shared by
 * every step. ExchangeMessage pauses the base message stream and restarts it on every exit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using FENLAVIA.DAD;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.J2534.Objects;

internal class Iso9141Channel : PassThruChannelBase {
    internal const int StatusOk = 1;
    /// <summary>
    /// Read timeout used for each polling read inside the ExchangeMessage loop.
    /// </summary>
    private uint readTimeout = (uint)ConstantProvider.Next(11);
    /// <summary>
    /// The request is sent again each time the elapsed time passes a further multiple of this
    /// interval.
    /// </summary>
    private uint retryInterval = (uint)ConstantProvider.Next(321);
    /// <summary>
    /// No further resends happen once the elapsed time reaches this limit.
    /// </summary>
    private uint retryLimit = (uint)ConstantProvider.Next(322);

    internal Iso9141Channel() {
    }

    /// <summary>
    /// Tries the configured flags first and then zero flags. Only the first path starts the message
    /// stream before returning true.
    /// </summary>
    internal override bool TryConnect() {
        ConnectionFlags = (uint)ConstantProvider.Next(323);
        ProtocolId = 3;
        if (OpenChannel(ConnectionFlags) == 0u) {
            StartMessageStream();
            return true;
        }
        // ConnectWith has already overwritten ChannelId, so that channel is closed before the
        // second attempt opens another.
        PassThruSupport.Instance.DisconnectChannel(ChannelId);
        ConnectionFlags = 0;
        if (OpenChannel(ConnectionFlags) != 0u) {
            PassThruSupport.Instance.DisconnectChannel(ChannelId);
            // After a failed open, ChannelId is set to uint.MaxValue rather than left at the
            // closed channel's ID.
            ChannelId = uint.MaxValue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Same two-step flag fallback as TryConnect, but initialize is passed through to OpenChannel
    /// and both success paths start the message stream.
    /// </summary>
    internal override bool TryConnectWithFlags(bool force, bool initialize) {
        ConnectionFlags = (uint)ConstantProvider.Next(323);
        ProtocolId = 3;
        if (OpenChannel(ConnectionFlags, initialize) == 0u) {
            StartMessageStream();
            return true;
        }
        PassThruSupport.Instance.DisconnectChannel(ChannelId);
        ConnectionFlags = 0;
        if (OpenChannel(ConnectionFlags, initialize) != 0u) {
            PassThruSupport.Instance.DisconnectChannel(ChannelId);
            ChannelId = uint.MaxValue;
            return false;
        }
        StartMessageStream();
        return true;
    }

    /// <summary>
    /// Connects with the flag fallback, waits, processes device slots, then configures and probes.
    /// LastError starts at 3. A result equal to the Next(189) code sets LastError to 4 and closes
    /// the channel, yet still returns true.
    /// </summary>
    internal override bool TryDisconnect() {
        ConnectionFlags = (uint)ConstantProvider.Next(323);
        LastError = 3;
        ProtocolId = 3;
        if (ConnectWith(ConnectionFlags) != 0u) {
            ConnectionFlags = 0;
            if (ConnectWith(ConnectionFlags) != 0u) {
                return false;
            }
        }
        Thread.Sleep(ConstantProvider.Next(93));
        DeviceBridge.ProcessSlots();
        uint status = ConfigureAndFilter();
        if (status == 0u) {
            StartMessageStream();
            return true;
        }
        // ConfigureAndFilter returns this code for the recognised two-byte session replies and for
        // a failed probe.
        if ((int)status == ConstantProvider.Next(189)) {
            LastError = 4;
            PassThruSupport.Instance.DisconnectChannel(ChannelId);
            ChannelId = uint.MaxValue;
            return true;
        }
        PassThruSupport.Instance.DisconnectChannel(ChannelId);
        ChannelId = uint.MaxValue;
        return false;
    }

    /// <summary>
    /// Wraps the single command byte in a one-element payload and passes no expected payloads.
    /// </summary>
    internal override AutoMapping MapMessage(int protocol, byte command, uint timeout) {
        byte[] data = new byte[1];
        data[0] = command;
        return ExchangeMessage(protocol, new List<byte>(data), new List<byte[]>(), timeout);
    }

    internal override AutoMapping MapMessageBytes(int protocol, IList<byte> payload, uint timeout) {
        return ExchangeMessage(protocol, payload, new List<byte[]>(), timeout);
    }

    internal override AutoMapping MapMessagePayloads(int protocol, byte command, IList<byte[]> expected, uint timeout) {
        byte[] data = new byte[1];
        data[0] = command;
        return ExchangeMessage(protocol, new List<byte>(data), expected, timeout);
    }

    internal override AutoMapping MapMessageBytesPayloads(int protocol, IList<byte> payload, IList<byte[]> expected, uint timeout) {
        return ExchangeMessage(protocol, payload, expected, timeout);
    }

    /// <summary>
    /// Opens with initialization enabled by default.
    /// </summary>
    private uint OpenChannel(uint flags) {
        return OpenChannel(flags, true);
    }

    /// <summary>
    /// The StartFilter probe runs only after a zero status. Any other status is replaced by the
    /// fixed Next(22) code, so the caller never sees the original error.
    /// </summary>
    private uint OpenChannel(uint flags, bool initialize) {
        uint status;
        if (ConnectAndConfigure(flags, initialize) == 0u) {
            status = StartFilter();
        } else {
            status = (uint)ConstantProvider.Next(22);
        }
        return status;
    }

    /// <summary>
    /// With initialize false, ConfigureChannel's filter status is the result. With it true, that
    /// status is ignored and MarshalIoControl's status is returned instead.
    /// </summary>
    private uint ConnectAndConfigure(uint flags, bool initialize) {
        uint status = ConnectWith(flags);
        if (status != 0u) {
            return status;
        }
        DeviceBridge.ProcessSlots();
        if (!initialize) {
            Thread.Sleep(ConstantProvider.Next(165));
            return ConfigureChannel();
        }
        Thread.Sleep(ConstantProvider.Next(93));
        ConfigureChannel();
        return MarshalIoControl();
    }

    /// <summary>
    /// After the ioctl, a two-byte J2534Session buffer is matched against fixed byte pairs. Two
    /// pairs go on to the probe, and four pairs return the Next(189) code at once. Any other buffer
    /// falls through to the probe, and a failed probe is also reported as Next(189).
    /// </summary>
    private uint ConfigureAndFilter() {
        ConfigureChannel();
        uint status = MarshalIoControl();
        if (status != 0u) {
            return status;
        }
        var buffer = J2534Session.Instance.Buffer;
        if (buffer != null && buffer.Length == 2) {
            if (buffer[0] == ConstantProvider.Next(22) && buffer[1] == ConstantProvider.Next(22)) {
                return StartFilter();
            }
            if (buffer[0] == ConstantProvider.Next(226) && buffer[1] == ConstantProvider.Next(226)) {
                return StartFilter();
            }
            if (buffer[0] == ConstantProvider.Next(221) && buffer[1] == ConstantProvider.Next(301)) {
                return (uint)ConstantProvider.Next(189);
            }
            if (buffer[0] == ConstantProvider.Next(221) && buffer[1] == ConstantProvider.Next(193)) {
                return (uint)ConstantProvider.Next(189);
            }
            if (buffer[0] == ConstantProvider.Next(221) && buffer[1] == ConstantProvider.Next(194)) {
                return (uint)ConstantProvider.Next(189);
            }
            if (buffer[0] == ConstantProvider.Next(221) && buffer[1] == ConstantProvider.Next(307)) {
                return (uint)ConstantProvider.Next(189);
            }
        }
        status = StartFilter();
        if (status != 0u) {
            return (uint)ConstantProvider.Next(189);
        }
        return status;
    }

    /// <summary>
    /// ChannelId goes by reference through a local and is written back unconditionally, so it holds
    /// whatever the connect call left, even on failure.
    /// </summary>
    private uint ConnectWith(uint flags) {
        uint channel = ChannelId;
        int result = PassThruSupport.Instance.ConnectChannel(DeviceHandle, ProtocolId, flags, (uint)ConstantProvider.Next(324), ref channel);
        ChannelId = channel;
        return (uint)result;
    }

    /// <summary>
    /// Builds six parameter/value pairs for J2534 ioctl 2 (SET_CONFIG) and marshals the list into
    /// unmanaged memory. Both blocks are freed straight after the call. The ioctl's own result is
    /// discarded; the method returns the filter start status.
    /// </summary>
    private uint ConfigureChannel() {
        SCONFIG[] parameters = new SCONFIG[6];
        parameters[0].Parameter = (uint)ConstantProvider.Next(20);
        parameters[0].Value = (uint)ConstantProvider.Next(195);
        parameters[1].Parameter = (uint)ConstantProvider.Next(35);
        parameters[1].Value = (uint)ConstantProvider.Next(35);
        parameters[2].Parameter = (uint)ConstantProvider.Next(23);
        parameters[2].Value = (uint)ConstantProvider.Next(56);
        parameters[3].Parameter = (uint)ConstantProvider.Next(17);
        parameters[3].Value = (uint)ConstantProvider.Next(325);
        parameters[4].Parameter = (uint)ConstantProvider.Next(18);
        parameters[4].Value = (uint)ConstantProvider.Next(325);
        parameters[5].Parameter = (uint)ConstantProvider.Next(155);
        parameters[5].Value = (uint)ConstantProvider.Next(325);

        SCONFIG_LIST config = default;
        config.NumOfParams = 6;
        config.ConfigPtr = NativeMarshaler.AllocateArray<SCONFIG>(parameters);
        IntPtr configList = Marshal.AllocHGlobal(Marshal.SizeOf<SCONFIG_LIST>(config));
        Marshal.StructureToPtr<SCONFIG_LIST>(config, configList, true);
        PassThruSupport.Instance.PassThruIoctl(ChannelId, 2u, configList, IntPtr.Zero);
        Marshal.FreeHGlobal(config.ConfigPtr);
        Marshal.FreeHGlobal(configList);

        // The mask and pattern are each a single zero byte. With a zero mask, any first byte
        // matches, so this pass filter (type 1) admits every message with at least one data byte.
        // The filter ID is stored in FilterIds[0].
        PASSTHRU_MSG mask = new PASSTHRU_MSG(ConstantProvider.Next(70));
        PASSTHRU_MSG pattern = new PASSTHRU_MSG(ConstantProvider.Next(70));
        MessageFlags = 0;
        mask.ProtocolID = ProtocolId;
        mask.TxFlags = MessageFlags;
        mask.DataSize = 1;
        mask.Data[0] = 0;
        pattern.ProtocolID = ProtocolId;
        pattern.TxFlags = MessageFlags;
        pattern.DataSize = 1;
        pattern.Data[0] = 0;
        return (uint)PassThruSupport.Instance.PassThruStartMsgFilterNoFlowControl(ChannelId, 1u, ref mask, ref pattern, IntPtr.Zero, ref FilterIds[0]);
    }

    /// <summary>
    /// Sends with the fixed Next(31) timeout.
    /// </summary>
    internal uint WriteBuffer(int protocol, IList<byte> payload) {
        return WriteMessage(protocol, payload, (uint)ConstantProvider.Next(31));
    }

    /// <summary>
    /// Issues the ioctl with ID Next(22) before each send. The payload is copied into a buffer of
    /// Next(22) bytes, so a longer payload throws IndexOutOfRangeException.
    /// </summary>
    internal uint WriteMessage(int protocol, IList<byte> payload, uint timeout) {
        uint count = 1;
        PassThruSupport.Instance.PassThruIoctl(ChannelId, (uint)ConstantProvider.Next(22), IntPtr.Zero, IntPtr.Zero);
        byte[] data = new byte[ConstantProvider.Next(22)];
        for (int index = 0; index < payload.Count; index++) {
            data[index] = payload[index];
        }
        // The unsigned comparison is true only for protocols 3 and 4. For protocol 2, 2 - 3 wraps
        // to uint.MaxValue and fails the test. Those protocols and two others pass the payload
        // length unchanged; all others pass it plus one.
        if ((uint)(protocol - 3) <= 1u || protocol == ConstantProvider.Next(21) || protocol == ConstantProvider.Next(20)) {
            FillFlowControlMessage(payload.Count, (byte)protocol, data[0], data[1], data[2], data[3], data[4], data[5]);
        } else {
            FillFlowControlMessage(payload.Count + 1, (byte)protocol, data[0], data[1], data[2], data[3], data[4], data[5]);
        }
        return (uint)ExecuteApi(ref count, timeout);
    }

    /// <summary>
    /// Probes by exchanging command 0 on protocol 1. Success is any resulting mapping; otherwise
    /// the Next(21) code is returned.
    /// </summary>
    protected internal override uint StartFilter() {
        if (MapMessage(1, (byte)0).MappingCount > 0) {
            return 0u;
        }
        return (uint)ConstantProvider.Next(21);
    }

    private AutoMapping ExchangeMessage(int protocol, IList<byte> payload, IList<byte[]> expected, uint timeout) {
        Thread.Sleep(ConstantProvider.Next(178));
        try {
            expected = CopyPayloads(expected);
            // The stream is stopped so that only this loop reads Messages. The finally block
            // restarts it on every exit, including early returns and the thrown exception.
            StopMessageStream();
            new EcuResultSource();
            uint wait = J2534Session.Instance.EffectiveTimeout;
            // The wait window starts at the session's effective timeout, capped at Next(329).
            if (wait > (uint)ConstantProvider.Next(329)) {
                wait = (uint)ConstantProvider.Next(329);
            }
            uint maxWait = (uint)ConstantProvider.Next(71);
            // Only one-byte requests are exchanged. Longer payloads throw, and an empty payload
            // returns an empty mapping.
            if (payload.Count == 1) {
                AutoMapping mapping = new AutoMapping(expected, (byte)protocol, payload[0]);
                if (WriteBuffer(protocol, payload) != 0u) {
                    return new AutoMapping();
                }
                // ParseResponse receives start by reference and may move it, so every later
                // elapsed time is measured from the moved value.
                DateTime start = DateTime.Now;
                int attempts = 1;
                double elapsed;
                while ((elapsed = new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalMilliseconds) < wait) {
                    if (ElapsedMilliseconds(start) > J2534Session.Instance.EffectiveTimeout) {
                        break;
                    }
                    // With retryInterval R, resends happen once elapsed passes R, then 2R, then
                    // 3R, and stop at retryLimit.
                    if (elapsed > attempts * (long)retryInterval && elapsed < retryLimit) {
                        WriteBuffer(protocol, payload);
                        attempts++;
                    }
                    uint count = ReadMessagesUpTo(readTimeout);
                    for (uint index = 0; index < count; index++) {
                        mapping.ParseResponse((byte)protocol, payload[0], Messages[(int)index], ref start);
                    }
                    // While responses are pending, the window grows by Next(203) once less than
                    // two read timeouts of it remain. This only happens while the window is below
                    // three times the effective timeout and below maxWait.
                    if (mapping.PendingCount > 0) {
                        double waited = new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalMilliseconds;
                        if (waited > (uint)((int)wait - 2 * (int)readTimeout)
                            && wait - readTimeout > 0u
                            && wait < (uint)(3 * (int)J2534Session.Instance.EffectiveTimeout)
                            && wait < maxWait) {
                            wait += (uint)ConstantProvider.Next(203);
                        }
                        continue;
                    }
                    // If a poll returns nothing and mappings are enabled, one more read is made.
                    // If that read is also empty, the mapping is logged and returned early.
                    if (count == 0u) {
                        if (mapping.MappingEnabled && mapping.HasAnyEnabledMapping()) {
                            count = ReadMessagesUpTo(readTimeout);
                            if (count == 0u) {
                                DiagnosticLogger.Instance.AddAutoMapping(mapping);
                                return mapping;
                            }
                            for (uint index = 0; index < count; index++) {
                                mapping.ParseResponse((byte)protocol, payload[0], Messages[(int)index], ref start);
                            }
                            // The window doubles and adds the increment: a window of 100 with
                            // increment d becomes 200 + d, capped at maxWait.
                            wait += wait + (uint)ConstantProvider.Next(203);
                            if (wait > maxWait) {
                                wait = maxWait;
                            }
                            continue;
                        }
                        // Secondary mappings only stretch the window in the same way; the loop
                        // keeps polling.
                        if (mapping.HasAnySecondaryMapping()) {
                            wait += wait + (uint)ConstantProvider.Next(203);
                            if (wait > maxWait) {
                                wait = maxWait;
                            }
                        }
                    }
                }
                // When the window ends, the mapping is returned in whatever state it reached, even
                // with responses still pending.
                return mapping;
            }
            if (payload.Count > 1) {
                throw new ApplicationException(StringTable.Lookup(27444));
            }
            return new AutoMapping();
        } finally {
            StartMessageStream();
        }
    }

    internal enum ConnectionPhase : int {
        Opening = 2,
        Open = 3,
        Reading = 4,
        Closing = 5,
    }
}
