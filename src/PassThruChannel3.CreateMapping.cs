/*
 * Opens and configures a pass-through channel through PassThruLoader, then sends request messages
 * and collects the replies into an AutoMapping. IsReady sets ConnectFlags and ProtocolId, then
 * calls OpenAndProbe, which opens the channel and probes it through GetDevice. Opening the channel
 * means installing a config list, two filters and a byte-array ioctl on the new ChannelId. Every
 * CreateMapping overload ends in RequestMapping, which stops the periodic message, writes the
 * request, and reads messages until a time window closes. Each message read is handed to the
 * mapping, and the request is resent on a schedule. ChannelId, ProtocolId, TxFlags, FilterIds and
 * Messages are shared state that must be set by a connect call before any ioctl or write uses
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FENLAVIA.DAD;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.J2534.Objects;

internal partial class PassThruChannel3 : PassThruChannelBase
{
	#region Variables
	internal const int DefaultVersion = 1;

	/// <summary>
	/// Read once per instance. readTimeout is the per-read wait inside RequestMapping, and the two
	/// resend values control when a request is sent again.
	/// </summary>
	private uint readTimeout = (uint)ConstantProvider.buv(11);
	/// <summary>
	/// In RequestMapping a resend fires only while the elapsed time is below resendLimit, even if
	/// the read window is still open.
	/// </summary>
	private uint resendInterval = (uint)ConstantProvider.buv(332);
	private uint resendLimit = (uint)ConstantProvider.buv(334);
	#endregion

	#region Public Methods
	/// <summary>
	/// ProtocolId must be set before OpenAndProbe because OpenChannel passes it to ConnectChannel.
	/// On any nonzero probe result the channel is disconnected and ChannelId is set to
	/// uint.MaxValue rather than left holding the failed id. The periodic message is started only
	/// on success.
	/// </summary>
	internal override bool IsReady()
	{
		ConnectFlags = (uint)ConstantProvider.buv(1);
		ProtocolId = (uint)ConstantProvider.buv(6);
		if (OpenAndProbe(ConnectFlags) != 0)
		{
			PassThruLoader.Instance.DisconnectChannel(ChannelId);
			ChannelId = uint.MaxValue;
			return ConstantProvider.buv(1) != 0;
		}

		StartPeriodicMessage();
		return ConstantProvider.buv(3) != 0;
	}

	/// <summary>
	/// The force flag is not consulted, so this runs the same open-and-probe sequence as the
	/// parameterless overload.
	/// </summary>
	internal override bool IsReady(bool force)
	{
		return IsReady();
	}

	internal override AutoMapping CreateMapping(int service, byte parameter, uint timeout)
	{
		// The single-byte overloads wrap the byte in a list so it passes the same length check in
		// RequestMapping as the list overloads.
		byte[] requestBytes = new byte[ConstantProvider.buv(3)];
		requestBytes[ConstantProvider.buv(1)] = parameter;
		return RequestMapping(service, new List<byte>(requestBytes), new List<byte[]>(), timeout);
	}

	/// <summary>
	/// A new empty buffer list is passed when the caller supplies none, so RequestMapping always
	/// receives a list instance.
	/// </summary>
	internal override AutoMapping CreateMapping(int service, IList<byte> payload, uint timeout)
	{
		return RequestMapping(service, payload, new List<byte[]>(), timeout);
	}

	internal override AutoMapping CreateMapping(int service, byte parameter, IList<byte[]> buffers, uint timeout)
	{
		byte[] requestBytes = new byte[ConstantProvider.buv(3)];
		requestBytes[ConstantProvider.buv(1)] = parameter;
		return RequestMapping(service, new List<byte>(requestBytes), buffers, timeout);
	}

	internal override AutoMapping CreateMapping(int service, IList<byte> payload, IList<byte[]> buffers, uint timeout)
	{
		return RequestMapping(service, payload, buffers, timeout);
	}

	/// <summary>
	/// A failed OpenChannel is reported as a fixed code from ConstantProvider, not the driver's own
	/// status. On success the result is GetDevice's probe result, and IsReady treats any nonzero
	/// value as failure.
	/// </summary>
	internal uint OpenAndProbe(uint connectFlags)
	{
		uint result;
		if ((result = OpenChannel(connectFlags)) == 0)
		{
			result = GetDevice();
		}
		else
		{
			result = (uint)ConstantProvider.buv(22);
		}
		return result;
	}

	/// <summary>
	/// Performs the same configuration as OpenChannel but uses the ConnectFlags property and builds
	/// the filters in the shared RequestMessage and ResponseMessage fields. Those fields are left
	/// holding the second filter's values. The method finishes with the GetDevice overload that
	/// takes an int.
	/// </summary>
	internal uint ConnectChannel()
	{
		SCONFIG configSetting = default;
		SCONFIG_LIST configList = default;
		SBYTE_ARRAY byteArray = default;
		IntPtr configPtr = default, configListPtr = default, byteArrayPtr = default;
		uint result;
		byte[] inputBytes = new byte[ConstantProvider.buv(3)];
		uint channel = ChannelId;
		ProtocolId = (uint)ConstantProvider.buv(6);
		result = (uint)PassThruLoader.Instance.ConnectChannel(DeviceId, ProtocolId, ConnectFlags, (uint)ConstantProvider.buv(333), ref channel);
		// ChannelId takes the value written back by the driver before the result is checked, so it
		// is updated even when the connect fails.
		ChannelId = channel;
		if (result != 0)
			return result;

		configSetting.Parameter = (uint)ConstantProvider.buv(8);
		configSetting.Value = (uint)ConstantProvider.buv(147);
		configList.NumOfParams = (uint)ConstantProvider.buv(3);
		// configList points at a single unmanaged SCONFIG. Both blocks must stay allocated until
		// the ioctl below returns; they are freed near the end of the method.
		configPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configSetting));
		Marshal.StructureToPtr(configSetting, configPtr, ConstantProvider.buv(3) != 0);
		configList.ConfigPtr = configPtr;
		configListPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
		Marshal.StructureToPtr(configList, configListPtr, ConstantProvider.buv(3) != 0);
		PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(6), configListPtr, IntPtr.Zero);
		TxFlags = (uint)ConstantProvider.buv(1);

		RequestMessage.ProtocolID = ProtocolId;
		RequestMessage.TxFlags = TxFlags;
		RequestMessage.DataSize = (uint)ConstantProvider.buv(7);
		RequestMessage.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
		RequestMessage.Data[ConstantProvider.buv(3)] = (byte)ConstantProvider.buv(322);
		RequestMessage.Data[ConstantProvider.buv(6)] = (byte)ConstantProvider.buv(1);

		ResponseMessage.ProtocolID = ProtocolId;
		ResponseMessage.TxFlags = TxFlags;
		ResponseMessage.DataSize = (uint)ConstantProvider.buv(7);
		ResponseMessage.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
		ResponseMessage.Data[ConstantProvider.buv(3)] = (byte)ConstantProvider.buv(152);
		ResponseMessage.Data[ConstantProvider.buv(6)] = (byte)ConstantProvider.buv(1);

		// The first filter's id is stored in one FilterIds slot and the second filter's id in
		// another. The two mask and pattern pairs differ only in the byte at index buv(3). Every
		// field is reassigned before the second setFilterFn call, so reusing the same structs
		// carries over no stale values.
		PassThruLoader.Instance.setFilterFn(ChannelId, (uint)ConstantProvider.buv(3), ref RequestMessage, ref ResponseMessage, IntPtr.Zero, ref FilterIds[ConstantProvider.buv(1)]);

		RequestMessage.ProtocolID = ProtocolId;
		RequestMessage.TxFlags = TxFlags;
		RequestMessage.DataSize = (uint)ConstantProvider.buv(7);
		RequestMessage.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
		RequestMessage.Data[ConstantProvider.buv(3)] = (byte)ConstantProvider.buv(79);
		RequestMessage.Data[ConstantProvider.buv(6)] = (byte)ConstantProvider.buv(1);

		ResponseMessage.ProtocolID = ProtocolId;
		ResponseMessage.TxFlags = TxFlags;
		ResponseMessage.DataSize = (uint)ConstantProvider.buv(7);
		ResponseMessage.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
		ResponseMessage.Data[ConstantProvider.buv(3)] = (byte)ConstantProvider.buv(147);
		ResponseMessage.Data[ConstantProvider.buv(6)] = (byte)ConstantProvider.buv(1);

		PassThruLoader.Instance.setFilterFn(ChannelId, (uint)ConstantProvider.buv(3), ref RequestMessage, ref ResponseMessage, IntPtr.Zero, ref FilterIds[ConstantProvider.buv(3)]);
		inputBytes[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(195);

		byteArray.NumOfBytes = (uint)ConstantProvider.buv(3);
		// The array is pinned so its address in byteArray stays fixed while the ioctl reads it; it is
		// released only after that call returns.
		GCHandle handle = GCHandle.Alloc(inputBytes, GCHandleType.Pinned);
		byteArray.BytePtr = handle.AddrOfPinnedObject();

		byteArrayPtr = Marshal.AllocHGlobal(Marshal.SizeOf(byteArray));
		Marshal.StructureToPtr(byteArray, byteArrayPtr, ConstantProvider.buv(3) != 0);
		PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(35), byteArrayPtr, IntPtr.Zero);

		PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(21), IntPtr.Zero, IntPtr.Zero);
		PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(22), IntPtr.Zero, IntPtr.Zero);
		// configPtr is freed through configList.ConfigPtr, which holds the same pointer.
		Marshal.FreeHGlobal(configList.ConfigPtr);

		configList.ConfigPtr = IntPtr.Zero;
		Marshal.FreeHGlobal(configListPtr);
		Marshal.FreeHGlobal(byteArrayPtr);
		handle.Free();

		return GetDevice(ConstantProvider.buv(143));
	}

	internal uint WriteBytes(int service, IList<byte> payload)
	{
		// Sends with a fixed timeout from ConstantProvider instead of a caller-supplied one.
		return WriteMessage(service, payload, (uint)ConstantProvider.buv(74));
	}

	internal uint WriteMessage(int service, IList<byte> payload, uint timeout)
	{
		uint messageCount = (uint)ConstantProvider.buv(3);

		PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(22), IntPtr.Zero, IntPtr.Zero);
		// The payload is copied into a fixed-size scratch buffer, so the six byte positions read
		// below exist even for short payloads. Positions the loop does not write stay zero, and a
		// payload longer than the buffer throws IndexOutOfRangeException.
		byte[] buffer = new byte[ConstantProvider.buv(22)];

		for (int i = ConstantProvider.buv(1); i < payload.Count(); i += ConstantProvider.buv(3))
		{
			buffer[i] = payload[i];
		}

		// The unsigned subtraction turns a range check into a single comparison. A service one
		// below buv(7) wraps to uint.MaxValue and fails the test. Services in that range, plus the
		// two listed separately, pass payload.Count as the length; all other services pass
		// payload.Count plus buv(3).
		if ((uint)(service - ConstantProvider.buv(7)) <= (uint)ConstantProvider.buv(3) || service == ConstantProvider.buv(21) || service == ConstantProvider.buv(20))
		{
			BuildIsoMessage(payload.Count, (byte)service, buffer[ConstantProvider.buv(1)], buffer[ConstantProvider.buv(3)], buffer[ConstantProvider.buv(6)], buffer[ConstantProvider.buv(7)], buffer[ConstantProvider.buv(8)], buffer[ConstantProvider.buv(9)]);
		}
		else
		{
			BuildIsoMessage(payload.Count + ConstantProvider.buv(3), (byte)service, buffer[ConstantProvider.buv(1)], buffer[ConstantProvider.buv(3)], buffer[ConstantProvider.buv(6)], buffer[ConstantProvider.buv(7)], buffer[ConstantProvider.buv(8)], buffer[ConstantProvider.buv(9)]);
		}

		// messageCount is passed by ref to SendMessage. RequestMapping treats any nonzero status
		// returned here as a failed send.
		return (uint)SendMessage(ref messageCount, timeout);
	}

	protected internal override uint GetDevice()
	{
		// The probe succeeds only when the returned mapping has more entries than the threshold.
		// OpenAndProbe passes the code chosen here back to IsReady.
		if (CreateMapping(ConstantProvider.buv(3), (byte)ConstantProvider.buv(1)).MappingCount > ConstantProvider.buv(1))
			return (uint)ConstantProvider.buv(1);
		else
			return (uint)ConstantProvider.buv(21);
	}
	#endregion

	#region Private Methods
	/// <summary>
	/// Runs the same sequence as ConnectChannel, but uses local mask and pattern structs and a
	/// try/finally block. This frees the two unmanaged list pointers on every exit, including the
	/// early return after a failed connect.
	/// </summary>
	private uint OpenChannel(uint connectFlags)
	{
		SCONFIG configSetting = default;
		SCONFIG_LIST configList = default;
		IntPtr configPtr = default;
		GCHandle handle = default;
		uint retVal = default;
		PASSTHRU_MSG mask = new PASSTHRU_MSG(ConstantProvider.buv(72));
		PASSTHRU_MSG pattern = new PASSTHRU_MSG(ConstantProvider.buv(72));
		uint result;
		byte[] inputBytes = new byte[ConstantProvider.buv(3)];
		SBYTE_ARRAY byteArray = default;
		uint channel = ChannelId;
		IntPtr configListPtr = IntPtr.Zero;
		IntPtr byteArrayPtr = IntPtr.Zero;
		try
		{
			result = (uint)PassThruLoader.Instance.ConnectChannel(DeviceId, ProtocolId, connectFlags, (uint)ConstantProvider.buv(333), ref channel);
			// ChannelId is updated before the result check, so a failed connect still overwrites
			// it.
			ChannelId = channel;
			if (result != 0)
			{
				retVal = result;
				return retVal;
			}

			configSetting.Parameter = (uint)ConstantProvider.buv(8);
			configSetting.Value = (uint)ConstantProvider.buv(147);
			configList.NumOfParams = (uint)ConstantProvider.buv(3);
			configPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configSetting));
			Marshal.StructureToPtr(configSetting, configPtr, ConstantProvider.buv(3) != 0);
			configList.ConfigPtr = configPtr;
			configListPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
			Marshal.StructureToPtr(configList, configListPtr, ConstantProvider.buv(3) != 0);
			PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(6), configListPtr, IntPtr.Zero);
			TxFlags = (uint)ConstantProvider.buv(1);

			mask.ProtocolID = ProtocolId;
			mask.TxFlags = TxFlags;
			mask.DataSize = (uint)ConstantProvider.buv(7);
			mask.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
			mask.Data[ConstantProvider.buv(3)] = (byte)ConstantProvider.buv(322);
			mask.Data[ConstantProvider.buv(6)] = (byte)ConstantProvider.buv(1);

			pattern.ProtocolID = ProtocolId;
			pattern.TxFlags = TxFlags;
			pattern.DataSize = (uint)ConstantProvider.buv(7);
			pattern.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
			pattern.Data[ConstantProvider.buv(3)] = (byte)ConstantProvider.buv(152);
			pattern.Data[ConstantProvider.buv(6)] = (byte)ConstantProvider.buv(1);

			PassThruLoader.Instance.setFilterFn(ChannelId, (uint)ConstantProvider.buv(3), ref mask, ref pattern, IntPtr.Zero, ref FilterIds[ConstantProvider.buv(1)]);

			mask.ProtocolID = ProtocolId;
			mask.TxFlags = TxFlags;
			mask.DataSize = (uint)ConstantProvider.buv(7);
			mask.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
			mask.Data[ConstantProvider.buv(3)] = (byte)ConstantProvider.buv(79);
			mask.Data[ConstantProvider.buv(6)] = (byte)ConstantProvider.buv(1);

			pattern.ProtocolID = ProtocolId;
			pattern.TxFlags = TxFlags;
			pattern.DataSize = (uint)ConstantProvider.buv(7);
			pattern.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
			pattern.Data[ConstantProvider.buv(3)] = (byte)ConstantProvider.buv(147);
			pattern.Data[ConstantProvider.buv(6)] = (byte)ConstantProvider.buv(1);

			PassThruLoader.Instance.setFilterFn(ChannelId, (uint)ConstantProvider.buv(3), ref mask, ref pattern, IntPtr.Zero, ref FilterIds[ConstantProvider.buv(3)]);
			inputBytes[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(195);

			byteArray.NumOfBytes = (uint)ConstantProvider.buv(3);
			handle = GCHandle.Alloc(inputBytes, GCHandleType.Pinned);
			byteArray.BytePtr = handle.AddrOfPinnedObject();

			byteArrayPtr = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
			Marshal.StructureToPtr(byteArray, byteArrayPtr, ConstantProvider.buv(3) != 0);
			PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(35), byteArrayPtr, IntPtr.Zero);

			PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(21), IntPtr.Zero, IntPtr.Zero);
			PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(22), IntPtr.Zero, IntPtr.Zero);
			Marshal.FreeHGlobal(configList.ConfigPtr);

			configList.ConfigPtr = IntPtr.Zero;
			handle.Free();
			retVal = result;
		}
		catch (Exception ex)
		{
			throw ex;
		}
		finally
		{
			// Both pointers start as IntPtr.Zero, so an exit before allocation skips the free
			// calls.
			if (configListPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(configListPtr);
			}

			if (byteArrayPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(byteArrayPtr);
			}
		}
		return retVal;
	}

	private AutoMapping RequestMapping(int service, IList<byte> payload, IList<byte[]> buffers, uint timeout)
	{
		buffers = CloneBuffers(buffers);
		new ImprintResult();
		// The periodic message is stopped before the request is sent. In this code only IsReady
		// starts it again.
		StopPeriodicMessage();

		uint waitTime = AdapterSession.Instance.EffectiveTimeout;
		uint maxWaitTime = (uint)ConstantProvider.buv(58);

		// Only a payload of exactly buv(3) bytes is sent. A longer payload throws
		// ApplicationException. A shorter or empty payload returns an empty AutoMapping without
		// writing anything.
		if (payload.Count() != ConstantProvider.buv(3))
		{
			if (payload.Count() > ConstantProvider.buv(3))
				throw new ApplicationException(StringTable.bup(26466));

			return new AutoMapping();
		}

		AutoMapping mapping = new AutoMapping(buffers, (byte)service, payload[ConstantProvider.buv(1)]);
		// If the first write fails, the mapping is returned with no messages mapped into it.
		if (WriteBytes(service, payload) != 0)
			return mapping;

		// start is passed by ref to TryMapMessage, so a mapped message can move it. Moving it
		// shifts both the end of the window and the resend schedule.
		DateTime start = DateTime.Now;
		int sendCount = ConstantProvider.buv(3);
		double elapsed;
		while ((elapsed = new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalMilliseconds) < waitTime)
		{
			if (ElapsedMilliseconds(start) > waitTime)
				break;

			// Each resend raises sendCount, pushing the next threshold further out. For example,
			// with resendInterval 200 each step of sendCount adds 200 ms to the threshold.
			if (elapsed > sendCount * (long)resendInterval && elapsed < resendLimit)
			{
				WriteBytes(service, payload);
				sendCount += ConstantProvider.buv(3);
			}

			// ReadMessages refills Messages, and only the first messageCount entries are mapped.
			uint messageCount = ReadMessages(readTimeout);
			for (uint i = (uint)ConstantProvider.buv(1); i < messageCount; i += (uint)ConstantProvider.buv(3))
			{
				mapping.TryMapMessage((byte)service, payload[ConstantProvider.buv(1)], Messages[(int)i], ref start);
			}

			// The window is extended only when all four conditions hold. It must be below a
			// multiple of EffectiveTimeout and below maxWaitTime, which caps its growth. The last
			// condition requires the time since start to be within a multiple of readTimeout of
			// the window's end. In unsigned arithmetic, waitTime 100 with readTimeout 150 gives
			// 4294967246 in the third test.
			if (mapping.RetryCount > ConstantProvider.buv(1))
			{
				double retryElapsed = new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalMilliseconds;
				if (waitTime < (uint)(ConstantProvider.buv(7) * (int)AdapterSession.Instance.EffectiveTimeout)
					&& waitTime < maxWaitTime
					&& waitTime - readTimeout > (uint)ConstantProvider.buv(1)
					&& retryElapsed > (uint)((int)waitTime - ConstantProvider.buv(6) * (int)readTimeout))
				{
					waitTime += (uint)ConstantProvider.buv(205);
				}
			}
			else if (messageCount <= (uint)ConstantProvider.buv(1) && mapping.IsPassiveMode && mapping.HasEnabledMapping())
			{
				messageCount = ReadMessages(readTimeout);
				if (messageCount > (uint)ConstantProvider.buv(1))
				{
					for (uint i = (uint)ConstantProvider.buv(1); i < messageCount; i += (uint)ConstantProvider.buv(3))
					{
						mapping.TryMapMessage((byte)service, payload[ConstantProvider.buv(1)], Messages[(int)i], ref start);
					}
				}
				else
				{
					DiagnosticLog.Instance.AddMapping(mapping);
					return mapping;
				}
			}
		}

		// Reached when the window closes. Unlike the passive-mode exit, this path does not log the
		// mapping.
		return mapping;
	}
	#endregion

	/// <summary>
	/// The values are explicit, 2 through 5. Casting any other int produces an unnamed value rather
	/// than an error.
	/// </summary>
	internal enum ChannelState : int
	{
		Ready = 2,
		Pending = 3,
		Active = 4,
		Stopped = 5,
	}
}
