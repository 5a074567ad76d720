/*
 * Wraps a pass-thru device behind static calls that read shared state from the PassThruSupport,
 * ConnectionController and J2534Session singletons. A DeviceId or ChannelId of uint.MaxValue marks
 * that none is set; most methods check this or call GetResultWithMessage first and throw
 * DADException when it reports a nonzero result. They then marshal unmanaged buffers, call the
 * PassThruIoctl or PassThruReadVersion delegate, free the memory, and return the code as a raw
 * uint or a J2534ResultAdapter. ReadDeviceIdentity stores SerialNumber in the session, and
 * SendUsageReport and SendLogEntry later put it into HTTP request URIs, writing any failure to a
 * file under the temp folder.
 */
using ElroLio.IIMClean;
using FENLAVIA.DAD;
using FENLAVIA.DAD.J2534.Objects;
using FENLAVIA.DAD.Properties;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

/// <summary>
/// Has no fields of its own: every member is static and acts only on the singletons and on its
/// arguments.
/// </summary>
internal class DeviceBridge
{
    /// <summary>
    /// Maps a protocol id to display text taken from StringTable. Ids 1 to 6 have their own
    /// branches and any other id gets the default label. For ids 3 and 4, the text joins a prefix
    /// with two bytes read from the session Buffer.
    /// </summary>
    internal static string BuildLabel(uint protocolId)
    {
        if (protocolId == 0U)
        {
            // Zero means the session's current ProtocolId is taken instead.
            protocolId = J2534Session.Instance.ProtocolId;
        }

        switch (protocolId)
        {
            case 5U:
            case 6U:
            {
                // Ids 5 and 6 share this branch. The session ConnectFlags alone decides which of
                // the two labels is returned.
                if ((int) J2534Session.Instance.ConnectFlags == ConstantProvider.Next(73))
                {
                    return StringTable.Lookup(17456);
                }

                return StringTable.Lookup(17424);
            }
            case 4U:
            {
                // Starts from a small array with two slots preset, then copies session Buffer
                // entries into it. The loop runs from index Next(1) in steps of Next(3) and stops
                // once the index passes Next(3) or the end of Buffer, so a short Buffer leaves the
                // preset values in place.
                byte[] target = new byte[ConstantProvider.Next(6)];
                target[ConstantProvider.Next(1)] = (byte) ConstantProvider.Next(1);
                target[ConstantProvider.Next(3)] = (byte) ConstantProvider.Next(1);
                for (int index = ConstantProvider.Next(1);
                     index < J2534Session.Instance.Buffer.Length;
                     index += ConstantProvider.Next(3))
                {
                    if (index > ConstantProvider.Next(3))
                    {
                        break;
                    }

                    target[index] = J2534Session.Instance.Buffer[index];
                }

                // The leading part of the label depends only on the session Enabled flag.
                string status = string.Empty;
                if (J2534Session.Instance.Enabled)
                {
                    status = StringTable.Lookup(17880);
                }
                else
                {
                    status = StringTable.Lookup(17827);
                }

                // A zero byte is shown by a fixed string and never formatted. Any other value is
                // formatted with the format string from Lookup(17852). So a byte of 0 yields
                // Lookup(17850) whatever the format would give.
                string first = target[ConstantProvider.Next(1)] == 0
                    ? StringTable.Lookup(17850)
                    : target[ConstantProvider.Next(1)].ToString(StringTable.Lookup(17852));
                string second = target[ConstantProvider.Next(3)] == 0
                    ? StringTable.Lookup(17850)
                    : target[ConstantProvider.Next(3)].ToString(StringTable.Lookup(17852));
                return status + first + second;
            }
            case 3U:
            {
                byte[] selection = new byte[ConstantProvider.Next(6)];
                selection[ConstantProvider.Next(3)] = (byte) ConstantProvider.Next(1);
                selection[ConstantProvider.Next(1)] = (byte) ConstantProvider.Next(1);
                // With no Buffer, the preset array itself becomes the session Buffer. The loop
                // below then copies that array onto itself, and later calls, including those for
                // id 4, see these preset bytes.
                if (J2534Session.Instance.Buffer == null)
                {
                    J2534Session.Instance.Buffer = selection;
                }

                for (int index = ConstantProvider.Next(1);
                     index < J2534Session.Instance.Buffer.Length;
                     index += ConstantProvider.Next(3))
                {
                    if (index > ConstantProvider.Next(3))
                    {
                        break;
                    }

                    selection[index] = J2534Session.Instance.Buffer[index];
                }

                // Differs from id 4 in two ways: it uses a fixed prefix in place of the Enabled
                // status, and it formats nonzero bytes with Lookup(17746).
                string result = StringTable.Lookup(17793);
                string first = selection[ConstantProvider.Next(1)] == 0
                    ? StringTable.Lookup(17850)
                    : selection[ConstantProvider.Next(1)].ToString(StringTable.Lookup(17746));
                string second = selection[ConstantProvider.Next(3)] == 0
                    ? StringTable.Lookup(17850)
                    : selection[ConstantProvider.Next(3)].ToString(StringTable.Lookup(17746));
                return result + first + second;
            }
            case 2U:
                return StringTable.Lookup(18962);
            case 1U:
                return StringTable.Lookup(19402);
            // Used for any id outside 1 to 6, including an out-of-range ProtocolId taken from the
            // session when the argument was zero.
            default:
                return StringTable.Lookup(17445);
        }
    }

    /// <summary>
    /// Passes a fixed id from ConstantProvider. If that id is zero, BuildLabel falls back to the
    /// session's ProtocolId.
    /// </summary>
    internal static string BuildDefaultLabel()
    {
        return BuildLabel((uint) ConstantProvider.Next(1));
    }

