/*
 * Drives an ISO 14230 channel through the PassThru DLL. It connects, installs a filter that passes
 * every message, wakes the ECU with a fast or five-baud init, applies configuration and probes the
 * link, retrying once with zero connect flags if the first attempt fails. The init steps leave two
 * key bytes in AdapterSession.Instance.Buffer. Requests go through ExecuteRequest, which stops the
 * periodic message, sends a one-byte service request, reads and maps replies into an AutoMapping
 * until a sliding timeout runs out, then restarts the periodic message. ChannelId, ConnectFlags,
 * ProtocolId, TxFlags and the base class's message buffers are shared state that each step reads
 * and rewrites.
 */
using System;
using FENLAVIA.DAD;
using FENLAVIA.DAD.J2534.Objects;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.SystemObjects;

/// <summary>
/// Highlevel wrapper class that simplifies interfacing with the J2534 PassThru DLL.
/// </summary>
internal class ChannelSession : PassThruChannelBase
{
    #region Enums and values

    /// <summary>
    /// Numbering starts at 2, so the states hold the values 2 to 5, and ComputeNextState does its
    /// arithmetic directly on these integers.
    /// </summary>
    internal enum ChannelState
    {
        Idle = 2,
        Active,
        Closed,
        Faulted
    }

    /// <summary>
    /// Timeout passed to each ReadMessages call in ExecuteRequest. It is also the margin used when
    /// deciding whether to lengthen the response window after a retry.
    /// </summary>
    private uint readTimeout;
    /// <summary>
    /// Resend spacing for service 9 requests. The n-th resend waits until n times this value has
    /// passed since the last response.
    /// </summary>
    private uint resendInterval;
    internal const int DefaultFlag = 1;
    private readonly byte[] initPayload;

    /// <summary>
    /// Protocol, filter type, ioctl and error IDs passed unchanged to the PassThru DLL calls below.
    /// Their values follow the J2534 numbering for these names.
    /// </summary>
    private const uint Iso14230Protocol = 4;
    private const uint PassFilter = 1;
    private const uint SetConfigIoctl = 2;
    private const uint FiveBaudInitIoctl = 4;
    private const uint FastInitIoctl = 5;
    private const uint ClearTxBufferIoctl = 7;
    private const uint ClearRxBufferIoctl = 8;
    /// <summary>
    /// ProbeConnection returns ErrorFailed when no reply is mapped. ConnectAndInit returns
    /// ErrorNotConnected whenever OpenChannel fails, whatever code the DLL gave.
    /// </summary>
    private const uint ErrorFailed = 7;
    private const uint ErrorNotConnected = 8;
    #endregion Enums and values

    /// <summary>
    /// The per-read timeout and the resend step carry the values the sibling channels give them
    /// (PassThruChannel3, PassThruChannel4). initPayload, the fast and five-baud init request, has
    /// no counterpart in any other channel and is not set here.
    /// </summary>
    internal ChannelSession()
    {
        readTimeout = (uint)ConstantProvider.buv(11);
        resendInterval = (uint)ConstantProvider.buv(332);
    }

    #region Private

    /// <summary>
    /// Idle stays Idle whatever the message. Any other state moves one step forward only when the
    /// message byte is zero. Example: Active (3) with 0x00 gives 4 (Closed), and with 0x10 it stays
    /// 3. Faulted (5) with 0x00 gives 6, which no enum member has.
    /// </summary>
    internal static int ComputeNextState(ChannelState status, byte message)
    {
        if (status == ChannelState.Idle)
            return (int)ChannelState.Idle;
        return (int)status + (message == 0x00 ? 1 : 0);
    }

    /// <summary>
    /// The parameterless form always takes the fast-init path.
    /// </summary>
    internal override bool IsReady()
    {
        return IsReady(true);
    }

