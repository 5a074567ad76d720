using System;
using System.Runtime.InteropServices;
using FENLAVIA.DAD;
using FENLAVIA.DAD.J2534.Objects;

/// <summary>
/// Opens a pass-through channel, reads two key bytes with a wake-up request, and uses them to
/// choose the protocol handler held in Channel.
/// </summary>
internal partial class ProtocolSession : PassThruChannelBase
{
    internal enum ChannelMode : int
    {
        StepTwo = 2,
        StepThree = 3,
        StepFour = 4,
        StepFive = 5,
    }

    internal const int ProtocolVersion = 1;

    private PassThruChannelBase _channel;

    private uint firstParameter = (uint)ConstantProvider.buv(59);

    private uint secondParameter = (uint)ConstantProvider.buv(323);

    private uint thirdParameter = (uint)ConstantProvider.buv(324);

    public PassThruChannelBase Channel
    {
        get
        {
            return _channel;
        }

        set
        {
            _channel = value;
        }
    }

    /// <summary>
    /// Two ConnectFlags values are passed to OpenChannel in turn. The second one is tried only if
    /// the first fails. Every path disconnects, so this only probes; Channel keeps the handler that
    /// was picked.
    /// </summary>
    internal override bool IsReady()
    {
        uint result = (uint)ConstantProvider.buv(130);
        ProtocolId = (uint)ConstantProvider.buv(7);
        ConnectFlags = (uint)ConstantProvider.buv(325);
        if ((result = OpenChannel(ConnectFlags)) != 0u)
        {
            PassThruLoader.Instance.DisconnectChannel(ChannelId);
            ConnectFlags = (uint)ConstantProvider.buv(1);
            if ((result = OpenChannel(ConnectFlags)) != 0u)
            {
                PassThruLoader.Instance.DisconnectChannel(ChannelId);
                return ConstantProvider.buv(1) != 0;
            }
        }
        PassThruLoader.Instance.DisconnectChannel(ChannelId);
        return ConstantProvider.buv(3) != 0;
    }

    private uint OpenChannel(uint connectFlags)
    {
        uint result = (uint)ConstantProvider.buv(1);
        if ((result = ConfigureChannel(connectFlags)) == 0u)
        {
            // ConfigureChannel has just written Buffer. If it is null or another length, no
            // handler is picked, Channel keeps its previous value and the zero result stands.
            if (AdapterSession.Instance.Buffer != null && AdapterSession.Instance.Buffer.Length == ConstantProvider.buv(6))
            {
                // Each key pair maps to one handler. Two pairs select Iso9141Channel, and four
                // pairs sharing a first byte select ChannelSession.
                if (AdapterSession.Instance.Buffer[ConstantProvider.buv(1)] == ConstantProvider.buv(22) && AdapterSession.Instance.Buffer[ConstantProvider.buv(3)] == ConstantProvider.buv(22))
                {
                    Channel = new Iso9141Channel();
                }
                else if (AdapterSession.Instance.Buffer[ConstantProvider.buv(1)] == ConstantProvider.buv(228) && AdapterSession.Instance.Buffer[ConstantProvider.buv(3)] == ConstantProvider.buv(228))
                {
                    Channel = new Iso9141Channel();
                }
                else if (AdapterSession.Instance.Buffer[ConstantProvider.buv(1)] == ConstantProvider.buv(223) && AdapterSession.Instance.Buffer[ConstantProvider.buv(3)] == ConstantProvider.buv(303))
                {
                    Channel = new ChannelSession();
                }
                else if (AdapterSession.Instance.Buffer[ConstantProvider.buv(1)] == ConstantProvider.buv(223) && AdapterSession.Instance.Buffer[ConstantProvider.buv(3)] == ConstantProvider.buv(195))
                {
                    Channel = new ChannelSession();
                }
                else if (AdapterSession.Instance.Buffer[ConstantProvider.buv(1)] == ConstantProvider.buv(223) && AdapterSession.Instance.Buffer[ConstantProvider.buv(3)] == ConstantProvider.buv(196))
                {
                    Channel = new ChannelSession();
                }
                else if (AdapterSession.Instance.Buffer[ConstantProvider.buv(1)] == ConstantProvider.buv(223) && AdapterSession.Instance.Buffer[ConstantProvider.buv(3)] == ConstantProvider.buv(309))
                {
                    Channel = new ChannelSession();
                }
                else
                {
                    // An unrecognised key pair leaves no handler and returns nonzero, so IsReady
                    // moves on to the next flags.
                    Channel = null;
                    result = (uint)ConstantProvider.buv(1);
                }
            }
        }
        else if (IsEnabled)
        {
            Channel = null;
            result = (uint)ConstantProvider.buv(1);
        }
        else
        {
            Channel = null;
            result = (uint)ConstantProvider.buv(34);
        }
        return result;
    }

