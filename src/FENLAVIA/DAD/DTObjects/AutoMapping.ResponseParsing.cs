/*
 * Matches replies in J2534 pass-thru messages against an expected protocol byte and either a PID
 * or a set of ECU entries. It cuts payload and key bytes out of each reply, at offsets picked from
 * the message's ProtocolID and the session's TxFlags, and hands them to RecordMapping.
 * ProcessFilterMessage walks a reply that can hold several ECU blocks in a row, while
 * ParseResponse handles a single positive or negative reply and passes back its arrival time
 * through a ref argument. Both share PendingCount: a reply with the tested RxStatus bits raises
 * it, and a matching reply can lower it. The other members query MappingTable or fold every
 * entry's CommResult into one EcuResultSource.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using FENLAVIA.DAD.SystemObjects;

namespace FENLAVIA.DAD.DTObjects
{

    partial class AutoMapping
    {
        /// <summary>
        /// MappingEnabled, PendingCount and NeedsSync are pass-through names over IsPassiveMode,
        /// RetryCount and IsPersistent, with no state of their own, so a write through either name
        /// is seen through the other.
        /// </summary>
        internal bool MappingEnabled
        {
            get { return IsPassiveMode; }
            set { IsPassiveMode = value; }
        }
        internal int PendingCount
        {
            get { return RetryCount; }
            set { RetryCount = value; }
        }
        internal bool NeedsSync
        {
            get { return IsPersistent; }
            set { IsPersistent = value; }
        }

        /// <summary>
        /// Handles a reply that can list several ECU blocks. When tgt_ecu_data is null it is
        /// rebuilt from rq_target_id on every call, so the two arrays line up index by index.
        /// Before any block is read, the reply must carry the target protocol plus
        /// ConstantProvider.Next(19) at resp_index and must name a known ECU at ecu_index.
        /// </summary>
        internal bool ProcessFilterMessage(byte rq_target_protocol, byte[] rq_target_id, J2534.Objects.PASSTHRU_MSG rq_msg, PidEntry[] tgt_ecu_data)
        {
            // Replies shorter than the ConstantProvider.Next(1) floor are dropped before any index
            // into Data is read.
            if (rq_msg.DataSize < (uint)ConstantProvider.Next(1))
            {
                return ConstantProvider.Next(1) != 0;
            }

            // When every bit of the ConstantProvider.Next(6) mask is set in RxStatus, the message
            // is only counted in PendingCount and is not parsed.
            if (((int)rq_msg.RxStatus & ConstantProvider.Next(6)) == ConstantProvider.Next(6))
            {
                int pending = PendingCount;

                PendingCount = (pending + ConstantProvider.Next(3));
                return ConstantProvider.Next(1) != 0;
            }

            int resp_index = ConstantProvider.Next(1), ecu_index, key_index, key_len;

            // Only one ProtocolID is parsed here. Any other is written to the session log with its
            // id and rejected before the offsets are chosen.
            if ((int)rq_msg.ProtocolID != ConstantProvider.Next(5))
            {
                DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(24282) + rq_msg.ProtocolID.ToString());
                return ConstantProvider.Next(1) != 0;
            }

            // The session's TxFlags bits choose between two layouts that differ only in key_index and
            // key_len.
            if (((int)J2534Session.Instance.TxFlags & ConstantProvider.Next(73)) == ConstantProvider.Next(73))
            {
                resp_index = ConstantProvider.Next(8);
                ecu_index = ConstantProvider.Next(9);
                key_index = ConstantProvider.Next(7);
                key_len = ConstantProvider.Next(3);
            }
            else
            {
                resp_index = ConstantProvider.Next(8);
                ecu_index = ConstantProvider.Next(9);
                key_index = ConstantProvider.Next(6);
                key_len = ConstantProvider.Next(6);
            }

            // Each slot gets whatever Tables.CodeTable.GetEntry returns for the id byte at the
            // same position.
            if (tgt_ecu_data == null)
            {
                tgt_ecu_data = new PidEntry[rq_target_id.Length];
                for (int x = ConstantProvider.Next(1); x < rq_target_id.Length; x += ConstantProvider.Next(3))
                {
                    tgt_ecu_data[x] = Tables.CodeTable.GetEntry(rq_target_id[x]);
                }
            }

            if (rq_msg.DataSize > (uint)ConstantProvider.Next(1))
            {
                //make sure our msg is a pos resp
                if (rq_msg.Data[resp_index] == rq_target_protocol + ConstantProvider.Next(19))
                {
                    // PendingCount is lowered only when ExtraDataIndex passes its threshold and
                    // the count is still above the ConstantProvider.Next(1) floor.
                    if (rq_msg.ExtraDataIndex > (uint)ConstantProvider.Next(48) && PendingCount > ConstantProvider.Next(1))
                    {
                        int pending = PendingCount;

                        PendingCount = (pending - ConstantProvider.Next(3));
                    }

                    // found_ecu changes only when some entry's Id equals the ECU byte, and the
                    // scan stops at the first such entry.
                    bool found_ecu = (byte)ConstantProvider.Next(1) != 0;
                    for (int x = ConstantProvider.Next(1); x < tgt_ecu_data.Length; x += ConstantProvider.Next(3))
                    {
                        if (tgt_ecu_data[x].Id == rq_msg.Data[ecu_index])
                        {
                            found_ecu = (byte)ConstantProvider.Next(3) != 0;
                            break;
                        }
                    }

                    if (!found_ecu)
                    {
                        return ConstantProvider.Next(1) != 0;
                    }

                    // The walk starts at the ECU byte and reads Data as a run of blocks, each an
                    // ECU id byte followed by that ECU's DataLength bytes. A matched, not enabled
                    // entry moves the cursor past its whole block. Any other byte is logged and
                    // stepped over by ConstantProvider.Next(3).
                    int current_msg_index = ecu_index;
                    while (current_msg_index < rq_msg.DataSize)
                    {
                        int ecu_found_byte = rq_msg.Data[current_msg_index];
                        // Every pass starts handled at this value. The check after the inner loop
                        // uses it to tell copied blocks from skipped bytes.
                        bool handled = (byte)ConstantProvider.Next(1) != 0;

                        for (int x = ConstantProvider.Next(1); x < tgt_ecu_data.Length; x += ConstantProvider.Next(3))
                        {
                            PidEntry tmp_mapped_ecu = tgt_ecu_data[x];

                            if (ecu_found_byte == tmp_mapped_ecu.Id)
                            {
                                // An enabled entry is logged and not copied. handled gets back its
                                // starting value, so the code after the loop treats it like a byte
                                // with no entry.
                                if (tmp_mapped_ecu.IsEnabled)
                                {
                                    DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(24223) + rq_msg.Data[current_msg_index].ToString());
                                    handled = (byte)ConstantProvider.Next(1) != 0;
                                    break;
                                }

                                // The matched ECU's DataLength sets the copy length. Array.Copy
                                // throws ArgumentException if Data holds fewer bytes than the
                                // cursor plus that length.
                                byte[] cleaned_data = new byte[tmp_mapped_ecu.DataLength];
                                byte[] key_data = new byte[key_len];
                                // The cursor is advanced inside the call, before copying. With the
                                // cursor at c and a step k, the payload is read from c + k and the
                                // cursor ends at c + k + DataLength.
                                Array.Copy(rq_msg.Data, current_msg_index += ConstantProvider.Next(3), cleaned_data, ConstantProvider.Next(1), tmp_mapped_ecu.DataLength);
                                // The key bytes come from the fixed key_index chosen above, not
                                // from the block, so every block of one reply is recorded with the
                                // same key.
                                Array.Copy(rq_msg.Data, key_index, key_data, ConstantProvider.Next(1), key_len);

                                // The ECU's Id is passed as the flags byte. The result is
                                // ignored, so one unrecorded reply does not stop the walk.
                                RecordMapping(rq_target_protocol, tmp_mapped_ecu.Id, cleaned_data, key_data, rq_msg, ConstantProvider.Next(1) != 0, ConstantProvider.Next(3) != 0, ConstantProvider.Next(1) != 0);
                                current_msg_index += tmp_mapped_ecu.DataLength;
                                handled = (byte)ConstantProvider.Next(3) != 0;
                                break;
                            }
                        }

                        // Both the unmatched byte and a hex dump of the first DataSize bytes of
                        // the reply go to the session log before the cursor moves on.
                        if (!handled)
                        {
                            DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(24073) + rq_msg.Data[current_msg_index].ToString());
                            DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(24553) + DiagnosticLogger.Instance.FormatHexBytes(rq_msg.Data, rq_msg.DataSize));
                            current_msg_index += ConstantProvider.Next(3);
                        }
                    }

                    // Reached once the cursor passes DataSize, whatever RecordMapping returned for
                    // the blocks.
                    return ConstantProvider.Next(3) != 0;
                }
                return ConstantProvider.Next(1) != 0;

            }
            return ConstantProvider.Next(1) != 0;
        }

        /// <summary>
        /// Checks a single reply against the expected protocol byte and PID. On a match it copies
        /// everything from data_index to the end as the payload, plus key_len bytes at key_index,
        /// and returns what RecordMapping returns. A reply with the ConstantProvider.Next(87) byte
        /// at resp_index is recorded from resp_index on instead. resp_tstamp is set only on these
        /// two paths, so a rejected reply leaves the caller's timestamp as it was.
        /// </summary>
        internal bool ParseResponse(byte rq_target_protocol, byte rq_target_pid, J2534.Objects.PASSTHRU_MSG rq_msg, ref DateTime resp_tstamp)
        {
            if (rq_msg.DataSize < (uint)ConstantProvider.Next(1))
            {
                return ConstantProvider.Next(1) != 0;
            }

            if (((int)rq_msg.RxStatus & ConstantProvider.Next(6)) == ConstantProvider.Next(6))
            {
                int pending = PendingCount;

                PendingCount = (pending + ConstantProvider.Next(3));
                return ConstantProvider.Next(1) != 0;
            }

            // All five offsets start at the same ConstantProvider.Next(1) value. The switch below
            // replaces them for each handled protocol, and its default case returns before they
            // are used.
            int resp_index = ConstantProvider.Next(1),
                pid_index = ConstantProvider.Next(1),
                data_index = ConstantProvider.Next(1),
                key_index = ConstantProvider.Next(1),
                key_len = ConstantProvider.Next(1);

            ProtocolConstants.StatusMapper.Phase phase = (ProtocolConstants.StatusMapper.Phase)rq_msg.ProtocolID;
            // ProtocolID is shifted down by ConstantProvider.Next(3) before matching, so the case
            // labels are relative to that offset. Case 5 is split on the session TxFlags in the
            // same way as ProcessFilterMessage.
            switch ((int)phase - ConstantProvider.Next(3))
            {
                case 5:
                    if (((int)J2534Session.Instance.TxFlags & ConstantProvider.Next(73)) == ConstantProvider.Next(73))
                    {
                        resp_index = ConstantProvider.Next(8);
                        pid_index = ConstantProvider.Next(9);
                        data_index = ConstantProvider.Next(5);
                        key_index = ConstantProvider.Next(7);
                        key_len = ConstantProvider.Next(3);
                    }
                    else
                    {
                        resp_index = ConstantProvider.Next(8);
                        pid_index = ConstantProvider.Next(9);
                        data_index = ConstantProvider.Next(5);
                        key_index = ConstantProvider.Next(6);
                        key_len = ConstantProvider.Next(6);
                    }
                    break;
                case 0:
                case 1:
                case 2:
                    resp_index = ConstantProvider.Next(7);
                    pid_index = ConstantProvider.Next(8);
                    data_index = ConstantProvider.Next(9);
                    key_index = ConstantProvider.Next(6);
                    key_len = ConstantProvider.Next(3);
                    break;
                case 3:
                    // Here the four offsets are not fixed. Each one comes from
                    // ChannelSession.ComputeNextState, which is given a different starting state
                    // and the same byte of Data, so the layout depends on the reply's own content.
                    resp_index = ChannelSession.ComputeNextState((ChannelSession.ChannelState)ConstantProvider.Next(7), rq_msg.Data[ConstantProvider.Next(1)]);
                    pid_index = ChannelSession.ComputeNextState((ChannelSession.ChannelState)ConstantProvider.Next(8), rq_msg.Data[ConstantProvider.Next(1)]);
                    data_index = ChannelSession.ComputeNextState((ChannelSession.ChannelState)ConstantProvider.Next(9), rq_msg.Data[ConstantProvider.Next(1)]);
                    key_index = ChannelSession.ComputeNextState((ChannelSession.ChannelState)ConstantProvider.Next(6), rq_msg.Data[ConstantProvider.Next(1)]);
                    key_len = ConstantProvider.Next(3);
                    break;
                default:
                    // When ProtocolID.ToString() gives null or an empty string, a fallback text
                    // from StringTable is logged in place of the id.
                    DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(24794) + (string.IsNullOrEmpty(rq_msg.ProtocolID.ToString()) ? StringTable.Lookup(24719) : rq_msg.ProtocolID.ToString()));
                    return ConstantProvider.Next(1) != 0;
            }

            if (rq_msg.DataSize > (uint)ConstantProvider.Next(1))
            {
                // Any protocol passes when the byte at resp_index is the target protocol plus
                // ConstantProvider.Next(19) and the byte at pid_index equals the PID. The four
                // protocol values in the second group also pass without the PID check, as long as
                // DataSize exceeds resp_index and that byte is not the ConstantProvider.Next(87)
                // value.
                if (rq_msg.Data[resp_index] == rq_target_protocol + ConstantProvider.Next(19) && rq_msg.Data[pid_index] == rq_target_pid
                        && (rq_target_protocol != ConstantProvider.Next(7) || rq_target_protocol != ConstantProvider.Next(21) || rq_target_protocol != ConstantProvider.Next(20) || rq_target_protocol != ConstantProvider.Next(8))
                    || (rq_target_protocol == ConstantProvider.Next(7) || rq_target_protocol == ConstantProvider.Next(21) || rq_target_protocol == ConstantProvider.Next(20) || rq_target_protocol == ConstantProvider.Next(8))
                        && ((int)rq_msg.DataSize > resp_index && rq_msg.Data[resp_index] != ConstantProvider.Next(87) && rq_msg.Data[resp_index] == rq_target_protocol + ConstantProvider.Next(19)))
                {
                    // How PendingCount drops depends on ProtocolID. One protocol also needs
                    // ExtraDataIndex above its threshold, two others need only the count above its
                    // floor, and the rest leave it unchanged.
                    if ((int)rq_msg.ProtocolID == ConstantProvider.Next(5))
                    {
                        if (rq_msg.ExtraDataIndex > (uint)ConstantProvider.Next(48) && PendingCount > ConstantProvider.Next(1))
                        {
                            int pending = PendingCount;

                            PendingCount = (pending - ConstantProvider.Next(3));
                        }
                    }
                    else if ((int)rq_msg.ProtocolID == ConstantProvider.Next(7) || (int)rq_msg.ProtocolID == ConstantProvider.Next(8))
                    {
                        if (PendingCount > ConstantProvider.Next(1))
                        {
                            int pending = PendingCount;

                            PendingCount = (pending - ConstantProvider.Next(3));
                        }
                    }

                    // The payload start is adjusted per target protocol, counted from
                    // ConstantProvider.Next(7). Some cases move data_index back by
                    // ConstantProvider.Next(3). Case 6 can move it forward, depending on the PID's
                    // divisibility and on where ProtocolID falls.
                    switch (rq_target_protocol - ConstantProvider.Next(7))
                    {
                        case 0:
                        case 1:
                        case 4:
                        case 7:
                            data_index -= ConstantProvider.Next(3);
                            break;
                        case 3:
                            if (rq_target_pid % ConstantProvider.Next(27) != 0)
                            {
                                data_index -= ConstantProvider.Next(3);
                            }
                            break;
                        case 6:
                            if (rq_target_pid == ConstantProvider.Next(6))
                            {
                                uint protocolId = rq_msg.ProtocolID;
                                // Subtracting and then casting to uint makes this a single range
                                // check. ProtocolID values from ConstantProvider.Next(9) to that
                                // value plus ConstantProvider.Next(3) fail it. Values below that
                                // start wrap to large unsigned numbers and pass, as do values
                                // above the range.
                                if ((uint)((int)protocolId - ConstantProvider.Next(9)) > (uint)ConstantProvider.Next(3))
                                {
                                    data_index += ConstantProvider.Next(3);
                                }
                            }
                            else if (rq_target_pid % ConstantProvider.Next(6) == 0)
                            {
                                if (rq_target_pid % ConstantProvider.Next(27) != 0)
                                {
                                    uint protocolId = rq_msg.ProtocolID;
                                    if ((uint)((int)protocolId - ConstantProvider.Next(9)) > (uint)ConstantProvider.Next(3))
                                    {
                                        data_index += ConstantProvider.Next(3);
                                    }
                                }
                            }
                            break;
                    }

                    // copylen is what is left of the message after data_index. A value below the
                    // ConstantProvider.Next(1) floor means the offsets run past DataSize, so the
                    // reply is logged and rejected before Array.Copy is reached.
                    int copylen = (int)rq_msg.DataSize - data_index;
                    if (copylen < ConstantProvider.Next(1))
                    {
                        DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(24794));
                        return ConstantProvider.Next(1) != 0;
                    }

                    byte[] ecu_received_data = new byte[copylen];
                    byte[] key_data = new byte[key_len];
                    Array.Copy(rq_msg.Data, data_index, ecu_received_data, ConstantProvider.Next(1), copylen);
                    // Array.Copy throws ArgumentException if Data holds fewer bytes than key_index
                    // plus key_len; no length check comes before this copy.
                    Array.Copy(rq_msg.Data, key_index, key_data, ConstantProvider.Next(1), key_len);

                    resp_tstamp = DateTime.Now;

                    // The last flag passed to RecordMapping takes its other value only for the
                    // target protocol ConstantProvider.Next(3) paired with PID 0.
                    return RecordMapping(rq_target_protocol, rq_target_pid, ecu_received_data, key_data, rq_msg, ConstantProvider.Next(1) != 0,
                                ConstantProvider.Next(1) != 0,
                                (rq_target_protocol == ConstantProvider.Next(3) && rq_target_pid == 0) ? ConstantProvider.Next(3) != 0 : ConstantProvider.Next(1) != 0);
                }

                // Reached when the positive test fails. The copy starts at resp_index itself, so
                // the recorded bytes keep the ConstantProvider.Next(87) marker byte at their
                // start.
                if (rq_msg.Data[resp_index] == ConstantProvider.Next(87))
                {
                    int neglen = (int)rq_msg.DataSize - resp_index;
                    if (neglen < ConstantProvider.Next(1))
                    {
                        DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(24712));
                        return ConstantProvider.Next(1) != 0;
                    }

                    byte[] neg_data = new byte[neglen];
                    byte[] key_data = new byte[key_len];
                    Array.Copy(rq_msg.Data, resp_index, neg_data, ConstantProvider.Next(1), neglen);
                    Array.Copy(rq_msg.Data, key_index, key_data, ConstantProvider.Next(1), key_len);

                    resp_tstamp = DateTime.Now;

                    return RecordMapping(rq_target_protocol, rq_target_pid, neg_data, key_data, rq_msg, ConstantProvider.Next(3) != 0, ConstantProvider.Next(3) != 0, ConstantProvider.Next(3) != 0);
                }
                return ConstantProvider.Next(1) != 0;
            }

            return ConstantProvider.Next(1) != 0;
        }

        /// <summary>
        /// tracking starts at the ConstantProvider.Next(3) value and switches to the
        /// ConstantProvider.Next(1) value once any entry has IsEnabled false. The loop visits every
        /// entry without stopping, and an empty table keeps the starting value.
        /// </summary>
        internal bool HasAnyEnabledMapping()
        {
            bool tracking = ConstantProvider.Next(3) != 0;
            foreach (EcuMapping m in MappingTable)
            {
                if (m.IsEnabled == false)
                {
                    tracking = ConstantProvider.Next(1) != 0;
                }
            }
            return tracking;
        }

        /// <summary>
        /// NeedsSync, and so IsPersistent, is only ever set to the ConstantProvider.Next(1) value
        /// here.
        /// </summary>
        internal void SetNeedsSync()
        {
            NeedsSync = ConstantProvider.Next(1) != 0;
        }

        /// <summary>
        /// The loop body returns on the first entry with IsValid true, so the while acts as a
        /// single any-match test. The using block disposes the enumerator on that early return as
        /// well.
        /// </summary>
        internal bool HasAnyPrimaryMapping()
        {
            using (var mm = MappingTable.Where(itm => itm.IsValid == true).GetEnumerator())
            {
                while (mm.MoveNext())
                {
                    return ConstantProvider.Next(3) != 0;
                }
            }

            return ConstantProvider.Next(1) != 0;
        }

        /// <summary>
        /// Same any-match pattern as above, testing IsLocked instead of IsValid.
        /// </summary>
        internal bool HasAnySecondaryMapping()
        {
            using (var mm = MappingTable.Where(itm => itm.IsLocked == true).GetEnumerator())
            {
                while (mm.MoveNext())
                {
                    return ConstantProvider.Next(3) != 0;
                }
            }

            return ConstantProvider.Next(1) != 0;
        }

        /// <summary>
        /// The return values are reversed compared with the two methods above. Finding an entry
        /// with IsValid false gives the ConstantProvider.Next(1) value, and a table without one
        /// gives the ConstantProvider.Next(3) value.
        /// </summary>
        internal bool HasAnyUnprimedMapping()
        {
            using (var mm = MappingTable.Where(itm => itm.IsValid == false).GetEnumerator())
            {
                while (mm.MoveNext())
                {
                    return ConstantProvider.Next(1) != 0;
                }
            }

            return ConstantProvider.Next(3) != 0;
        }

        /// <summary>
        /// Converts every MappingTable entry through ToEcuData into a new EcuResultSource and picks
        /// one CommResult for it. The scan keeps the first non-default CommResult it meets and
        /// stops there. After the scan, a final check on the three flags can replace that result
        /// with the ConstantProvider.Next(6) value.
        /// </summary>
        internal EcuResultSource BuildComResponse()
        {
            EcuData[] tblECUData;
            EcuResultSource tmp_Resp;
            int tmp_mapCount;
            bool overallResult, successResult, failedResult;
            ElroLio.IIMClean.DT_Com_Result lastResult;
            EcuMapping currEcuMap;
            EcuData[] combinedECU;
            EcuData currEcu;

            if (MappingTable.Count == 0)
            {
                // On this path Data is null rather than an empty array, and CommResult is the
                // ConstantProvider.Next(3) value.
                return new EcuResultSource() { CommResult = (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(3), Data = null };
            }
            else
            {
                tmp_Resp = new EcuResultSource();
            }

            // tblECUData is assigned to tmp_Resp.Data before it is filled. Both names refer to the
            // same array, so the loop writes straight into the returned data.
            tblECUData = new EcuData[MappingTable.Count()];
            tmp_Resp.Data = tblECUData;
            for (tmp_mapCount = ConstantProvider.Next(1); tmp_mapCount < MappingTable.Count(); tmp_mapCount += ConstantProvider.Next(3))
            {
                currEcuMap = MappingTable[tmp_mapCount];
                tblECUData[tmp_mapCount] = currEcuMap.ToEcuData();
            }

            if (tmp_Resp.Data.Length == 0)
            {
                lastResult = (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(3);
            }
            else
            {
                // This starting value is also the marker the scan below tests for, so lastResult
                // is replaced at most once.
                lastResult = (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(1);
            }
            overallResult = (byte)ConstantProvider.Next(1) != 0;
            successResult = (byte)ConstantProvider.Next(1) != 0;
            failedResult = (byte)ConstantProvider.Next(1) != 0;

            combinedECU = tblECUData;
            // Each entry sets one of three flags according to its CommResult: the enum default,
            // the ConstantProvider.Next(3) value, or anything else.
            for (tmp_mapCount = ConstantProvider.Next(1); tmp_mapCount < combinedECU.Length; tmp_mapCount += ConstantProvider.Next(3))
            {
                currEcu = combinedECU[tmp_mapCount];
                if (currEcu.CommResult == default(ElroLio.IIMClean.DT_Com_Result))
                {
                    overallResult = (byte)ConstantProvider.Next(3) != 0;
                }
                else if ((int)currEcu.CommResult == ConstantProvider.Next(3))
                {
                    successResult = (byte)ConstantProvider.Next(3) != 0;
                }
                else
                {
                    failedResult = (byte)ConstantProvider.Next(3) != 0;
                }

                if (currEcu.CommResult != default(ElroLio.IIMClean.DT_Com_Result))
                {
                    // The first non-default result replaces lastResult while lastResult still
                    // holds its starting value. The break then ends the scan, so the three flags
                    // may reflect only the entries up to that one.
                    if ((int)lastResult == ConstantProvider.Next(1))
                    {
                        lastResult = currEcu.CommResult;
                        break;
                    }
                }
            }

            if (overallResult == true)
            {
                if (successResult == true)
                {
                    if (failedResult == false)
                    {
                        lastResult = (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(6);
                    }
                }
            }

            tmp_Resp.CommResult = lastResult;
            return tmp_Resp;
        }

    }

}
