using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FENLAVIA.DAD;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.J2534.Objects;

/// <summary>
/// Drives one pass-thru CAN channel. It connects, applies a configuration parameter, installs two
/// filters and then sends requests and maps the replies into an AutoMapping.
/// </summary>
internal partial class PassThruChannel3 : PassThruChannelBase
{
	#region Variables
	internal const int DefaultVersion = 1;

	/// <summary>
	/// Read once per instance. readTimeout is the per-read wait inside requestMapping, and the two
	/// resend values control when a request is sent again.
	/// </summary>
	private uint readTimeout = (uint)ConstantProvider.buv(11);
	private uint resendInterval = (uint)ConstantProvider.buv(332);
	private uint resendLimit = (uint)ConstantProvider.buv(334);
	#endregion

	#region Public Methods
	internal override bool IsReady()
	{
		ConnectFlags = (uint)ConstantProvider.buv(1);
		ProtocolId = (uint)ConstantProvider.buv(6);
		// If opening or probing fails, the channel is disconnected and ChannelId is set to
		// uint.MaxValue so later calls do not reuse a half-configured handle.
		if (ExecuteWithRetry(ConnectFlags) != 0)
		{
			PassThruLoader.Instance.DisconnectChannel(ChannelId);
			ChannelId = uint.MaxValue;
			return ConstantProvider.buv(1) != 0;
		}

		StartPeriodicMessage();
		return ConstantProvider.buv(3) != 0;
	}

	/// <summary>
	/// force is ignored, so both overloads do the same work.
	/// </summary>
	internal override bool IsReady(bool force)
	{
		return IsReady();
	}

	internal override AutoMapping CreateMapping(int arbitration_id, byte data, uint timeout)
	{
		// The single-byte overloads wrap the byte in a list so it passes the same length check in
		// requestMapping as the list overloads.
		byte[] requestBytes = new byte[ConstantProvider.buv(3)];
		requestBytes[ConstantProvider.buv(1)] = data;
		return requestMapping(arbitration_id, new List<byte>(requestBytes), new List<byte[]>(), timeout);
	}

	internal override AutoMapping CreateMapping(int arbitration_id, IList<byte> data, uint timeout)
	{
		return requestMapping(arbitration_id, data, new List<byte[]>(), timeout);
	}

	internal override AutoMapping CreateMapping(int arbitration_id, byte data, IList<byte[]> buffers, uint timeout)
	{
		byte[] requestBytes = new byte[ConstantProvider.buv(3)];
		requestBytes[ConstantProvider.buv(1)] = data;
		return requestMapping(arbitration_id, new List<byte>(requestBytes), buffers, timeout);
	}

	internal override AutoMapping CreateMapping(int arbitration_id, IList<byte> data, IList<byte[]> buffers, uint timeout)
	{
		return requestMapping(arbitration_id, data, buffers, timeout);
	}

	/// <summary>
	/// Opens the channel once; nothing here repeats the attempt. Any open failure is replaced by
	/// one fixed code, so callers never see the driver's own error.
	/// </summary>
	internal uint ExecuteWithRetry(uint deviceID)
	{
		uint result;
		if ((result = openChannel(deviceID)) == 0)
		{
			result = GetDevice();
		}
		else
		{
			result = (uint)ConstantProvider.buv(22);
		}
		return result;
	}

	internal uint ConnectChannel()
	{
		SCONFIG configSetting = default;
		SCONFIG_LIST configList = default;
		SBYTE_ARRAY sb = default;
		IntPtr lpConfigMemblock = default, lpConfigListMemBlock = default, sByteArrayMem = default;
		uint result;
		byte[] ConfigListArray = new byte[ConstantProvider.buv(3)];
		// The driver writes the new handle through a ref argument. It is copied back into
		// ChannelId even when the connect fails.
		uint tempChan = ChannelId;
		ProtocolId = (uint)ConstantProvider.buv(6);
		result = (uint)PassThruLoader.Instance.ConnectChannel(DeviceId, ProtocolId, ConnectFlags, (uint)ConstantProvider.buv(333), ref tempChan);
		ChannelId = tempChan;
		if (result != 0)
			return result;

		configSetting.Parameter = (uint)ConstantProvider.buv(8);
		configSetting.Value = (uint)ConstantProvider.buv(147);
		configList.NumOfParams = (uint)ConstantProvider.buv(3);
		// The native call takes pointers, so the config entry and the list that points to it are
		// copied into unmanaged memory first.
		lpConfigMemblock = Marshal.AllocHGlobal(Marshal.SizeOf(configSetting));
		Marshal.StructureToPtr(configSetting, lpConfigMemblock, ConstantProvider.buv(3) != 0);
		configList.ConfigPtr = lpConfigMemblock;
		lpConfigListMemBlock = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
		Marshal.StructureToPtr(configList, lpConfigListMemBlock, ConstantProvider.buv(3) != 0);
		PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(6), lpConfigListMemBlock, IntPtr.Zero);
		TxFlags = (uint)ConstantProvider.buv(1);