    /// <summary>
    /// Reads the firmware, DLL and API version strings from the device. It then derives a short
    /// title from the firmware string, stores it as the session SerialNumber, and returns the
    /// device's raw code. With no current device it throws before touching the device.
    /// </summary>
    internal static uint ReadDeviceIdentity(out string firmwareVersion, out string dllVersion, out string apiVersion,
        out string title)
    {
        // Decides whether the session is left open at the end. The branch below reassigns it when
        // no device id was set on entry.
        bool keepSession = (byte) ConstantProvider.Next(3) != 0;
        int size = ConstantProvider.Next(74);
        byte[] firmware = new byte[size];
        byte[] dll = new byte[size];
        byte[] api = new byte[size];
        if (PassThruSupport.Instance.CurrentDevice == null)
        {
            throw new DADException
            {
                ComResult = (DT_Com_Result) ConstantProvider.Next(21), ExtraResultInfo = StringTable.Lookup(19683)
            };
        }

        // With no device id set, GetResultWithMessage runs first. A nonzero result is thrown
        // together with its message, and keepSession is reset so that the CloseSession call at the
        // end is governed by that new value.
        if (ConnectionController.Instance.DeviceId == uint.MaxValue)
        {
            string message = string.Empty;
            keepSession = (byte) ConstantProvider.Next(1) != 0;
            DT_Com_Result openResult = ConnectionController.Instance.GetResultWithMessage(out message);
            if (openResult != 0)
            {
                throw new DADException {ComResult = openResult, ExtraResultInfo = message};
            }
        }

        // Each array is passed by a reference to its first element, so the native call writes the
        // strings into them. The returned code is not checked, and the strings below are decoded
        // whatever it is.
        int result = PassThruSupport.Instance.PassThruReadVersion.Invoke(
            ConnectionController.Instance.DeviceId, ref firmware[ConstantProvider.Next(1)],
            ref dll[ConstantProvider.Next(1)], ref api[ConstantProvider.Next(1)]);
        // GetString converts the whole array, so any bytes after the native terminator remain in
        // the string as NUL characters.
        firmwareVersion = Encoding.ASCII.GetString(firmware);
        dllVersion = Encoding.ASCII.GetString(dll);
        apiVersion = Encoding.ASCII.GetString(api);
        J2534Session session = J2534Session.Instance;
        // Takes Next(18) characters starting Next(8) past the marker from Lookup(19664). If the
        // marker is missing, IndexOf gives -1 and the start shifts to one before the offset. A
        // start or length past the string's end makes Substring throw ArgumentOutOfRangeException.
        title = firmwareVersion.Substring(
            firmwareVersion.IndexOf(StringTable.Lookup(19664)) + ConstantProvider.Next(8),
            ConstantProvider.Next(18));
        // SendUsageReport and SendLogEntry read this value when they build their request URIs.
        session.SerialNumber = title;
        if (keepSession == false)
        {
            ConnectionController.Instance.CloseSession();
        }

        return (uint) result;
    }

    /// <summary>
    /// Applies three guards in order: PassThru initialized, no channel connected, device open. Each
    /// guard returns the same code Next(21), so callers can tell them apart only by message. A
    /// device whose name matches Lookup(24473) is read through ReadDeviceString, and any other
    /// device through ReadDefaultString.
    /// </summary>
    internal static uint TryConnect(out string message)
    {
        message = string.Empty;
        if (PassThruSupport.Instance.IsInitialized == false)
        {
            message = StringTable.Lookup(20383);
            return (uint) ConstantProvider.Next(21);
        }

        if (PassThruSupport.Instance.IsChannelConnected)
        {
            message = StringTable.Lookup(20337);
            return (uint) ConstantProvider.Next(21);
        }

        if (PassThruSupport.Instance.IsDeviceOpen == false)
        {
            message = StringTable.Lookup(20238);
            return (uint) ConstantProvider.Next(21);
        }

        if (PassThruSupport.Instance.CurrentDevice.Name == StringTable.Lookup(24473))
        {
            return ReadDeviceString(out message);
        }

        return ReadDefaultString(out message);
    }

    /// <summary>
    /// Uses the same three guards as TryConnect, with their own messages, and then forwards the
    /// caller's command value to ReadIoctlString.
    /// </summary>
    internal static uint ExecuteCommand(uint command, out string result)
    {
        result = string.Empty;
        if (PassThruSupport.Instance.IsInitialized == false)
        {
            result = StringTable.Lookup(24424);
            return (uint) ConstantProvider.Next(21);
        }

        if (PassThruSupport.Instance.IsChannelConnected)
        {
            result = StringTable.Lookup(24409);
            return (uint) ConstantProvider.Next(21);
        }

        if (PassThruSupport.Instance.IsDeviceOpen == false)
        {
            result = StringTable.Lookup(24371);
            return (uint) ConstantProvider.Next(21);
        }

        return ReadIoctlString(command, out result);
    }

    /// <summary>
    /// Supplies Next(37) as the command, which is also the ioctl id that ReadIoctlString always
    /// uses.
    /// </summary>
    private static uint ReadDefaultString(out string message)
    {
        return ReadIoctlString((uint) ConstantProvider.Next(37), out message);
    }

