/*
 * Opens and drives a pass-thru diagnostic channel in one of two modes, configures the adapter
 * through ioctl parameter lists and message filters, and collects replies into AutoMapping
 * objects. IsReady chooses OpenStandard or OpenExtended; both set ConnectFlags and ProtocolId and
 * call ConnectAndVerify, which branches on the Get(75) bit to ConnectStandard or ConnectExtended
 * and then runs VerifyConnection. ConnectExtended first probes on another protocol, counts replies
 * per index in PayloadBuffer, and then reconnects with one filter per counted index. Reconnect
 * rebuilds the same setup from the stored ConnectFlags and PayloadBuffer. The CreateMapping
 * overloads all funnel into CollectMapping, which sends through SendFrame and reads Messages until
 * a time limit passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FENLAVIA.DAD;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.J2534.Objects;

/// <summary>
/// Shares its state across the connect methods through members not declared here: ChannelId
/// (uint.MaxValue once disconnected), DeviceId, ConnectFlags, ProtocolId, TxFlags, FilterIds,
/// MessageIds, Messages and PayloadBuffer. Connect, filter and read calls all go through
/// PassThruLoader.Instance.
/// </summary>
internal class PassThruChannel : PassThruChannelBase {

  internal const int RetryLimit2 = 1;

  /// <summary>
  /// Passed to every ReadMessages call in CollectMapping. It is also used in the window test that
  /// decides whether the single-id wait limit may grow.
  /// </summary>
  private uint readTimeout = (uint)ConstantProvider.Get (11);

  internal PassThruChannel () {
    // PayloadBuffer holds one reply counter per index found by ConnectExtended. Reconnect bounds
    // its loop over this buffer with Get(75) rather than PayloadBuffer.Length, so any change to
    // this size must keep the two in step.
    PayloadBuffer = new byte[ConstantProvider.Get (75)];
  }

  internal override bool IsReady () {
    // The mode is fixed by whether Get(1) is nonzero.
    return IsReady (ConstantProvider.Get (1) != 0);
  }

  /// <summary>
  /// true takes the path that ORs the Get(75) flag bit into ConnectFlags, which selects
  /// ConnectExtended.
  /// </summary>
  internal override bool IsReady (bool extended) {
    if (extended) {
      return OpenExtended ();
    } else {
      return OpenStandard ();
    }
  }

  /// <summary>
  /// Builds a payload of Get(3) bytes with the parameter at index Get(1). CollectMapping takes its
  /// single-id path exactly when payload.Count equals Get(3), so this overload always lands there.
  /// </summary>
  internal override AutoMapping CreateMapping (int service, byte parameter, uint timeout) {
    byte[] id = new byte[ConstantProvider.Get (3)];
    id[ConstantProvider.Get (1)] = parameter;
    return CollectMapping (service, new List<byte> (id), new List<byte[]> (), timeout);
  }

  /// <summary>
  /// The payload is forwarded unchanged, so its Count alone decides which path CollectMapping
  /// takes: single-id, empty result, or multi-id probe.
  /// </summary>
  internal override AutoMapping CreateMapping (int service, IList<byte> payload, uint timeout) {
    return CollectMapping (service, payload, new List<byte[]> (), timeout);
  }

  /// <summary>
  /// Same single-id payload as the two-argument form, but the caller's buffers are handed on to the
  /// AutoMapping that CollectMapping builds.
  /// </summary>
  internal override AutoMapping CreateMapping (int service, byte parameter, IList<byte[]> buffers, uint timeout) {
    byte[] id = new byte[ConstantProvider.Get (3)];
    id[ConstantProvider.Get (1)] = parameter;
    return CollectMapping (service, new List<byte> (id), buffers, timeout);
  }

  internal override AutoMapping CreateMapping (int service, IList<byte> payload, IList<byte[]> buffers, uint timeout) {
    return CollectMapping (service, payload, buffers, timeout);
  }

  /// <summary>
  /// Returns Get(3) != 0 only when ConnectAndVerify reports zero. On any other result it
  /// disconnects the channel and marks ChannelId with the uint.MaxValue sentinel before returning
  /// Get(1) != 0.
  /// </summary>
  internal bool OpenStandard () {
    ConnectFlags = (uint)ConstantProvider.Get (1);
    ProtocolId = (uint)ConstantProvider.Get (5);
    // ConnectFlags and ProtocolId are reset first, so a previous extended connect does not leak its
    // flag bit into this one.
    if (ConnectAndVerify (ConnectFlags) == 0u) {
      return ConstantProvider.Get (3) != 0;
    }
    // Failure teardown. uint.MaxValue is the same "no channel" marker that ConnectExtended and
    // Reconnect write after they disconnect.
    PassThruLoader.Instance.DisconnectChannel (ChannelId);
    ChannelId = uint.MaxValue;
    return ConstantProvider.Get (1) != 0;
  }

  /// <summary>
  /// The extra bit stays in ConnectFlags after this returns. A later Reconnect therefore repeats
  /// the extended probe sequence and installs the per-index filters.
  /// </summary>
  internal bool OpenExtended () {
    ConnectFlags = (uint)ConstantProvider.Get (1);
    ConnectFlags |= (uint)ConstantProvider.Get (75);
    ProtocolId = (uint)ConstantProvider.Get (5);
    if (ConnectAndVerify (ConnectFlags) == 0u) {
      return ConstantProvider.Get (3) != 0;
    }
    PassThruLoader.Instance.DisconnectChannel (ChannelId);
    ChannelId = uint.MaxValue;
    return ConstantProvider.Get (1) != 0;
  }

  /// <summary>
  /// Casting the uint index through ulong to long lets it be compared with the int Length without
  /// wrapping. An index at or beyond the end yields Get(1) instead of throwing.
  /// </summary>
  private byte GetBufferValue (uint index) {
    if ((long)(ulong)index < PayloadBuffer.Length) {
      return PayloadBuffer[(int)index];
    } else {
      return (byte)ConstantProvider.Get (1);
    }
  }

  /// <summary>
  /// Connects on the current ProtocolId, writes the configuration list through ioctl code Get(6),
  /// and then starts a run of flow-control filters. It returns the first nonzero adapter code, or
  /// zero if every step succeeded.
  /// </summary>
  private uint ConnectStandard (uint flags) {
    PASSTHRU_MSG mask = new PASSTHRU_MSG (ConstantProvider.Get (72));
    PASSTHRU_MSG pattern = new PASSTHRU_MSG (ConstantProvider.Get (72));
    PASSTHRU_MSG flowControl = new PASSTHRU_MSG (ConstantProvider.Get (72));
    // The connect call writes the new id through a ref local, which is then copied back into
    // ChannelId.
    uint channel = ChannelId;
    uint result = (uint)PassThruLoader.Instance.ConnectChannel (DeviceId, ProtocolId, flags, (uint)ConstantProvider.Get (328), ref channel);
    ChannelId = channel;
    // On a connect failure the adapter's code is returned at once, with no configuration or
    // filters applied.
    if (result != 0u) {
      return result;
    }

    // Only the entries at indices Get(1), Get(3) and Get(6) are filled, while NumOfParams reports
    // Get(7) entries to the adapter.
    SCONFIG[] configs = new SCONFIG[ConstantProvider.Get (7)];
    configs[ConstantProvider.Get (1)].Parameter = (uint)ConstantProvider.Get (131);
    configs[ConstantProvider.Get (1)].Value = (uint)ConstantProvider.Get (9);
    configs[ConstantProvider.Get (3)].Parameter = (uint)ConstantProvider.Get (120);
    configs[ConstantProvider.Get (3)].Value = (uint)ConstantProvider.Get (9);
    configs[ConstantProvider.Get (6)].Parameter = (uint)ConstantProvider.Get (162);
    configs[ConstantProvider.Get (6)].Value = (uint)ConstantProvider.Get (327);
    SCONFIG_LIST configList = default;
    configList.NumOfParams = (uint)ConstantProvider.Get (7);
    // Two unmanaged blocks are involved: the SCONFIG array, and the SCONFIG_LIST that points to
    // it. The ioctl reads through both, so both are freed only after it returns.
    configList.ConfigPtr = UnmanagedMemory.CopyArrayToUnmanaged<SCONFIG> (configs);
    nint configListPtr = Marshal.AllocHGlobal (Marshal.SizeOf<SCONFIG_LIST> (configList));
    Marshal.StructureToPtr<SCONFIG_LIST> (configList, configListPtr, ConstantProvider.Get (3) != 0);
    // If this ioctl fails, its nonzero result makes the filter loop below skip entirely, and that
    // code is returned.
    result = (uint)PassThruLoader.Instance.ioctlFn (ChannelId, (uint)ConstantProvider.Get (6), configListPtr, IntPtr.Zero);
    Marshal.FreeHGlobal (configList.ConfigPtr);
    Marshal.FreeHGlobal (configListPtr);
    // Get(19) is the TxFlags value for this mode. It is copied into all three filter messages.
    TxFlags = (uint)ConstantProvider.Get (19);

    // The mask sets all four header bytes to Get(79). The pattern and flow-control messages match
    // on bytes Get(1) and Get(3), and differ only in their last byte.
    mask.ProtocolID = ProtocolId;
    mask.TxFlags = TxFlags;
    mask.DataSize = (uint)ConstantProvider.Get (8);
    mask.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (79);
    mask.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (79);
    mask.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (79);
    mask.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (79);

    pattern.ProtocolID = ProtocolId;
    pattern.TxFlags = TxFlags;
    pattern.DataSize = (uint)ConstantProvider.Get (8);
    pattern.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (1);
    pattern.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (1);
    pattern.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (21);
    pattern.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (302);

    flowControl.ProtocolID = ProtocolId;
    flowControl.TxFlags = TxFlags;
    flowControl.DataSize = (uint)ConstantProvider.Get (8);
    flowControl.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (1);
    flowControl.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (1);
    flowControl.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (21);
    flowControl.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (294);

    // Each message is marshalled into the UnmanagedMemory helper once, before the filter loop
    // starts changing their last bytes.
    UnmanagedMemory memory = new UnmanagedMemory ();
    memory.StructureToPointer (mask);
    memory.StructureToPointer (pattern);
    memory.StructureToPointer (flowControl);

    // Each pass starts one filter and then raises the last byte of both flowControl and pattern by
    // Get(3), so the gap between them stays the same. The loop runs until flowControl's byte
    // reaches Get(302) or a start call fails. Each filter id goes into MessageIds at that byte
    // masked with Get(17).
    while (flowControl.Data[ConstantProvider.Get (7)] < ConstantProvider.Get (302) && result == 0u) {
      result = (uint)PassThruLoader.Instance.startMsgFilterFn (ChannelId, (uint)ConstantProvider.Get (7), ref mask, ref pattern, ref flowControl, ref MessageIds[flowControl.Data[ConstantProvider.Get (7)] & ConstantProvider.Get (17)]);
      flowControl.Data[ConstantProvider.Get (7)] += (byte)ConstantProvider.Get (3);
      pattern.Data[ConstantProvider.Get (7)] += (byte)ConstantProvider.Get (3);
    }
    // The returned value is the last filter-start code, or the ioctl code if the loop never ran.
    return result;
  }

  /// <summary>
  /// Works in two phases. First it connects on protocol Get(9), sends a probe, and counts replies
  /// per index in PayloadBuffer. Then it disconnects, reconnects on Get(5) and starts one
  /// flow-control filter for each index that answered. It returns Get(3) when nobody replied.
  /// </summary>
  private uint ConnectExtended (uint flags) {
    PASSTHRU_MSG mask = new PASSTHRU_MSG (ConstantProvider.Get (72));
    PASSTHRU_MSG pattern = new PASSTHRU_MSG (ConstantProvider.Get (72));
    PASSTHRU_MSG flowControl = new PASSTHRU_MSG (ConstantProvider.Get (72));
    // Each read asks for at most Get(3) messages into this array, because count is reset before
    // every call.
    PASSTHRU_MSG[] received = new PASSTHRU_MSG[ConstantProvider.Get (3)];
    uint result, count;
    int filterIndex;
    // Counts matching probe replies. The check after teardown compares this against a literal
    // zero.
    int responses = ConstantProvider.Get (1);
    uint channel = ChannelId;
    result = (uint)PassThruLoader.Instance.ConnectChannel (DeviceId, (uint)ConstantProvider.Get (9), flags, (uint)ConstantProvider.Get (328), ref channel);
    ChannelId = channel;
    if (result != 0u) {
      return result;
    }
    // ProtocolId is updated only after the connect succeeds, and the filter messages below take
    // their ProtocolID from it.
    ProtocolId = (uint)ConstantProvider.Get (9);
    TxFlags = (uint)ConstantProvider.Get (75);

    mask.ProtocolID = ProtocolId;
    mask.TxFlags = TxFlags;
    mask.DataSize = (uint)ConstantProvider.Get (8);
    mask.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (79);
    mask.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (79);
    mask.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (1);
    mask.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (1);

    pattern.ProtocolID = ProtocolId;
    pattern.TxFlags = TxFlags;
    pattern.DataSize = (uint)ConstantProvider.Get (8);
    pattern.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (45);
    pattern.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (149);
    pattern.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (1);
    pattern.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (1);

    // The pass filter's id is kept in FilterIds[Get(1)] so the same filter can be stopped before
    // the channel is torn down.
    PassThruLoader.Instance.setFilterFn (ChannelId, (uint)ConstantProvider.Get (3), ref mask, ref pattern, IntPtr.Zero, ref FilterIds[ConstantProvider.Get (1)]);
    // PayloadBuffer is refilled with Get(1) so that counts from an earlier probe do not add
    // filters in the second phase.
    ArrayHelpers.FillStrided (ref PayloadBuffer, (byte)ConstantProvider.Get (1), PayloadBuffer.Length);
    List<byte> request = new List<byte> ();
    request.Add ((byte)ConstantProvider.Get (1));

    // Messages are read only if the probe frame was sent. If sending fails, responses keeps its
    // starting value.
    if (SendFrame (ConstantProvider.Get (3), request) == 0u) {
      DateTime start = DateTime.Now;
      // Reading continues until a read returns no messages or more than AdapterSession.BaseFlags
      // milliseconds have passed. The return code of readMessagesFn is not checked; only count
      // drives the loop.
      do {
        count = (uint)ConstantProvider.Get (3);
        PassThruLoader.Instance.readMessagesFn (ChannelId, received, ref count, (uint)ConstantProvider.Get (78));
        if (count != 0u && received[ConstantProvider.Get (1)].DataSize > (uint)ConstantProvider.Get (9) && received[ConstantProvider.Get (1)].Data[ConstantProvider.Get (9)] == ConstantProvider.Get (66)) {
          // The reply byte at Get(7) is used directly as an index into PayloadBuffer, so it must
          // be below PayloadBuffer.Length or the indexer throws.
          PayloadBuffer[received[ConstantProvider.Get (1)].Data[ConstantProvider.Get (7)]] += (byte)ConstantProvider.Get (3);
          responses += ConstantProvider.Get (3);
        }
        TimeSpan elapsed = new TimeSpan (DateTime.Now.Ticks - start.Ticks);
        if (elapsed.TotalMilliseconds > AdapterSession.BaseFlags) {
          break;
        }
      } while (count != 0u);
    }

    // The probe filter and channel are released before reconnecting on another protocol, and
    // ChannelId is set to the sentinel in between.
    PassThruLoader.Instance.stopMsgFilterFn (ChannelId, FilterIds[ConstantProvider.Get (1)]);
    PassThruLoader.Instance.DisconnectChannel (ChannelId);
    ChannelId = uint.MaxValue;
    // A zero response count ends the connect with Get(3). ConnectAndVerify turns any nonzero
    // result into Get(22).
    if (responses == 0) {
      return (uint)ConstantProvider.Get (3);
    }

    ProtocolId = (uint)ConstantProvider.Get (5);
    // This reuses the channel local; the id the adapter writes back replaces the sentinel.
    result = (uint)PassThruLoader.Instance.ConnectChannel (DeviceId, ProtocolId, flags, (uint)ConstantProvider.Get (328), ref channel);
    ChannelId = channel;
    if (result != 0u) {
      return result;
    }

    // This is the same three-entry configuration that ConnectStandard sends.
    SCONFIG[] configs = new SCONFIG[ConstantProvider.Get (7)];
    configs[ConstantProvider.Get (1)].Parameter = (uint)ConstantProvider.Get (131);
    configs[ConstantProvider.Get (1)].Value = (uint)ConstantProvider.Get (9);
    configs[ConstantProvider.Get (3)].Parameter = (uint)ConstantProvider.Get (120);
    configs[ConstantProvider.Get (3)].Value = (uint)ConstantProvider.Get (9);
    configs[ConstantProvider.Get (6)].Parameter = (uint)ConstantProvider.Get (162);
    configs[ConstantProvider.Get (6)].Value = (uint)ConstantProvider.Get (327);
    SCONFIG_LIST configList = default;
    configList.NumOfParams = (uint)ConstantProvider.Get (7);
    configList.ConfigPtr = UnmanagedMemory.CopyArrayToUnmanaged<SCONFIG> (configs);
    nint configListPtr = Marshal.AllocHGlobal (Marshal.SizeOf<SCONFIG_LIST> (configList));
    Marshal.StructureToPtr<SCONFIG_LIST> (configList, configListPtr, ConstantProvider.Get (3) != 0);
    result = (uint)PassThruLoader.Instance.ioctlFn (ChannelId, (uint)ConstantProvider.Get (6), configListPtr, IntPtr.Zero);
    Marshal.FreeHGlobal (configList.ConfigPtr);
    Marshal.FreeHGlobal (configListPtr);
    TxFlags = (uint)ConstantProvider.Get (329);

    // The mask is again Get(79) in every header byte. The pattern fixes bytes Get(1), Get(3) and
    // Get(6), and its Get(7) byte is filled in with each responder index in the loop below.
    mask.ProtocolID = ProtocolId;
    mask.TxFlags = TxFlags;
    mask.DataSize = (uint)ConstantProvider.Get (8);
    mask.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (79);
    mask.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (79);
    mask.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (79);
    mask.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (79);

    pattern.ProtocolID = ProtocolId;
    pattern.TxFlags = TxFlags;
    pattern.DataSize = (uint)ConstantProvider.Get (8);
    pattern.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (45);
    pattern.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (149);
    pattern.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (147);
    pattern.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (1);

    // In flowControl the positions are swapped relative to pattern: the responder index goes into
    // byte Get(6), and Get(147) sits in byte Get(7).
    flowControl.ProtocolID = ProtocolId;
    flowControl.TxFlags = TxFlags;
    flowControl.DataSize = (uint)ConstantProvider.Get (8);
    flowControl.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (45);
    flowControl.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (149);
    flowControl.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (1);
    flowControl.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (147);

    // Scans PayloadBuffer from index Get(1). For each nonzero counter it writes the index into
    // both messages and starts a filter in the next MessageIds slot. It stops at the end of the
    // buffer or after Get(20) filters. The filter results are not kept, so the method returns the
    // ioctl code.
    int bufferIndex = ConstantProvider.Get (1);
    for (filterIndex = ConstantProvider.Get (1); bufferIndex < PayloadBuffer.Length && filterIndex < ConstantProvider.Get (20); bufferIndex += ConstantProvider.Get (3)) {
      if (PayloadBuffer[bufferIndex] != 0) {
        pattern.Data[ConstantProvider.Get (7)] = (byte)bufferIndex;
        flowControl.Data[ConstantProvider.Get (6)] = (byte)bufferIndex;
        PassThruLoader.Instance.startMsgFilterFn (ChannelId, (uint)ConstantProvider.Get (7), ref mask, ref pattern, ref flowControl, ref MessageIds[filterIndex++]);
      }
    }
    return result;
  }

  /// <summary>
  /// Any nonzero connect code is replaced by Get(22), so callers see the adapter's own error only
  /// as that single value. A zero result goes on to VerifyConnection, and its outcome is returned.
  /// </summary>
  private uint ConnectAndVerify (uint flags) {
    uint result;
    if (((int)flags & ConstantProvider.Get (75)) == ConstantProvider.Get (75)) {
      result = ConnectExtended (flags);
    } else {
      result = ConnectStandard (flags);
    }
    if (result == 0u) {
      result = VerifyConnection ();
    } else {
      result = (uint)ConstantProvider.Get (22);
    }
    return result;
  }

  /// <summary>
  /// Rebuilds the channel from the ConnectFlags already stored, without clearing PayloadBuffer. The
  /// extended-mode filters are therefore recreated from the counts left by the last
  /// ConnectExtended. The filter messages are kept in the RequestMessage, ResponseMessage and
  /// WorkMessage members rather than locals.
  /// </summary>
  private uint Reconnect () {
    uint result;
    uint channel = ChannelId;
    // The extended probe runs only when the Get(75) bits, read as uint, exceed Get(1). The later
    // branch that picks the filter layout tests the same bits against zero.
    if ((uint)((int)ConnectFlags & ConstantProvider.Get (75)) > (uint)ConstantProvider.Get (1)) {
      result = (uint)PassThruLoader.Instance.ConnectChannel (DeviceId, (uint)ConstantProvider.Get (9), ConnectFlags, (uint)ConstantProvider.Get (328), ref channel);
      ChannelId = channel;
      if (result != 0u) {
        return result;
      }
      ProtocolId = (uint)ConstantProvider.Get (9);
      TxFlags = (uint)ConstantProvider.Get (75);
      RequestMessage.ProtocolID = ProtocolId;
      RequestMessage.TxFlags = TxFlags;
      RequestMessage.DataSize = (uint)ConstantProvider.Get (8);
      RequestMessage.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (79);
      RequestMessage.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (79);
      RequestMessage.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (1);
      RequestMessage.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (1);
      ResponseMessage.ProtocolID = ProtocolId;
      ResponseMessage.TxFlags = TxFlags;
      ResponseMessage.DataSize = (uint)ConstantProvider.Get (8);
      ResponseMessage.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (45);
      ResponseMessage.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (149);
      ResponseMessage.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (1);
      ResponseMessage.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (1);
      PassThruLoader.Instance.setFilterFn (ChannelId, (uint)ConstantProvider.Get (3), ref RequestMessage, ref ResponseMessage, IntPtr.Zero, ref FilterIds[ConstantProvider.Get (1)]);
      // A nonzero probe result tears down the probe channel and makes Reconnect return Get(3).
      // Only a zero result continues to the reconnect on Get(5).
      result = VerifyConnection (ConstantProvider.Get (143));
      PassThruLoader.Instance.stopMsgFilterFn (ChannelId, FilterIds[ConstantProvider.Get (1)]);
      PassThruLoader.Instance.DisconnectChannel (ChannelId);
      ChannelId = uint.MaxValue;
      if (result != 0u) {
        return (uint)ConstantProvider.Get (3);
      }
    }

    ProtocolId = (uint)ConstantProvider.Get (5);
    result = (uint)PassThruLoader.Instance.ConnectChannel (DeviceId, ProtocolId, ConnectFlags, (uint)ConstantProvider.Get (328), ref channel);
    ChannelId = channel;
    if (result != 0u) {
      return result;
    }

    // This is the same configuration list as in the connect methods. Its ioctl result is
    // overwritten by the final VerifyConnection.
    SCONFIG[] configs = new SCONFIG[ConstantProvider.Get (7)];
    configs[ConstantProvider.Get (1)].Parameter = (uint)ConstantProvider.Get (131);
    configs[ConstantProvider.Get (1)].Value = (uint)ConstantProvider.Get (9);
    configs[ConstantProvider.Get (3)].Parameter = (uint)ConstantProvider.Get (120);
    configs[ConstantProvider.Get (3)].Value = (uint)ConstantProvider.Get (9);
    configs[ConstantProvider.Get (6)].Parameter = (uint)ConstantProvider.Get (162);
    configs[ConstantProvider.Get (6)].Value = (uint)ConstantProvider.Get (327);
    SCONFIG_LIST configList = default;
    configList.NumOfParams = (uint)ConstantProvider.Get (7);
    configList.ConfigPtr = UnmanagedMemory.CopyArrayToUnmanaged<SCONFIG> (configs);
    nint configListPtr = Marshal.AllocHGlobal (Marshal.SizeOf<SCONFIG_LIST> (configList));
    Marshal.StructureToPtr<SCONFIG_LIST> (configList, configListPtr, ConstantProvider.Get (3) != 0);
    result = (uint)PassThruLoader.Instance.ioctlFn (ChannelId, (uint)ConstantProvider.Get (6), configListPtr, IntPtr.Zero);
    Marshal.FreeHGlobal (configList.ConfigPtr);
    Marshal.FreeHGlobal (configListPtr);

    // Selects the filter layout: per-index filters as in ConnectExtended, or the stepped range as
    // in ConnectStandard.
    if (((int)ConnectFlags & ConstantProvider.Get (75)) != 0) {
      TxFlags = (uint)ConstantProvider.Get (329);
      RequestMessage.ProtocolID = ProtocolId;
      RequestMessage.TxFlags = TxFlags;
      RequestMessage.DataSize = (uint)ConstantProvider.Get (8);
      RequestMessage.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (79);
      RequestMessage.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (79);
      RequestMessage.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (79);
      RequestMessage.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (79);
      ResponseMessage.ProtocolID = ProtocolId;
      ResponseMessage.TxFlags = TxFlags;
      ResponseMessage.DataSize = (uint)ConstantProvider.Get (8);
      ResponseMessage.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (45);
      ResponseMessage.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (149);
      ResponseMessage.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (147);
      ResponseMessage.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (1);
      WorkMessage.ProtocolID = ProtocolId;
      WorkMessage.TxFlags = TxFlags;
      WorkMessage.DataSize = (uint)ConstantProvider.Get (8);
      WorkMessage.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (45);
      WorkMessage.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (149);
      WorkMessage.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (1);
      WorkMessage.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (147);
      int filterIndex = ConstantProvider.Get (1);
      int bufferIndex = ConstantProvider.Get (1);
      // The bound Get(75) matches the PayloadBuffer size set in the constructor. At most Get(20)
      // filters are started, and their results are ignored.
      while (bufferIndex < ConstantProvider.Get (75) && filterIndex < ConstantProvider.Get (20)) {
        if (PayloadBuffer[bufferIndex] != 0) {
          ResponseMessage.Data[ConstantProvider.Get (7)] = (byte)bufferIndex;
          WorkMessage.Data[ConstantProvider.Get (6)] = (byte)bufferIndex;
          PassThruLoader.Instance.startMsgFilterFn (ChannelId, (uint)ConstantProvider.Get (7), ref RequestMessage, ref ResponseMessage, ref WorkMessage, ref MessageIds[filterIndex++]);
        }
        bufferIndex += ConstantProvider.Get (3);
      }
    } else {
      TxFlags = (uint)ConstantProvider.Get (19);
      RequestMessage.ProtocolID = ProtocolId;
      RequestMessage.TxFlags = TxFlags;
      RequestMessage.DataSize = (uint)ConstantProvider.Get (8);
      RequestMessage.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (79);
      RequestMessage.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (79);
      RequestMessage.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (79);
      RequestMessage.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (79);
      ResponseMessage.ProtocolID = ProtocolId;
      ResponseMessage.TxFlags = TxFlags;
      ResponseMessage.DataSize = (uint)ConstantProvider.Get (8);
      ResponseMessage.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (1);
      ResponseMessage.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (1);
      ResponseMessage.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (21);
      ResponseMessage.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (302);
      WorkMessage.ProtocolID = ProtocolId;
      WorkMessage.TxFlags = TxFlags;
      WorkMessage.DataSize = (uint)ConstantProvider.Get (8);
      WorkMessage.Data[ConstantProvider.Get (1)] = (byte)ConstantProvider.Get (1);
      WorkMessage.Data[ConstantProvider.Get (3)] = (byte)ConstantProvider.Get (1);
      WorkMessage.Data[ConstantProvider.Get (6)] = (byte)ConstantProvider.Get (21);
      WorkMessage.Data[ConstantProvider.Get (7)] = (byte)ConstantProvider.Get (294);
      // Unlike ConnectStandard, this loop does not stop when a filter fails. The three messages
      // are re-marshalled on every pass before each start call.
      UnmanagedMemory memory = new UnmanagedMemory ();
      while (WorkMessage.Data[ConstantProvider.Get (7)] < ConstantProvider.Get (302)) {
        memory.StructureToPointer (RequestMessage);
        memory.StructureToPointer (ResponseMessage);
        memory.StructureToPointer (WorkMessage);
        PassThruLoader.Instance.startMsgFilterFn (ChannelId, (uint)ConstantProvider.Get (7), ref RequestMessage, ref ResponseMessage, ref WorkMessage, ref MessageIds[WorkMessage.Data[ConstantProvider.Get (7)] & ConstantProvider.Get (17)]);
        WorkMessage.Data[ConstantProvider.Get (7)] += (byte)ConstantProvider.Get (3);
        ResponseMessage.Data[ConstantProvider.Get (7)] += (byte)ConstantProvider.Get (3);
      }
    }

    // The returned code comes only from this verification.
    result = VerifyConnection (ConstantProvider.Get (143));
    return result;
  }

  /// <summary>
  /// Sends with the fixed timeout Get(11), the same constant readTimeout starts with.
  /// </summary>
  internal uint SendFrame (int service, IList<byte> payload) {
    return BuildAndSendFrame (service, payload, (uint)ConstantProvider.Get (11));
  }

  /// <summary>
  /// Clears adapter state with ioctl code Get(22), whose result is ignored. It then copies the
  /// payload into a Get(22)-byte frame and passes the first six frame bytes to BuildIsoMessage. A
  /// payload longer than Get(22) bytes makes the copy throw.
  /// </summary>
  internal uint BuildAndSendFrame (int service, IList<byte> payload, uint timeout) {
    uint messageCount = (uint)ConstantProvider.Get (3);
    byte[] frame = new byte[ConstantProvider.Get (22)];
    PassThruLoader.Instance.ioctlFn (ChannelId, (uint)ConstantProvider.Get (22), IntPtr.Zero, IntPtr.Zero);
    for (int index = ConstantProvider.Get (1); index < payload.Count; index += ConstantProvider.Get (3)) {
      frame[index] = payload[index];
    }
    // (uint)(service - lower) <= span tests lower <= service <= lower + span in one comparison.
    // A service below lower gives a negative difference that wraps to a value near uint.MaxValue
    // and fails the test. Modes in that range, plus the two listed values, pass the count
    // unchanged; all others add one.
    if ((uint)(service - ConstantProvider.Get (7)) <= (uint)ConstantProvider.Get (3) || service == ConstantProvider.Get (21) || service == ConstantProvider.Get (20)) {
      BuildIsoMessage (payload.Count, (byte)service, frame[ConstantProvider.Get (1)], frame[ConstantProvider.Get (3)], frame[ConstantProvider.Get (6)], frame[ConstantProvider.Get (7)], frame[ConstantProvider.Get (8)], frame[ConstantProvider.Get (9)]);
    } else {
      BuildIsoMessage (payload.Count + ConstantProvider.Get (3), (byte)service, frame[ConstantProvider.Get (1)], frame[ConstantProvider.Get (3)], frame[ConstantProvider.Get (6)], frame[ConstantProvider.Get (7)], frame[ConstantProvider.Get (8)], frame[ConstantProvider.Get (9)]);
    }
    // messageCount starts at Get(3) and is passed by reference to SendMessage.
    return (uint)SendMessage (ref messageCount, timeout);
  }

  /// <summary>
  /// Requests a mapping for service Get(3) with parameter Get(1). A MappingCount at or below Get(1)
  /// yields Get(21), and any higher count yields Get(1).
  /// </summary>
  protected internal override uint VerifyConnection () {
    return (CreateMapping (ConstantProvider.Get (3), (byte)ConstantProvider.Get (1)).MappingCount <= ConstantProvider.Get (1)) ? (uint)ConstantProvider.Get (21) : (uint)ConstantProvider.Get (1);
  }

  /// <summary>
  /// Has three paths, chosen by payload.Count. A count equal to Get(3) sends one id and gathers
  /// replies. Any other count not above Get(3) returns an empty mapping. A longer payload first
  /// probes each id recursively through the single-id path to learn its data length, and then sends
  /// the whole payload.
  /// </summary>
  private AutoMapping CollectMapping (int service, IList<byte> payload, IList<byte[]> buffers, uint timeout) {
    uint result;
    AutoMapping mapping;
    uint waitLimit;
    uint maxWait;
    double elapsedAtRetry = default;
    uint messageCount, index;

    if (payload.Count == ConstantProvider.Get (3)) {
      mapping = new AutoMapping (buffers, (byte)service, payload[ConstantProvider.Get (1)]);
      // waitLimit starts at the session timeout and may grow in steps of Get(205), but never at or
      // past maxWait.
      waitLimit = AdapterSession.Instance.EffectiveTimeout;
      maxWait = (uint)ConstantProvider.Get (55);
      StopPeriodicMessage ();
      result = SendFrame (service, payload);
      // A failed send returns the empty mapping without logging.
      if (result != 0u) {
        return mapping;
      }

      DateTime start = DateTime.Now;
      // The loop ends when elapsed time passes waitLimit or the session timeout, whichever comes
      // first. TryMapMessage receives start by reference, so it can move the clock that both tests
      // measure against.
      while (new TimeSpan (DateTime.Now.Ticks - start.Ticks).TotalMilliseconds < waitLimit) {
        if (ElapsedMilliseconds (start) > AdapterSession.Instance.EffectiveTimeout) {
          break;
        }
        messageCount = ReadMessages (readTimeout);
        for (index = (uint)ConstantProvider.Get (1); index < messageCount; index += (uint)ConstantProvider.Get (3)) {
          mapping.TryMapMessage ((byte)service, payload[ConstantProvider.Get (1)], Messages[(int)index], ref start);
        }
        // While a retry is pending, the passive-exit check is skipped. waitLimit grows only near
        // the end of its window. If Get(6) * readTimeout exceeds waitLimit, the negative
        // difference cast to uint wraps to a large value and that first condition fails.
        if (mapping.RetryCount > ConstantProvider.Get (1)) {
          TimeSpan elapsed = new TimeSpan (DateTime.Now.Ticks - start.Ticks);
          elapsedAtRetry = elapsed.TotalMilliseconds;
          if (elapsedAtRetry > (uint)((int)waitLimit - ConstantProvider.Get (6) * (int)readTimeout)
              && waitLimit - readTimeout > (uint)ConstantProvider.Get (1)
              && waitLimit < maxWait
              && waitLimit < (uint)(ConstantProvider.Get (7) * (int)AdapterSession.Instance.EffectiveTimeout)) {
            waitLimit += (uint)ConstantProvider.Get (205);
          }
          continue;
        }
        // When a read returns at most Get(1) messages and the mapping is passive with an enabled
        // entry, one more read is tried. If that read also returns at most Get(1) messages, the
        // mapping is logged and returned early.
        if (messageCount <= (uint)ConstantProvider.Get (1) && mapping.IsPassiveMode && mapping.HasEnabledMapping ()) {
          messageCount = ReadMessages (readTimeout);
          if (messageCount > (uint)ConstantProvider.Get (1)) {
            for (index = (uint)ConstantProvider.Get (1); index < messageCount; index += (uint)ConstantProvider.Get (3)) {
              mapping.TryMapMessage ((byte)service, payload[ConstantProvider.Get (1)], Messages[(int)index], ref start);
            }
          } else {
            DiagnosticLog.Instance.AddMapping (mapping);
            return mapping;
          }
        }
      }
      return mapping;
    }

    if (payload.Count <= ConstantProvider.Get (3)) {
      return new AutoMapping ();
    }

    mapping = new AutoMapping ();
    // Holds one entry per payload byte, taken from CodeTable. Ids that are neither active nor
    // enabled keep their table entry and are not probed.
    PidInfo[] states = new PidInfo[payload.Count];
    for (int i = ConstantProvider.Get (1); i < states.Length; i += ConstantProvider.Get (3)) {
      states[i] = CodeTables.CodeTable.GetEntry (payload[i]);
      if (!states[i].IsActive && !states[i].IsEnabled) {
        continue;
      }
      byte[] single = new byte[ConstantProvider.Get (3)];
      single[ConstantProvider.Get (1)] = states[i].Id;
      // The single-id payload always takes the first path, so each id gets its own send and read
      // cycle before the combined request.
      ImprintResult probe = CollectMapping (service, single, buffers, timeout).BuildCommResult ();
      // A probe is accepted when its CommResult is default or equals Get(6). The first item with
      // non-empty data and a default CommResult sets DataLength and marks the id enabled.
      if (probe.CommResult == default (ElroLio.IIMClean.DT_Com_Result) || (int)probe.CommResult == ConstantProvider.Get (6)) {
        if (probe.Data.Length != 0) {
          for (int j = ConstantProvider.Get (1); j < probe.Data.Length; j += ConstantProvider.Get (3)) {
            if (probe.Data[j].Data.Length != 0 && ((EcuData)(object)probe.Data[j]).CommResult == default (ElroLio.IIMClean.DT_Com_Result)) {
              states[i].DataLength = (byte)probe.Data[j].Data.Length;
              states[i].IsEnabled = ConstantProvider.Get (1) != 0;
              break;
            }
          }
          // A probe that returned data but no usable item leaves DataLength at zero, and the id is
          // reported as a FormatException. An empty probe result does not throw.
          if (states[i].DataLength == 0) {
            throw new FormatException (string.Concat (StringTable.Get (26716), states[i].Id.ToString (StringTable.Get (27087))));
          }
        }
      } else if (states[i].DataLength == 0) {
        throw new FormatException (string.Concat (StringTable.Get (26716), states[i].Id.ToString (StringTable.Get (27087))));
      }
    }

    // The whole payload is sent once. Replies are applied using the probed states until the
    // session timeout, or until a passive mapping has an enabled entry.
    result = SendFrame (service, payload);
    if (result == 0u) {
      DateTime start = DateTime.Now;
      while (new TimeSpan (DateTime.Now.Ticks - start.Ticks).TotalMilliseconds < AdapterSession.Instance.EffectiveTimeout) {
        messageCount = ReadMessages (readTimeout);
        for (index = (uint)ConstantProvider.Get (1); index < messageCount; index += (uint)ConstantProvider.Get (3)) {
          mapping.ApplyMappingToMessage ((byte)service, payload.ToArray (), Messages[(int)index], states);
        }
        if (mapping.IsPassiveMode && mapping.HasEnabledMapping ()) {
          return mapping;
        }
      }
      return mapping;
    }

    // A failed send is logged together with its result code, and the empty mapping is returned.
    DiagnosticLog.Instance.WriteDebugEntry (string.Concat (StringTable.Get (25647), result.ToString ()));
    return mapping;
  }

  /// <summary>
  /// The members have explicit values, so those numbers must be kept wherever the state is stored
  /// or compared as an int.
  /// </summary>
  internal enum ChannelState : int {
    Idle = 3,
    Connected = 5,
    Sending = 6,
    Receiving = 7,
  }
}