		// Every field is set again for each filter, so the second filter does not take over bytes
		// left in the shared messages by the first.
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

		// Each filter ID goes into its own FilterIds slot so both filters can be addressed later.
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
		ConfigListArray[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(195);

		sb.NumOfBytes = (uint)ConstantProvider.buv(3);
		// The array is pinned so its address in sb stays fixed while the ioctl reads it; it is
		// released only after that call returns.
		GCHandle handle = GCHandle.Alloc(ConfigListArray, GCHandleType.Pinned);
		sb.BytePtr = handle.AddrOfPinnedObject();

		sByteArrayMem = Marshal.AllocHGlobal(Marshal.SizeOf(sb));
		Marshal.StructureToPtr(sb, sByteArrayMem, ConstantProvider.buv(3) != 0);
		PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(35), sByteArrayMem, IntPtr.Zero);

		PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(21), IntPtr.Zero, IntPtr.Zero);
		PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(22), IntPtr.Zero, IntPtr.Zero);
		Marshal.FreeHGlobal(configList.ConfigPtr);

		configList.ConfigPtr = IntPtr.Zero;
		Marshal.FreeHGlobal(lpConfigListMemBlock);
		Marshal.FreeHGlobal(sByteArrayMem);
		handle.Free();

		result = GetDevice(ConstantProvider.buv(143));
		return result;
	}

	internal uint WriteBytes(int arbitration_id, IList<byte> data)
	{
		return WriteMessage(arbitration_id, data, (uint)ConstantProvider.buv(74));
	}

	internal uint WriteMessage(int arbitration_id, IList<byte> data_UNSAFE, uint timeout)
	{
		uint executeResponse = (uint)ConstantProvider.buv(3);

		PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(22), IntPtr.Zero, IntPtr.Zero);
		// Input is copied into a zero-filled buffer of fixed length, so BuildIsoMessage can read
		// fixed positions even for short requests. Input longer than this buffer throws
		// IndexOutOfRangeException.
		byte[] data = new byte[ConstantProvider.buv(22)];

		for (int i = ConstantProvider.buv(1); i < data_UNSAFE.Count(); i += ConstantProvider.buv(3))
		{
			data[i] = data_UNSAFE[i];
		}

		// The unsigned cast checks a range with one comparison: a negative difference wraps to a
		// large value and fails the <= test. IDs in that range or equal to the two listed values
		// use the plain count as length; all others add a constant to it.
		if ((uint)(arbitration_id - ConstantProvider.buv(7)) <= (uint)ConstantProvider.buv(3) || arbitration_id == ConstantProvider.buv(21) || arbitration_id == ConstantProvider.buv(20))
		{
			BuildIsoMessage(data_UNSAFE.Count, (byte)arbitration_id, data[ConstantProvider.buv(1)], data[ConstantProvider.buv(3)], data[ConstantProvider.buv(6)], data[ConstantProvider.buv(7)], data[ConstantProvider.buv(8)], data[ConstantProvider.buv(9)]);
		}
		else
		{
			BuildIsoMessage(data_UNSAFE.Count + ConstantProvider.buv(3), (byte)arbitration_id, data[ConstantProvider.buv(1)], data[ConstantProvider.buv(3)], data[ConstantProvider.buv(6)], data[ConstantProvider.buv(7)], data[ConstantProvider.buv(8)], data[ConstantProvider.buv(9)]);
		}

		return (uint)SendMessage(ref executeResponse, timeout);
	}

	/// <summary>
	/// Probes the bus with one request and reports success only when the probe maps more entries
	/// than the threshold.
	/// </summary>
	protected internal override uint GetDevice()
	{
		if (CreateMapping(ConstantProvider.buv(3), (byte)ConstantProvider.buv(1)).MappingCount > ConstantProvider.buv(1))
			return (uint)ConstantProvider.buv(1);
		else
			return (uint)ConstantProvider.buv(21);
	}
	#endregion

	#region Private Methods
	private uint openChannel(uint deviceID)
	{
		SCONFIG configSetting = default;
		SCONFIG_LIST configList = default;
		IntPtr lpConfigMemblock = default;
		GCHandle handle = default;
		uint retVal = default;
		PASSTHRU_MSG rxMessage = new PASSTHRU_MSG(ConstantProvider.buv(72));
		PASSTHRU_MSG txMessage = new PASSTHRU_MSG(ConstantProvider.buv(72));
		uint result;
		byte[] ConfigListArray = new byte[ConstantProvider.buv(3)];
		SBYTE_ARRAY sb = default;
		uint tempChan = ChannelId;
		IntPtr lpConfigListMemBlock = IntPtr.Zero;
		IntPtr lpByteArrayMemBlock = IntPtr.Zero;
		// Same setup as ConnectChannel, but the finally block frees the list and byte-array blocks
		// even when a native call throws.
		try
		{
			result = (uint)PassThruLoader.Instance.ConnectChannel(DeviceId, ProtocolId, deviceID, (uint)ConstantProvider.buv(333), ref tempChan);
			ChannelId = tempChan;
			if (result != 0)
			{
				retVal = result;
				return retVal;
			}

			configSetting.Parameter = (uint)ConstantProvider.buv(8);
			configSetting.Value = (uint)ConstantProvider.buv(147);
			configList.NumOfParams = (uint)ConstantProvider.buv(3);
			lpConfigMemblock = Marshal.AllocHGlobal(Marshal.SizeOf(configSetting));
			Marshal.StructureToPtr(configSetting, lpConfigMemblock, ConstantProvider.buv(3) != 0);
			configList.ConfigPtr = lpConfigMemblock;
			lpConfigListMemBlock = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
			Marshal.StructureToPtr(configList, lpConfigListMemBlock, ConstantProvider.buv(3) != 0);
			PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(6), lpConfigListMemBlock, IntPtr.Zero);
			TxFlags = (uint)ConstantProvider.buv(1);

			rxMessage.ProtocolID = ProtocolId;
			rxMessage.TxFlags = TxFlags;
			rxMessage.DataSize = (uint)ConstantProvider.buv(7);
			rxMessage.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
			rxMessage.Data[ConstantProvider.buv(3)] = (byte)ConstantProvider.buv(322);
			rxMessage.Data[ConstantProvider.buv(6)] = (byte)ConstantProvider.buv(1);

			txMessage.ProtocolID = ProtocolId;
			txMessage.TxFlags = TxFlags;
			txMessage.DataSize = (uint)ConstantProvider.buv(7);
			txMessage.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
			txMessage.Data[ConstantProvider.buv(3)] = (byte)ConstantProvider.buv(152);
			txMessage.Data[ConstantProvider.buv(6)] = (byte)ConstantProvider.buv(1);

			PassThruLoader.Instance.setFilterFn(ChannelId, (uint)ConstantProvider.buv(3), ref rxMessage, ref txMessage, IntPtr.Zero, ref FilterIds[ConstantProvider.buv(1)]);

			rxMessage.ProtocolID = ProtocolId;
			rxMessage.TxFlags = TxFlags;
			rxMessage.DataSize = (uint)ConstantProvider.buv(7);
			rxMessage.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
			rxMessage.Data[ConstantProvider.buv(3)] = (byte)ConstantProvider.buv(79);
			rxMessage.Data[ConstantProvider.buv(6)] = (byte)ConstantProvider.buv(1);

			txMessage.ProtocolID = ProtocolId;
			txMessage.TxFlags = TxFlags;
			txMessage.DataSize = (uint)ConstantProvider.buv(7);
			txMessage.Data[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(1);
			txMessage.Data[ConstantProvider.buv(3)] = (byte)ConstantProvider.buv(147);
			txMessage.Data[ConstantProvider.buv(6)] = (byte)ConstantProvider.buv(1);

			PassThruLoader.Instance.setFilterFn(ChannelId, (uint)ConstantProvider.buv(3), ref rxMessage, ref txMessage, IntPtr.Zero, ref FilterIds[ConstantProvider.buv(3)]);
			ConfigListArray[ConstantProvider.buv(1)] = (byte)ConstantProvider.buv(195);

			sb.NumOfBytes = (uint)ConstantProvider.buv(3);
			handle = GCHandle.Alloc(ConfigListArray, GCHandleType.Pinned);
			sb.BytePtr = handle.AddrOfPinnedObject();

			lpByteArrayMemBlock = Marshal.AllocHGlobal(Marshal.SizeOf(configList));
			Marshal.StructureToPtr(sb, lpByteArrayMemBlock, ConstantProvider.buv(3) != 0);
			PassThruLoader.Instance.ioctlFn(ChannelId, (uint)ConstantProvider.buv(35), lpByteArrayMemBlock, IntPtr.Zero);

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
			if (lpConfigListMemBlock != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(lpConfigListMemBlock);
			}

			if (lpByteArrayMemBlock != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(lpByteArrayMemBlock);
			}
		}
		return retVal;
	}

	private AutoMapping requestMapping(int arbitration_id, IList<byte> data, IList<byte[]> buffers, uint timeout)
	{
		// From here on the method works on the result of CloneBuffers, not on the caller's list.
		buffers = CloneBuffers(buffers);
		new ImprintResult();
		StopPeriodicMessage();

		uint waitTime = AdapterSession.Instance.EffectiveTimeout;
		uint maxWaitTime = (uint)ConstantProvider.buv(58);

		// A request longer than expected throws. A shorter one returns an empty mapping and sends
		// nothing.
		if (data.Count() != ConstantProvider.buv(3))
		{
			if (data.Count() > ConstantProvider.buv(3))
				throw new ApplicationException(StringTable.bup(26466));

			return new AutoMapping();
		}

		AutoMapping mapping = new AutoMapping(buffers, (byte)arbitration_id, data[ConstantProvider.buv(1)]);
		// If the first write fails, the mapping is returned with nothing mapped.
		if (WriteBytes(arbitration_id, data) != 0)
			return mapping;

		DateTime start = DateTime.Now;
		int sendCount = ConstantProvider.buv(3);
		double elapsed;
		// The loop condition and the check below both measure time from start. Because
		// TryMapMessage takes start by ref, any change it makes moves this deadline.
		while ((elapsed = new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalMilliseconds) < waitTime)
		{
			if (ElapsedMilliseconds(start) > waitTime)
				break;

			// The resend threshold grows with sendCount, which spaces out the resends. They stop
			// once elapsed reaches resendLimit. The long cast keeps the product from overflowing
			// int.
			if (elapsed > sendCount * (long)resendInterval && elapsed < resendLimit)
			{
				WriteBytes(arbitration_id, data);
				sendCount += ConstantProvider.buv(3);
			}

			uint messageCount = ReadMessages(readTimeout);
			for (uint i = (uint)ConstantProvider.buv(1); i < messageCount; i += (uint)ConstantProvider.buv(3))
			{
				mapping.TryMapMessage((byte)arbitration_id, data[ConstantProvider.buv(1)], Messages[(int)i], ref start);
			}

			// When a unit asks for more time, waitTime grows by a fixed step, but only near the
			// current deadline. It is capped both by a multiple of EffectiveTimeout and by
			// maxWaitTime.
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
						mapping.TryMapMessage((byte)arbitration_id, data[ConstantProvider.buv(1)], Messages[(int)i], ref start);
					}
				}
				else
				{
					DiagnosticLog.Instance.AddMapping(mapping);
					return mapping;
				}
			}
		}

		return mapping;
	}
	#endregion

	internal enum ChannelState : int
	{
		Ready = 2,
		Pending = 3,
		Active = 4,
		Stopped = 5,
	}
}