    /// <summary>
    /// Sends a fixed ioctl with a pointer to the command value as input and an SBYTE_ARRAY that
    /// describes a pinned buffer as output. It then reads the buffer back as an ANSI string. When
    /// the device is not open, it returns the preset code and message without calling the device.
    /// </summary>
    private static uint ReadIoctlString(uint command, out string message)
    {
        SBYTE_ARRAY bytes = default;
        byte[] buffer = new byte[ConstantProvider.Next(75)];
        bytes.NumOfBytes = (uint) ConstantProvider.Next(75);
        // AddrOfPinnedObject below only succeeds on a pinned handle. The handle keeps the buffer
        // fixed while native code writes into it through BytePtr.
        GCHandle handle = GCHandle.Alloc(buffer, (GCHandleType) ConstantProvider.Next(7));

        message = StringTable.Lookup(26088);
        IntPtr bytesPointer = IntPtr.Zero;
        IntPtr commandPointer = IntPtr.Zero;
        // The result starts at a preset code. With no open device (DeviceId equal to
        // uint.MaxValue) the device is never called, and the method returns that code along with
        // the default message set above.
        uint result = (uint) ConstantProvider.Next(20);
        bytes.BytePtr = handle.AddrOfPinnedObject();
        bytesPointer = Marshal.AllocHGlobal(Marshal.SizeOf<SBYTE_ARRAY>(bytes));
        // The third argument is fDeleteOld. The block comes straight from AllocHGlobal and holds
        // no earlier structure.
        Marshal.StructureToPtr<SBYTE_ARRAY>(bytes, bytesPointer, ConstantProvider.Next(3) != 0);
        // SizeOf<int> gives the size of the type whatever value is passed, so this block holds
        // exactly one Int32.
        commandPointer = Marshal.AllocHGlobal(Marshal.SizeOf<int>(ConstantProvider.Next(8)));
        Marshal.WriteInt32(commandPointer, (int) command);
        if (ConnectionController.Instance.DeviceId != uint.MaxValue)
        {
            result = (uint) PassThruSupport.Instance.PassThruIoctl.Invoke(
                ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(37), commandPointer,
                bytesPointer);
            // A zero device result is replaced by Next(1), and any nonzero code is passed through
            // unchanged.
            result = result == 0U ? (uint) ConstantProvider.Next(1) : result;
            // Reads from the pinned managed buffer through the local struct's pointer, up to the
            // first NUL byte. The unmanaged copy of the struct is only the argument that was
            // passed to the device.
            message = Marshal.PtrToStringAnsi(bytes.BytePtr);
        }

        // Frees both unmanaged blocks and then unpins the buffer. This runs whether or not the
        // device was called.
        Marshal.FreeHGlobal(bytesPointer);
        Marshal.FreeHGlobal(commandPointer);
        handle.Free();
        return result;
    }

    /// <summary>
    /// Follows the same pattern as ReadIoctlString, but it uses a Next(76)-byte buffer and no
    /// command block. The SBYTE_ARRAY pointer goes in the input position and IntPtr.Zero in the
    /// output position.
    /// </summary>
    private static uint ReadDeviceString(out string message)
    {
        SBYTE_ARRAY bytes = default;
        byte[] buffer = new byte[ConstantProvider.Next(76)];
        bytes.NumOfBytes = (uint) ConstantProvider.Next(76);
        GCHandle handle = GCHandle.Alloc(buffer, (GCHandleType) ConstantProvider.Next(7));

        message = StringTable.Lookup(25867);
        IntPtr bytesPointer = IntPtr.Zero;
        uint result = (uint) ConstantProvider.Next(20);
        bytes.BytePtr = handle.AddrOfPinnedObject();
        bytesPointer = Marshal.AllocHGlobal(Marshal.SizeOf<SBYTE_ARRAY>(bytes));
        Marshal.StructureToPtr<SBYTE_ARRAY>(bytes, bytesPointer, ConstantProvider.Next(3) != 0);
        if (ConnectionController.Instance.DeviceId != uint.MaxValue)
        {
            result = (uint) PassThruSupport.Instance.PassThruIoctl.Invoke(
                ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(37), bytesPointer,
                IntPtr.Zero);
            result = result == 0U ? (uint) ConstantProvider.Next(1) : result;
            message = Marshal.PtrToStringAnsi(bytes.BytePtr);
        }

        Marshal.FreeHGlobal(bytesPointer);
        handle.Free();
        return result;
    }

    /// <summary>
    /// Sends ioctl Next(78) with the pinned-buffer descriptor as input and returns the text the
    /// device wrote. Unlike the other readers, its message stays empty when the device is not open.
    /// </summary>
    internal static uint InvokeWithPinnedBuffer(out string message)
    {
        SBYTE_ARRAY bytes = default;
        byte[] buffer = new byte[ConstantProvider.Next(77)];
        bytes.NumOfBytes = (uint) ConstantProvider.Next(77);
        GCHandle handle = GCHandle.Alloc(buffer, (GCHandleType) ConstantProvider.Next(7));

        message = string.Empty;
        IntPtr bytesPointer = IntPtr.Zero;
        uint result = (uint) ConstantProvider.Next(20);
        bytes.BytePtr = handle.AddrOfPinnedObject();
        bytesPointer = Marshal.AllocHGlobal(Marshal.SizeOf<SBYTE_ARRAY>(bytes));
        Marshal.StructureToPtr<SBYTE_ARRAY>(bytes, bytesPointer, ConstantProvider.Next(3) != 0);
        if (ConnectionController.Instance.DeviceId != uint.MaxValue)
        {
            result = (uint) PassThruSupport.Instance.PassThruIoctl.Invoke(
                ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(78), bytesPointer,
                IntPtr.Zero);
            // On this specific code, the method frees and returns at once. The raw code is kept,
            // zero is not remapped, and message stays empty.
            if ((int) result == ConstantProvider.Next(30))
            {
                Marshal.FreeHGlobal(bytesPointer);
                handle.Free();
                return result;
            }

            result = result == 0U ? (uint) ConstantProvider.Next(1) : result;
            message = Marshal.PtrToStringAnsi(bytes.BytePtr);
        }

        Marshal.FreeHGlobal(bytesPointer);
        handle.Free();
        return result;
    }

