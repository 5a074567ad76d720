/*
 * Opens a pass-through channel on a device, configures it, installs two message filters, sends
 * commands to an ECU and gathers the replies into an AutoMapping. TryConnect calls
 * ConnectAndProbe. That runs ConfigureChannel and then StartFilter, and StartFilter itself issues
 * a mapping request, so the probe result depends on whether the ECU answers. Each MapMessage
 * overload builds its address or data list and then calls SendAndCollect. SendAndCollect stops the
 * message stream, writes through WriteMessage, then loops reading, resending and parsing until its
 * wait time runs out or replies stop. ChannelId, ProtocolId, MessageFlags, FilterIds, TxMessage
 * and RxMessage are instance state: the setup methods write them and later calls read them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FENLAVIA.DAD;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.J2534.Objects;

internal partial class PassThruChannel3 : PassThruChannelBase
{
    internal const int DefaultProtocol = 1;

    /// <summary>
    /// Sets ConnectionFlags and ProtocolId first, because ConfigureChannel and RepeatChannelSetup
    /// read them. Both branches return a value fixed by ConstantProvider, not the probe status
    /// itself.
    /// </summary>
    internal override bool TryConnect()
    {
        this.ConnectionFlags = (uint)ConstantProvider.Next(1);
        this.ProtocolId = (uint)ConstantProvider.Next(6);

        if (this.ConnectAndProbe(this.ConnectionFlags) != 0U)
        {
            PassThruSupport.Instance.DisconnectChannel(this.ChannelId);
            // uint.MaxValue marks that no channel is open; this value is passed back into
            // ConnectChannel by reference the next time setup runs.
            this.ChannelId = uint.MaxValue;
            return ConstantProvider.Next(1) != 0;
        }

        // The stream is started only after a zero probe status; SendAndCollect stops it again
        // before each write.
        this.StartMessageStream();
        return ConstantProvider.Next(3) != 0;
    }

    /// <summary>
    /// The reconnect flag is ignored, so a reconnect follows the same path as a first connect.
    /// </summary>
    internal override bool TryConnect(bool reconnect)
    {
        return this.TryConnect();
    }

    internal override AutoMapping MapMessage(int command, byte ecuAddress, uint timeOut)
    {
        // The array length matches the exact count that SendAndCollect requires of data, and every
        // byte except the one at index ConstantProvider.Next(1) stays zero.
        byte[] address = new byte[ConstantProvider.Next(3)];
        address[ConstantProvider.Next(1)] = ecuAddress;
        return this.SendAndCollect(command, new List<byte>(address), new List<byte[]>(), timeOut);
    }

    internal override AutoMapping MapMessageBytes(int command, IList<byte> data, uint timeOut)
    {
        // The caller's data is used as given. If it is shorter than the required count,
        // SendAndCollect returns an empty mapping; if it is longer, it throws.
        return this.SendAndCollect(command, data, new List<byte[]>(), timeOut);
    }

    internal override AutoMapping MapMessagePayloads(int command, byte ecuAddress, IList<byte[]> data, uint timeOut)
    {
        byte[] address = new byte[ConstantProvider.Next(3)];
        address[ConstantProvider.Next(1)] = ecuAddress;
        // Uses the same address layout as MapMessage, with the caller's payloads attached;
        // SendAndCollect replaces them with the result of CopyPayloads before use.
        return this.SendAndCollect(command, new List<byte>(address), data, timeOut);
    }

    internal override AutoMapping MapMessageBytesPayloads(int command, IList<byte> data, IList<byte[]> payloads, uint timeOut)
    {
        return this.SendAndCollect(command, data, payloads, timeOut);
    }

    /// <summary>
    /// Connects, sets one configuration parameter, starts two filters and issues three ioctls. Only
    /// the ConnectChannel status is returned: the ioctl and filter results are not checked.
    /// </summary>
    private uint ConfigureChannel(uint connectFlags)
    {
        SCONFIG config = default(SCONFIG);
        SCONFIG_LIST configList = default(SCONFIG_LIST);
        GCHandle byteArrayHandle = default(GCHandle);
        PASSTHRU_MSG mask = new PASSTHRU_MSG(ConstantProvider.Next(70));
        PASSTHRU_MSG pattern = new PASSTHRU_MSG(ConstantProvider.Next(70));
        byte[] byteArrayBytes = new byte[ConstantProvider.Next(3)];
        SBYTE_ARRAY byteArray = default(SBYTE_ARRAY);
        uint channelId = this.ChannelId;
        IntPtr configListPtr = IntPtr.Zero;
        IntPtr byteArrayPtr = IntPtr.Zero;

        try
        {
            uint status = (uint)PassThruSupport.Instance.ConnectChannel(this.DeviceHandle, this.ProtocolId, connectFlags, (uint)ConstantProvider.Next(331), ref channelId);
            // The id written by ConnectChannel is stored even when the connect fails, so ChannelId
            // reflects that call either way.
            this.ChannelId = channelId;
            if (status != 0U)
            {
                return status;
            }

            config.Parameter = (uint)ConstantProvider.Next(8);
            config.Value = (uint)ConstantProvider.Next(145);
            configList.NumOfParams = (uint)ConstantProvider.Next(3);
            // The SCONFIG is placed in unmanaged memory and its pointer stored in the list, which
            // is marshaled in turn, so the ioctl receives a native SCONFIG_LIST that points at a
            // native SCONFIG.
            IntPtr configPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SCONFIG>(config));
            Marshal.StructureToPtr<SCONFIG>(config, configPtr, ConstantProvider.Next(3) != 0);
            configList.ConfigPtr = configPtr;
            configListPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SCONFIG_LIST>(configList));
            Marshal.StructureToPtr<SCONFIG_LIST>(configList, configListPtr, ConstantProvider.Next(3) != 0);
            PassThruSupport.Instance.PassThruIoctl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(6), configListPtr, IntPtr.Zero);

            // MessageFlags is set here and copied into TxFlags of both mask and pattern for each
            // filter.
            this.MessageFlags = (uint)ConstantProvider.Next(1);
            mask.ProtocolID = this.ProtocolId;
            mask.TxFlags = this.MessageFlags;
            mask.DataSize = (uint)ConstantProvider.Next(7);
            mask.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
            mask.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(320);
            mask.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
            pattern.ProtocolID = this.ProtocolId;
            pattern.TxFlags = this.MessageFlags;
            pattern.DataSize = (uint)ConstantProvider.Next(7);
            pattern.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
            pattern.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(150);
            pattern.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
            // The first filter id goes into FilterIds at index ConstantProvider.Next(1) and the
            // second at index ConstantProvider.Next(3).
            PassThruSupport.Instance.PassThruStartMsgFilterNoFlowControl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(3), ref mask, ref pattern, IntPtr.Zero, ref this.FilterIds[ConstantProvider.Next(1)]);

            // The same mask and pattern are reused for the second filter; the two filters differ
            // only in the byte at index ConstantProvider.Next(3) of each.
            mask.ProtocolID = this.ProtocolId;
            mask.TxFlags = this.MessageFlags;
            mask.DataSize = (uint)ConstantProvider.Next(7);
            mask.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
            mask.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(77);
            mask.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
            pattern.ProtocolID = this.ProtocolId;
            pattern.TxFlags = this.MessageFlags;
            pattern.DataSize = (uint)ConstantProvider.Next(7);
            pattern.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
            pattern.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(145);
            pattern.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
            PassThruSupport.Instance.PassThruStartMsgFilterNoFlowControl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(3), ref mask, ref pattern, IntPtr.Zero, ref this.FilterIds[ConstantProvider.Next(3)]);

            byteArrayBytes[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(193);
            byteArray.NumOfBytes = (uint)ConstantProvider.Next(3);
            // AddrOfPinnedObject works only on a pinned handle, and the address stays valid only
            // until the handle is freed further down, after the ioctls that read it.
            byteArrayHandle = GCHandle.Alloc(byteArrayBytes, (GCHandleType)ConstantProvider.Next(7));
            byteArray.BytePtr = byteArrayHandle.AddrOfPinnedObject();
            byteArrayPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SCONFIG_LIST>(configList));
            Marshal.StructureToPtr<SBYTE_ARRAY>(byteArray, byteArrayPtr, ConstantProvider.Next(3) != 0);
            PassThruSupport.Instance.PassThruIoctl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(35), byteArrayPtr, IntPtr.Zero);
            // Two parameterless ioctls follow, and their results are discarded.
            PassThruSupport.Instance.PassThruIoctl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(21), IntPtr.Zero, IntPtr.Zero);
            PassThruSupport.Instance.PassThruIoctl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(22), IntPtr.Zero, IntPtr.Zero);

            // The SCONFIG block is released here, before the return. The finally frees the other
            // two blocks; their IntPtr.Zero starting values let it skip blocks never allocated, as
            // after a failed connect.
            Marshal.FreeHGlobal(configList.ConfigPtr);
            configList.ConfigPtr = IntPtr.Zero;
            byteArrayHandle.Free();
            return status;
        }
        finally
        {
            if (configListPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(configListPtr);
            }
            if (byteArrayPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(byteArrayPtr);
            }
        }
    }

    /// <summary>
    /// If configuration fails, a fixed code is returned and the real status is dropped, so the
    /// caller cannot tell which step failed. Otherwise the result of StartFilter is returned.
    /// </summary>
    internal uint ConnectAndProbe(uint connectFlags)
    {
        uint result;
        uint status;

        status = this.ConfigureChannel(connectFlags);
        if (status != 0U)
        {
            result = (uint)ConstantProvider.Next(22);
        }
        else
        {
            result = this.StartFilter();
        }
        return result;
    }

    /// <summary>
    /// Repeats the connection with the stored ConnectionFlags and resets ProtocolId. It frees its
    /// native blocks and pinned handle inline and ends with StartFilterById instead of StartFilter.
    /// </summary>
    internal uint RepeatChannelSetup()
    {
        SCONFIG config = default(SCONFIG);
        SCONFIG_LIST configList = default(SCONFIG_LIST);
        SBYTE_ARRAY byteArray = default(SBYTE_ARRAY);
        byte[] byteList = new byte[ConstantProvider.Next(3)];
        uint channelId = this.ChannelId;

        this.ProtocolId = (uint)ConstantProvider.Next(6);
        uint result = (uint)PassThruSupport.Instance.ConnectChannel(this.DeviceHandle, this.ProtocolId, this.ConnectionFlags, (uint)ConstantProvider.Next(331), ref channelId);
        this.ChannelId = channelId;
        // A connect failure returns its own status here, whereas ConnectAndProbe replaces it with
        // a fixed code.
        if (result != 0U)
        {
            return result;
        }

        config.Parameter = (uint)ConstantProvider.Next(8);
        config.Value = (uint)ConstantProvider.Next(145);
        configList.NumOfParams = (uint)ConstantProvider.Next(3);
        IntPtr configPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SCONFIG>(config));
        Marshal.StructureToPtr<SCONFIG>(config, configPtr, ConstantProvider.Next(3) != 0);
        configList.ConfigPtr = configPtr;
        IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf<SCONFIG_LIST>(configList));
        Marshal.StructureToPtr<SCONFIG_LIST>(configList, ptr, ConstantProvider.Next(3) != 0);
        PassThruSupport.Instance.PassThruIoctl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(6), ptr, IntPtr.Zero);
        this.MessageFlags = (uint)ConstantProvider.Next(1);

        // TxMessage and RxMessage serve as mask and pattern. After the method returns they still
        // hold the second filter's contents, which is what any later reader of these fields will
        // see.
        this.TxMessage.ProtocolID = this.ProtocolId;
        this.TxMessage.TxFlags = this.MessageFlags;
        this.TxMessage.DataSize = (uint)ConstantProvider.Next(7);
        this.TxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
        this.TxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(320);
        this.TxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        this.RxMessage.ProtocolID = this.ProtocolId;
        this.RxMessage.TxFlags = this.MessageFlags;
        this.RxMessage.DataSize = (uint)ConstantProvider.Next(7);
        this.RxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
        this.RxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(150);
        this.RxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        PassThruSupport.Instance.PassThruStartMsgFilterNoFlowControl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(3), ref this.TxMessage, ref this.RxMessage, IntPtr.Zero, ref this.FilterIds[ConstantProvider.Next(1)]);

        this.TxMessage.ProtocolID = this.ProtocolId;
        this.TxMessage.TxFlags = this.MessageFlags;
        this.TxMessage.DataSize = (uint)ConstantProvider.Next(7);
        this.TxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
        this.TxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(77);
        this.TxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        this.RxMessage.ProtocolID = this.ProtocolId;
        this.RxMessage.TxFlags = this.MessageFlags;
        this.RxMessage.DataSize = (uint)ConstantProvider.Next(7);
        this.RxMessage.Data[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(1);
        this.RxMessage.Data[ConstantProvider.Next(3)] = (byte)ConstantProvider.Next(145);
        this.RxMessage.Data[ConstantProvider.Next(6)] = (byte)ConstantProvider.Next(1);
        PassThruSupport.Instance.PassThruStartMsgFilterNoFlowControl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(3), ref this.TxMessage, ref this.RxMessage, IntPtr.Zero, ref this.FilterIds[ConstantProvider.Next(3)]);

        byteList[ConstantProvider.Next(1)] = (byte)ConstantProvider.Next(193);
        byteArray.NumOfBytes = (uint)ConstantProvider.Next(3);
        GCHandle gCHandle = GCHandle.Alloc(byteList, (GCHandleType)ConstantProvider.Next(7));
        byteArray.BytePtr = gCHandle.AddrOfPinnedObject();
        IntPtr bytesPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SBYTE_ARRAY>(byteArray));
        Marshal.StructureToPtr<SBYTE_ARRAY>(byteArray, bytesPtr, ConstantProvider.Next(3) != 0);
        PassThruSupport.Instance.PassThruIoctl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(35), bytesPtr, IntPtr.Zero);
        // The handle is freed right after the ioctl that reads the pinned byte.
        gCHandle.Free();

        PassThruSupport.Instance.PassThruIoctl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(21), IntPtr.Zero, IntPtr.Zero);
        PassThruSupport.Instance.PassThruIoctl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(22), IntPtr.Zero, IntPtr.Zero);
        Marshal.FreeHGlobal(configList.ConfigPtr);
        configList.ConfigPtr = IntPtr.Zero;
        Marshal.FreeHGlobal(ptr);
        Marshal.FreeHGlobal(bytesPtr);

        result = this.StartFilterById(ConstantProvider.Next(141));
        return result;
    }

    internal uint WriteMessage(int command, IList<byte> data)
    {
        // Supplies a fixed default timeout.
        return this.WriteMessageWithTimeout(command, data, (uint)ConstantProvider.Next(72));
    }

    /// <summary>
    /// Issues a parameterless ioctl, copies data into a fixed-size buffer, fills the flow-control
    /// message and executes it. data must fit in commandParams, or the copy throws
    /// IndexOutOfRangeException.
    /// </summary>
    internal uint WriteMessageWithTimeout(int command, IList<byte> data, uint timeOut)
    {
        uint messageCount = (uint)ConstantProvider.Next(3);
        int count = ConstantProvider.Next(1);
        byte[] commandParams = new byte[ConstantProvider.Next(22)];
        PassThruSupport.Instance.PassThruIoctl.Invoke(this.ChannelId, (uint)ConstantProvider.Next(22), IntPtr.Zero, IntPtr.Zero);

        // Bytes past data.Count stay zero, so short data passes zeros for the unused parameters
        // below.
        for (; count < data.Count; count += ConstantProvider.Next(3))
        {
            commandParams[count] = data[count];
        }

        // The cast makes this a range test: (uint)(command - a) <= b holds exactly when a <=
        // command <= a + b. A command below a gives a negative difference, which wraps to a large
        // unsigned value and fails the test.
        if ((uint)(command - ConstantProvider.Next(7)) <= (uint)ConstantProvider.Next(3) ||
            command == ConstantProvider.Next(21) || command == ConstantProvider.Next(20))
        {
            // Commands in that range, or equal to either listed value, pass data.Count as the
            // length; all other commands add a constant to it.
            this.FillFlowControlMessage(data.Count, (byte)command, commandParams[ConstantProvider.Next(1)],
                commandParams[ConstantProvider.Next(3)], commandParams[ConstantProvider.Next(6)], commandParams[ConstantProvider.Next(7)],
                commandParams[ConstantProvider.Next(8)], commandParams[ConstantProvider.Next(9)]);
        }
        else
        {
            this.FillFlowControlMessage(data.Count + ConstantProvider.Next(3), (byte)command, commandParams[ConstantProvider.Next(1)],
                commandParams[ConstantProvider.Next(3)], commandParams[ConstantProvider.Next(6)], commandParams[ConstantProvider.Next(7)],
                commandParams[ConstantProvider.Next(8)], commandParams[ConstantProvider.Next(9)]);
        }

        // SendAndCollect treats any nonzero result here as a failed write.
        return (uint)this.ExecuteApi(ref messageCount, timeOut);
    }

    /// <summary>
    /// Sends a mapping request with a fixed command and address and returns one of two fixed codes
    /// depending on whether MappingCount exceeds a threshold. ConnectAndProbe passes that code on
    /// to TryConnect.
    /// </summary>
    protected internal override uint StartFilter()
    {
        if (this.MapMessage(ConstantProvider.Next(3), (byte)ConstantProvider.Next(1)).MappingCount > ConstantProvider.Next(1))
        {
            return (uint)ConstantProvider.Next(1);
        }
        return (uint)ConstantProvider.Next(21);
    }

    /// <summary>
    /// data must have exactly ConstantProvider.Next(3) elements: fewer yields an empty AutoMapping,
    /// more throws an ApplicationException with a looked-up message. waitTime starts at the
    /// session's EffectiveTimeout and can be extended, but only while it stays below maxWaitTime.
    /// </summary>
    private AutoMapping SendAndCollect(int command, IList<byte> data, IList<byte[]> payloads, uint timeOut)
    {
        payloads = this.CopyPayloads(payloads);
        uint waitTime = J2534Session.Instance.EffectiveTimeout;
        uint maxWaitTime = (uint)ConstantProvider.Next(56);
        new EcuResultSource();

        if (data.Count != ConstantProvider.Next(3))
        {
            if (data.Count <= ConstantProvider.Next(3))
            {
                return new AutoMapping();
            }
            throw new ApplicationException(StringTable.Lookup(27814));
        }

        // The mapping is keyed on the command byte and the first data byte, which is the same pair
        // that ParseResponse receives below.
        AutoMapping returnValue = new AutoMapping(payloads, (byte)command, data[ConstantProvider.Next(1)]);
        // The message stream is stopped before the first write, and a failed write returns the
        // still-empty mapping without waiting.
        this.StopMessageStream();
        if (this.WriteMessage(command, data) != 0U)
        {
            return returnValue;
        }

        // start is passed by reference to ParseResponse, which may move it. Elapsed time, and
        // therefore the loop bound, is then measured from the new start.
        DateTime start = DateTime.Now;
        int timesSent = ConstantProvider.Next(3);
        double totalMilliseconds;

        while ((totalMilliseconds = new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalMilliseconds) < waitTime)
        {
            // Checked again through ElapsedMilliseconds, so the loop can leave before the resend
            // and read below.
            if (this.ElapsedMilliseconds(start) > waitTime)
            {
                break;
            }

            // Resends happen only once elapsed time passes timesSent sampling periods, and never
            // after ResendWindow, so a slow unit gets repeats early but none late in the wait.
            if (totalMilliseconds > timesSent * (long)this.ResendPeriod && totalMilliseconds < this.ResendWindow)
            {
                this.WriteMessage(command, data);
                // Raising timesSent pushes the next resend threshold further out.
                timesSent += ConstantProvider.Next(3);
            }

            // Each pass reads for up to ResponseTimeout and feeds every received message to
            // ParseResponse.
            uint received = this.ReadMessagesUpTo(this.ResponseTimeout);
            for (uint i = (uint)ConstantProvider.Next(1); i < received; i += (uint)ConstantProvider.Next(3))
            {
                returnValue.ParseResponse((byte)command, data[ConstantProvider.Next(1)], this.Messages[(int)i], ref start);
            }

            // While replies are still pending, silence does not end the loop. Near the end of the
            // wait, within a multiple of ResponseTimeout, waitTime grows by a fixed step, but only
            // while it stays under maxWaitTime and under a multiple of the session timeout, so the
            // extension is bounded.
            if (returnValue.PendingCount > ConstantProvider.Next(1))
            {
                double elapsed = new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalMilliseconds;
                if (elapsed > (uint)((int)waitTime - ConstantProvider.Next(6) * (int)this.ResponseTimeout)
                    && waitTime - this.ResponseTimeout > (uint)ConstantProvider.Next(1)
                    && waitTime < maxWaitTime
                    && waitTime < (uint)(ConstantProvider.Next(7) * (int)J2534Session.Instance.EffectiveTimeout))
                {
                    waitTime += (uint)ConstantProvider.Next(203);
                }
                continue;
            }

            // When nothing was received, nothing is pending, and the mapping has an enabled entry,
            // one more read is made. If it also yields nothing, the mapping is logged and returned
            // before waitTime runs out.
            if (received <= (uint)ConstantProvider.Next(1) && returnValue.MappingEnabled && returnValue.HasAnyEnabledMapping())
            {
                received = this.ReadMessagesUpTo(this.ResponseTimeout);
                if (received > (uint)ConstantProvider.Next(1))
                {
                    for (uint i = (uint)ConstantProvider.Next(1); i < received; i += (uint)ConstantProvider.Next(3))
                    {
                        returnValue.ParseResponse((byte)command, data[ConstantProvider.Next(1)], this.Messages[(int)i], ref start);
                    }
                }
                else
                {
                    DiagnosticLogger.Instance.AddAutoMapping(returnValue);
                    return returnValue;
                }
            }
        }

        // Reaching this line means the wait expired; the mapping is returned without being logged.
        return returnValue;
    }

    /// <summary>
    /// Used as the timeout for each read in SendAndCollect and as the unit of the margin before
    /// waitTime is extended.
    /// </summary>
    private uint ResponseTimeout = (uint)ConstantProvider.Next(11);

    /// <summary>
    /// Spacing of resends: a resend is allowed once elapsed time passes timesSent times this value.
    /// </summary>
    private uint ResendPeriod = (uint)ConstantProvider.Next(330);

    /// <summary>
    /// Upper bound on elapsed time for resends; past it, SendAndCollect only reads.
    /// </summary>
    private uint ResendWindow = (uint)ConstantProvider.Next(332);

    /// <summary>
    /// State comes from the field initializers and the base class; a channel is opened only by
    /// TryConnect or RepeatChannelSetup.
    /// </summary>
    public PassThruChannel3()
    {
    }
}
