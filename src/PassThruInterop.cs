/*
 * Wraps a pass-through adapter driver, reached through the PassThruLoader.Instance delegates
 * readVersionFn and ioctlFn and the shared DiagnosticSession and AdapterSession singletons, as
 * static calls. These calls build version text, read module information and serial numbers, run
 * value and device ioctls, and talk to an HTTP service for update checks and log reports. Most
 * device calls first make sure a session is open with ExecuteRequestWithMessage, then hand a
 * pinned managed buffer or a small unmanaged block to ioctlFn and read the result back before
 * freeing it. ReadModuleInfo stores the serial number in AdapterSession, and the service methods
 * read it from there to build their request URLs. Service failures are written to files in a temp
 * folder instead of being thrown.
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

internal class PassThruInterop
{
    /// <summary>
    /// Status returned by the guard paths in GetSerialNumber, InvokeByCode and SetConfigParameter,
    /// and cast to DT_Com_Result for the exception thrown when no device is selected.
    /// </summary>
    private const uint FailedStatus = 7;

    #region Internal

    /// <summary>
    /// Picks a text for the protocol id. Protocols 1 and 2 give fixed strings, 5 and 6 depend on
    /// connectFlags, and 3 and 4 add the first two bytes of AdapterSession.Instance.Buffer after a
    /// prefix.
    /// </summary>
    internal static string GetVersionText(uint protocolId)
    {
        // Zero means "use the session's current protocol id". If that is also 0, or any value not
        // listed, the default text is returned.
        if (protocolId == 0)
        {
            protocolId = AdapterSession.Instance.protocolId;
        }

        switch (protocolId)
        {
            case 0:
            default:
                return StringTable.bup(18927);
            case 5:
            case 6:
                // Protocols 5 and 6 share one branch, and only the connect flags decide which of
                // the two strings is returned.
                if ((int)AdapterSession.Instance.connectFlags == ConstantProvider.buv(75))
                {
                    return StringTable.bup(18935);
                }
                return StringTable.bup(18841);
            case 4:
                // Only the first two bytes of Buffer are used, and a shorter Buffer leaves the
                // rest at zero. Example: Buffer {0x1A, 0x00, 0x05} gives lineIds {0x1A, 0x00}, so
                // the text is the prefix, then "1A", then the bup(19038) filler for the zero byte.
                byte[] lineIds = new byte[2];
                for (int i = 0; i < AdapterSession.Instance.Buffer.Length; i++)
                {
                    if (i > 1)
                    {
                        break;
                    }
                    lineIds[i] = AdapterSession.Instance.Buffer[i];
                }

                // The prefix depends on whether the adapter session reports itself ready.
                string linePrefix = AdapterSession.Instance.isReady ? StringTable.bup(19010) : StringTable.bup(19013);
                return linePrefix
                    + (lineIds[0] != 0 ? lineIds[0].ToString("X2") : StringTable.bup(19038))
                    + (lineIds[1] != 0 ? lineIds[1].ToString("X2") : StringTable.bup(19038));
            case 3:
                byte[] ethIDs = new byte[2];
                // A null Buffer is replaced by the zeroed two-byte array, so both ids then render
                // as the filler text.
                if (AdapterSession.Instance.Buffer == null)
                {
                    AdapterSession.Instance.Buffer = ethIDs;
                }
                for (int i = 0; i < AdapterSession.Instance.Buffer.Length; i++)
                {
                    if (i > 1)
                    {
                        break;
                    }
                    ethIDs[i] = AdapterSession.Instance.Buffer[i];
                }

                // Same layout as protocol 4, but the byte format string comes from the string
                // table and there is no ready-dependent prefix.
                return StringTable.bup(19026)
                    + (ethIDs[0] != 0 ? ethIDs[0].ToString(StringTable.bup(19029)) : StringTable.bup(19038))
                    + (ethIDs[1] != 0 ? ethIDs[1].ToString(StringTable.bup(19029)) : StringTable.bup(19038));
            case 2:
                return "IIM-O-KL-0";
            case 1:
                return "IIM-O-HW-0";
        }
    }

    /// <summary>
    /// Passing 0 makes GetVersionText use the session's current protocol id.
    /// </summary>
    internal static string GetDefaultVersionText()
    {
        return GetVersionText(0);
    }

    /// <summary>
    /// Reads firmware, hardware and serial strings from the driver. If no device session is open,
    /// it opens one for the call and closes it afterwards. It throws DADException when no device is
    /// selected or the session cannot be opened.
    /// </summary>
    internal static uint ReadModuleInfo(out string fwVersion, out string hwVersion, out string odbxSerialNum, out string iimSerialNumber)
    {
        DT_Com_Result cRslt = DT_Com_Result.DT_CR_SUCCESS;
        bool sessionWasOpen = true;

        // All three buffers have the same size, and the driver writes into them through a
        // reference to each array's first element.
        int size = ConstantProvider.buv(76);
        byte[] fw = new byte[size];
        byte[] hw = new byte[size];
        byte[] odbxSn = new byte[size];

        if (PassThruLoader.Instance.SelectedDevice == null)
        {
            throw new DADException
            {
                ComResult = (DT_Com_Result)FailedStatus,
                ExtraResultInfo = "DLL reference is null"
            };
        }
        // A DeviceId of uint.MaxValue is treated as no open device, so a session is opened here
        // and the flag tells the end of the method to close it again.
        if (DiagnosticSession.Instance.DeviceId == uint.MaxValue)
        {
            string sessionMessage = string.Empty;
            cRslt = DiagnosticSession.Instance.ExecuteRequestWithMessage(out sessionMessage);
            sessionWasOpen = false;
            if (cRslt != DT_Com_Result.DT_CR_SUCCESS)
            {
                throw new DADException
                {
                    ComResult = cRslt,
                    ExtraResultInfo = sessionMessage
                };
            }
        }

        // The three strings are decoded whatever rslt is, and the raw driver result is returned
        // unchanged to the caller.
        int rslt = PassThruLoader.Instance.readVersionFn.Invoke(DiagnosticSession.Instance.DeviceId, ref fw[0], ref hw[0], ref odbxSn[0]);

        // ASCII decoding covers the whole buffer, so any unused trailing bytes stay in the strings
        // as NUL characters.
        fwVersion = Encoding.ASCII.GetString(fw);
        hwVersion = Encoding.ASCII.GetString(hw);
        odbxSerialNum = Encoding.ASCII.GetString(odbxSn);

        // The serial number is the 18 characters that start 4 past the marker text in the firmware
        // string. Example: a marker at index 10 gives characters 14 through 31.
        iimSerialNumber = fwVersion.Substring(fwVersion.IndexOf(StringTable.bup(17983)) + 4, 18);
        // Kept in the adapter session so that CheckForUpdate and SendLogReport can put it into
        // their URLs.
        AdapterSession.Instance.SerialNumber = iimSerialNumber;

        // Only a session opened by this method is closed here. One that was already open is left
        // as it was.
        if (!sessionWasOpen)
        {
            DiagnosticSession.Instance.CloseSession();
        }

        return (uint)rslt;
    }

    /// <summary>
    /// Checks in turn that the adapter is available, a channel is active and an ECU is connected.
    /// The first failed check sets a message in val and returns FailedStatus.
    /// </summary>
    internal static uint GetSerialNumber(out string val)
    {
        val = string.Empty;

        if (!PassThruLoader.Instance.IsAvailable)
        {
            val = "IIM not attached.";
            return FailedStatus;
        }

        if (!PassThruLoader.Instance.IsActive)
        {
            val = "A channel is not connected.";
            return FailedStatus;
        }

        if (!PassThruLoader.Instance.IsConnected)
        {
            val = "An ECU is not connected.";
            return FailedStatus;
        }

        // Devices whose driverName is "J2534" use the J2534 serial query. Every other value goes to the
        // J1939 path.
        if (PassThruLoader.Instance.SelectedDevice.driverName == "J2534")
        {
            return GetSerialNumberJ2534(out val);
        }

        return GetSerialNumberJ1939(out val);
    }

    internal static uint InvokeByCode(uint channel, out string val)
    {
        val = string.Empty;

        // Same guard order as GetSerialNumber. The channel is passed on unchanged as the input value
        // of the hardware query.
        if (!PassThruLoader.Instance.IsAvailable)
        {
            val = "IIM not attached.";
            return FailedStatus;
        }

        if (!PassThruLoader.Instance.IsActive)
        {
            val = "A channel is not connected.";
            return FailedStatus;
        }

        if (!PassThruLoader.Instance.IsConnected)
        {
            val = "An ECU is not connected.";
            return FailedStatus;
        }

        return ReadHWDetails(channel, out val);
    }

    #endregion

    #region Private

    /// <summary>
    /// The same constant buv(37) is passed as the channel value, and ReadHWDetails also uses it as
    /// the ioctl id.
    /// </summary>
    private static uint GetSerialNumberJ1939(out string val)
    {
        return ReadHWDetails((uint)ConstantProvider.buv(37), out val);
    }

    // Configuration command with channel # for output
    private static uint ReadHWDetails(uint channel, out string val)
    {
        SBYTE_ARRAY outputInformation = default;

        byte[] hwDetails = new byte[ConstantProvider.buv(77)];

        // NumOfBytes tells the driver how many bytes the pinned buffer can take.
        outputInformation.NumOfBytes = (uint)ConstantProvider.buv(77);
        // The array is pinned so its address stays valid while the driver writes to it, and it
        // stays pinned until the string has been read out.
        GCHandle pinnedBytes = GCHandle.Alloc(hwDetails, GCHandleType.Pinned);

        val = StringTable.bup(16389);
        IntPtr pAppInput = IntPtr.Zero;
        IntPtr pAppOutput = IntPtr.Zero;

        uint rslt = (uint)ConstantProvider.buv(20);

        // make pointer to general structure with data
        pAppOutput = Marshal.AllocHGlobal(Marshal.SizeOf(outputInformation));

        // Set byte pointer
        outputInformation.BytePtr = pinnedBytes.AddrOfPinnedObject();

        // copy value from safe(managed) structure to unsafe(ummanaged) structure
        Marshal.StructureToPtr(outputInformation, pAppOutput, false);

        pAppInput = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(int)));
        // The channel goes in as a 4-byte integer through the input pointer, while the ioctl
        // id itself is always buv(37).
        Marshal.WriteInt32(pAppInput, (int)channel);

        if (DiagnosticSession.Instance.DeviceId != uint.MaxValue)
        {
            // Call DLL's method passing pointer to safe(managed) structure
            rslt = (uint)PassThruLoader.Instance.ioctlFn.Invoke(DiagnosticSession.Instance.DeviceId, (uint)ConstantProvider.buv(37), pAppInput, pAppOutput);

            // convert safe(managed) structure BytePtr to string
            val = Marshal.PtrToStringAnsi(outputInformation.BytePtr);
        }

        // release pointer memory (pointerize), return memory to OS
        Marshal.FreeHGlobal(pAppOutput);
        Marshal.FreeHGlobal(pAppInput);

        // release Byte pointer memory, release memory addresses held by GCHandle
        pinnedBytes.Free();

        return rslt;
    }

    /// <summary>
    /// Same buffer setup as ReadHWDetails, but the SBYTE_ARRAY pointer goes in the input slot of
    /// the ioctl, the output slot is IntPtr.Zero and no channel value is sent.
    /// </summary>
    private static uint GetSerialNumberJ2534(out string val)
    {
        SBYTE_ARRAY outputInformation = default;

        byte[] msgBytes = new byte[ConstantProvider.buv(78)];

        outputInformation.NumOfBytes = (uint)ConstantProvider.buv(78);
        GCHandle pinnedBytes = GCHandle.Alloc(msgBytes, GCHandleType.Pinned);

        // This default text stays in val when no device is open, together with the buv(20) result.
        val = StringTable.bup(16778);
        IntPtr pAppOutput = IntPtr.Zero;

        uint rslt = (uint)ConstantProvider.buv(20);

        // Set byte pointer
        outputInformation.BytePtr = pinnedBytes.AddrOfPinnedObject();

        // make pointer to general structure with data
        pAppOutput = Marshal.AllocHGlobal(Marshal.SizeOf(outputInformation));

        // copy value from safe(managed) structure to unsafe(ummanaged) structure
        Marshal.StructureToPtr(outputInformation, pAppOutput, false);

        if (DiagnosticSession.Instance.DeviceId != uint.MaxValue)
        {
            // Call DLL's method passing pointer to safe(managed) structure
            rslt = (uint)PassThruLoader.Instance.ioctlFn.Invoke(DiagnosticSession.Instance.DeviceId, (uint)ConstantProvider.buv(37), pAppOutput, IntPtr.Zero);

            // convert safe(managed) structure BytePtr to string
            val = Marshal.PtrToStringAnsi(outputInformation.BytePtr);
        }

        // release pointer memory (pointerize), return memory to OS
        Marshal.FreeHGlobal(pAppOutput);

        // release Byte pointer memory, release memory addresses held by GCHandle
        pinnedBytes.Free();

        return rslt;
    }

    /// <summary>
    /// Reads firmware update or build text through ioctl buv(80), using the same pinned-buffer
    /// pattern as the serial calls. val stays empty when no device is open or when the driver
    /// returns the buv(30) code.
    /// </summary>
    internal static uint GetBuildInfo(out string val)
    {
        SBYTE_ARRAY outputInformation = default;

        byte[] fwUpdateInfo = new byte[ConstantProvider.buv(79)];

        outputInformation.NumOfBytes = (uint)ConstantProvider.buv(79);
        GCHandle pinnedBytes = GCHandle.Alloc(fwUpdateInfo, GCHandleType.Pinned);

        // Set byte pointer
        outputInformation.BytePtr = pinnedBytes.AddrOfPinnedObject();

        IntPtr pAppOutput = IntPtr.Zero;

        // make pointer to general structure with data
        pAppOutput = Marshal.AllocHGlobal(Marshal.SizeOf(outputInformation));

        // copy value from safe(managed) structure to unsafe(ummanaged) structure
        Marshal.StructureToPtr(outputInformation, pAppOutput, false);

        val = string.Empty;

        uint rslt;
        if (DiagnosticSession.Instance.DeviceId != uint.MaxValue)
        {
            // Call DLL's method passing pointer to safe(managed) structure
            rslt = (uint)PassThruLoader.Instance.ioctlFn.Invoke(DiagnosticSession.Instance.DeviceId, (uint)ConstantProvider.buv(80), pAppOutput, IntPtr.Zero);

            // For this result code the buffer is not read, so both handles are released here
            // before the early return.
            if ((int)rslt == ConstantProvider.buv(30))
            {
                Marshal.FreeHGlobal(pAppOutput);
                pinnedBytes.Free();
                return rslt;
            }

            // convert safe(managed) structure BytePtr to string
            val = Marshal.PtrToStringAnsi(outputInformation.BytePtr);
        }
        else
        {
            // No open device gives buv(20) without calling the driver.
            rslt = (uint)ConstantProvider.buv(20);
        }

        // release pointer memory (pointerize), return memory to OS
        Marshal.FreeHGlobal(pAppOutput);

        // release Byte pointer memory, release memory addresses held by GCHandle
        pinnedBytes.Free();

        return rslt;
    }

    #endregion

    #region Values

    /// <summary>
    /// Runs the value ioctl with code 3, which InvokeIoctl allows with only an open device and no
    /// channel.
    /// </summary>
    internal static J2534Result GetResultForValue(ref int? value)
    {
        return ExecuteWithValue(ref value, 3);
    }

    /// <summary>
    /// Uses the buv(81) code, which InvokeIoctl also allows without an open channel.
    /// </summary>
    internal static J2534Result GetResultForAlternateValue(ref int? value)
    {
        return ExecuteWithValue(ref value, (uint)ConstantProvider.buv(81));
    }

    /// <summary>
    /// Runs seven value ioctls in a fixed order and stops at the first whose result reports
    /// IsFaulted. The single value variable is overwritten by each call, and all results are
    /// discarded.
    /// </summary>
    internal static void CheckAllResults()
    {
        int? value = 0;

        if (ExecuteWithValue(ref value, (uint)ConstantProvider.buv(82)).IsFaulted)
        {
            return;
        }
        if (ExecuteWithValue(ref value, (uint)ConstantProvider.buv(83)).IsFaulted)
        {
            return;
        }
        if (ExecuteWithValue(ref value, (uint)ConstantProvider.buv(84)).IsFaulted)
        {
            return;
        }
        if (ExecuteWithValue(ref value, (uint)ConstantProvider.buv(85)).IsFaulted)
        {
            return;
        }
        if (ExecuteWithValue(ref value, (uint)ConstantProvider.buv(86)).IsFaulted)
        {
            return;
        }
        if (ExecuteWithValue(ref value, (uint)ConstantProvider.buv(87)).IsFaulted)
        {
            return;
        }
        ExecuteWithValue(ref value, (uint)ConstantProvider.buv(88));
    }

    /// <summary>
    /// Runs only the buv(84) code from the CheckAllResults sequence.
    /// </summary>
    internal static void ResetValue()
    {
        int? value = 0;
        ExecuteWithValue(ref value, (uint)ConstantProvider.buv(84));
    }

    /// <summary>
    /// Runs the first two codes of the CheckAllResults sequence without checking either result.
    /// </summary>
    internal static void ResetAllValues()
    {
        int? value = 0;
        ExecuteWithValue(ref value, (uint)ConstantProvider.buv(82));
        ExecuteWithValue(ref value, (uint)ConstantProvider.buv(83));
    }

    /// <summary>
    /// Reads the alternate value first. If it is 0, waits buv(13) milliseconds and then returns the
    /// primary value read, discarding the first result. Otherwise the alternate result is returned.
    /// </summary>
    internal static J2534Result WaitUntilReady(ref int? value)
    {
        value = 0;
        J2534Result result = GetResultForAlternateValue(ref value);
        int? current = value;
        if (current == 0)
        {
            Thread.Sleep(ConstantProvider.buv(13));
            return GetResultForValue(ref value);
        }
        return result;
    }

    /// <summary>
    /// Only the presence of value is checked. Its content is never sent to the driver, and on
    /// return it holds the 4-byte integer the ioctl wrote, or 0 if the ioctl did not succeed.
    /// </summary>
    internal static J2534Result ExecuteWithValue(ref int? value, uint code)
    {
        if (!value.HasValue)
        {
            // A null value gives the buv(89) status without opening a session or calling the
            // driver.
            return new J2534Result((uint)ConstantProvider.buv(89));
        }

        int readValue = 0;
        string message = string.Empty;
        // This makes sure a session exists before the ioctl. Failure throws with status 3 and no
        // extra text.
        if (DiagnosticSession.Instance.ExecuteRequestWithMessage(out message) != DT_Com_Result.DT_CR_SUCCESS)
        {
            throw new DADException
            {
                ComResult = (DT_Com_Result)3
            };
        }

        IntPtr pValue = Marshal.AllocHGlobal(4);
        // The block is zeroed first, so a driver that reports success without writing still yields
        // 0.
        Marshal.WriteInt32(pValue, 0);

        J2534Result result = new J2534Result(InvokeIoctl(code, IntPtr.Zero, pValue));
        if (result.ComResult == DT_Com_Result.DT_CR_SUCCESS)
        {
            readValue = Marshal.ReadInt32(pValue, 0);
        }

        Marshal.FreeHGlobal(pValue);
        value = readValue;
        return result;
    }

    /// <summary>
    /// Codes 3, buv(23) and buv(81) need only an open device and return buv(20) without one. Every
    /// other code also needs an open channel and returns 9 without one.
    /// </summary>
    private static uint InvokeIoctl(uint code, IntPtr input, IntPtr output)
    {
        if (code == 3 || (int)code == ConstantProvider.buv(23) || (int)code == ConstantProvider.buv(81))
        {
            if (DiagnosticSession.Instance.DeviceId == uint.MaxValue)
            {
                return (uint)ConstantProvider.buv(20);
            }
        }
        else if (DiagnosticSession.Instance.ChannelId == uint.MaxValue)
        {
            return 9;
        }

        uint rslt = (uint)PassThruLoader.Instance.ioctlFn.Invoke(DiagnosticSession.Instance.DeviceId, code, input, output);
        // Status 8 is passed through unchanged. Any other non-zero status becomes buv(35); for
        // example, a driver return of 5 is reported as buv(35), and 0 stays 0.
        if (rslt == 8)
        {
            return rslt;
        }
        return rslt != 0 ? (uint)ConstantProvider.buv(35) : 0u;
    }

    #endregion

    #region Device

    /// <summary>
    /// Opens a session, then sends ioctl buv(90) with no input or output. On success it waits
    /// buv(91) milliseconds before returning, and an unavailable adapter gives initialErrCode with
    /// a text.
    /// </summary>
    internal static J2534Result OpenDevice()
    {
        if (PassThruLoader.Instance.IsAvailable)
        {
            string message = string.Empty;
            DT_Com_Result result = DiagnosticSession.Instance.ExecuteRequestWithMessage(out message);
            if (result != DT_Com_Result.DT_CR_SUCCESS)
            {
                throw new DADException
                {
                    ComResult = result,
                    ExtraResultInfo = message
                };
            }

            uint rslt = (uint)PassThruLoader.Instance.ioctlFn.Invoke(DiagnosticSession.Instance.DeviceId, (uint)ConstantProvider.buv(90), IntPtr.Zero, IntPtr.Zero);
            if (rslt == 0)
            {
                Thread.Sleep(ConstantProvider.buv(91));
                return new J2534Result();
            }
            return new J2534Result(rslt, StringTable.bup(16992));
        }
        return new J2534Result(J2534Result.initialErrCode, StringTable.bup(17155));
    }

    /// <summary>
    /// Same pattern as OpenDevice with ioctl buv(43), but there is no wait after success.
    /// </summary>
    internal static J2534Result CloseDevice()
    {
        if (PassThruLoader.Instance.IsAvailable)
        {
            string message = string.Empty;
            DT_Com_Result result = DiagnosticSession.Instance.ExecuteRequestWithMessage(out message);
            if (result != DT_Com_Result.DT_CR_SUCCESS)
            {
                throw new DADException
                {
                    ComResult = result,
                    ExtraResultInfo = message
                };
            }

            uint rslt = (uint)PassThruLoader.Instance.ioctlFn.Invoke(DiagnosticSession.Instance.DeviceId, (uint)ConstantProvider.buv(43), IntPtr.Zero, IntPtr.Zero);
            if (rslt == 0)
            {
                return new J2534Result();
            }
            return new J2534Result(rslt, StringTable.bup(23779));
        }
        return new J2534Result(J2534Result.initialErrCode, StringTable.bup(23738));
    }

    #endregion

    #region Helper Functions

    /// <summary>
    /// Walks the tree depth first and removes only directories that have become empty. Files are
    /// never deleted, so a directory that holds files stays, and so do all its parents.
    /// </summary>
    internal static void DeleteDirectoryTree(string targetDir)
    {
        if (string.IsNullOrEmpty(targetDir))
        {
            throw new ArgumentException("The directory is null or empty", nameof(targetDir));
        }

        try
        {
            // Each subdirectory is handled first, so a parent can become empty only after its
            // children are removed.
            foreach (string dir in Directory.EnumerateDirectories(targetDir))
            {
                DeleteDirectoryTree(dir);
            }

            // delete the folder once it is empty
            if (!Directory.EnumerateFileSystemEntries(targetDir).Any())
            {
                // Access and not-found errors on the delete itself are ignored, and the directory
                // is then left in place.
                try
                {
                    Directory.Delete(targetDir);
                }
                catch (UnauthorizedAccessException)
                { }
                catch (DirectoryNotFoundException)
                { }
            }
        }
        catch (UnauthorizedAccessException)
        { }
    }

    #endregion

    #region Service

    /// <summary>
    /// Asks the service whether the installed API version is valid or current, and returns the
    /// parsed first field of the reply. An empty ApiVersion returns true without any request, and
    /// any exception is logged to a temp file and returns false.
    /// </summary>
    internal static bool CheckForUpdate(out DateTime? updatedData, out string exception)
    {
        updatedData = null;
        exception = null;
        if (AdapterSession.Instance.ApiVersion == string.Empty)
        {
            return true;
        }

        // A non-empty installPath is used as the service base address in place of the configured
        // BaseURI.
        string baseAddress = AdapterSession.Instance.installPath != string.Empty
            ? AdapterSession.Instance.installPath
            : Settings.Default.BaseURI;
        string action = StringTable.bup(23846);

        // GetProductCode gives 0 when no device or product code is known, and that 0 is still sent
        // as the last segment.
        var request = (HttpWebRequest)WebRequest.Create
            (new Uri(baseAddress
            + StringTable.bup(24264) + action
            + StringTable.bup(24264) + AdapterSession.Instance.SerialNumber
            + StringTable.bup(24264) + AdapterSession.Instance.ApiVersion
            + StringTable.bup(24264) + GetProductCode().Data.ToString()));
        request.AllowWriteStreamBuffering = false;

        // HttpWebRequest timeouts are in milliseconds, and the same limit applies to the
        // connection and to reading the stream.
        request.Timeout = ConstantProvider.buv(93);
        request.ReadWriteTimeout = ConstantProvider.buv(93);
        request.Method = "GET";
        request.Proxy = WebRequest.GetSystemWebProxy();
        try
        {
            var response = request.GetResponse();
            string responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
            response.Close();
            if (responseString == null)
            {
                return false;
            }

            // Split always gives at least one element, so split[0] exists. updatedData and
            // exception keep the null they got at the start on every path shown.
            string[] split = responseString.Split(new[] { (char)ConstantProvider.buv(94) }, StringSplitOptions.None);
            if (split.Length == 2)
            {
                if (split[1] == StringTable.bup(24308))
                {
                    updatedData = null;
                }
            }
            else if (split.Length == 3)
            {
                if (split[1] == StringTable.bup(24308))
                {
                    updatedData = null;
                }
                if (split[2] == string.Empty)
                {
                    exception = null;
                }
            }

            bool isValid = false;
            // A first field that does not parse as a boolean counts as false.
            if (!bool.TryParse(split[0], out isValid))
            {
                isValid = false;
            }
            return isValid;
        }
        catch (Exception ex)
        {
            // Each failure gets a new file named from the current tick count with a .jfg
            // extension, holding the message, the source and up to two inner exception messages
            // separated by semicolons.
            string tempPath = Path.Combine(Path.GetTempPath(), "oijsonoipmiug");

            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            using (StreamWriter streamWriter =
                new StreamWriter(File.Open(Path.Combine(tempPath, DateTime.Now.Ticks.ToString()) + ".jfg", FileMode.CreateNew)))
            {
                string exceptionStr = ex.Message + ";" + ex.Source + ";" + (ex.InnerException != null ? ex.InnerException.Message + ";" + (ex.InnerException.InnerException != null ? ex.InnerException.InnerException.Message : string.Empty) : string.Empty);
                streamWriter.Write(exceptionStr);
                streamWriter.Close();
            }
            return false;
        }
    }

    /// <summary>
    /// Reports a serial, time and response text to the service. It returns true only when the reply
    /// equals bup(20730), or when ApiVersion is empty and nothing is sent.
    /// </summary>
    internal static bool SendLogReport(string serialID, string time, string responseS)
    {
        if (AdapterSession.Instance.ApiVersion == string.Empty)
        {
            return true;
        }

        // The three fields are joined, encoded as UTF-8 and then Base64, and logged before
        // sending. The URL carries that text escaped, as Base64 may hold '/', '+' and '='.
        string value = serialID + StringTable.bup(22781) + time + StringTable.bup(22781) + responseS;
        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        DiagnosticLog.Instance.LogFunctionMessage((DiagnosticLog.FunctionPropertyTrace)ConstantProvider.buv(27), encoded);

        string baseAddress = AdapterSession.Instance.installPath != string.Empty
            ? AdapterSession.Instance.installPath
            : Settings.Default.BaseURI;
        string action = StringTable.bup(22656);

        var request = (HttpWebRequest)WebRequest.Create
            (new Uri(baseAddress
            + StringTable.bup(22322) + action
            + StringTable.bup(22322) + AdapterSession.Instance.SerialNumber
            + StringTable.bup(22322) + Uri.EscapeDataString(encoded)));
        request.AllowWriteStreamBuffering = false;

        // Uses its own timeout constant, buv(55), in milliseconds for both the connection and the
        // read.
        request.Timeout = ConstantProvider.buv(55);
        request.ReadWriteTimeout = ConstantProvider.buv(55);
        request.Method = "GET";
        request.Proxy = WebRequest.GetSystemWebProxy();
        try
        {
            var response = request.GetResponse();
            string responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
            response.Close();
            // Any other reply text returns false without logging.
            if (responseString == StringTable.bup(20730))
            {
                DiagnosticLog.Instance.LogMessage(StringTable.bup(20649), StringTable.bup(20661));
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            // Failures are written to the same temp folder and in the same file format as in
            // CheckForUpdate.
            string tempPath = Path.Combine(Path.GetTempPath(), "oijsonoipmiug");

            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            using (StreamWriter streamWriter =
                new StreamWriter(File.Open(Path.Combine(tempPath, DateTime.Now.Ticks.ToString()) + ".jfg", FileMode.CreateNew)))
            {
                string exceptionStr = ex.Message + ";" + ex.Source + ";" + (ex.InnerException != null ? ex.InnerException.Message + ";" + (ex.InnerException.InnerException != null ? ex.InnerException.InnerException.Message : string.Empty) : string.Empty);
                streamWriter.Write(exceptionStr);
                streamWriter.Close();
            }
            return false;
        }
    }

    /// <summary>
    /// Looks up the product entry for the selected driver name, creating one if none exists. A code
    /// of 0, or an unavailable adapter, gives Data 0 with the buv(20) status.
    /// </summary>
    internal static GenericResponse<int> GetProductCode()
    {
        if (PassThruLoader.Instance.IsAvailable)
        {
            int data = 0;
            ProductRegistry.ProductInfo entry = ProductRegistry.FindOrCreateProduct(PassThruLoader.Instance.SelectedDevice.driverName);
            if (entry.Code == 0)
            {
                return new GenericResponse<int>
                {
                    Data = data,
                    CommResult = (DT_Com_Result)ConstantProvider.buv(20)
                };
            }

            data = entry.Code;
            return new GenericResponse<int>
            {
                Data = data,
                CommResult = DT_Com_Result.DT_CR_SUCCESS
            };
        }

        return new GenericResponse<int>
        {
            Data = 0,
            CommResult = (DT_Com_Result)ConstantProvider.buv(20)
        };
    }

    #endregion

    #region Device Configuration

    /// <summary>
    /// commMode stays at -1 unless the ioctl succeeds. Only then is it set to the 4-byte integer
    /// the driver wrote.
    /// </summary>
    internal static J2534Result GetCommunicationMode(out DT_CommunicationMode commMode)
    {
        commMode = (DT_CommunicationMode)(-1);
        if (PassThruLoader.Instance.IsAvailable)
        {
            string message = string.Empty;
            DT_Com_Result commResult = DiagnosticSession.Instance.ExecuteRequestWithMessage(out message);

            if (commResult != DT_Com_Result.DT_CR_SUCCESS)
            {
                throw new DADException
                {
                    ComResult = commResult,
                    ExtraResultInfo = message
                };
            }

            byte[] data = new byte[4];
            // Four bytes are allocated, enough for the single Int32 read back on success. The
            // block is freed on both outcomes.
            IntPtr tempPtr = Marshal.AllocHGlobal(Marshal.SizeOf(data[0]) * data.Length);
            uint rslt = (uint)PassThruLoader.Instance.ioctlFn.Invoke(DiagnosticSession.Instance.DeviceId, (uint)ConstantProvider.buv(95), IntPtr.Zero, tempPtr);

            if (rslt == 0)
            {
                int mode = Marshal.ReadInt32(tempPtr, 0);
                commMode = (DT_CommunicationMode)mode;
                Marshal.FreeHGlobal(tempPtr);
                return new J2534Result();
            }

            Marshal.FreeHGlobal(tempPtr);
            // The error text includes the ioctl id, buv(95), as a number.
            return new J2534Result(rslt, StringTable.bup(21163) + ((uint)ConstantProvider.buv(95)).ToString() + StringTable.bup(21065));
        }
        return new J2534Result(J2534Result.initialErrCode, StringTable.bup(21080));
    }

    /// <summary>
    /// The flag value is used directly as the ioctl id. value stays uint.MaxValue unless the call
    /// returns 0, and then it holds the Int32 the driver wrote, read as unsigned.
    /// </summary>
    internal static J2534Result ReadDeviceConfig(ProtocolConstants.LookupTables.ControlFlags flag, out uint value)
    {
        string message;
        DT_Com_Result result;
        value = uint.MaxValue;
        if (PassThruLoader.Instance.IsAvailable)
        {
            message = string.Empty;
            if ((result = DiagnosticSession.Instance.ExecuteRequestWithMessage(out message)) != DT_Com_Result.DT_CR_SUCCESS)
            {
                throw new DADException
                {
                    ComResult = result,
                    ExtraResultInfo = message
                };
            }
            // Marshal.SizeOf(4) measures a boxed int, so this allocates 4 bytes, matching the
            // ReadInt32 below.
            nint pOutput = Marshal.AllocHGlobal(Marshal.SizeOf(4));
            uint rslt = (uint)PassThruLoader.Instance.ioctlFn.Invoke(DiagnosticSession.Instance.DeviceId, (uint)flag, IntPtr.Zero, pOutput);
            if (rslt == 0)
            {
                value = (uint)Marshal.ReadInt32(pOutput, 0);
                Marshal.FreeHGlobal(pOutput);
                return new J2534Result();
            }
            Marshal.FreeHGlobal(pOutput);
            return new J2534Result(rslt, "ERR: SetSampleRate(" + ((uint)flag).ToString() + ") failed.");
        }
        return new J2534Result(J2534Result.initialErrCode, "ERR: DLL not loaded.");
    }

    /// <summary>
    /// Sends the flag value as an ioctl id with no input or output. It throws if the session cannot
    /// be opened and returns initialErrCode when the adapter is unavailable.
    /// </summary>
    internal static J2534Result ResetDevice(ProtocolConstants.LookupTables.ControlFlags flag)
    {
        string message;
        DT_Com_Result result;
        if (PassThruLoader.Instance.IsAvailable)
        {
            message = string.Empty;
            if ((result = DiagnosticSession.Instance.ExecuteRequestWithMessage(out message)) != DT_Com_Result.DT_CR_SUCCESS)
            {
                throw new DADException
                {
                    ComResult = result,
                    ExtraResultInfo = message
                };
            }
            uint rslt = (uint)PassThruLoader.Instance.ioctlFn.Invoke(DiagnosticSession.Instance.DeviceId, (uint)flag, IntPtr.Zero, IntPtr.Zero);
            if (rslt == 0)
            {
                return new J2534Result();
            }
            return new J2534Result(rslt, "ERR: Get_IIM_OK( " + ((uint)flag).ToString() + ") failed.");
        }
        return new J2534Result(J2534Result.initialErrCode, "ERR: DLL not loaded.");
    }

    /// <summary>
    /// The result code is whatever the channel object returns, since this method only forwards the
    /// call.
    /// </summary>
    internal static uint SetConfigParameter(PassThruChannelBase channel, int parameter, uint value)
    {
        if (PassThruLoader.Instance.IsAvailable && channel != null)
        {
            // Sets the given configuration parameter to value on the given channel. Returns
            // FailedStatus when no device is available or the channel is null.
            return channel.SetConfigParameter(parameter, value);
        }
        return FailedStatus;
    }

    #endregion
}