    /// <summary>
    /// Runs ExecuteWithHandle with ioctl id Next(7). InvokeIoctl treats that id as needing only an
    /// open device.
    /// </summary>
    internal static J2534ResultAdapter GetNextValue(ref int? value)
    {
        return ExecuteWithHandle(ref value, (uint) ConstantProvider.Next(7));
    }

    /// <summary>
    /// Same as GetNextValue but with ioctl id Next(79), which is also in the device-only set.
    /// </summary>
    internal static J2534ResultAdapter GetNextValueAlt(ref int? value)
    {
        return ExecuteWithHandle(ref value, (uint) ConstantProvider.Next(79));
    }

    /// <summary>
    /// Issues seven ioctls in a fixed order and stops at the first result marked IsFatal.
    /// ExecuteWithHandle always stores an int back into value, so the HasValue guard never trips
    /// after the first call. Each read value is passed on as the next call's starting value and is
    /// otherwise discarded.
    /// </summary>
    internal static void CheckAllSlots()
    {
        int? value = ConstantProvider.Next(1);
        if (ExecuteWithHandle(ref value, (uint) ConstantProvider.Next(80)).IsFatal)
        {
            return;
        }

        if (ExecuteWithHandle(ref value, (uint) ConstantProvider.Next(81)).IsFatal)
        {
            return;
        }

        if (ExecuteWithHandle(ref value, (uint) ConstantProvider.Next(82)).IsFatal)
        {
            return;
        }

        if (ExecuteWithHandle(ref value, (uint) ConstantProvider.Next(83)).IsFatal)
        {
            return;
        }

        if (ExecuteWithHandle(ref value, (uint) ConstantProvider.Next(84)).IsFatal)
        {
            return;
        }

        if (ExecuteWithHandle(ref value, (uint) ConstantProvider.Next(85)).IsFatal)
        {
            return;
        }

        ExecuteWithHandle(ref value, (uint) ConstantProvider.Next(86));
    }

    /// <summary>
    /// Issues only the third ioctl of the CheckAllSlots sequence and ignores the result.
    /// </summary>
    internal static void ResetSlot()
    {
        int? value = ConstantProvider.Next(1);
        ExecuteWithHandle(ref value, (uint) ConstantProvider.Next(82));
    }

    /// <summary>
    /// Issues the first two ioctls of CheckAllSlots. Unlike that method, it runs the second even
    /// when the first is fatal, and it ignores both results.
    /// </summary>
    internal static void ProcessSlots()
    {
        int? value = ConstantProvider.Next(1);
        ExecuteWithHandle(ref value, (uint) ConstantProvider.Next(80));
        ExecuteWithHandle(ref value, (uint) ConstantProvider.Next(81));
    }

    /// <summary>
    /// Reads through GetNextValueAlt. If the value it leaves equals Next(1), the method waits
    /// Next(13) milliseconds, reads again through GetNextValue, and returns that second result. A
    /// failed first read also leaves Next(1) in value, because ExecuteWithHandle keeps its start
    /// value on failure, so a failure triggers the second read as well.
    /// </summary>
    internal static J2534ResultAdapter ReadValueWithRetry(ref int? value)
    {
        value = ConstantProvider.Next(1);
        J2534ResultAdapter result = GetNextValueAlt(ref value);
        int? current = value;
        int expected = ConstantProvider.Next(1);
        if (current == expected)
        {
            Thread.Sleep(ConstantProvider.Next(13));
            return GetNextValue(ref value);
        }

        return result;
    }

    /// <summary>
    /// Runs one ioctl that writes an Int32 into a small unmanaged block, then copies that number
    /// into value. A null value returns code Next(87) at once. On any ioctl failure, value is set
    /// to Next(1) rather than left as it was.
    /// </summary>
    internal static J2534ResultAdapter ExecuteWithHandle(ref int? value, uint ioctlId)
    {
        if (value.HasValue == false)
        {
            return new J2534ResultAdapter((uint) ConstantProvider.Next(87));
        }

        int current = ConstantProvider.Next(1);
        string message = string.Empty;
        if (ConnectionController.Instance.GetResultWithMessage(out message) != 0)
        {
            // Unlike the other entry points, this exception carries a fixed code and drops the
            // message from GetResultWithMessage.
            throw new DADException {ComResult = (DT_Com_Result) ConstantProvider.Next(7)};
        }

        // The output block is given a known start value before the call, and the input pointer is
        // a constant rather than allocated memory.
        IntPtr output = Marshal.AllocHGlobal(ConstantProvider.Next(8));
        Marshal.WriteInt32(output, ConstantProvider.Next(1));
        J2534ResultAdapter result =
            new J2534ResultAdapter(InvokeIoctl(ioctlId, new IntPtr(ConstantProvider.Next(1)), output));
        if (result.ComResult == 0)
        {
            current = Marshal.ReadInt32(output, ConstantProvider.Next(1));
        }

        Marshal.FreeHGlobal(output);
        // Written on success and failure alike, so the caller always gets a non-null value back.
        value = current;
        return result;
    }