    /// <summary>
    /// The periodic message is restarted only after a successful connect. A failed connect leaves
    /// it untouched.
    /// </summary>
    internal override bool IsReady(bool fastInit)
    {
        if (fastInit)
        {
            if (ConnectFastInit())
            {
                StartPeriodicMessage();
                return true;
            }
        }
        else
        {
            if (ConnectFiveBaud())
            {
                StartPeriodicMessage();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only fiveBaudInit selects the path. True runs the configured connect with a five-baud init;
    /// false runs the configured connect with no init at all.
    /// </summary>
    internal override bool IsReady(bool flag, bool fiveBaudInit)
    {
        if (ConnectConfigured(fiveBaudInit))
        {
            StartPeriodicMessage();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Wraps the single parameter byte in a one-element payload and supplies an empty buffer list.
    /// ExecuteRequest sends only payloads of exactly one byte.
    /// </summary>
    internal override AutoMapping CreateMapping(int service, byte parameter, uint timeout)
    {
        byte[] payload = new byte[1];
        payload[0] = parameter;
        List<byte[]> buffers = new List<byte[]>();

        return ExecuteRequest(service, new List<byte>(payload), buffers, timeout);
    }

    /// <summary>
    /// A payload longer than one byte makes ExecuteRequest throw. An empty payload yields an empty
    /// AutoMapping and nothing is sent.
    /// </summary>
    internal override AutoMapping CreateMapping(int service, IList<byte> payload, uint timeout)
    {
        List<byte[]> buffers = new List<byte[]>();

        return ExecuteRequest(service, payload, buffers, timeout);
    }

    internal override AutoMapping CreateMapping(int service, byte parameter, IList<byte[]> buffers, uint timeout)
    {
        byte[] payload = new byte[1];
        payload[0] = parameter;

        return ExecuteRequest(service, new List<byte>(payload), buffers, timeout);
    }

    internal override AutoMapping CreateMapping(int service, IList<byte> payload, IList<byte[]> buffers, uint timeout)
    {
        return ExecuteRequest(service, payload, buffers, timeout);
    }

    /// <summary>
    /// The first attempt uses the configured connect flags and the second uses flags 0. The
    /// half-open channel is disconnected between the two attempts. If both fail, ChannelId is set
    /// to uint.MaxValue and false is returned.
    /// </summary>
    private bool ConnectFastInit()
    {
        ConnectFlags = (uint)ConstantProvider.buv(325);
        ProtocolId = Iso14230Protocol;
        uint status = ConnectAndInit(ConnectFlags, false);
        if (status == 0)
            return true;

        PassThruLoader.Instance.DisconnectChannel(ChannelId);
        ConnectFlags = 0;
        status = ConnectAndInit(ConnectFlags, false);
        if (status != 0)
        {
            PassThruLoader.Instance.DisconnectChannel(ChannelId);
            ChannelId = uint.MaxValue;
            return false;
        }
        return true;
    }

    private bool ConnectFiveBaud()
    {
        return ConnectConfigured(true);
    }

    /// <summary>
    /// Follows the same two-attempt pattern as ConnectFastInit. Here configure is set, so
    /// OpenChannel applies the full parameter list before the optional five-baud init.
    /// </summary>
    private bool ConnectConfigured(bool fiveBaudInit)
    {
        ConnectFlags = (uint)ConstantProvider.buv(325);
        ProtocolId = Iso14230Protocol;
        uint status = ConnectAndInit(ConnectFlags, true, fiveBaudInit);
        if (status == 0)
            return true;

        PassThruLoader.Instance.DisconnectChannel(ChannelId);
        ConnectFlags = 0;
        status = ConnectAndInit(ConnectFlags, true, fiveBaudInit);
        if (status != 0)
        {
            PassThruLoader.Instance.DisconnectChannel(ChannelId);
            ChannelId = uint.MaxValue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Connects after a 150 ms pause, then builds a pass filter from the shared RequestMessage and
    /// ResponseMessage, overwriting both with a single zero byte. When fastInit is nonzero, it
    /// sends a four-byte init through the fast-init ioctl and reads both messages back from
    /// unmanaged memory. A nonzero ioctl status is returned as is, and a fourth reply byte equal to
    /// the configured value returns 1. Otherwise frames are collected and the probe result is
    /// returned.
    /// </summary>
    private uint OpenKwpChannel(int fastInit)
    {
        PASSTHRU_MSG initMsg = new PASSTHRU_MSG(ConstantProvider.buv(72));
        uint[] frames = new uint[4];
        uint channelId = ChannelId;
        Thread.Sleep(150);
        ProtocolId = Iso14230Protocol;
        // channelId is passed by reference. The DLL writes the new channel handle into it, and
        // that handle is then copied back into ChannelId.
        uint status = (uint)PassThruLoader.Instance.ConnectChannel(DeviceId, ProtocolId, ConnectFlags, (uint)ConstantProvider.buv(326), ref channelId);
        ChannelId = channelId;
        if (status != 0)
            return status;

        TxFlags = 0;
        RequestMessage.ProtocolID = ProtocolId;
        RequestMessage.TxFlags = TxFlags;
        RequestMessage.DataSize = 1;
        RequestMessage.Data[0] = 0x00;
        ResponseMessage.ProtocolID = ProtocolId;
        ResponseMessage.TxFlags = TxFlags;
        ResponseMessage.DataSize = 1;
        ResponseMessage.Data[0] = 0x00;

        UnmanagedMemory filterMemory = new UnmanagedMemory();
        IntPtr requestPtr = filterMemory.StructureToPointer(RequestMessage);
        filterMemory.StructureToPointer(ResponseMessage);
        PassThruLoader.Instance.setFilterFn(ChannelId, PassFilter, ref RequestMessage, ref ResponseMessage, IntPtr.Zero, ref FilterIds[0]);

        if (fastInit != 0)
        {
            initMsg.ProtocolID = ProtocolId;
            initMsg.TxFlags = 0;
            initMsg.DataSize = 4;
            initMsg.Data[0] = (byte)ConstantProvider.buv(268);
            initMsg.Data[1] = (byte)ConstantProvider.buv(145);
            initMsg.Data[2] = (byte)ConstantProvider.buv(147);
            initMsg.Data[3] = (byte)ConstantProvider.buv(211);

            UnmanagedMemory initMemory = new UnmanagedMemory();
            IntPtr initPtr = initMemory.StructureToPointer(initMsg);
            Thread.Sleep(150);
            status = (uint)PassThruLoader.Instance.ioctlFn(ChannelId, FastInitIoctl, initPtr, requestPtr);
            RequestMessage = (PASSTHRU_MSG)initMemory.ReadStructure(requestPtr, RequestMessage);
            initMsg = (PASSTHRU_MSG)initMemory.ReadStructure(initPtr, initMsg);

            if (status != 0)
                return status;
            if (RequestMessage.Data[3] == ConstantProvider.buv(89))
                return 1;
        }

        short frameCount = 4;
        CollectFrames(0, 0, 4, frames, ref frameCount, (short)ConstantProvider.buv(330));
        return ProbeConnection(ConstantProvider.buv(143));
    }

    private uint ConnectAndInit(uint flags, bool configure)
    {
        return ConnectAndInit(flags, configure, false);
    }

    /// <summary>
    /// Any failure from OpenChannel is reported as ErrorNotConnected, dropping the DLL's own code.
    /// On success, two config parameters are set and the link is probed. If that probe fails, the
    /// second parameter is set again on its own, and the result of a second probe is returned.
    /// </summary>
    private uint ConnectAndInit(uint flags, bool configure, bool fiveBaudInit)
    {
        SCONFIG[] configParams = new SCONFIG[6];
        uint status = OpenChannel(flags, configure, fiveBaudInit);
        if (status != 0)
            return ErrorNotConnected;

        configParams[0].Parameter = (uint)ConstantProvider.buv(20);
        configParams[0].Value = (uint)ConstantProvider.buv(197);
        configParams[1].Parameter = (uint)ConstantProvider.buv(35);
        configParams[1].Value = (uint)ConstantProvider.buv(35);

        SCONFIG_LIST configList = new SCONFIG_LIST();
        // The six-slot array is copied to unmanaged memory, but NumOfParams counts only its first
        // two entries. Both that copy and the list struct are freed as soon as the ioctl returns.
        configList.ConfigPtr = UnmanagedMemory.CopyArrayToUnmanaged(configParams);
        configList.NumOfParams = 2;
        IntPtr configListPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
        Marshal.StructureToPtr(configList, configListPtr, true);

        status = (uint)PassThruLoader.Instance.ioctlFn(ChannelId, SetConfigIoctl, configListPtr, IntPtr.Zero);

        Marshal.FreeHGlobal(configList.ConfigPtr);
        Marshal.FreeHGlobal(configListPtr);

        status = ProbeConnection(ConstantProvider.buv(143));
        if (status == 0)
            return status;

        configParams[0].Parameter = (uint)ConstantProvider.buv(35);
        configParams[0].Value = (uint)ConstantProvider.buv(35);
        configList.NumOfParams = 1;

        // This retry marshals a single SCONFIG by hand instead of copying the array, and
        // NumOfParams is set to 1 to match.
        IntPtr configPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configParams[0]));
        Marshal.StructureToPtr(configParams[0], configPtr, true);
        configList.ConfigPtr = configPtr;
        IntPtr listPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
        Marshal.StructureToPtr(configList, listPtr, true);

        PassThruLoader.Instance.ioctlFn(ChannelId, SetConfigIoctl, listPtr, IntPtr.Zero);

        Marshal.FreeHGlobal(configPtr);
        Marshal.FreeHGlobal(listPtr);
        return ProbeConnection(ConstantProvider.buv(143));
    }

    /// <summary>
    /// Copies length bytes of data into one transmit message, logs them, and sends it with the
    /// fast-init ioctl. The ioctl's response and any queued received messages are then parsed for
    /// key bytes. Both buffers are cleared, and the ioctl status is returned.
    /// </summary>
    private uint FastInit(uint txFlags, uint length, byte[] data)
    {
        uint status;
        PASSTHRU_MSG[] txMessages = new PASSTHRU_MSG[1];
        PASSTHRU_MSG[] rxMessages = new PASSTHRU_MSG[ConstantProvider.buv(17)];
        PASSTHRU_MSG[] responseMessages = new PASSTHRU_MSG[1];
        uint messageCount = (uint)ConstantProvider.buv(17);

        for (int i = 0; i < rxMessages.Length; i++)
            rxMessages[i] = default(PASSTHRU_MSG);

        txMessages[0] = new PASSTHRU_MSG(ConstantProvider.buv(72));
        responseMessages[0] = new PASSTHRU_MSG(ConstantProvider.buv(72));
        txMessages[0].ProtocolID = ProtocolId;
        txMessages[0].TxFlags = 0;
        txMessages[0].DataSize = length;

        byte[] logBytes = new byte[length];
        for (int i = 0; i < length; i++)
        {
            txMessages[0].Data[i] = data[i];
            logBytes[i] = data[i];
        }
        // The ready flag is raised before the init is sent, whatever the init's outcome turns out
        // to be.
        AdapterSession.Instance.isReady = true;

        DiagnosticLog.Instance.LogRawBytes((DiagnosticLog.ChannelKind)1, AdapterSession.Instance.protocolId, logBytes);
        IntPtr respPtr = Marshal.AllocHGlobal(Marshal.SizeOf(responseMessages[0]));
        Marshal.StructureToPtr(responseMessages[0], respPtr, true);
        IntPtr txPtr = Marshal.AllocHGlobal(Marshal.SizeOf(txMessages[0]));
        Marshal.StructureToPtr(txMessages[0], txPtr, true);

        // The value returned here becomes the method's result. The read and the key-byte parsing
        // that follow do not change it.
        status = (uint)PassThruLoader.Instance.ioctlFn(ChannelId, FastInitIoctl, txPtr, respPtr);
        // messageCount is passed by reference, and the scan below trusts the count it comes
        // back with.
        PassThruLoader.Instance.readMessagesFn(ChannelId, rxMessages, ref messageCount, (uint)ConstantProvider.buv(2));
        responseMessages[0] = (PASSTHRU_MSG)Marshal.PtrToStructure(respPtr, typeof(PASSTHRU_MSG));
        StoreKeyBytes(responseMessages[0]);

        // Received messages are scanned only when the ioctl response left a key byte zero. Each
        // StoreKeyBytes call overwrites Buffer, and the scan stops at the first message that gives
        // a nonzero byte in either position. If none does, the last message parsed decides the
        // result.
        if (AdapterSession.Instance.Buffer[0] == 0 || AdapterSession.Instance.Buffer[1] == 0)
        {
            if (messageCount > 0)
            {
                for (int i = 0; i < messageCount; i++)
                {
                    StoreKeyBytes(rxMessages[i]);
                    if (AdapterSession.Instance.Buffer[0] != 0)
                        break;
                    if (AdapterSession.Instance.Buffer[1] != 0)
                        break;
                }
            }
        }

        // Clearing both queues means frames left over from the init exchange are not returned by
        // later reads.
        PassThruLoader.Instance.ioctlFn(ChannelId, ClearTxBufferIoctl, IntPtr.Zero, IntPtr.Zero);
        PassThruLoader.Instance.ioctlFn(ChannelId, ClearRxBufferIoctl, IntPtr.Zero, IntPtr.Zero);
        Marshal.FreeHGlobal(txPtr);
        Marshal.FreeHGlobal(respPtr);
        return status;
    }

    /// <summary>
    /// Parses one init reply into a two-byte Buffer, always replacing the previous array. When the
    /// first byte is zero, the length is in Data[3] and the key bytes start at Data[5]. Example:
    /// Data[3]=3, Data[5]=0x11, Data[6]=0x22 stores {0x22, 0x11}, and a length of 2 stores {0,
    /// Data[5]}. An empty message gives a zeroed pair.
    /// </summary>
    private void StoreKeyBytes(PASSTHRU_MSG msg)
    {
        if (msg.DataSize == 0)
        {
            AdapterSession.Instance.Buffer = new byte[2];
            return;
        }

        int length;
        if (msg.Data[0] == 0x00)
        {
            length = msg.Data[3];
            if (length == 2)
            {
                AdapterSession.Instance.Buffer = new byte[2] { 0, msg.Data[5] };
            }
            else if (length == 3)
            {
                AdapterSession.Instance.Buffer = new byte[2] { msg.Data[6], msg.Data[5] };
            }
            else
            {
                AdapterSession.Instance.Buffer = new byte[2];
            }
        }
        else if ((msg.Data[0] & ConstantProvider.buv(153)) == 0x00)
        {
            // Here the length comes from the low bits of the first byte instead of a separate
            // length byte, so the key bytes start one position earlier. Example: length 3 with
            // Data[4]=0x11 and Data[5]=0x22 stores {0x22, 0x11}.
            length = msg.Data[0] & ConstantProvider.buv(105);
            if (length == 2)
            {
                AdapterSession.Instance.Buffer = new byte[2] { 0, msg.Data[4] };
            }
            else if (length == 3)
            {
                AdapterSession.Instance.Buffer = new byte[2] { msg.Data[5], msg.Data[4] };
            }
            else
            {
                AdapterSession.Instance.Buffer = new byte[2];
            }
        }
        else
        {
            // Any other header layout, like any length other than 2 or 3, leaves a zeroed pair.
            // FastInit treats that as no key bytes found and keeps scanning.
            AdapterSession.Instance.Buffer = new byte[2];
        }
    }

    private uint OpenChannel(uint flags, bool configure)
    {
        return OpenChannel(flags, configure, false);
    }

    /// <summary>
    /// Connects with the given flags and installs the pass filter. Without configure, it runs a
    /// fast init. With configure, it applies six config parameters and then, if requested, runs a
    /// five-baud init. The status of the last step taken is returned.
    /// </summary>
    private uint OpenChannel(uint flags, bool configure, bool fiveBaudInit)
    {
        PASSTHRU_MSG maskMsg = new PASSTHRU_MSG(ConstantProvider.buv(72));
        PASSTHRU_MSG patternMsg = new PASSTHRU_MSG(ConstantProvider.buv(72));
        uint channelId = ChannelId;

        uint status = (uint)PassThruLoader.Instance.ConnectChannel(DeviceId, ProtocolId, flags, (uint)ConstantProvider.buv(326), ref channelId);
        ChannelId = channelId;
        if (status != 0)
            return status;

        TxFlags = 0;
        maskMsg.ProtocolID = ProtocolId;
        maskMsg.TxFlags = TxFlags;
        maskMsg.DataSize = 1;
        maskMsg.Data[0] = 0x00;
        patternMsg.ProtocolID = ProtocolId;
        patternMsg.TxFlags = TxFlags;
        patternMsg.DataSize = 1;
        patternMsg.Data[0] = 0x00;

        // A one-byte mask and pattern that are both zero let every incoming message through the
        // pass filter. The filter ID is written into FilterIds[0].
        status = (uint)PassThruLoader.Instance.setFilterFn(ChannelId, PassFilter, ref maskMsg, ref patternMsg, IntPtr.Zero, ref FilterIds[0]);

        // Without configure, no parameters are set. The fast init runs with the stored init
        // payload, and its status becomes the result.
        if (!configure)
            return FastInit(TxFlags);

        SCONFIG[] configParams = new SCONFIG[6];
        configParams[0].Parameter = (uint)ConstantProvider.buv(20);
        configParams[0].Value = (uint)ConstantProvider.buv(197);
        configParams[1].Parameter = (uint)ConstantProvider.buv(35);
        configParams[1].Value = (uint)ConstantProvider.buv(35);
        configParams[2].Parameter = (uint)ConstantProvider.buv(23);
        configParams[2].Value = (uint)ConstantProvider.buv(71);
        configParams[3].Parameter = (uint)ConstantProvider.buv(17);
        configParams[3].Value = (uint)ConstantProvider.buv(156);
        configParams[4].Parameter = (uint)ConstantProvider.buv(18);
        configParams[4].Value = (uint)ConstantProvider.buv(156);
        configParams[5].Parameter = (uint)ConstantProvider.buv(157);
        configParams[5].Value = (uint)ConstantProvider.buv(11);

        SCONFIG_LIST configList = new SCONFIG_LIST();
        // All six entries are counted here, unlike ConnectAndInit, which counts only the first two
        // of the same array.
        configList.NumOfParams = 6;
        configList.ConfigPtr = UnmanagedMemory.CopyArrayToUnmanaged(configParams);
        IntPtr configListPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
        Marshal.StructureToPtr(configList, configListPtr, true);

        status = (uint)PassThruLoader.Instance.ioctlFn(ChannelId, SetConfigIoctl, configListPtr, IntPtr.Zero);

        Marshal.FreeHGlobal(configList.ConfigPtr);
        Marshal.FreeHGlobal(configListPtr);

        // Without a five-baud init, the set-config ioctl status is the result.
        if (!fiveBaudInit)
            return status;
        return FiveBaudInit(TxFlags);
    }

    private uint FiveBaudInit(uint txFlags)
    {
        return FiveBaudInit(txFlags, 4, initPayload, (byte)ConstantProvider.buv(145));
    }

    private uint FastInit(uint txFlags)
    {
        return FastInit(txFlags, 4, initPayload);
    }

    /// <summary>
    /// Sends the single address byte through the five-baud init ioctl and takes the key bytes from
    /// the output array. Both buffers are then cleared, and the ioctl status is returned. The
    /// length and data arguments are not read.
    /// </summary>
    private uint FiveBaudInit(uint txFlags, uint length, byte[] data, byte address)
    {
        byte[] inputBytes = new byte[ConstantProvider.buv(13)];
        byte[] outputBytes = new byte[ConstantProvider.buv(13)];
        SBYTE_ARRAY inParams = new SBYTE_ARRAY();
        SBYTE_ARRAY outParams = new SBYTE_ARRAY();

        inputBytes[0] = address;
        inParams.NumOfBytes = 1;
        outParams.NumOfBytes = (uint)ConstantProvider.buv(13);
        // Both arrays are pinned so their addresses stay fixed while the native ioctl reads the
        // input byte and writes into the output array.
        GCHandle inputHandle = GCHandle.Alloc(inputBytes, GCHandleType.Pinned);
        inParams.BytePtr = inputHandle.AddrOfPinnedObject();
        GCHandle outputHandle = GCHandle.Alloc(outputBytes, GCHandleType.Pinned);
        outParams.BytePtr = outputHandle.AddrOfPinnedObject();

        IntPtr inPtr = Marshal.AllocHGlobal(Marshal.SizeOf(inParams));
        Marshal.StructureToPtr(inParams, inPtr, true);
        IntPtr outPtr = Marshal.AllocHGlobal(Marshal.SizeOf(outParams));
        Marshal.StructureToPtr(outParams, outPtr, true);

        DiagnosticLog.Instance.LogRawBytes((DiagnosticLog.ChannelKind)1, AdapterSession.Instance.protocolId, new byte[1] { inputBytes[0] });
        uint status = (uint)PassThruLoader.Instance.ioctlFn(ChannelId, FiveBaudInitIoctl, inPtr, outPtr);

        byte[] keyBytes = (byte[])outputHandle.Target;
        // The key bytes are stored in reverse order, so output bytes {0x11, 0x22} become Buffer
        // {0x22, 0x11}.
        AdapterSession.Instance.Buffer = new byte[2] { keyBytes[1], keyBytes[0] };

        Marshal.FreeHGlobal(inPtr);
        Marshal.FreeHGlobal(outPtr);
        inputHandle.Free();
        outputHandle.Free();

        PassThruLoader.Instance.ioctlFn(ChannelId, ClearTxBufferIoctl, IntPtr.Zero, IntPtr.Zero);
        PassThruLoader.Instance.ioctlFn(ChannelId, ClearRxBufferIoctl, IntPtr.Zero, IntPtr.Zero);
        return status;
    }

    internal uint SubmitRequest(int service, IList<byte> payload, AutoMapping mapping)
    {
        // Uses the configured default timeout.
        return SubmitRequestWithTimeout(service, payload, (uint)ConstantProvider.buv(31), mapping);
    }

    internal uint SubmitRequestWithTimeout(int service, IList<byte> payload, uint timeout, AutoMapping mapping)
    {
        uint messageCount = 1;

        // The receive queue is cleared first, so replies left from earlier requests cannot be
        // mapped to this one.
        PassThruLoader.Instance.ioctlFn(ChannelId, ClearRxBufferIoctl, IntPtr.Zero, IntPtr.Zero);
        byte[] buffer = new byte[8];
        // Payload bytes go into an eight-byte scratch array, of which only the first six reach
        // BuildIsoMessage. Slots not filled by the payload stay zero.
        for (int i = 0; i < payload.Count(); i++)
        {
            buffer[i] = payload[i];
        }

        // The unsigned cast makes every service below 3 wrap to a large value, so this test holds
        // only for 3 or 4. For these IDs, 7 and the configured ID, the length is the request
        // count; all others add one byte.
        if ((uint)(service - 3) <= 1 || service == 7 || service == ConstantProvider.buv(20))
        {
            BuildIsoMessage(payload.Count, (byte)service, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5]);
        }
        else
        {
            BuildIsoMessage(payload.Count + 1, (byte)service, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5]);
        }

        // The built request in Messages[0] is recorded on the mapping before it is sent with a
        // message count of 1.
        mapping.AddRawRequest(new DTSysReqLogObj(Messages[0]));
        return (uint)SendMessage(ref messageCount, timeout);
    }

    /// <summary>
    /// Sends service 1 with parameter 0. The link counts as up when at least one reply is mapped.
    /// </summary>
    protected internal override uint ProbeConnection()
    {
        if (CreateMapping(1, (byte)0).MappingCount > 0)
        {
            return 0;
        }
        return ErrorFailed;
    }

    /// <summary>
    /// Only a one-byte payload is sent. Replies are read and mapped until no response arrives for
    /// timeout milliseconds, or until the total time exceeds EffectiveTimeout. The window is
    /// lengthened while highlighted entries or retries are pending. Passive mode can end the
    /// exchange early once reads come back empty. The buffer list is cloned before use.
    /// </summary>
    private AutoMapping ExecuteRequest(int service, IList<byte> payload, IList<byte[]> buffers, uint callerTimeout)
    {
        try
        {
            buffers = CloneBuffers(buffers);
            new ImprintResult();
            // The periodic message stays stopped for the whole exchange and is restarted in the
            // finally block.
            StopPeriodicMessage();

            uint count = 0;
            uint index = 0;
            uint timeout = AdapterSession.Instance.EffectiveTimeout;
            // The starting window is EffectiveTimeout clamped to a configured upper bound.
            if (timeout > (uint)ConstantProvider.buv(331))
            {
                timeout = (uint)ConstantProvider.buv(331);
            }
            uint maxTimeout = (uint)ConstantProvider.buv(73);

            if (payload.Count() == 1)
            {
                AutoMapping mapping = new AutoMapping(buffers, (byte)service, payload[0]);
                if (SubmitRequest(service, payload, mapping) == 0)
                {
                    DateTime start = DateTime.Now;
                    DateTime lastResponse = DateTime.Now;
                    int sendCount = 1;
                    double elapsed;

                    // elapsed is measured from lastResponse, which TryMapMessage moves forward by
                    // reference whenever a reply is mapped. Each mapped reply therefore restarts
                    // the window.
                    while ((elapsed = new TimeSpan(DateTime.Now.Ticks - lastResponse.Ticks).TotalMilliseconds) < timeout)
                    {
                        // Hard stop: the whole exchange never runs longer than EffectiveTimeout
                        // measured from the first send, however far the window has been stretched.
                        if (ElapsedMilliseconds(start) > AdapterSession.Instance.EffectiveTimeout)
                        {
                            break;
                        }

                        // Only service 9 is resent. Since elapsed restarts with each response, a
                        // resend happens once the quiet time passes sendCount times
                        // resendInterval.
                        if (elapsed > sendCount * (long)resendInterval && service == 9)
                        {
                            SubmitRequest(service, payload, mapping);
                            sendCount++;
                        }

                        DiagnosticLog.Instance.LogFunctionMessage((DiagnosticLog.FunctionPropertyTrace)22, string.Format(StringTable.bup(25826), timeout, elapsed));

                        // Near the end of the window, if the mapping has a highlighted entry, the
                        // window grows by a fixed step. It is capped at EffectiveTimeout, and each
                        // cap is logged.
                        if (elapsed > (uint)((int)timeout - ConstantProvider.buv(78))
                            && (uint)((int)timeout - ConstantProvider.buv(78)) >= (uint)ConstantProvider.buv(2)
                            && mapping.HasHighlightedEntry())
                        {
                            timeout += (uint)ConstantProvider.buv(91);
                            if (timeout > AdapterSession.Instance.EffectiveTimeout)
                            {
                                DiagnosticLog.Instance.LogFunctionMessage((DiagnosticLog.FunctionPropertyTrace)22, string.Format(StringTable.bup(25755), timeout, AdapterSession.Instance.EffectiveTimeout, elapsed));
                                timeout = AdapterSession.Instance.EffectiveTimeout;
                                DiagnosticLog.Instance.LogFunctionMessage((DiagnosticLog.FunctionPropertyTrace)22, string.Format(StringTable.bup(25674), timeout));
                            }
                        }

                        // Every message read in this pass is offered to the mapping, which decides
                        // on its own whether it belongs to this request.
                        count = ReadMessages(readTimeout);
                        for (index = 0; index < count; index++)
                        {
                            mapping.TryMapMessage((byte)service, payload[0], Messages[(int)index], ref lastResponse);
                        }

                        // While the mapping reports retries, the window grows by a step if the
                        // quiet time exceeds the window minus twice the read timeout. The window
                        // must still be below both three times EffectiveTimeout and the configured
                        // maximum.
                        if (mapping.RetryCount > 0)
                        {
                            double sinceResponse = new TimeSpan(DateTime.Now.Ticks - lastResponse.Ticks).TotalMilliseconds;
                            if (timeout < (uint)(3 * (int)AdapterSession.Instance.EffectiveTimeout)
                                && timeout < maxTimeout
                                && timeout - readTimeout > 0
                                && sinceResponse > (uint)((int)timeout - 2 * (int)readTimeout))
                            {
                                timeout += (uint)ConstantProvider.buv(205);
                            }
                        }
                        else if (count == 0 && mapping.IsPassiveMode && mapping.HasEnabledMapping() && !mapping.HasHighlightedEntry())
                        {
                            // In passive mode with enabled mappings and nothing highlighted, an
                            // empty read triggers one more read. If that read is also empty, the
                            // mapping is logged and returned early.
                            count = ReadMessages(readTimeout);
                            if (count > 0)
                            {
                                for (index = 0; index < count; index++)
                                {
                                    mapping.TryMapMessage((byte)service, payload[0], Messages[(int)index], ref lastResponse);
                                }
                            }
                            else
                            {
                                DiagnosticLog.Instance.AddMapping(mapping);
                                return mapping;
                            }
                        }
                    }
                }

                // Reached when the window or total time runs out, or at once if the first send
                // failed. In every case the mapping is logged before it is returned.
                DiagnosticLog.Instance.AddMapping(mapping);
                return mapping;
            }

            // Payloads of more than one byte are rejected with an exception. An empty payload
            // returns a new empty AutoMapping without sending anything.
            if (payload.Count() > 1)
            {
                throw new ApplicationException(StringTable.bup(25709));
            }
            return new AutoMapping();
        }
        finally
        {
            // Runs on every path, including the exception below, so the periodic message stopped at
            // the start is always restarted after a settling pause.
            Thread.Sleep(ConstantProvider.buv(167));
            StartPeriodicMessage();
        }
    }
    #endregion Private
}
