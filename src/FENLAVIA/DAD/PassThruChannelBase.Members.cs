using System;
using System.Collections.Generic;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.J2534.Objects;

namespace FENLAVIA.DAD;

/// <summary>
/// The channels derive from this base under two sets of names: the channels of the TryConnect
/// naming (CanDriver, Iso9141Channel, PassThruSession and the MapMessage halves of
/// PassThruChannel3/PassThruChannel4) use TryConnect, MapMessage, StartFilter, TxMessage and so
/// on, those of the IsReady naming IsReady,
/// CreateMapping and the names of the other part of this class. Each member is declared once and
/// its other name joins it: virtual pairs forward to each other, so a call by either name runs
/// the override the channel carries (a channel must override one name of each pair it is called
/// by), and the other names forward to the members of the IsReady naming.
/// </summary>
internal partial class PassThruChannelBase
{
    protected ref PASSTHRU_MSG TxMessage => ref RequestMessage;

    protected ref PASSTHRU_MSG RxMessage => ref ResponseMessage;

    protected ref PASSTHRU_MSG FlowControlMessage => ref WorkMessage;

    protected ref byte[] ScratchBuffer => ref PayloadBuffer;

    protected uint MessageFlags
    {
        get
        {
            return TxFlags;
        }
        set
        {
            TxFlags = value;
        }
    }

    internal uint ConnectionFlags
    {
        get
        {
            return ConnectFlags;
        }
        set
        {
            ConnectFlags = value;
        }
    }

    internal uint DeviceHandle => DeviceId;

    /// <summary>
    /// Set by Iso9141Channel.TryDisconnect for its caller (IMClean) to choose the next step.
    /// </summary>
    internal uint LastError { get; set; }

    internal virtual bool IsReady()
    {
        return TryConnect();
    }

    internal virtual bool TryConnect()
    {
        return IsReady();
    }

    internal virtual bool IsReady(bool flag)
    {
        return TryConnect(flag);
    }

    internal virtual bool TryConnect(bool flag)
    {
        return IsReady(flag);
    }

    internal virtual bool IsReady(bool flag, bool initialize)
    {
        return TryConnectWithFlags(flag, initialize);
    }

    internal virtual bool TryConnectWithFlags(bool flag, bool initialize)
    {
        return IsReady(flag, initialize);
    }

    /// <summary>
    /// The connect with the flag set: CanDriver.TryConnect(true) runs OpenExtendedIdChannel, the twin
    /// of PassThruChannel.OpenExtended, which PassThruChannel.IsReady(true) calls.
    /// Iso9141Channel overrides it with its probe connect.
    /// </summary>
    internal virtual bool TryDisconnect()
    {
        return TryConnect(true);
    }

    internal virtual AutoMapping CreateMapping(int service, byte parameter, uint timeout)
    {
        return MapMessage(service, parameter, timeout);
    }

    internal virtual AutoMapping MapMessage(int service, byte parameter, uint timeout)
    {
        return CreateMapping(service, parameter, timeout);
    }

    internal virtual AutoMapping CreateMapping(int service, IList<byte> payload, uint timeout)
    {
        return MapMessageBytes(service, payload, timeout);
    }

    internal virtual AutoMapping MapMessageBytes(int service, IList<byte> payload, uint timeout)
    {
        return CreateMapping(service, payload, timeout);
    }

    internal virtual AutoMapping CreateMapping(int service, byte parameter, IList<byte[]> buffers, uint timeout)
    {
        return MapMessagePayloads(service, parameter, buffers, timeout);
    }

    internal virtual AutoMapping MapMessagePayloads(int service, byte parameter, IList<byte[]> buffers, uint timeout)
    {
        return CreateMapping(service, parameter, buffers, timeout);
    }

    internal virtual AutoMapping CreateMapping(int service, IList<byte> payload, IList<byte[]> buffers, uint timeout)
    {
        return MapMessageBytesPayloads(service, payload, buffers, timeout);
    }

    internal virtual AutoMapping MapMessageBytesPayloads(int service, IList<byte> payload, IList<byte[]> buffers, uint timeout)
    {
        return CreateMapping(service, payload, buffers, timeout);
    }

    internal AutoMapping MapMessage(int service, byte parameter)
    {
        return CreateMapping(service, parameter);
    }

    /// <summary>
    /// The probe has six names: QuerySupportedPids, StartFilter (the TryConnect naming), ProbeConnection
    /// (ChannelSession), VerifyConnection (PassThruChannel), GetDevice (PassThruChannel3) and
    /// TestConnection (PassThruChannel4). A channel overrides one of them (the merged
    /// PassThruChannel3 and PassThruChannel4 one per part); a call by any name runs that override,
    /// and ProbeSupportedPids runs when the channel overrides none.
    /// </summary>
    protected internal virtual uint QuerySupportedPids()
    {
        return Probe();
    }

    protected internal virtual uint StartFilter()
    {
        return Probe();
    }

    protected internal virtual uint ProbeConnection()
    {
        return Probe();
    }

    protected internal virtual uint VerifyConnection()
    {
        return Probe();
    }

    protected internal virtual uint GetDevice()
    {
        return Probe();
    }

    protected internal virtual uint TestConnection()
    {
        return Probe();
    }

    private uint Probe()
    {
        foreach (Func<uint> probe in new Func<uint>[] { StartFilter, ProbeConnection, VerifyConnection, GetDevice, TestConnection, QuerySupportedPids })
        {
            // A delegate made from a virtual method binds to the override this channel carries.
            if (probe.Method.DeclaringType != typeof(PassThruChannelBase))
            {
                return probe();
            }
        }

        return ProbeSupportedPids();
    }

    protected internal uint StartFilterById(int timeout)
    {
        return QuerySupportedPids(timeout);
    }

    protected internal uint ProbeConnection(int timeout)
    {
        return QuerySupportedPids(timeout);
    }

    protected internal uint VerifyConnection(int timeout)
    {
        return QuerySupportedPids(timeout);
    }

    protected internal uint GetDevice(int timeout)
    {
        return QuerySupportedPids(timeout);
    }

    protected internal virtual uint ReadMessagesUpTo(uint timeout)
    {
        return ReadMessages(timeout);
    }

    protected void FillFlowControlMessage(int length, byte data0, byte data1, byte data2, byte data3, byte data4, byte data5, byte data6)
    {
        BuildIsoMessage(length, data0, data1, data2, data3, data4, data5, data6);
    }

    protected internal int ExecuteApi(ref uint count, uint timeout)
    {
        return SendMessage(ref count, timeout);
    }

    protected internal IList<byte[]> CopyPayloads(IList<byte[]> buffers)
    {
        return CloneBuffers(buffers);
    }

    protected internal uint MarshalIoControl()
    {
        return InvokeIoctl();
    }

    protected internal uint StartMessageStream()
    {
        return StartPeriodicMessage();
    }

    /// <summary>
    /// The channels of the TryConnect naming call StopMessageStream before each exchange where
    /// those of the IsReady naming call StopPeriodicMessage. Close, which IMClean.Reset(false) calls, also stops the periodic
    /// message and then shuts the session down.
    /// </summary>
    protected internal void StopMessageStream()
    {
        StopPeriodicMessage();
    }
}