    /// <summary>
    /// Sends ioctl Next(88) with no buffers. On success it blocks the calling thread for Next(89)
    /// milliseconds before returning a default adapter. A device error is returned with
    /// Lookup(26611). When not initialized, it returns DefaultError without any device call.
    /// </summary>
    internal static J2534ResultAdapter StartDevice()
    {
        if (PassThruSupport.Instance.IsInitialized)
        {
            string message = string.Empty;
            DT_Com_Result openResult = ConnectionController.Instance.GetResultWithMessage(out message);
            if (openResult != 0)
            {
                throw new DADException {ComResult = openResult, ExtraResultInfo = message};
            }

            uint result = (uint) PassThruSupport.Instance.PassThruIoctl.Invoke(
                ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(88), IntPtr.Zero,
                IntPtr.Zero);
            if (result == 0U)
            {
                Thread.Sleep(ConstantProvider.Next(89));
                return new J2534ResultAdapter();
            }

            return new J2534ResultAdapter(result, StringTable.Lookup(26611));
        }

        return new J2534ResultAdapter(J2534ResultAdapter.DefaultError, StringTable.Lookup(26562));
    }

    /// <summary>
    /// Mirrors StartDevice with ioctl Next(43), but it does not sleep after success.
    /// </summary>
    internal static J2534ResultAdapter StopDevice()
    {
        if (PassThruSupport.Instance.IsInitialized)
        {
            string message = string.Empty;
            DT_Com_Result openResult = ConnectionController.Instance.GetResultWithMessage(out message);
            if (openResult != 0)
            {
                throw new DADException {ComResult = openResult, ExtraResultInfo = message};
            }

            uint result = (uint) PassThruSupport.Instance.PassThruIoctl.Invoke(
                ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(43), IntPtr.Zero,
                IntPtr.Zero);
            if (result == 0U)
            {
                return new J2534ResultAdapter();
            }

            return new J2534ResultAdapter(result, StringTable.Lookup(26396));
        }

        return new J2534ResultAdapter(J2534ResultAdapter.DefaultError, StringTable.Lookup(27577));
    }

    /// <summary>
    /// Gates the ioctl on the device or channel marker, calls it with DeviceId, and normalizes the
    /// code. A gated failure returns Next(20) for a missing device or Next(32) for a missing
    /// channel. The code Next(22) passes through as is, zero becomes Next(1), and every other
    /// nonzero code becomes Next(35), so the device's specific error is not kept.
    /// </summary>
    private static uint InvokeIoctl(uint ioctlId, IntPtr input, IntPtr output)
    {
        uint result;
        // These ids only need an open device. Every other id is gated on ChannelId, although
        // the call below still passes DeviceId.
        if ((int) ioctlId == ConstantProvider.Next(7) ||
            (int) ioctlId == ConstantProvider.Next(23) ||
            (int) ioctlId == ConstantProvider.Next(79) ||
            (int) ioctlId == ConstantProvider.Next(81) ||
            (int) ioctlId == ConstantProvider.Next(83) ||
            (int) ioctlId == ConstantProvider.Next(84) ||
            (int) ioctlId == ConstantProvider.Next(85) ||
            (int) ioctlId == ConstantProvider.Next(86))
        {
            if (ConnectionController.Instance.DeviceId == uint.MaxValue)
            {
                return (uint) ConstantProvider.Next(20);
            }

            result = (uint) PassThruSupport.Instance.PassThruIoctl.Invoke(
                ConnectionController.Instance.DeviceId, ioctlId, input, output);
            if ((int) result == ConstantProvider.Next(22))
            {
                return result;
            }

            result = (uint) (result == 0U ? ConstantProvider.Next(1) : ConstantProvider.Next(35));
            return result;
        }

        // Only a missing channel is checked here. A set ChannelId with DeviceId equal to
        // uint.MaxValue still reaches the call.
        if (ConnectionController.Instance.ChannelId == uint.MaxValue)
        {
            return (uint) ConstantProvider.Next(32);
        }

        result = (uint) PassThruSupport.Instance.PassThruIoctl.Invoke(
            ConnectionController.Instance.DeviceId, ioctlId, input, output);
        if ((int) result == ConstantProvider.Next(22))
        {
            return result;
        }

        result = (uint) (result == 0U ? ConstantProvider.Next(1) : ConstantProvider.Next(35));
        return result;
    }

    /// <summary>
    /// Removes the empty directories under path from the bottom up and then path itself if it is
    /// left empty. Files are never deleted, so a directory holding a file, and every directory
    /// above it, stays. A null or empty path throws ArgumentException.
    /// </summary>
    internal static void DeleteDirectoryTree(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException(StringTable.Lookup(27536), StringTable.Lookup(27478));
        }

