/*
 * Manages a J2534 pass-through adapter connection: loading and choosing a device, opening it, and
 * closing the device and its channel. Device, channel, protocol and flag values live on
 * AdapterSession.Instance, so every DiagnosticSession reads and writes the same state, with
 * uint.MaxValue marking a device or channel that is not open. ExecuteRequest and
 * ExecuteRequestWithMessage pass the current product and adapter name to ExecuteForProduct, which
 * loads matching devices and tries each through ReadDeviceData until one opens. ReadDeviceData
 * falls back to SelectDefaultDevice when the loader is not available. Fixed error texts on
 * ErrorMessages close the file.
 */
#nullable disable

using ElroLio.IIMClean;
using System;

internal class DiagnosticSession
{
    /// <summary>
    /// Backing field for Instance; it stays null until first access, so the constructor's reset of
    /// the shared ids runs when Instance is first read.
    /// </summary>
    private static DiagnosticSession instance;

    #region Declarations

    /// <summary>
    /// Byte length of the buffer that ReadDeviceData hands to getLastErrorFn to receive the
    /// adapter's last error text.
    /// </summary>
    internal const int BufferSize = 512;
    internal const int TesterAddress = 241;
    internal const int RetryLimit = 10;
    internal const int ResultNone = 0;
    internal const int ResultSuccess = 1;

    #endregion

    #region Properties

    /// <summary>
    /// Forwards to AdapterSession.Instance, so this handle is shared with everything else that
    /// reads that field; uint.MaxValue means no channel is connected.
    /// </summary>
    internal uint ChannelId
    {
        get
        {
            return AdapterSession.Instance.channelId;
        }

        set
        {
            AdapterSession.Instance.channelId = value;
        }
    }

    internal uint TxFlags
    {
        get
        {
            return AdapterSession.Instance.txFlags;
        }

        set
        {
            AdapterSession.Instance.txFlags = value;
        }
    }

    internal uint ProtocolId
    {
        get
        {
            return AdapterSession.Instance.protocolId;
        }

        set
        {
            AdapterSession.Instance.protocolId = value;
        }
    }

    internal uint ConnectFlags
    {
        get
        {
            return AdapterSession.Instance.connectFlags;
        }

        set
        {
            AdapterSession.Instance.connectFlags = value;
        }
    }

    /// <summary>
    /// uint.MaxValue means no device is open; ReadDeviceData opens a device only while DeviceId
    /// holds that value.
    /// </summary>
    internal uint DeviceId
    {
        get
        {
            return AdapterSession.Instance.deviceId;
        }

        set
        {
            AdapterSession.Instance.deviceId = value;
        }
    }

    #endregion

    #region - Constructors -
    /// <summary>
    /// Creating any instance sets the shared device id, channel id and protocol id to not open.
    /// TxFlags and ConnectFlags are left as they are.
    /// </summary>
    internal DiagnosticSession()
    {
        this.DeviceId = uint.MaxValue;
        this.ChannelId = uint.MaxValue;
        this.ProtocolId = uint.MaxValue;
    }
    #endregion

    #region - Accessors -

    #region - Instance -

