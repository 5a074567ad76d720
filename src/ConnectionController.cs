/*
 * Finds, opens and closes a single pass-through device connection. All connection state, including
 * the device, channel and protocol ids and the flags, lives on J2534Session.Instance, and
 * uint.MaxValue marks a handle as not open. ExecuteQuery scans for devices matching the session's
 * product and tries OpenSession on each one in turn. It maps some failure details to specific
 * result codes and closes the session before moving to the next device. OpenSession loads a device
 * through InitializeDevice when needed and opens it only while DeviceId is unset, while
 * CloseSession and ReleaseChannel close their handles and reset them to uint.MaxValue.
 */
using System;
using System.Linq;

internal class ConnectionController
{
    /// <summary>
    /// Created on the first read of Instance and reused after that.
    /// </summary>
    private static ConnectionController instance;

    internal const int BufferSize = 512;

    internal const int SuccessCode = 241;

    internal const int RetryCount = 10;

    internal const int IdleCode = 0;

    internal const int ActiveCode = 1;

    /// <summary>
    /// Each of these properties is stored through the J2534Session property of the same name, so a
    /// write here is seen by every user of J2534Session.Instance.
    /// </summary>
    internal uint ChannelId
    {
        get
        {
            return J2534Session.Instance.ChannelId;
        }
        set
        {
            J2534Session.Instance.ChannelId = value;
        }
    }

    internal uint TxFlags
    {
        get
        {
            return J2534Session.Instance.TxFlags;
        }
        set
        {
            J2534Session.Instance.TxFlags = value;
        }
    }

    internal uint ProtocolId
    {
        get
        {
            return J2534Session.Instance.ProtocolId;
        }
        set
        {
            J2534Session.Instance.ProtocolId = value;
        }
    }

    internal uint ConnectFlags
    {
        get
        {
            return J2534Session.Instance.ConnectFlags;
        }
        set
        {
            J2534Session.Instance.ConnectFlags = value;
        }
    }

    /// <summary>
    /// Backed by J2534Session.DeviceId, the field OpenDevice fills by ref, so a successful open sets this handle
    /// directly.
    /// </summary>
    internal uint DeviceId
    {
        get
        {
            return J2534Session.Instance.DeviceId;
        }
        set
        {
            J2534Session.Instance.DeviceId = value;
        }
    }

    /// <summary>
    /// Marks the device, channel and protocol id as not open, so CloseSession and
    /// ReleaseChannel skip native calls until something is opened.
    /// </summary>
    internal ConnectionController()
    {
        DeviceId = uint.MaxValue;
        ChannelId = uint.MaxValue;
        ProtocolId = uint.MaxValue;
    }