        try
        {
            // An UnauthorizedAccessException anywhere in this subtree ends the work for it
            // silently. Other errors, such as a missing path, are not caught and reach the caller.
            foreach (string directory in Directory.EnumerateDirectories(path))
            {
                DeleteDirectoryTree(directory);
            }

            // Checked after the recursion, so subdirectories removed above no longer count as
            // entries.
            if (Directory.EnumerateFileSystemEntries(path).Any() == false)
            {
                try
                {
                    Directory.Delete(path);
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Sends a usage report over HTTP and returns the boolean that the reply's first field parses
    /// to. With an empty session Version it returns Next(3) != 0 without a request, leaving expiry
    /// and message null.
    /// </summary>
    internal static bool SendUsageReport(out DateTime? expiry, out string message)
    {
        expiry = default(DateTime?);
        message = null;
        if (J2534Session.Instance.Version == string.Empty)
        {
            return ConstantProvider.Next(3) != 0;
        }

        HttpWebRequest request;
        // A non-empty ServiceAddress replaces Settings.Default.BaseURI as the start of the URI. The
        // remaining parts are the same in both branches.
        if (J2534Session.Instance.ServiceAddress != string.Empty)
        {
            string action = StringTable.Lookup(27474);
            // Slots that are never assigned stay null, and string.Concat treats null as empty, so
            // they add nothing to the URI.
            string[] parts = new string[ConstantProvider.Next(32)];
            parts[ConstantProvider.Next(1)] = J2534Session.Instance.ServiceAddress;
            parts[ConstantProvider.Next(3)] = StringTable.Lookup(27452);
            parts[ConstantProvider.Next(6)] = action;
            parts[ConstantProvider.Next(7)] = StringTable.Lookup(27452);
            parts[ConstantProvider.Next(8)] = J2534Session.Instance.SerialNumber;
            parts[ConstantProvider.Next(9)] = StringTable.Lookup(27452);
            parts[ConstantProvider.Next(5)] = J2534Session.Instance.Version;
            parts[ConstantProvider.Next(21)] = StringTable.Lookup(27452);
            // The product id is used whatever its CommResult says. On failure it is the
            // default value set in GetProductId.
            parts[ConstantProvider.Next(22)] = GetProductId().Data.ToString();
            request = (HttpWebRequest) WebRequest.Create(new Uri(string.Concat(parts)));
        }
        else
        {
            string action = StringTable.Lookup(27474);
            string[] parts = new string[ConstantProvider.Next(32)];
            parts[ConstantProvider.Next(1)] = Settings.Default.BaseURI;
            parts[ConstantProvider.Next(3)] = StringTable.Lookup(27452);
            parts[ConstantProvider.Next(6)] = action;
            parts[ConstantProvider.Next(7)] = StringTable.Lookup(27452);
            parts[ConstantProvider.Next(8)] = J2534Session.Instance.SerialNumber;
            parts[ConstantProvider.Next(9)] = StringTable.Lookup(27452);
            parts[ConstantProvider.Next(5)] = J2534Session.Instance.Version;
            parts[ConstantProvider.Next(21)] = StringTable.Lookup(27452);
            parts[ConstantProvider.Next(22)] = GetProductId().Data.ToString();
            request = (HttpWebRequest) WebRequest.Create(new Uri(string.Concat(parts)));
        }

        // Both timeouts are Next(91) milliseconds. The request goes through the system proxy
        // settings.
        request.AllowWriteStreamBuffering = ConstantProvider.Next(1) != 0;
        request.Method = StringTable.Lookup(27450);
        request.Timeout = ConstantProvider.Next(91);
        request.ReadWriteTimeout = ConstantProvider.Next(91);
        request.Proxy = WebRequest.GetSystemWebProxy();
        bool result;
        try
        {
            // GetResponse throws WebException on timeouts and error statuses, and the catch below
            // handles that.
            WebResponse response = request.GetResponse();
            string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
            response.Close();
            string[] fields = null;
            if (content != null)
            {
                fields = content.Split(new[] { (char) ConstantProvider.Next(92) }, (StringSplitOptions) ConstantProvider.Next(1));
                if (fields.Length == ConstantProvider.Next(6))
                {
                    if (fields[ConstantProvider.Next(3)] == StringTable.Lookup(27446))
                    {
                        expiry = default(DateTime?);
                    }
                }
                else if (fields.Length == ConstantProvider.Next(7))
                {
                    if (fields[ConstantProvider.Next(3)] == StringTable.Lookup(27446))
                    {
                        expiry = default(DateTime?);
                    }

                    if (fields[ConstantProvider.Next(6)] == string.Empty)
                    {
                        message = null;
                    }
                }

                // bool.TryParse ignores case and surrounding whitespace. Any other text in the
                // first field gives Next(1) != 0.
                bool parsed = ConstantProvider.Next(1) != 0;
                if (bool.TryParse(fields[ConstantProvider.Next(1)], out parsed) == false)
                {
                    parsed = ConstantProvider.Next(1) != 0;
                }

                result = parsed;
            }
            else
            {
                result = ConstantProvider.Next(1) != 0;
            }
        }
        catch (Exception exception)
        {
            // Any failure while sending or parsing is written to a new file under a temp
            // subfolder, named by the current tick count plus a fixed suffix, and then the fixed
            // result below is returned. An I/O error while writing this file is not caught.
            string folder = Path.Combine(Path.GetTempPath(), StringTable.Lookup(27888));
            if (Directory.Exists(folder) == false)
            {
                Directory.CreateDirectory(folder);
            }

            using (StreamWriter writer = new StreamWriter(File.Open(
                       Path.Combine(folder, DateTime.Now.Ticks.ToString()) + StringTable.Lookup(27864),
                       (FileMode) ConstantProvider.Next(3))))
            {
                string[] details = new string[ConstantProvider.Next(9)];
                details[ConstantProvider.Next(1)] = exception.Message;
                details[ConstantProvider.Next(3)] = StringTable.Lookup(27819);
                details[ConstantProvider.Next(6)] = exception.Source;
                details[ConstantProvider.Next(7)] = StringTable.Lookup(27819);
                // Only two levels of inner exception are recorded, and deeper causes are dropped.
                details[ConstantProvider.Next(8)] = exception.InnerException != null
                    ? string.Concat(exception.InnerException.Message, StringTable.Lookup(27819),
                        exception.InnerException.InnerException != null
                            ? exception.InnerException.InnerException.Message
                            : string.Empty)
                    : string.Empty;
                writer.Write(string.Concat(details));
                writer.Close();
            }

            result = ConstantProvider.Next(1) != 0;
        }

        return result;
    }

    /// <summary>
    /// Joins category, source and text into one entry, logs it, and sends it in a request URI. The
    /// method returns Next(3) != 0 when the service replies with Lookup(27726), after sending a
    /// notice. It returns Next(1) != 0 for any other reply or failure.
    /// </summary>
    internal static bool SendLogEntry(string category, string source, string text)
    {
        // Skipped before anything is logged, so an empty Version leaves no trace of the entry.
        if (J2534Session.Instance.Version == string.Empty)
        {
            return ConstantProvider.Next(3) != 0;
        }

        string[] entryParts = new string[ConstantProvider.Next(9)];
        entryParts[ConstantProvider.Next(1)] = category;
        entryParts[ConstantProvider.Next(3)] = StringTable.Lookup(27759);
        entryParts[ConstantProvider.Next(6)] = source;
        entryParts[ConstantProvider.Next(7)] = StringTable.Lookup(27759);
        entryParts[ConstantProvider.Next(8)] = text;
        // Null arguments are concatenated as empty strings, not rejected.
        string entry = string.Concat(entryParts);
        // The entry is encoded as Base64 of its UTF-8 bytes before it is logged and placed in the
        // request URI, escaped there as Base64 may hold '/', '+' and '='.
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(entry));
        DiagnosticLogger.Instance.LogFunctionStringTrace(
            (DiagnosticLogger.FunctionPropertyTrace) ConstantProvider.Next(27), encoded);

        HttpWebRequest request;
        if (J2534Session.Instance.ServiceAddress != string.Empty)
        {
            string action = StringTable.Lookup(27754);
            string[] parts = new string[ConstantProvider.Next(21)];
            parts[ConstantProvider.Next(1)] = J2534Session.Instance.ServiceAddress;
            parts[ConstantProvider.Next(3)] = StringTable.Lookup(27764);
            parts[ConstantProvider.Next(6)] = action;
            parts[ConstantProvider.Next(7)] = StringTable.Lookup(27764);
            parts[ConstantProvider.Next(8)] = J2534Session.Instance.SerialNumber;
            parts[ConstantProvider.Next(9)] = StringTable.Lookup(27764);
            parts[ConstantProvider.Next(5)] = Uri.EscapeDataString(encoded);
            request = (HttpWebRequest) WebRequest.Create(new Uri(string.Concat(parts)));
        }
        else
        {
            string action = StringTable.Lookup(27754);
            string[] parts = new string[ConstantProvider.Next(21)];
            parts[ConstantProvider.Next(1)] = Settings.Default.BaseURI;
            parts[ConstantProvider.Next(3)] = StringTable.Lookup(27764);
            parts[ConstantProvider.Next(6)] = action;
            parts[ConstantProvider.Next(7)] = StringTable.Lookup(27764);
            parts[ConstantProvider.Next(8)] = J2534Session.Instance.SerialNumber;
            parts[ConstantProvider.Next(9)] = StringTable.Lookup(27764);
            parts[ConstantProvider.Next(5)] = Uri.EscapeDataString(encoded);
            request = (HttpWebRequest) WebRequest.Create(new Uri(string.Concat(parts)));
        }

        request.AllowWriteStreamBuffering = ConstantProvider.Next(1) != 0;
        request.Method = StringTable.Lookup(27762);
        // Uses its own timeout, Next(93), for both the connect and the read.
        request.Timeout = ConstantProvider.Next(93);
        request.ReadWriteTimeout = ConstantProvider.Next(93);
        request.Proxy = WebRequest.GetSystemWebProxy();
        bool result;
        try
        {
            WebResponse response = request.GetResponse();
            string content = new StreamReader(response.GetResponseStream()).ReadToEnd();
            response.Close();
            if (content == StringTable.Lookup(27726))
            {
                DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(27733), StringTable.Lookup(27705));
                result = ConstantProvider.Next(3) != 0;
            }
            else
            {
                result = ConstantProvider.Next(1) != 0;
            }
        }
        catch (Exception exception)
        {
            // The same failure-file handling as SendUsageReport, with its own folder, suffix and
            // separator strings.
            string folder = Path.Combine(Path.GetTempPath(), StringTable.Lookup(28154));
            if (Directory.Exists(folder) == false)
            {
                Directory.CreateDirectory(folder);
            }

            using (StreamWriter writer = new StreamWriter(File.Open(
                       Path.Combine(folder, DateTime.Now.Ticks.ToString()) + StringTable.Lookup(28098),
                       (FileMode) ConstantProvider.Next(3))))
            {
                string[] details = new string[ConstantProvider.Next(9)];
                details[ConstantProvider.Next(1)] = exception.Message;
                details[ConstantProvider.Next(3)] = StringTable.Lookup(28117);
                details[ConstantProvider.Next(6)] = exception.Source;
                details[ConstantProvider.Next(7)] = StringTable.Lookup(28117);
                details[ConstantProvider.Next(8)] = exception.InnerException != null
                    ? string.Concat(exception.InnerException.Message, StringTable.Lookup(28117),
                        exception.InnerException.InnerException != null
                            ? exception.InnerException.InnerException.Message
                            : string.Empty)
                    : string.Empty;
                writer.Write(string.Concat(details));
                writer.Close();
            }

            result = ConstantProvider.Next(1) != 0;
        }

        return result;
    }

    /// <summary>
    /// Looks up the current device's name in ProductRegistry. Data is the product id only when the
    /// driver is initialized and the id is nonzero. Otherwise Data is Next(1) and CommResult is
    /// Next(20), the value SendUsageReport sends in either case.
    /// </summary>
    internal static GenericResponse<int> GetProductId()
    {
        if (PassThruSupport.Instance.IsInitialized)
        {
            int value = ConstantProvider.Next(1);
            ProductRegistry.ProductInfo product =
                ProductRegistry.FindOrCreateProduct(PassThruSupport.Instance.CurrentDevice.Name);
            if (product.ProductId == 0)
            {
                return new GenericResponse<int>
                {
                    Data = value, CommResult = (DT_Com_Result) ConstantProvider.Next(20)
                };
            }

            value = product.ProductId;
            return new GenericResponse<int>
            {
                Data = value, CommResult = (DT_Com_Result) ConstantProvider.Next(1)
            };
        }

        return new GenericResponse<int>
        {
            Data = ConstantProvider.Next(1), CommResult = (DT_Com_Result) ConstantProvider.Next(20)
        };
    }

    /// <summary>
    /// Reads a communication mode through ioctl Next(94) into a small unmanaged block. If the
    /// driver is not initialized or the ioctl fails, mode keeps the -1 cast set first.
    /// </summary>
    internal static J2534ResultAdapter GetCommunicationMode(out DT_CommunicationMode mode)
    {
        mode = unchecked((DT_CommunicationMode) (-1));
        if (PassThruSupport.Instance.IsInitialized)
        {
            string message = string.Empty;
            DT_Com_Result openResult = ConnectionController.Instance.GetResultWithMessage(out message);
            if (openResult != 0)
            {
                throw new DADException {ComResult = openResult, ExtraResultInfo = message};
            }

            int value = ConstantProvider.Next(1);
            byte[] buffer = new byte[ConstantProvider.Next(8)];
            // The buffer array serves only for its size: SizeOf<byte> is 1, so Next(8) bytes are
            // allocated, enough for the Int32 read below.
            IntPtr output = Marshal.AllocHGlobal(Marshal.SizeOf<byte>(buffer[ConstantProvider.Next(1)]) * buffer.Length);
            uint result = (uint) PassThruSupport.Instance.PassThruIoctl.Invoke(
                ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(94), IntPtr.Zero, output);
            if (result == 0U)
            {
                value = Marshal.ReadInt32(output, ConstantProvider.Next(1));
                mode = (DT_CommunicationMode) value;
                Marshal.FreeHGlobal(output);
                return new J2534ResultAdapter();
            }

            Marshal.FreeHGlobal(output);
            // The failure text embeds the ioctl id number between two fixed strings.
            uint ioctlId = (uint) ConstantProvider.Next(94);
            return new J2534ResultAdapter(result,
                StringTable.Lookup(28112) + ioctlId.ToString() + StringTable.Lookup(28080));
        }

        return new J2534ResultAdapter(J2534ResultAdapter.DefaultError, StringTable.Lookup(28038));
    }

    /// <summary>
    /// Passes the flags value directly as the ioctl id and reads an Int32 back as the channel id.
    /// On failure, channelId stays at uint.MaxValue, the same marker ConnectionController uses for
    /// no channel. The result is returned only through the out argument and is not stored in
    /// ConnectionController.
    /// </summary>
    internal static J2534ResultAdapter OpenChannel(ProtocolConstants.EcuTables.FlagSet flags, out uint channelId)
    {
        channelId = uint.MaxValue;
        if (PassThruSupport.Instance.IsInitialized)
        {
            string message = string.Empty;
            DT_Com_Result openResult = ConnectionController.Instance.GetResultWithMessage(out message);
            if (openResult != 0)
            {
                throw new DADException {ComResult = openResult, ExtraResultInfo = message};
            }

            IntPtr output = Marshal.AllocHGlobal(ConstantProvider.Next(8));
            uint result = (uint) PassThruSupport.Instance.PassThruIoctl.Invoke(
                ConnectionController.Instance.DeviceId, (uint) flags, IntPtr.Zero, output);
            if (result == 0U)
            {
                channelId = (uint) Marshal.ReadInt32(output, ConstantProvider.Next(1));
                Marshal.FreeHGlobal(output);
                return new J2534ResultAdapter();
            }

            Marshal.FreeHGlobal(output);
            uint code = (uint) flags;
            return new J2534ResultAdapter(result,
                StringTable.Lookup(28029) + code.ToString() + StringTable.Lookup(27976));
        }

        return new J2534ResultAdapter(J2534ResultAdapter.DefaultError, StringTable.Lookup(27998));
    }

    /// <summary>
    /// Same flags-as-ioctl-id call with no buffers. A failure message includes the numeric flags
    /// value.
    /// </summary>
    internal static J2534ResultAdapter CloseChannel(ProtocolConstants.EcuTables.FlagSet flags)
    {
        if (PassThruSupport.Instance.IsInitialized)
        {
            string message = string.Empty;
            DT_Com_Result openResult = ConnectionController.Instance.GetResultWithMessage(out message);
            if (openResult != 0)
            {
                throw new DADException {ComResult = openResult, ExtraResultInfo = message};
            }

            uint result = (uint) PassThruSupport.Instance.PassThruIoctl.Invoke(
                ConnectionController.Instance.DeviceId, (uint) flags, IntPtr.Zero, IntPtr.Zero);
            if (result == 0U)
            {
                return new J2534ResultAdapter();
            }

            uint code = (uint) flags;
            return new J2534ResultAdapter(result,
                StringTable.Lookup(27957) + code.ToString() + StringTable.Lookup(27904));
        }

        return new J2534ResultAdapter(J2534ResultAdapter.DefaultError, StringTable.Lookup(27926));
    }

    /// <summary>
    /// Forwards to the channel's SetConfigParameter only when the driver is initialized and a
    /// channel is given. Otherwise it returns Next(21), the same code that TryConnect's guards
    /// return.
    /// </summary>
    internal static uint ExecuteOnHandle(PassThruChannelBase channel, int parameter, uint value)
    {
        if (PassThruSupport.Instance.IsInitialized)
        {
            if (channel != null)
            {
                return channel.SetConfigParameter(parameter, value);
            }
        }

        return (uint) ConstantProvider.Next(21);
    }
}