    /// <summary>
    /// Connects, sets timing parameters and two filters, runs the wake-up ioctl and stores the
    /// reply's key bytes in AdapterSession.Instance.Buffer. Returns the connect status if that is
    /// nonzero, otherwise the wake-up status.
    /// </summary>
    private uint ConfigureChannel(uint connectFlags)
    {
        SBYTE_ARRAY inputArray = default, outputArray = default;
        SCONFIG_LIST configList = default;
        IntPtr configListPtr = IntPtr.Zero;
        GCHandle inputHandle = default, outputHandle = default;
        uint result = 0u;
        PASSTHRU_MSG maskMsg = new PASSTHRU_MSG(ConstantProvider.buv(72));
        PASSTHRU_MSG patternMsg = new PASSTHRU_MSG(ConstantProvider.buv(72));
        byte[] inputBytes = new byte[ConstantProvider.buv(13)];
        byte[] outputBytes = new byte[ConstantProvider.buv(13)];
        uint channelId = ChannelId;
        IntPtr inputPtr = IntPtr.Zero;
        IntPtr outputPtr = IntPtr.Zero;
        try
        {
            uint status = (uint)PassThruLoader.Instance.ConnectChannel(DeviceId, ProtocolId, connectFlags, (uint)ConstantProvider.buv(326), ref channelId);
            // Stored even when the connect fails, so the DisconnectChannel calls in IsReady use
            // it.
            ChannelId = channelId;
            if (status != 0u)
            {
                result = status;
                return result;
            }

            SCONFIG[] configs = new SCONFIG[ConstantProvider.buv(5)];
            configs[ConstantProvider.buv(1)].Parameter = (uint)ConstantProvider.buv(20);
            configs[ConstantProvider.buv(1)].Value = (uint)ConstantProvider.buv(197);
            configs[ConstantProvider.buv(3)].Parameter = (uint)ConstantProvider.buv(35);
            configs[ConstantProvider.buv(3)].Value = (uint)ConstantProvider.buv(35);
            configs[ConstantProvider.buv(6)].Parameter = (uint)ConstantProvider.buv(23);
            configs[ConstantProvider.buv(6)].Value = (uint)ConstantProvider.buv(58);
            configs[ConstantProvider.buv(7)].Parameter = (uint)ConstantProvider.buv(17);
            configs[ConstantProvider.buv(7)].Value = (uint)ConstantProvider.buv(327);
            configs[ConstantProvider.buv(8)].Parameter = (uint)ConstantProvider.buv(18);
            configs[ConstantProvider.buv(8)].Value = (uint)ConstantProvider.buv(327);
            configs[ConstantProvider.buv(9)].Parameter = (uint)ConstantProvider.buv(157);
            configs[ConstantProvider.buv(9)].Value = (uint)ConstantProvider.buv(327);

            // Must equal the length of configs, or the driver reads the wrong number of entries.
            configList.NumOfParams = (uint)ConstantProvider.buv(5);
            configList.ConfigPtr = UnmanagedMemory.CopyArrayToUnmanaged<SCONFIG>(configs);
            configListPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SCONFIG_LIST>(configList));
            Marshal.StructureToPtr<SCONFIG_LIST>(configList, configListPtr, ConstantProvider.buv(3) != 0);
            PassThruLoader.Instance.ioctlFn.Invoke(ChannelId, (uint)ConstantProvider.buv(6), configListPtr, IntPtr.Zero);
            // Both blocks are freed only after the ioctl returns, because the driver reads them
            // during the call.
            Marshal.FreeHGlobal(configList.ConfigPtr);
            Marshal.FreeHGlobal(configListPtr);

            TxFlags = (uint)ConstantProvider.buv(1);
            maskMsg.ProtocolID = ProtocolId;
            maskMsg.TxFlags = TxFlags;
            maskMsg.DataSize = (uint)ConstantProvider.buv(3);
            maskMsg.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
            patternMsg.ProtocolID = ProtocolId;
            patternMsg.TxFlags = TxFlags;
            patternMsg.DataSize = (uint)ConstantProvider.buv(3);
            patternMsg.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
            PassThruLoader.Instance.setFilterFn.Invoke(ChannelId, (uint)ConstantProvider.buv(3), ref maskMsg, ref patternMsg, IntPtr.Zero, ref FilterIds[ConstantProvider.buv(1)]);

            // Both messages are passed by ref, so the first call may have changed them. They are
            // refilled so the second filter gets the same mask and pattern as the first.
            maskMsg.ProtocolID = ProtocolId;
            maskMsg.TxFlags = TxFlags;
            maskMsg.DataSize = (uint)ConstantProvider.buv(3);
            maskMsg.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
            patternMsg.ProtocolID = ProtocolId;
            patternMsg.TxFlags = TxFlags;
            patternMsg.DataSize = (uint)ConstantProvider.buv(3);
            patternMsg.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
            PassThruLoader.Instance.setFilterFn.Invoke(ChannelId, (uint)ConstantProvider.buv(3), ref maskMsg, ref patternMsg, IntPtr.Zero, ref FilterIds[ConstantProvider.buv(3)]);

            inputBytes[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(145);
            inputArray.NumOfBytes = (uint)ConstantProvider.buv(3);
            outputArray.NumOfBytes = (uint)ConstantProvider.buv(13);
            // Pinned so the addresses stored in the byte-array structs stay valid while the driver
            // reads the request and writes the reply.
            inputHandle = GCHandle.Alloc(inputBytes, GCHandleType.Pinned);
            inputArray.BytePtr = inputHandle.AddrOfPinnedObject();
            inputPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SBYTE_ARRAY>(inputArray));
            Marshal.StructureToPtr<SBYTE_ARRAY>(inputArray, inputPtr, ConstantProvider.buv(3) != 0);
            outputHandle = GCHandle.Alloc(outputBytes, GCHandleType.Pinned);
            outputArray.BytePtr = outputHandle.AddrOfPinnedObject();
            outputPtr = Marshal.AllocHGlobal(Marshal.SizeOf<SBYTE_ARRAY>(outputArray));
            Marshal.StructureToPtr<SBYTE_ARRAY>(outputArray, outputPtr, ConstantProvider.buv(3) != 0);

            // The byte sent is logged before the ioctl, so it is recorded even if the call fails.
            byte[] loggedBytes = new byte[ConstantProvider.buv(3)];
            loggedBytes[ConstantProvider.buv(1)] = inputBytes[ConstantProvider.buv(1)];
            DiagnosticLog.Instance.LogRawBytes((DiagnosticLog.ChannelKind)ConstantProvider.buv(3), AdapterSession.Instance.protocolId, loggedBytes);
            status = (uint)PassThruLoader.Instance.ioctlFn.Invoke(ChannelId, (uint)ConstantProvider.buv(8), inputPtr, outputPtr);

            if (status == 0u)
            {
                IsEnabled = ConstantProvider.buv(3) != 0;
            }
            // The key bytes are swapped: reply element buv(3) goes into slot buv(1), and element
            // buv(1) into slot buv(3). This copy runs whatever the wake-up status was.
            byte[] keyBytes = new byte[ConstantProvider.buv(6)];
            keyBytes[ConstantProvider.buv(1)] = ((byte[])outputHandle.Target)[ConstantProvider.buv(3)];
            keyBytes[ConstantProvider.buv(3)] = ((byte[])outputHandle.Target)[ConstantProvider.buv(1)];
            AdapterSession.Instance.Buffer = keyBytes;

            inputHandle.Free();
            outputHandle.Free();
            // These two argument-less ioctls run whatever the wake-up status was.
            PassThruLoader.Instance.ioctlFn.Invoke(ChannelId, (uint)ConstantProvider.buv(22), IntPtr.Zero, IntPtr.Zero);
            PassThruLoader.Instance.ioctlFn.Invoke(ChannelId, (uint)ConstantProvider.buv(21), IntPtr.Zero, IntPtr.Zero);
            result = status;
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            // Only the unmanaged struct copies are freed here. The pinned handles were released in
            // the try block.
            if (outputPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(outputPtr);
            }
            if (inputPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inputPtr);
            }
        }
        return result;
    }
}