    internal static ConnectionController Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new ConnectionController();
            }

            return instance;
        }
    }

    /// <summary>
    /// The channel is released first because CloseSession resets ChannelId to uint.MaxValue, after
    /// which ReleaseChannel would skip DisconnectChannel.
    /// </summary>
    internal void Shutdown()
    {
        Instance.ReleaseChannel();
        Instance.CloseSession();
    }

    /// <summary>
    /// Only the channel is disconnected, so the device stays open and a later OpenSession keeps the
    /// existing DeviceId.
    /// </summary>
    internal void ReleaseCurrent()
    {
        Instance.ReleaseChannel();
    }

    internal ElroLio.IIMClean.DT_Com_Result GetResult()
    {
        // When the session's product equals ConstantProvider.Next(49), the code
        // ConstantProvider.Next(32) is returned without touching any device, and otherwise
        // ExecuteQuery runs with the session's product and Text.
        if ((int)J2534Session.Instance.Product == ConstantProvider.Next(49))
        {
            return (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(32);
        }

        return ExecuteQuery(J2534Session.Instance.Product, J2534Session.Instance.Text, out _);
    }

    internal ElroLio.IIMClean.DT_Com_Result GetResultWithMessage(out string message)
    {
        if ((int)J2534Session.Instance.Product == ConstantProvider.Next(49))
        {
            // Same short-circuit as GetResult, but it also hands back a fixed string-table
            // message.
            message = StringTable.Lookup(20603);
            return (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(32);
        }

        return ExecuteQuery(J2534Session.Instance.Product, J2534Session.Instance.Text, out message);
    }

    internal ElroLio.IIMClean.DT_Com_Result ExecuteQuery(ElroLio.IIMClean.DT_Product product, string deviceName, out string message)
    {
        var result = new J2534ResultAdapter();
        ElroLio.IIMClean.DT_Com_Result comResult;
        message = string.Empty;

        // If a device is still selected while no device handle is open, CloseSession runs first,
        // which also unloads the library.
        if (DeviceId == uint.MaxValue)
        {
            if (PassThruSupport.Instance.CurrentDevice != null)
            {
                Instance.CloseSession();
            }
        }

        // Scanning and opening happen only when no device is selected, and otherwise the default
        // result is returned at once without checking the handle.
        if (PassThruSupport.Instance.CurrentDevice == null)
        {
            try
            {
                PassThruSupport.Instance.DeviceName = deviceName;

                // A non-default product limits the scan to that product's registry label, while
                // the default product scans with null.
                if (product != default(ElroLio.IIMClean.DT_Product))
                {
                    ProductRegistry.ProductInfo productInfo = ProductRegistry.FindProductById((int)product);
                    PassThruSupport.Instance.ScanDevices(new[] { productInfo.Label });
                }
                else
                {
                    PassThruSupport.Instance.ScanDevices(null);
                }

                // The first device that opens returns its result. Failures whose detail matches a
                // known text return early, and any other failure closes the session and moves on
                // to the next device.
                foreach (var item in PassThruSupport.Instance.Devices)
                {
                    PassThruSupport.Instance.SelectDevice(item);

                    result = Instance.OpenSession();
                    if (result.ErrCode != 0)
                    {
                        // Keeps the trimmed detail of the latest failure, so the caller sees the
                        // text of the last device that was tried.
                        message = result.Detail.Trim();
                    }
                    else
                    {
                        message = string.Empty;
                    }

                    if (result.ErrCode != 0)
                    {
                        // The checks run in this order and the first match wins. Only the first
                        // branch leaves DeviceName set, and the third returns the adapter's own
                        // ComResult instead of a fixed code.
                        if (result.Detail.StartsWith(StringTable.Lookup(20497)) || result.Detail.Contains(StringTable.Lookup(20911)))
                        {
                            DiagnosticLogger.Instance.SendWarningWithSeverity(StringTable.Lookup(20893), StringTable.Lookup(20845), true);
                            return (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(124);
                        }

                        if (result.Detail.StartsWith(StringTable.Lookup(21220)))
                        {
                            DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(21195), StringTable.Lookup(21209));
                            // DeviceName is set again from the deviceName argument on the next
                            // call.
                            PassThruSupport.Instance.DeviceName = string.Empty;
                            return (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(125);
                        }

                        if (result.Detail.StartsWith(StringTable.Lookup(21016)))
                        {
                            DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(21490), StringTable.Lookup(21350));
                            PassThruSupport.Instance.DeviceName = string.Empty;
                            return result.ComResult;
                        }

                        if (result.Detail.StartsWith(StringTable.Lookup(21647)) || result.Detail.StartsWith(StringTable.Lookup(21621)))
                        {
                            DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(21536), StringTable.Lookup(21956));
                            PassThruSupport.Instance.DeviceName = string.Empty;
                            return (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(126);
                        }

                        // Resets DeviceId and ChannelId so the next device in the loop gets a
                        // fresh open.
                        Instance.CloseSession();
                    }
                    else
                    {
                        // After a successful open with a default ComResult, InvokeWithPinnedBuffer
                        // supplies a file path, which is attached to the logger only when the call
                        // returns 0.
                        if (result.ComResult == default(ElroLio.IIMClean.DT_Com_Result))
                        {
                            var attachedFile = string.Empty;
                            if (DeviceBridge.InvokeWithPinnedBuffer(out attachedFile) == 0)
                            {
                                DiagnosticLogger.Instance.AddAttachedFile(attachedFile);
                            }
                        }

                        return result.ComResult;
                    }
                }

                // Reached when no device was found or every device failed, and only the notice
                // text tells the two cases apart. Both give ConstantProvider.Next(21).
                if (PassThruSupport.Instance.Devices.Count() == 0)
                {
                    DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(21806), StringTable.Lookup(22213));
                }
                else
                {
                    DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(21806), StringTable.Lookup(22520));
                }

                PassThruSupport.Instance.DeviceName = string.Empty;
                comResult = (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(21);
            }
            catch (InvalidProgramException programException)
            {
                DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(22924), StringTable.Lookup(22935) + programException.Message);
                comResult = (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(21);
            }
            catch (Exception ex)
            {
                // When the exception message starts with the matched text, the session is closed
                // and reopened once. A failed retry that does not throw falls through to
                // ConstantProvider.Next(21), and one that throws logs a notice first.
                if (ex.Message.StartsWith(StringTable.Lookup(22903)))
                {
                    try
                    {
                        Instance.CloseSession();

                        var retryResult = Instance.OpenSession();
                        if (retryResult.ErrCode == 0)
                        {
                            return retryResult.ComResult;
                        }
                    }
                    catch
                    {
                        DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(22853), StringTable.Lookup(22825) + ex.Message);
                        return (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(21);
                    }
                }

                comResult = (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(21);
            }
        }
        else
        {
            return default(ElroLio.IIMClean.DT_Com_Result);
        }

        return comResult;
    }

    /// <summary>
    /// Returns 0 when a device is already selected or the first scanned device was selected, and
    /// returns ConstantProvider.Next(21) when the scan finds nothing or throws. Unlike
    /// ExecuteQuery, it never tries any device after the first.
    /// </summary>
    private uint InitializeDevice()
    {
        ProductRegistry.ProductInfo productInfo;

        if (PassThruSupport.Instance.CurrentDevice == null)
        {
            try
            {
                if (J2534Session.Instance.Product == default(ElroLio.IIMClean.DT_Product))
                {
                    PassThruSupport.Instance.ScanDevices(null);
                }
                else
                {
                    productInfo = ProductRegistry.FindProductById((int)J2534Session.Instance.Product);
                    PassThruSupport.Instance.ScanDevices(new[] { productInfo.Label });
                }

                // Devices is checked for null here, before First is used.
                if (PassThruSupport.Instance.Devices != null && PassThruSupport.Instance.Devices.Count() > 0)
                {
                    PassThruSupport.Instance.SelectDevice(PassThruSupport.Instance.Devices.First());
                }
                else
                {
                    return (uint)ConstantProvider.Next(21);
                }
            }
            catch (InvalidProgramException programException)
            {
                DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(23549), StringTable.Lookup(23410) + programException.Message);
                return (uint)ConstantProvider.Next(21);
            }
            catch (Exception)
            {
                return (uint)ConstantProvider.Next(21);
            }
        }

        return 0;
    }

    internal J2534ResultAdapter OpenSession()
    {
        int nullIndex;

        // A nonzero result from InitializeDevice becomes an adapter with code
        // ConstantProvider.Next(87) and a fixed string-table detail.
        if (PassThruSupport.Instance.IsInitialized == false)
        {
            if (InitializeDevice() != 0)
            {
                return new J2534ResultAdapter((uint)ConstantProvider.Next(87), StringTable.Lookup(23623));
            }
        }

        // The device is opened only while DeviceId is unset, so calling this with an open device
        // returns a default adapter without reopening.
        if (DeviceId == uint.MaxValue)
        {
            // OpenDevice writes the new handle by ref into J2534Session.DeviceId, which this DeviceId reads.
            if (new J2534ResultAdapter((uint)PassThruSupport.Instance.OpenDevice(PassThruSupport.Instance.DeviceName, ref J2534Session.Instance.DeviceId)).ErrCode != 0)
            {
                // On failure the driver's last error text is returned as the detail. The buffer start
                // is passed by ref so native code fills the whole array.
                var buffer = new byte[ConstantProvider.Next(77)];
                PassThruSupport.Instance.PassThruGetLastError?.Invoke(ref buffer[0]);
                var errorText = string.Empty;
                try
                {
                    // Decoded with the system default encoding and cut at the first NUL. When
                    // there is no NUL, a fixed string-table text is removed instead.
                    errorText = System.Text.Encoding.Default.GetString(buffer);
                    nullIndex = errorText.IndexOf('\0');
                    if (nullIndex != -1)
                    {
                        errorText = System.Text.Encoding.Default.GetString(buffer).Substring(0, nullIndex);
                    }
                    else
                    {
                        errorText = System.Text.Encoding.Default.GetString(buffer).Replace(StringTable.Lookup(23611), string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    // If decoding throws, the exception message becomes the detail.
                    errorText = ex.Message;
                }

                // Marks the handle as not open again, whatever OpenDevice may have written through
                // the ref.
                DeviceId = uint.MaxValue;
                return new J2534ResultAdapter((uint)ConstantProvider.Next(87), errorText);
            }

            // After a successful open, Mode takes the product id data only when that lookup
            // returns the default result.
            var productId = DeviceBridge.GetProductId();
            if (productId.CommResult == default(ElroLio.IIMClean.DT_Com_Result))
            {
                J2534Session.Instance.Mode = productId.Data;
            }
            else
            {
                // J2534Session.RetryCount, not this class's RetryCount, is the fallback when the
                // product id lookup fails.
                J2534Session.Instance.Mode = J2534Session.RetryCount;
            }
        }

        return new J2534ResultAdapter();
    }

    internal void CloseSession()
    {
        // The native close happens only for an open handle, but both ids are reset and the library
        // is unloaded on every call. The channel is not disconnected, so ReleaseChannel must run
        // first when that matters.
        if (DeviceId != uint.MaxValue)
        {
            PassThruSupport.Instance.CloseDevice(DeviceId);
        }

        DeviceId = uint.MaxValue;
        ChannelId = uint.MaxValue;
        PassThruSupport.Instance.UnloadLibrary();
    }

    internal int ReleaseChannel()
    {
        // Returns DisconnectChannel's status, or 0 when no channel is open. ChannelId is reset
        // even when the status is nonzero.
        if (uint.MaxValue != ChannelId)
        {
            var status = PassThruSupport.Instance.DisconnectChannel(ChannelId);
            ChannelId = uint.MaxValue;
            return status;
        }

        return 0;
    }
}