    /// <summary>
    /// Creates the single session on first read and returns the same object afterwards.
    /// </summary>
    internal static DiagnosticSession Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new DiagnosticSession();
            }

            return instance;
        }
    }

    #endregion

    #endregion

    #region - Methods -

    #region - Public -

    /// <summary>
    /// ReleaseChannel must run before CloseSession, because CloseSession resets ChannelId
    /// without disconnecting the channel, and ReleaseChannel then skips it.
    /// </summary>
    internal void ShutdownSession()
    {
        DiagnosticSession.Instance.ReleaseChannel();
        DiagnosticSession.Instance.CloseSession();
    }

    /// <summary>
    /// Both calls write the same shared ChannelId. ReleaseChannel clears it only when a channel was
    /// connected, and the next line leaves it cleared in either case.
    /// </summary>
    internal void ResetChannel()
    {
        DiagnosticSession.Instance.ReleaseChannel();
        this.ChannelId = uint.MaxValue;
    }

    #region - PTDevice Management -

    #region - Adapter Level -
    // this differs from the one below it in that we need more info about the
    //  situation. so we have two methods here for ado() two different circumstances.
    internal DT_Com_Result ExecuteRequest()
    {
        // With no product configured there is nothing to connect, so the loader is not touched.
        if (AdapterSession.Instance.Product == DT_Product.None)
        {
            return DT_Com_Result.NothingToDo;
        }

        // The text reported by ExecuteForProduct is discarded here; ExecuteRequestWithMessage
        // returns it instead.
        string message = string.Empty;
        return this.ExecuteForProduct(AdapterSession.Instance.Product, AdapterSession.Instance.AdapterName, out message);
    }

    // this differs from the one below it in that we need more info about the
    //  situation. so we have two methods here for ado() two different circumstances.
    internal DT_Com_Result ExecuteRequestWithMessage(out string message)
    {
        if (AdapterSession.Instance.Product == DT_Product.None)
        {
            message = StringTable.bup(24144);
            return DT_Com_Result.NothingToDo;
        }

        return this.ExecuteForProduct(AdapterSession.Instance.Product, AdapterSession.Instance.AdapterName, out message);
    }

    /// <summary>
    /// Returns OK at once if the loader already has a selected device, without opening or checking
    /// it. Otherwise it loads devices and tries them in order, and message carries the trimmed
    /// error text of the last device tried.
    /// </summary>
    internal DT_Com_Result ExecuteForProduct(DT_Product product, string adapterName, out string message)
    {
        J2534Result response = default(J2534Result);
        DT_Com_Result result = default(DT_Com_Result);
        message = string.Empty;
        // A device is selected but no handle is open, so CloseSession clears the ids and unloads
        // the library bindings first.
        if (this.DeviceId == uint.MaxValue)
        {
            if (PassThruLoader.Instance.SelectedDevice != null)
            {
                DiagnosticSession.Instance.CloseSession();
            }
        }

        if (PassThruLoader.Instance.SelectedDevice == null)
        {
            try
            {
                PassThruLoader.Instance.DeviceName = adapterName;
                // A known product limits loading to the name registered for it; None loads without
                // a filter.
                if (product != DT_Product.None)
                {
                    ProductRegistry.ProductInfo entry = ProductRegistry.FindProductById((int)product);
                    PassThruLoader.Instance.LoadDevices(new string[] { entry.Name });
                }
                else
                {
                    PassThruLoader.Instance.LoadDevices(null);
                }

                DeviceEntry[] devices = PassThruLoader.Instance.Devices;
                // Example: with three devices, if the first fails with an unlisted error and the
                // second opens, the second's ComResult is returned and the third is never tried.
                for (int index = 0; index < devices.Length; index++)
                {
                    DeviceEntry device = devices[index];
                    PassThruLoader.Instance.SelectDevice(device);
                    response = DiagnosticSession.Instance.ReadDeviceData();
                    if (response.ErrCode != 0u)
                    {
                        message = response.ErrorDetail.Trim();
                    }
                    else
                    {
                        message = string.Empty;
                    }

                    // These error prefixes stop the search at once with a mapped result. The
                    // InitError case also raises a warning and keeps DeviceName, while the other
                    // cases clear it.
                    if (response.ErrCode != 0u)
                    {
                        if (response.ErrorDetail.StartsWith(StringTable.bup(24555)) || response.ErrorDetail.Contains(StringTable.bup(24463)))
                        {
                            DiagnosticLog.Instance.SendWarning(StringTable.bup(24488), StringTable.bup(24504), true);
                            result = DT_Com_Result.InitError;
                            return result;
                        }

                        if (response.ErrorDetail.StartsWith(StringTable.bup(22728)))
                        {
                            DiagnosticLog.Instance.LogMessage(StringTable.bup(22770), StringTable.bup(22626));
                            PassThruLoader.Instance.DeviceName = string.Empty;
                            result = DT_Com_Result.Error;
                            return result;
                        }

                        if (response.ErrorDetail.StartsWith(StringTable.bup(22947)))
                        {
                            DiagnosticLog.Instance.LogMessage(StringTable.bup(22853), StringTable.bup(22887));
                            result = response.ComResult;
                            PassThruLoader.Instance.DeviceName = string.Empty;
                            return result;
                        }

                        if (response.ErrorDetail.StartsWith(StringTable.bup(23169)) || response.ErrorDetail.StartsWith(StringTable.bup(23122)))
                        {
                            DiagnosticLog.Instance.LogMessage(StringTable.bup(23047), StringTable.bup(23529));
                            PassThruLoader.Instance.DeviceName = string.Empty;
                            result = DT_Com_Result.Disconnected;
                            return result;
                        }

                        // Any other error closes this attempt and moves on to the next device.
                        DiagnosticSession.Instance.CloseSession();
                        continue;
                    }

                    // Build info is fetched and registered with the log only when the device
                    // reports OK.
                    if (response.ComResult == DT_Com_Result.OK)
                    {
                        string buildInfo = string.Empty;
                        if (PassThruInterop.GetBuildInfo(out buildInfo) == 0u)
                        {
                            DiagnosticLog.Instance.RegisterFile(buildInfo);
                        }
                    }

                    // The first device that opens without error decides the result, even when its
                    // ComResult is not OK.
                    result = response.ComResult;
                    return result;
                }

                // Reached only when no device opened; the log text differs between an empty device
                // list and a list where every device failed.
                if (System.Linq.Enumerable.Count<DeviceEntry>(PassThruLoader.Instance.Devices) == 0)
                {
                    DiagnosticLog.Instance.LogMessage(StringTable.bup(23412), StringTable.bup(21953));
                }
                else
                {
                    DiagnosticLog.Instance.LogMessage(StringTable.bup(23412), StringTable.bup(22165));
                }

                PassThruLoader.Instance.DeviceName = string.Empty;
                result = DT_Com_Result.OutOfRange;
            }
            catch (InvalidProgramException programException)
            {
                DiagnosticLog.Instance.LogMessage(StringTable.bup(28239), StringTable.bup(28240) + programException.Message);
                result = DT_Com_Result.OutOfRange;
            }
            catch (Exception exception)
            {
                // For this one exception prefix the session is closed and opened once more. A
                // successful retry returns its ComResult, and a retry that throws is logged and
                // ends as OutOfRange.
                if (exception.Message.StartsWith(StringTable.bup(28272)))
                {
                    try
                    {
                        DiagnosticSession.Instance.CloseSession();
                        J2534Result retryResponse = DiagnosticSession.Instance.ReadDeviceData();
                        if (retryResponse.ErrCode == 0u)
                        {
                            result = retryResponse.ComResult;
                            return result;
                        }
                    }
                    catch
                    {
                        DiagnosticLog.Instance.LogMessage(StringTable.bup(28160), StringTable.bup(28204) + exception.Message);
                        result = DT_Com_Result.OutOfRange;
                        return result;
                    }
                }

                // A retry that returns an error, or an exception without that prefix, ends here as
                // OutOfRange.
                result = DT_Com_Result.OutOfRange;
            }
        }
        else
        {
            return DT_Com_Result.OK;
        }

        return result;
    }

    /// <summary>
    /// Returns a DT_Com_Result cast to uint. ReadDeviceData treats any nonzero value as failure, so
    /// success relies on OK casting to zero. If a device is already selected, nothing is loaded.
    /// </summary>
    private uint SelectDefaultDevice()
    {
        ProductRegistry.ProductInfo entry = default;
        if (PassThruLoader.Instance.SelectedDevice == null)
        {
            try
            {
                if (AdapterSession.Instance.Product != DT_Product.None)
                {
                    entry = ProductRegistry.FindProductById((int)AdapterSession.Instance.Product);
                    PassThruLoader.Instance.LoadDevices(new string[] { entry.Name });
                }
                else
                {
                    PassThruLoader.Instance.LoadDevices(null);
                }

                if (PassThruLoader.Instance.Devices != null && System.Linq.Enumerable.Count<DeviceEntry>(PassThruLoader.Instance.Devices) > 0)
                {
                    // Only the first loaded device is chosen; later devices are not tried here.
                    PassThruLoader.Instance.SelectDevice(PassThruLoader.Instance.Devices[0]);
                }
                else
                {
                    return (uint)DT_Com_Result.OutOfRange;
                }
            }
            catch (InvalidProgramException programException)
            {
                DiagnosticLog.Instance.LogMessage(StringTable.bup(26927), StringTable.bup(27344) + programException.Message);
                return (uint)DT_Com_Result.OutOfRange;
            }
            catch (Exception)
            {
                // Other exceptions are not logged; the caller only sees OutOfRange.
                return (uint)DT_Com_Result.OutOfRange;
            }
        }

        return (uint)DT_Com_Result.OK;
    }

    /// <summary>
    /// Opens the selected device only when DeviceId is not set, and returns an error result built
    /// from the adapter's own error text if that fails. If a device is already open, it returns a
    /// fresh result without calling the adapter.
    /// </summary>
    internal J2534Result ReadDeviceData()
    {
        int terminator = default;
        if (!PassThruLoader.Instance.IsAvailable)
        {
            if (this.SelectDefaultDevice() != 0u)
            {
                return new J2534Result((uint)ConstantProvider.buv(89), StringTable.bup(27237));
            }
        }

        if (this.DeviceId == uint.MaxValue)
        {
            // OpenDevice writes the new handle by ref straight into the field behind
            // DeviceId.
            if (new J2534Result((uint)PassThruLoader.Instance.OpenDevice(PassThruLoader.Instance.DeviceName, ref AdapterSession.Instance.deviceId)).ErrCode != 0u)
            {
                byte[] buffer = new byte[BufferSize];
                // getLastErrorFn writes the error bytes into the buffer through a reference to its
                // first element.
                PassThruLoader.Instance.getLastErrorFn(ref buffer[0]);
                string errorText = string.Empty;
                try
                {
                    errorText = System.Text.Encoding.Default.GetString(buffer);
                    // Example: if the buffer holds "abc" followed by zero bytes, IndexOf returns 3
                    // and Substring(0, 3) keeps "abc".
                    terminator = errorText.IndexOf('\0');
                    if (terminator == -1)
                    {
                        errorText = System.Text.Encoding.Default.GetString(buffer).Replace(StringTable.bup(27172), string.Empty);
                    }
                    else
                    {
                        errorText = System.Text.Encoding.Default.GetString(buffer).Substring(0, terminator);
                    }
                }
                catch (Exception exception)
                {
                    // A failure while decoding replaces the adapter text with the exception
                    // message, so the result always carries some text.
                    errorText = exception.Message;
                }

                // OpenDevice received the field by ref, so it is set back to not open here,
                // whatever the failed call left in it.
                this.DeviceId = uint.MaxValue;
                return new J2534Result((uint)ConstantProvider.buv(89), errorText);
            }

            // The product code is read only right after a fresh open, not when a device was
            // already open.
            GenericResponse<int> productCode = PassThruInterop.GetProductCode();
            if (productCode.CommResult == DT_Com_Result.OK)
            {
                AdapterSession.Instance.StatusCode = productCode.Data;
            }
            else
            {
                // If the product code cannot be read, the status code falls back to RetryCount.
                AdapterSession.Instance.StatusCode = AdapterSession.RetryCount;
            }
        }

        return new J2534Result();
    }

    /// <summary>
    /// Closes the device only if a handle is open. Both ids are reset and the library bindings
    /// unloaded in every case, so a later ReadDeviceData must open again.
    /// </summary>
    internal void CloseSession()
    {
        if (this.DeviceId != uint.MaxValue)
        {
            PassThruLoader.Instance.CloseDevice(this.DeviceId);
        }

        this.DeviceId = uint.MaxValue;
        this.ChannelId = uint.MaxValue;
        PassThruLoader.Instance.UnloadLibraryBindings();
    }

    /// <summary>
    /// Returns the status from DisconnectChannel, or 0 when no channel was connected. ChannelId is
    /// cleared even when the disconnect reports an error.
    /// </summary>
    internal int ReleaseChannel()
    {
        if (uint.MaxValue != this.ChannelId)
        {
            int status = PassThruLoader.Instance.DisconnectChannel(this.ChannelId);
            this.ChannelId = uint.MaxValue;
            return status;
        }

        return 0;
    }

    #endregion

    #endregion

    #endregion

    #endregion
}


internal partial class ErrorMessages
{
    /// <summary>
    /// The first and third messages end with ": ", so a value concatenated after them reads
    /// directly after the label.
    /// </summary>
    internal const string MultiModePidError = "[Error] Add2Mapping GetMultipleModePid Protocol Error: ";
    internal const string DataSizeBelowPidOffsetError = "[Error] Add2Mapping Datasize Less Than PIDDataOffset; Correct M/P. ";
    internal const string UndefinedPidError = "[Error] PID Undefined in the Database PID: ";
    public ErrorMessages()
    {
    }
}
