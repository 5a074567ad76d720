/*
 * Implements a pass-through adapter channel that sends a request payload and gathers the replies
 * into an AutoMapping. Every CreateMapping overload ends in BuildMapping, either wrapping a single
 * code in a fresh payload or passing the given payload through. BuildMapping sends the payload,
 * then loops: it resends on a growing schedule, calls ReadMessages to refill the shared Messages
 * array, and passes each message to TryMapMessage, which may move lastResponse forward. The
 * deadline can stretch while late replies keep coming, and a passive mapping can end early once a
 * follow-up read brings nothing.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using FENLAVIA.DAD;
using FENLAVIA.DAD.DTObjects;

internal partial class PassThruChannel4 : PassThruChannelBase {
    internal const int ReadyFlag = 1;

    /// <summary>
    /// Timeout for each ReadMessages call in BuildMapping; it is also used in the test that decides
    /// whether to extend the wait.
    /// </summary>
    private uint pollTimeout = (uint)ConstantProvider.buv(11);

    /// <summary>
    /// Resends in BuildMapping happen only while the time since the last response is below this
    /// bound.
    /// </summary>
    private uint resendLimit = (uint)ConstantProvider.buv(334);

    /// <summary>
    /// ConnectFlags and ProtocolId are set before OpenChannel runs. If OpenChannel returns nonzero,
    /// the channel is disconnected and ChannelId is set to uint.MaxValue before returning.
    /// </summary>
    internal override bool IsReady() {
        this.ConnectFlags = (uint)ConstantProvider.buv(1);
        this.ProtocolId = (uint)ConstantProvider.buv(6);
        if (this.OpenChannel() != 0u) {
            PassThruLoader.Instance.DisconnectChannel(this.ChannelId);
            this.ChannelId = uint.MaxValue;
            return ConstantProvider.buv(1) != 0;
        }

        return ConstantProvider.buv(3) != 0;
    }

    /// <summary>
    /// The reconnect argument is ignored.
    /// </summary>
    internal override bool IsReady(bool reconnect) {
        return this.IsReady();
    }

    /// <summary>
    /// Builds a payload array of fixed length with code at one fixed index, and uses an empty
    /// buffer list.
    /// </summary>
    internal override AutoMapping CreateMapping(int mode, byte code, uint timeout) {
        byte[] payload = new byte[ConstantProvider.buv(3)];
        payload[ConstantProvider.buv(1)] = code;
        return this.BuildMapping(mode, new List<byte>(payload), new List<byte[]>(), timeout);
    }

    internal override AutoMapping CreateMapping(int mode, IList<byte> payload, uint timeout) {
        return this.BuildMapping(mode, payload, new List<byte[]>(), timeout);
    }

    internal override AutoMapping CreateMapping(int mode, byte code, IList<byte[]> buffers, uint timeout) {
        byte[] payload = new byte[ConstantProvider.buv(3)];
        payload[ConstantProvider.buv(1)] = code;
        return this.BuildMapping(mode, new List<byte>(payload), buffers, timeout);
    }

    internal override AutoMapping CreateMapping(int mode, IList<byte> payload, IList<byte[]> buffers, uint timeout) {
        return this.BuildMapping(mode, payload, buffers, timeout);
    }

    /// <summary>
    /// Issues an ioctl on the channel before building the message, then copies the payload into a
    /// fixed-size buffer whose leading bytes feed BuildIsoMessage.
    /// </summary>
    internal uint SendPayloadWithTimeout(int mode, IList<byte> payload, uint timeout) {
        uint sentCount = (uint)ConstantProvider.buv(3);
        PassThruLoader.Instance.ioctlFn.Invoke(this.ChannelId, (uint)ConstantProvider.buv(22), IntPtr.Zero, IntPtr.Zero);
        byte[] buffer = new byte[ConstantProvider.buv(22)];
        for (int index = ConstantProvider.buv(1); index < payload.Count(); index += ConstantProvider.buv(3)) {
            buffer[index] = payload[index];
        }

        // The unsigned cast folds a two-sided range check into one comparison, because a mode
        // below the start wraps to a huge value. Modes in that range, or either of the two listed
        // values, pass payload.Count as the length; all other modes pass a larger length.
        if ((uint)(mode - ConstantProvider.buv(7)) <= (uint)ConstantProvider.buv(3) || mode == ConstantProvider.buv(21) || mode == ConstantProvider.buv(20)) {
            this.BuildIsoMessage(payload.Count, (byte)mode, buffer[ConstantProvider.buv(1)], buffer[ConstantProvider.buv(3)], buffer[ConstantProvider.buv(6)], buffer[ConstantProvider.buv(7)], buffer[ConstantProvider.buv(8)], buffer[ConstantProvider.buv(9)]);
        } else {
            this.BuildIsoMessage(payload.Count + ConstantProvider.buv(3), (byte)mode, buffer[ConstantProvider.buv(1)], buffer[ConstantProvider.buv(3)], buffer[ConstantProvider.buv(6)], buffer[ConstantProvider.buv(7)], buffer[ConstantProvider.buv(8)], buffer[ConstantProvider.buv(9)]);
        }

        return (uint)this.SendMessage(ref sentCount, timeout);
    }

    protected internal override uint TestConnection() {
        if (this.CreateMapping(ConstantProvider.buv(3), (byte)ConstantProvider.buv(1)).MappingCount > ConstantProvider.buv(1)) {
            return (uint)ConstantProvider.buv(1);
        }

        return (uint)ConstantProvider.buv(21);
    }

    /// <summary>
    /// Logs the timeout, times the driver read and prints the elapsed milliseconds along with the
    /// count.
    /// </summary>
    protected internal override uint ReadMessages(uint timeout) {
        DiagnosticLog.Instance.LogStringMessage((DiagnosticLog.ChannelKind)ConstantProvider.buv(6), (ProtocolConstants.ResultCodes.OperationKind)this.ProtocolId, StringTable.bup(24617) + timeout.ToString());
        uint count = (uint)ConstantProvider.buv(24);
        DateTime startTime = DateTime.Now;
        // count is passed by ref, so the call reports how many messages it stored in Messages; the
        // logging loop and the return value use that updated count.
        int result = PassThruLoader.Instance.readMessagesFn.Invoke(this.ChannelId, this.Messages, ref count, timeout);
        TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - startTime.Ticks);
        Console.WriteLine(StringTable.bup(24609) + elapsed.TotalMilliseconds.ToString() + StringTable.bup(25024) + count.ToString());
        if (result == ConstantProvider.buv(22)) {
            throw new InvalidOperationException(StringTable.bup(24967));
        }

        for (int index = ConstantProvider.buv(1); index < (long)count; index += ConstantProvider.buv(3)) {
            DiagnosticLog.Instance.LogPassThruMessage((DiagnosticLog.ChannelKind)ConstantProvider.buv(1), AdapterSession.Instance.protocolId, this.Messages[index]);
        }

        return count;
    }

    /// <summary>
    /// The payload must have one exact length: a longer payload throws, a shorter one returns an
    /// empty AutoMapping, and a failed first send returns the mapping unfilled. waitLimit starts at
    /// the session's effective timeout.
    /// </summary>
    private AutoMapping BuildMapping(int mode, IList<byte> payload, IList<byte[]> buffers, uint timeout) {
        buffers = this.CloneBuffers(buffers);
        new ImprintResult();
        this.StopPeriodicMessage();
        uint waitLimit = AdapterSession.Instance.EffectiveTimeout;
        uint maxWaitLimit = (uint)ConstantProvider.buv(58);
        if (payload.Count() != ConstantProvider.buv(3)) {
            if (payload.Count() > ConstantProvider.buv(3)) {
                throw new ApplicationException(StringTable.bup(24956));
            }

            return new AutoMapping();
        }

        AutoMapping mapping = new AutoMapping(buffers, (byte)mode, payload[ConstantProvider.buv(1)]);
        if (this.SendPayload(mode, payload) != 0u) {
            return mapping;
        }

        DateTime startTime = DateTime.Now;
        DateTime lastResponse = DateTime.Now;
        int resendCount = ConstantProvider.buv(3);
        double sinceResponse = ConstantProvider.buy(3);
        // The loop ends after waitLimit milliseconds without a response or after waitLimit in
        // total, whichever comes first.
        while ((sinceResponse = new TimeSpan(DateTime.Now.Ticks - lastResponse.Ticks).TotalMilliseconds) < waitLimit) {
            if (this.ElapsedMilliseconds(startTime) > waitLimit) {
                break;
            }

            // Each resend raises resendCount, so the next one needs a longer silence. For example,
            // with resendCount 1 and resendInterval 200, a resend fires after 200 ms of silence
            // and the next after 400 ms.
            if (sinceResponse > resendCount * (long)this.resendInterval && sinceResponse < this.resendLimit) {
                this.SendPayload(mode, payload);
                resendCount += ConstantProvider.buv(3);
            }

            // Messages is overwritten on each read, so every message is mapped before the next
            // ReadMessages call.
            uint count = this.ReadMessages(this.pollTimeout);
            for (uint index = (uint)ConstantProvider.buv(1); index < count; index += (uint)ConstantProvider.buv(3)) {
                mapping.TryMapMessage((byte)mode, payload[ConstantProvider.buv(1)], this.Messages[(int)index], ref lastResponse);
            }

            if (mapping.RetryCount > ConstantProvider.buv(1)) {
                DateTime now = DateTime.Now;
                double lastGap = new TimeSpan(now.Ticks - lastResponse.Ticks).TotalMilliseconds;
                // The deadline grows by a fixed step only while it stays under a multiple of the
                // effective timeout and under maxWaitLimit, and only when the last reply came
                // close to the current deadline.
                if (waitLimit < (uint)(ConstantProvider.buv(7) * (int)AdapterSession.Instance.EffectiveTimeout)
                    && waitLimit < maxWaitLimit
                    && waitLimit - this.pollTimeout > (uint)ConstantProvider.buv(1)
                    && lastGap > (uint)((int)waitLimit - ConstantProvider.buv(6) * (int)this.pollTimeout)) {
                    waitLimit += (uint)ConstantProvider.buv(205);
                }
            } else if (count <= (uint)ConstantProvider.buv(1) && mapping.IsPassiveMode && mapping.HasEnabledMapping()) {
                count = this.ReadMessages(this.pollTimeout);
                if (count > (uint)ConstantProvider.buv(1)) {
                    for (uint index = (uint)ConstantProvider.buv(1); index < count; index += (uint)ConstantProvider.buv(3)) {
                        mapping.TryMapMessage((byte)mode, payload[ConstantProvider.buv(1)], this.Messages[(int)index], ref lastResponse);
                    }
                } else {
                    DiagnosticLog.Instance.AddMapping(mapping);
                    return mapping;
                }
            }
        }

        // Leaving by timeout returns the mapping without the AddMapping registration done on the
        // passive exit.
        return mapping;
    }

    /// <summary>
    /// The members have explicit numeric values, so their order in the declaration does not affect
    /// those values.
    /// </summary>
    internal enum ChannelState : int {
        Opening = 2,
        Open = 3,
        Closing = 4,
        Closed = 5,
    }
}
