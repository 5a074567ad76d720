/*
 * Keeps a table of EcuMapping entries keyed by address and fills it from PASSTHRU_MSG replies.
 * TryMapMessage and ApplyMappingToMessage choose mode, pid, payload and address offsets from the
 * protocol and adapter flags, check that the reply echoes the requested mode, and pass the bytes
 * they cut out to RecordMapping. RecordMapping either updates the first entry with the same
 * address or appends a new one, and may drop entries that share the address's leading bytes. Both
 * readers raise RetryCount when an RxStatus bit is set and may lower it when a reply is accepted.
 * The query methods and BuildCommResult read the finished table. Flags and return values are all
 * written as buv(n) != 0, and the comments call them the buv(1) value and the buv(3) value.
 */
using FENLAVIA.DAD.J2534.Objects;
using FENLAVIA.DAD.SystemObjects;
using ElroLio.IIMClean;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENLAVIA.DAD.DTObjects
{
  [Serializable]
  internal partial class AutoMapping
  {
    /// <summary>
    /// Entries are appended at the end and removed only during backward walks in RecordMapping, so
    /// insertion order is kept and BuildCommResult reports entries in that order.
    /// </summary>
    private List<EcuMapping> MappingTable;
    /// <summary>
    /// RecordMapping adds one item here on every call, before any check, so replies that map
    /// nothing are still logged.
    /// </summary>
    internal List<DTSysRespLogObj> MappedRawRespMsgs;
    /// <summary>
    /// Only AddRawRequest fills this list, and nothing in this class reads it back.
    /// </summary>
    internal List<DTSysReqLogObj> MappedRawReqMsgs;
    /// <summary>
    /// When set, RecordMapping ignores replies from addresses that have no entry instead of adding
    /// one.
    /// </summary>
    private bool isPassiveMode;
    /// <summary>
    /// Raised by both readers when an RxStatus bit is set, and lowered when a reply is accepted
    /// while it is above buv(1).
    /// </summary>
    private int retryCount;
    /// <summary>
    /// Set by RecordMapping only when an entry is stored with markLocked set, and reset by
    /// SetPersistent.
    /// </summary>
    private bool isPersistent;

    internal bool IsPassiveMode
    {
      get => this.isPassiveMode;
      set => this.isPassiveMode = value;
    }

    internal int RetryCount
    {
      get => this.retryCount;
      set => this.retryCount = value;
    }

    internal bool IsPersistent
    {
      get => this.isPersistent;
      set => this.isPersistent = value;
    }

    internal int MappingCount
    {
      get => this.MappingTable.Count<EcuMapping>();
    }

    /// <summary>
    /// Pre-seeds one entry per address with the given mode and pid and no payload, so later replies
    /// update these entries in place instead of appending new ones. A null list leaves the table
    /// empty. Passive mode is switched to the buv(3) value once there are more than buv(1)
    /// addresses. RetryCount is not assigned here and keeps the int default.
    /// </summary>
    internal AutoMapping(IList<byte[]> addresses, byte mode, byte pid)
    {
      this.MappingTable = new List<EcuMapping>();
      this.MappedRawRespMsgs = new List<DTSysRespLogObj>();
      this.MappedRawReqMsgs = new List<DTSysReqLogObj>();
      this.IsPassiveMode = ConstantProvider.buv(1) != 0;
      if (addresses == null)
        return;
      foreach (byte[] address in addresses)
      {
        EcuMapping item = new EcuMapping()
        {
          IsEnabled = ConstantProvider.buv(1) != 0,
          Address = address,
          Mode = mode,
          Pid = pid
        };
        this.MappingTable.Add(item);
      }
      if (addresses.Count > ConstantProvider.buv(1))
        this.IsPassiveMode = ConstantProvider.buv(3) != 0;
    }

    /// <summary>
    /// The table starts empty, so the first RecordMapping call takes the no-match path at the end
    /// of that method.
    /// </summary>
    internal AutoMapping()
    {
      this.MappedRawReqMsgs = new List<DTSysReqLogObj>();
      this.MappingTable = new List<EcuMapping>();
      this.MappedRawRespMsgs = new List<DTSysRespLogObj>();
      this.IsPassiveMode = ConstantProvider.buv(1) != 0;
      this.RetryCount = ConstantProvider.buv(1);
    }

    internal void AddRawRequest(DTSysReqLogObj request) => this.MappedRawReqMsgs.Add(request);

    /// <summary>
    /// Stores one parsed reply for address. Only the first table entry whose Address is
    /// byte-for-byte equal to address is considered, because every branch for a matching entry ends
    /// in a return. The flags decide how an existing entry is changed: replaceAll rebuilds entries
    /// that share the address prefix, a cleared replaceLocked appends the new bytes to the existing
    /// payload, and otherwise locked entries are replaced. The callers in this class pass fixed
    /// combinations of these flags.
    /// </summary>
    internal bool RecordMapping(
      byte mode,
      byte pid,
      byte[] payload,
      byte[] address,
      PASSTHRU_MSG message,
      bool checkNegative,
      bool replaceLocked,
      bool replaceAll)
    {
      this.MappedRawRespMsgs.Add(new DTSysRespLogObj(message));
      // The table is changed by Remove and Add inside this loop, but a return always follows, so
      // the enumerator is never advanced after the list changes.
      foreach (EcuMapping current in this.MappingTable)
      {
        if (!current.Address.SequenceEqual<byte>((IEnumerable<byte>) address))
          continue;
        // A disabled entry, such as one seeded by the address constructor, is filled in place
        // rather than merged.
        if (!current.IsEnabled)
        {
          current.Payload = payload;
          current.Mode = mode;
          current.IsEnabled = ConstantProvider.buv(3) != 0;
          current.Pid = pid;
          // With an empty payload, IsInverted and IsLocked keep whatever values the entry already
          // had.
          if (payload.Length != 0)
          {
            bool isInverted = ConstantProvider.buv(1) != 0;
            bool isLocked = ConstantProvider.buv(1) != 0;
            // The non-short-circuit & evaluates both the length test and checkNegative. The &&
            // after it still protects payload[buv(1)], so that byte is read only when the payload
            // is longer than buv(1). The byte at buv(6) is tested only once the buv(89) marker has
            // matched.
            if ((uint) payload.Length > (uint) ConstantProvider.buv(1) & checkNegative && payload[ConstantProvider.buv(1)] == ConstantProvider.buv(89))
            {
              isInverted = ConstantProvider.buv(3) != 0;
              if (payload.Length > ConstantProvider.buv(6) && payload[ConstantProvider.buv(6)] == ConstantProvider.buv(205))
                isLocked = ConstantProvider.buv(3) != 0;
            }
            current.IsInverted = isInverted;
            current.IsLocked = isLocked;
          }
          return ConstantProvider.buv(3) != 0;
        }
        bool markInverted = ConstantProvider.buv(1) != 0;
        bool markLocked = ConstantProvider.buv(1) != 0;
        // Unlike the other two marker checks, a match on the buv(205) byte here sets markLocked
        // instead of markInverted, not both.
        if (payload.Length != 0 && (payload[ConstantProvider.buv(1)] == ConstantProvider.buv(89) & checkNegative))
        {
          if (payload.Length > ConstantProvider.buv(6) && payload[ConstantProvider.buv(6)] == ConstantProvider.buv(205))
            markLocked = ConstantProvider.buv(3) != 0;
          else
            markInverted = ConstantProvider.buv(3) != 0;
          // Any marker forces the locked-replacement branch below, whatever the caller passed.
          replaceLocked = ConstantProvider.buv(3) != 0;
        }
        // Mode buv(8) always rebuilds, even when the caller asked for neither kind of replacement.
        if (mode == ConstantProvider.buv(8))
          replaceAll = ConstantProvider.buv(3) != 0;
        if (replaceAll)
        {
          // An empty payload is only stored for mode buv(8). Otherwise the call ends here with
          // nothing but the raw response logged.
          if (payload.Length == 0 && mode != ConstantProvider.buv(8))
            return ConstantProvider.buv(1) != 0;
          // The walk runs backwards from the last index, so each Remove shifts only entries that
          // have already been visited.
          for (int index = this.MappingTable.Count - ConstantProvider.buv(3); index >= ConstantProvider.buv(1); index -= ConstantProvider.buv(3))
          {
            EcuMapping ecuMapping = this.MappingTable[index];
            // Addresses are compared by prefix. A buv(3)-byte entry matches on its byte buv(1),
            // and a buv(6)-byte entry also needs byte buv(3) to match. Entries of other lengths
            // are never removed here. The matching entry itself can be removed by this rule.
            if (ecuMapping.Address.Length == ConstantProvider.buv(3))
            {
              if (ecuMapping.Address[ConstantProvider.buv(1)] == address[ConstantProvider.buv(1)])
                this.MappingTable.Remove(ecuMapping);
            }
            else if (ecuMapping.Address.Length == ConstantProvider.buv(6) && ecuMapping.Address[ConstantProvider.buv(1)] == address[ConstantProvider.buv(1)] && ecuMapping.Address[ConstantProvider.buv(3)] == address[ConstantProvider.buv(3)])
              this.MappingTable.Remove(ecuMapping);
          }
          // The replacement goes at the end of the table, not at the removed entry's position.
          this.MappingTable.Add(new EcuMapping()
          {
            IsEnabled = ConstantProvider.buv(3) != 0,
            Address = address,
            Payload = payload,
            Mode = mode,
            Pid = pid,
            IsInverted = markInverted,
            IsLocked = markLocked
          });
          if (markLocked)
            this.IsPersistent = ConstantProvider.buv(3) != 0;
          return ConstantProvider.buv(3) != 0;
        }
        // The merge path. Entries are kept and the new bytes are concatenated onto the matching
        // entry's payload.
        if (!replaceLocked)
        {
          // When markers are not being checked, entries with the same address prefix lose their
          // marker flags and their payload is reset to a new buv(1)-length array. A normal reply
          // therefore clears an earlier marker reply.
          if (!checkNegative)
          {
            for (int index = this.MappingTable.Count - ConstantProvider.buv(3); index >= ConstantProvider.buv(1); index -= ConstantProvider.buv(3))
            {
              EcuMapping ecuMapping = this.MappingTable[index];
              if (!ecuMapping.IsInverted && !ecuMapping.IsLocked)
                continue;
              if (ecuMapping.Address.Length == ConstantProvider.buv(3))
              {
                if (ecuMapping.Address[ConstantProvider.buv(1)] == address[ConstantProvider.buv(1)])
                {
                  ecuMapping.IsInverted = ConstantProvider.buv(1) != 0;
                  ecuMapping.IsLocked = ConstantProvider.buv(1) != 0;
                  ecuMapping.Payload = new byte[ConstantProvider.buv(1)];
                }
              }
              else if (ecuMapping.Address.Length == ConstantProvider.buv(6) && ecuMapping.Address[ConstantProvider.buv(1)] == address[ConstantProvider.buv(1)] && ecuMapping.Address[ConstantProvider.buv(3)] == address[ConstantProvider.buv(3)])
              {
                ecuMapping.IsInverted = ConstantProvider.buv(1) != 0;
                ecuMapping.Payload = new byte[ConstantProvider.buv(1)];
                ecuMapping.IsLocked = ConstantProvider.buv(1) != 0;
              }
            }
          }
          // If current was itself flagged and shared the prefix, its payload was just reset above,
          // so the append starts from that new array.
          List<byte> byteList = new List<byte>(current.Payload);
          byteList.AddRange(payload);
          current.Payload = byteList.ToArray();
          current.IsEnabled = ConstantProvider.buv(3) != 0;
          return ConstantProvider.buv(3) != 0;
        }
        // Only locked entries with the same prefix are removed. The unlocked entry that matched
        // exactly stays, so the table can hold two entries with the same address after the Add
        // below.
        for (int index = this.MappingTable.Count - ConstantProvider.buv(3); index >= ConstantProvider.buv(1); index -= ConstantProvider.buv(3))
        {
          EcuMapping ecuMapping = this.MappingTable[index];
          if (!ecuMapping.IsLocked)
            continue;
          if (ecuMapping.Address.Length == ConstantProvider.buv(3))
          {
            if (ecuMapping.Address[ConstantProvider.buv(1)] == address[ConstantProvider.buv(1)])
              this.MappingTable.Remove(ecuMapping);
          }
          else if (ecuMapping.Address.Length == ConstantProvider.buv(6) && ecuMapping.Address[ConstantProvider.buv(1)] == address[ConstantProvider.buv(1)] && ecuMapping.Address[ConstantProvider.buv(3)] == address[ConstantProvider.buv(3)])
            this.MappingTable.Remove(ecuMapping);
        }
        this.MappingTable.Add(new EcuMapping()
        {
          IsEnabled = ConstantProvider.buv(3) != 0,
          Address = address,
          Payload = payload,
          Mode = mode,
          Pid = pid,
          IsInverted = markInverted,
          IsLocked = markLocked
        });
        if (markLocked)
          this.IsPersistent = ConstantProvider.buv(3) != 0;
        return ConstantProvider.buv(3) != 0;
      }
      // No entry has this address. In passive mode the reply is logged but no entry is added.
      if (this.IsPassiveMode)
        return ConstantProvider.buv(1) != 0;
      // An empty payload gets no marker test, and IsLocked keeps its default.
      if (payload.Length == 0)
      {
        this.MappingTable.Add(new EcuMapping()
        {
          IsEnabled = ConstantProvider.buv(3) != 0,
          Address = address,
          Payload = payload,
          Mode = mode,
          Pid = pid,
          IsInverted = ConstantProvider.buv(1) != 0
        });
      }
      else
      {
        bool isInverted = ConstantProvider.buv(1) != 0;
        bool isLocked = ConstantProvider.buv(1) != 0;
        // Same marker rule as the disabled-entry branch: the buv(205) byte can set IsLocked only
        // after the buv(89) marker has set IsInverted.
        if ((uint) payload.Length > (uint) ConstantProvider.buv(1) & checkNegative && payload[ConstantProvider.buv(1)] == ConstantProvider.buv(89))
        {
          isInverted = ConstantProvider.buv(3) != 0;
          if (payload.Length > ConstantProvider.buv(6) && payload[ConstantProvider.buv(6)] == ConstantProvider.buv(205))
            isLocked = ConstantProvider.buv(3) != 0;
        }
        this.MappingTable.Add(new EcuMapping()
        {
          IsEnabled = ConstantProvider.buv(3) != 0,
          Address = address,
          Payload = payload,
          Mode = mode,
          Pid = pid,
          IsInverted = isInverted,
          IsLocked = isLocked
        });
      }
      return ConstantProvider.buv(3) != 0;
    }

    /// <summary>
    /// Unpacks a reply that carries several ids, each followed by state.DataLength data bytes. Only
    /// ProtocolID buv(5) is accepted.
    /// </summary>
    internal bool ApplyMappingToMessage(byte mode, byte[] pids, PASSTHRU_MSG message, PidInfo[] states)
    {
      // The order of these checks matters. Empty data is rejected first, then the RxStatus bit,
      // and only then the protocol.
      if (message.DataSize < (uint) ConstantProvider.buv(1))
        return ConstantProvider.buv(1) != 0;
      // A reply with this status bit counts as a retry and is never mapped.
      if (((int) message.RxStatus & ConstantProvider.buv(6)) == ConstantProvider.buv(6))
      {
        this.RetryCount = this.RetryCount + ConstantProvider.buv(3);
        return ConstantProvider.buv(1) != 0;
      }
      int modeIndex = ConstantProvider.buv(1);
      int pidIndex = ConstantProvider.buv(1);
      int addressIndex = ConstantProvider.buv(1);
      int addressLength = ConstantProvider.buv(1);
      if ((int) message.ProtocolID != ConstantProvider.buv(5))
      {
        DiagnosticLog.Instance.WriteDebugEntry(StringTable.bup(24705) + message.ProtocolID.ToString());
        return ConstantProvider.buv(1) != 0;
      }
      // The txFlags bit selects the address width and where the address starts in the frame.
      if (((int) AdapterSession.Instance.txFlags & ConstantProvider.buv(75)) == ConstantProvider.buv(75))
      {
        modeIndex = ConstantProvider.buv(8);
        pidIndex = ConstantProvider.buv(9);
        addressIndex = ConstantProvider.buv(7);
        addressLength = ConstantProvider.buv(3);
      }
      else
      {
        modeIndex = ConstantProvider.buv(8);
        pidIndex = ConstantProvider.buv(9);
        addressIndex = ConstantProvider.buv(6);
        addressLength = ConstantProvider.buv(6);
      }
      // Without caller-supplied states, one PidInfo per requested pid is looked up in the code
      // table, in the same order as pids.
      if (states == null)
      {
        states = new PidInfo[pids.Length];
        for (int index = ConstantProvider.buv(1); index < pids.Length; index += ConstantProvider.buv(3))
          states[index] = CodeTables.CodeTable.GetEntry(pids[index]);
      }
      if (message.DataSize <= (uint) ConstantProvider.buv(1))
        return ConstantProvider.buv(1) != 0;
      // The reply must echo the requested mode plus buv(19) at modeIndex, otherwise nothing is
      // mapped.
      if (message.Data[modeIndex] != mode + ConstantProvider.buv(19))
        return ConstantProvider.buv(1) != 0;
      // An accepted reply lowers RetryCount only when ExtraDataIndex is above buv(48), and never
      // below buv(1).
      if (message.ExtraDataIndex > (uint) ConstantProvider.buv(48) && this.RetryCount > ConstantProvider.buv(1))
        this.RetryCount = this.RetryCount - ConstantProvider.buv(3);
      // The first id in the reply must be one of the expected states, otherwise the whole message
      // is ignored.
      bool found = ConstantProvider.buv(1) != 0;
      for (int index = ConstantProvider.buv(1); index < states.Length; index += ConstantProvider.buv(3))
      {
        if (states[index].Id == message.Data[pidIndex])
        {
          found = ConstantProvider.buv(3) != 0;
          break;
        }
      }
      if (!found)
        return ConstantProvider.buv(1) != 0;
      // The walk starts at pidIndex and consumes an id byte followed by its DataLength bytes for
      // each known state. Every id found uses the same address bytes cut from addressIndex.
      int position = pidIndex;
      while (position < message.DataSize)
      {
        int currentPid = message.Data[position];
        bool handled = ConstantProvider.buv(1) != 0;
        for (int index = ConstantProvider.buv(1); index < states.Length; index += ConstantProvider.buv(3))
        {
          PidInfo state = states[index];
          if (currentPid != state.Id)
            continue;
          // An enabled state leaves handled at its starting value and does not advance position
          // here, so it takes the same path as an unknown id below.
          if (state.IsEnabled)
          {
            DiagnosticLog.Instance.WriteDebugEntry(StringTable.bup(24649) + message.Data[position].ToString());
            handled = ConstantProvider.buv(1) != 0;
            break;
          }
          // state.DataLength data bytes follow the id. Array.Copy throws if that runs past the
          // Data buffer.
          byte[] payload = new byte[state.DataLength];
          position += ConstantProvider.buv(3);
          Array.Copy(message.Data, position, payload, ConstantProvider.buv(1), state.DataLength);
          position += state.DataLength;
          byte[] address = new byte[addressLength];
          Array.Copy(message.Data, addressIndex, address, ConstantProvider.buv(1), addressLength);
          // Called with the buv(1) checkNegative, the buv(3) replaceLocked and the buv(1)
          // replaceAll. Its return value is not checked.
          this.RecordMapping(mode, state.Id, payload, address, message, ConstantProvider.buv(1) != 0, ConstantProvider.buv(3) != 0, ConstantProvider.buv(1) != 0);
          handled = ConstantProvider.buv(3) != 0;
          break;
        }
        // When handled was not set, the id is logged with a hex dump of the whole message, and
        // only the id byte is skipped so the walk can resync.
        if (!handled)
        {
          DiagnosticLog.Instance.WriteDebugEntry(StringTable.bup(24699) + message.Data[position].ToString());
          DiagnosticLog.Instance.WriteDebugEntry(StringTable.bup(24694) + DiagnosticLog.Instance.FormatHexDump(message.Data, message.DataSize));
          position += ConstantProvider.buv(3);
        }
      }
      return ConstantProvider.buv(3) != 0;
    }

    /// <summary>
    /// Maps one reply for a single mode and pid. On success it stamps lastResponseTime, which is
    /// passed by reference, and returns RecordMapping's result. A reply whose mode byte is the
    /// buv(89) marker is stored as a marker reply. Every other outcome returns the buv(1) value
    /// without touching the table.
    /// </summary>
    internal bool TryMapMessage(byte mode, byte pid, PASSTHRU_MSG message, ref DateTime lastResponseTime)
    {
      if (message.DataSize < (uint) ConstantProvider.buv(1))
        return ConstantProvider.buv(1) != 0;
      if (((int) message.RxStatus & ConstantProvider.buv(6)) == ConstantProvider.buv(6))
      {
        this.RetryCount = this.RetryCount + ConstantProvider.buv(3);
        return ConstantProvider.buv(1) != 0;
      }
      int modeIndex = ConstantProvider.buv(1);
      int pidIndex = ConstantProvider.buv(1);
      int payloadIndex = ConstantProvider.buv(1);
      int addressIndex = ConstantProvider.buv(1);
      int addressLength = ConstantProvider.buv(1);
      ProtocolConstants.ResultCodes.OperationKind protocol = (ProtocolConstants.ResultCodes.OperationKind) message.ProtocolID;
      // The protocol is shifted by buv(3), so cases 0 to 5 cover the protocols from buv(3) to
      // buv(3)+5. Case 4 has no label and falls to default. For example, protocol buv(3)+4 is
      // logged and rejected.
      switch ((int) protocol - ConstantProvider.buv(3))
      {
        case 0:
        case 1:
        case 2:
          modeIndex = ConstantProvider.buv(7);
          pidIndex = ConstantProvider.buv(8);
          payloadIndex = ConstantProvider.buv(9);
          addressIndex = ConstantProvider.buv(6);
          addressLength = ConstantProvider.buv(3);
          break;
        // Here the offsets are not fixed. Each one is derived by ChannelSession.ComputeNextState
        // from its base value and the message's byte buv(1).
        case 3:
          modeIndex = ChannelSession.ComputeNextState((ChannelSession.ChannelState) ConstantProvider.buv(7), message.Data[ConstantProvider.buv(1)]);
          pidIndex = ChannelSession.ComputeNextState((ChannelSession.ChannelState) ConstantProvider.buv(8), message.Data[ConstantProvider.buv(1)]);
          payloadIndex = ChannelSession.ComputeNextState((ChannelSession.ChannelState) ConstantProvider.buv(9), message.Data[ConstantProvider.buv(1)]);
          addressIndex = ChannelSession.ComputeNextState((ChannelSession.ChannelState) ConstantProvider.buv(6), message.Data[ConstantProvider.buv(1)]);
          addressLength = ConstantProvider.buv(3);
          break;
        // Uses the same txFlags test as ApplyMappingToMessage. The payload start stays at buv(5)
        // in both widths.
        case 5:
          if (((int) AdapterSession.Instance.txFlags & ConstantProvider.buv(75)) == ConstantProvider.buv(75))
          {
            modeIndex = ConstantProvider.buv(8);
            pidIndex = ConstantProvider.buv(9);
            payloadIndex = ConstantProvider.buv(5);
            addressIndex = ConstantProvider.buv(7);
            addressLength = ConstantProvider.buv(3);
          }
          else
          {
            modeIndex = ConstantProvider.buv(8);
            pidIndex = ConstantProvider.buv(9);
            payloadIndex = ConstantProvider.buv(5);
            addressIndex = ConstantProvider.buv(6);
            addressLength = ConstantProvider.buv(6);
          }
          break;
        default:
          DiagnosticLog.Instance.WriteDebugEntry(StringTable.bup(24888) + (string.IsNullOrEmpty(message.ProtocolID.ToString()) ? StringTable.bup(25323) : message.ProtocolID.ToString()));
          return ConstantProvider.buv(1) != 0;
      }
      if (message.DataSize <= (uint) ConstantProvider.buv(1))
        return ConstantProvider.buv(1) != 0;
      // A reply is accepted when it echoes the requested mode plus buv(19) and carries the
      // requested pid. For modes buv(7), buv(21), buv(20) and buv(8), the echoed mode is enough,
      // provided that byte lies inside DataSize and is not the buv(89) marker.
      if (message.Data[modeIndex] == mode + ConstantProvider.buv(19) && message.Data[pidIndex] == pid && (mode != ConstantProvider.buv(7) || mode != ConstantProvider.buv(21) || mode != ConstantProvider.buv(20) || mode != ConstantProvider.buv(8)) || (mode == ConstantProvider.buv(7) || mode == ConstantProvider.buv(21) || mode == ConstantProvider.buv(20) || mode == ConstantProvider.buv(8)) && ((int) message.DataSize > modeIndex && message.Data[modeIndex] != ConstantProvider.buv(89) && message.Data[modeIndex] == mode + ConstantProvider.buv(19)))
      {
        // Protocol buv(5) lowers RetryCount only when ExtraDataIndex is above buv(48). Protocols
        // buv(7) and buv(8) lower it whenever it is above buv(1).
        if ((int) message.ProtocolID == ConstantProvider.buv(5))
        {
          if (message.ExtraDataIndex > (uint) ConstantProvider.buv(48) && this.RetryCount > ConstantProvider.buv(1))
            this.RetryCount = this.RetryCount - ConstantProvider.buv(3);
        }
        else if ((int) message.ProtocolID == ConstantProvider.buv(7) || (int) message.ProtocolID == ConstantProvider.buv(8))
        {
          if (this.RetryCount > ConstantProvider.buv(1))
            this.RetryCount = this.RetryCount - ConstantProvider.buv(3);
        }
        // The payload start depends on the mode, counted from buv(7). Modes buv(7), buv(7)+1,
        // buv(7)+4 and buv(7)+7 start one buv(3) step earlier. Mode buv(7)+3 does the same unless
        // pid is a multiple of buv(27).
        switch (mode - ConstantProvider.buv(7))
        {
          case 0:
          case 1:
          case 4:
          case 7:
            payloadIndex -= ConstantProvider.buv(3);
            break;
          case 3:
            if (pid % ConstantProvider.buv(27) != 0)
              payloadIndex -= ConstantProvider.buv(3);
            break;
          case 6:
            if (pid == ConstantProvider.buv(6))
            {
              // The unsigned cast makes protocols below buv(9) wrap to large values. The extra
              // step is therefore taken only for protocols outside buv(9) to buv(9)+buv(3).
              if ((uint) ((int) message.ProtocolID - ConstantProvider.buv(9)) > (uint) ConstantProvider.buv(3))
                payloadIndex += ConstantProvider.buv(3);
            }
            else if (pid % ConstantProvider.buv(6) == 0 && pid % ConstantProvider.buv(27) != 0)
            {
              if ((uint) ((int) message.ProtocolID - ConstantProvider.buv(9)) > (uint) ConstantProvider.buv(3))
                payloadIndex += ConstantProvider.buv(3);
            }
            break;
        }
        // The payload runs from payloadIndex to DataSize. A non-positive length means the offsets
        // lie past the data, and the message is rejected.
        int payloadLength = (int) message.DataSize - payloadIndex;
        if (payloadLength < ConstantProvider.buv(1))
        {
          DiagnosticLog.Instance.WriteDebugEntry(StringTable.bup(24888));
          return ConstantProvider.buv(1) != 0;
        }
        byte[] payload = new byte[payloadLength];
        byte[] address = new byte[addressLength];
        Array.Copy(message.Data, addressIndex, address, ConstantProvider.buv(1), addressLength);
        Array.Copy(message.Data, payloadIndex, payload, ConstantProvider.buv(1), payloadLength);
        lastResponseTime = DateTime.Now;
        // Only mode buv(3) with pid 0 asks RecordMapping to rebuild the entries that share this
        // address prefix.
        bool replaceAll = mode == ConstantProvider.buv(3) && pid == 0 ? ConstantProvider.buv(3) != 0 : ConstantProvider.buv(1) != 0;
        return this.RecordMapping(mode, pid, payload, address, message, ConstantProvider.buv(1) != 0, ConstantProvider.buv(1) != 0, replaceAll);
      }
      // A marker reply for any mode is stored with all three RecordMapping flags set to the buv(3)
      // value, so it replaces locked entries or rebuilds prefix matches.
      if (message.Data[modeIndex] == ConstantProvider.buv(89))
      {
        int length = (int) message.DataSize - modeIndex;
        if (length < ConstantProvider.buv(1))
        {
          DiagnosticLog.Instance.WriteDebugEntry(StringTable.bup(25326));
          return ConstantProvider.buv(1) != 0;
        }
        // The copy starts at the marker byte itself, so markerPayload includes the marker and
        // everything after it.
        byte[] markerPayload = new byte[length];
        byte[] markerAddress = new byte[addressLength];
        Array.Copy(message.Data, modeIndex, markerPayload, ConstantProvider.buv(1), length);
        Array.Copy(message.Data, addressIndex, markerAddress, ConstantProvider.buv(1), addressLength);
        lastResponseTime = DateTime.Now;
        return this.RecordMapping(mode, pid, markerPayload, markerAddress, message, ConstantProvider.buv(3) != 0, ConstantProvider.buv(3) != 0, ConstantProvider.buv(3) != 0);
      }
      return ConstantProvider.buv(1) != 0;
    }

    /// <summary>
    /// Starts from the buv(3) value and switches to the buv(1) value as soon as any entry has
    /// IsEnabled cleared. An empty table returns the starting value.
    /// </summary>
    internal bool HasEnabledMapping()
    {
      bool allEnabled = ConstantProvider.buv(3) != 0;
      foreach (EcuMapping ecuMapping in this.MappingTable)
      {
        if (!ecuMapping.IsEnabled)
          allEnabled = ConstantProvider.buv(1) != 0;
      }
      return allEnabled;
    }

    /// <summary>
    /// Resets IsPersistent to the buv(1) value, which RecordMapping can later change again.
    /// </summary>
    internal void SetPersistent() => this.IsPersistent = ConstantProvider.buv(1) != 0;

    /// <summary>
    /// Returns the buv(3) value at the first entry with IsInverted set, and the buv(1) value for an
    /// empty table.
    /// </summary>
    internal bool HasFlaggedEntry()
    {
      foreach (EcuMapping entry in this.MappingTable)
      {
        if (entry.IsInverted)
          return ConstantProvider.buv(3) != 0;
      }
      return ConstantProvider.buv(1) != 0;
    }

    internal bool HasHighlightedEntry()
    {
      foreach (EcuMapping entry in this.MappingTable)
      {
        if (entry.IsLocked)
          return ConstantProvider.buv(3) != 0;
      }
      return ConstantProvider.buv(1) != 0;
    }

    /// <summary>
    /// The polarity is the reverse of the two checks above. Any entry without IsInverted gives the
    /// buv(1) value, while an empty table or a fully inverted one gives the buv(3) value.
    /// </summary>
    internal bool HasUnmarkedEntry()
    {
      foreach (EcuMapping entry in this.MappingTable)
      {
        if (!entry.IsInverted)
          return ConstantProvider.buv(1) != 0;
      }
      return ConstantProvider.buv(3) != 0;
    }

    /// <summary>
    /// Builds one EcuData per table entry, in table order, and merges their CommResult values into
    /// a single result. An empty table gives result buv(3) with null Data.
    /// </summary>
    internal ImprintResult BuildCommResult()
    {
      if (this.MappingTable.Count == 0)
        return new ImprintResult()
        {
          CommResult = (DT_Com_Result) ConstantProvider.buv(3),
          Data = null
        };
      ImprintResult result = new ImprintResult();
      EcuData[] ecuDataArray = new EcuData[this.MappingTable.Count<EcuMapping>()];
      result.Data = ecuDataArray;
      for (int index = ConstantProvider.buv(1); index < this.MappingTable.Count<EcuMapping>(); index += ConstantProvider.buv(3))
      {
        EcuMapping entry = this.MappingTable[index];
        ecuDataArray[index] = entry.CreateEcuData();
      }
      // Data.Length equals the table count, which the early return has made non-zero, so this
      // always picks the buv(1) value.
      DT_Com_Result dtComResult = result.Data.Length == 0 ? (DT_Com_Result) ConstantProvider.buv(3) : (DT_Com_Result) ConstantProvider.buv(1);
      bool anySucceeded = ConstantProvider.buv(1) != 0;
      bool anyFailed = ConstantProvider.buv(1) != 0;
      bool anyOther = ConstantProvider.buv(1) != 0;
      // The loop stops at the first non-zero unit result, so the three flags reflect only the
      // units up to that one. For example, with results [0, X] where X is neither 0 nor buv(3),
      // the first sets anySucceeded, and the second sets anyOther and becomes the combined result.
      foreach (EcuData ecuData in ecuDataArray)
      {
        if (ecuData.CommResult == 0)
          anySucceeded = ConstantProvider.buv(3) != 0;
        else if ((int) ecuData.CommResult == ConstantProvider.buv(3))
          anyFailed = ConstantProvider.buv(3) != 0;
        else
          anyOther = ConstantProvider.buv(3) != 0;
        // The first non-zero unit result is adopted while the combined result still holds its
        // starting value.
        if (ecuData.CommResult != 0 && (int) dtComResult == ConstantProvider.buv(1))
        {
          dtComResult = ecuData.CommResult;
          break;
        }
      }
      // The buv(6) result is used only when success and buv(3) results were both seen and no other
      // result was.
      if (anySucceeded && anyFailed && !anyOther)
        dtComResult = (DT_Com_Result) ConstantProvider.buv(6);
      result.CommResult = dtComResult;
      return result;
    }
  }
}
