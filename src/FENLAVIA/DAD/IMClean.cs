using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ElroLio.AcyncPipes;
using ElroLio.IIMClean;
using FENLAVIA.DAD.Fingerprint;

namespace FENLAVIA.DAD
{
    /// <summary>
    /// represents the actual IM clean class - the version 
    /// should manage the DLL
    /// </summary>
    public class IMClean : DT_IDAD, IFingerprintSupport
    {
        /// <summary>
        /// These are the zero values of the device enums, with a few fixed codes, named for
        /// readability. -1 marks a communication mode that could not be read.
        /// </summary>
        private const DT_Com_Result NoError = 0;
        private const DT_Product NoProduct = 0;
        private const DT_SelfTests CommunicationsTest = 0;
        private const DT_SelfTestRes SelfTestPassed = 0;
        private const DT_SelfTestRes SelfTestFailed = (DT_SelfTestRes)1;
        private const DT_SelfTestRes SelfTestNotRun = (DT_SelfTestRes)2;
        private const FingerprintResult FingerprintSuccess = 0;
        private const DT_CommunicationMode UnknownCommunicationMode = (DT_CommunicationMode)(-1);

        /// <summary>
        /// input mode, raised to a minimum level when needed.
        /// </summary>
        private int _eInputMode;

        /// <summary>
        /// This is a list of known part numbers for imClean
        /// that the find the box routine will see.
        /// </summary>
        private IList<string> _knownIMcleanModels;

        /// <summary>
        /// folder where the communication server program is located.
        /// </summary>
        private string _sLocation;

        /// <summary>
        /// Name of the program that actually arbitrates comm with
        /// iMClean.
        /// </summary>
        private readonly string _comServerExe;

        /// <summary>
        /// the UI thread used to drive the arbitration window.
        /// it may be null if you didn't use that function or it's already
        /// been closed.
        /// </summary>
        private Thread createInfoThread;

        /// <summary>
        /// the window provided so we can create
        /// arbitration utility messages.
        /// </summary>
        private RandomizerForm _arbitrationUsageMessageProvider;

        /// <summary>
        /// passed to the channel when it reconnects.
        /// </summary>
        private bool _hasCommThreadShared;

        /// <summary>
        /// callback reading the enabled state from the window thread.
        /// </summary>
        private UiCallback _isEnabledCallback;

        /// <summary>
        /// callback reading the window values from the window thread.
        /// </summary>
        private UiCallback _valuesCallback;

        /// <summary>
        /// the active communication channel.
        /// </summary>
        private PassThruChannelBase _channel;

        /// <summary>
        /// voltage below which a notice is sent during initialization.
        /// </summary>
        private readonly decimal _minimumVoltage;

        /// <summary>
        /// character list for OBD data stream vin rejection.
        /// </summary>
        private readonly char[] _proscribedVinChars;

        /// <summary>
        /// this is the version of the IM Clean 
        /// API we are supporting
        /// </summary>
        private readonly int _iMCleanAPIVersion;

        private bool _commComProContainerProcessWasRunning;
        private bool _lastOpenFunctionSucceeded;
        private bool _lastDtOpenFunctionSucceeded;

        /// <summary>
        /// These flags record the outcome of the last server probe, server start and device open.
        /// Initialize depends on LastDTOpenFunctionSucceeded.
        /// </summary>
        private bool LastCommComProContainerProcessWasRunning
        {
            get => _commComProContainerProcessWasRunning;
            set => _commComProContainerProcessWasRunning = value;
        }

        private bool LastOpenFunctionSucceeded
        {
            get => _lastOpenFunctionSucceeded;
            set => _lastOpenFunctionSucceeded = value;
        }

        private bool LastDTOpenFunctionSucceeded
        {
            get => _lastDtOpenFunctionSucceeded;
            set => _lastDtOpenFunctionSucceeded = value;
        }

        /// <summary>
        /// The window callbacks read the window's state on its own thread; the proscribed
        /// characters are the letters a VIN never holds (I, O and Q).
        /// </summary>
        public IMClean()
        {
            _isEnabledCallback = new UiCallback(GetIsEnabled);
            _valuesCallback = new UiCallback(GetValues);
            _proscribedVinChars = new[] { 'I', 'O', 'Q' };
        }

        #region Public Methods

        #region Configuration

        /// <summary>
        /// Gets the port where IMClean is located on the computer
        /// </summary>
        public string Port
        {
            get
            {
                DiagnosticLogger.Instance.LogFunctionPropertyTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(20), (DiagnosticLogger.PropertyTrace)ConstantProvider.Next(1));

                // The port is a fixed table string, and the setter only writes a trace entry.
                return StringTable.Lookup(17157);
            }
            set
            {
                DiagnosticLogger.Instance.LogFunctionPropertyTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(20), (DiagnosticLogger.PropertyTrace)ConstantProvider.Next(3));
            }
        }

        /// <summary>
        /// Sets/Gets the maximum amount of time to wait for a communication response
        /// </summary>
        public int MaxWaitTime
        {
            get
            {
                DiagnosticLogger.Instance.LogPropertyValueTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(21), (DiagnosticLogger.PropertyTrace)ConstantProvider.Next(1), J2534Session.Instance.Timeout.ToString());

                return (int)J2534Session.Instance.Timeout;
            }
            set
            {
                // A negative value is cast to uint, which in the default unchecked context wraps
                // to a very large timeout. The getter casts it back to int.
                DiagnosticLogger.Instance.LogPropertyValueTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(21), (DiagnosticLogger.PropertyTrace)ConstantProvider.Next(3), ((uint)value).ToString());

                J2534Session.Instance.Timeout = (uint)value;
            }
        }

        /// <summary>
        /// Gets the protocol being used by the module
        /// </summary>
        public string OBDProtocol
        {
            get
            {
                DiagnosticLogger.Instance.LogPropertyValueTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(22), (DiagnosticLogger.PropertyTrace)ConstantProvider.Next(1), DeviceBridge.BuildDefaultLabel());

                return DeviceBridge.BuildDefaultLabel();
            }
        }

        /// <summary>
        /// Returns information about the serial protocol sent back and forth
        /// </summary>
        public string SerialDataLog
        {
            get
            {
                DiagnosticLogger.Instance.LogFunctionPropertyTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(23), (DiagnosticLogger.PropertyTrace)ConstantProvider.Next(1));

                return DiagnosticLogger.Instance.DataLog.ToString();
            }
            // Setting this appends to the data log instead of replacing it.
            private set
            {
                DiagnosticLogger.Instance.LogFunctionPropertyTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(23), (DiagnosticLogger.PropertyTrace)ConstantProvider.Next(3));

                DiagnosticLogger.Instance.DataLog.Append(value);
            }
        }

        /// <summary>
        /// Returns a log of all activities that have occurred
        /// </summary>
        public string VendorLog
        {
            get
            {
                DiagnosticLogger.Instance.LogFunctionPropertyTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(17), (DiagnosticLogger.PropertyTrace)ConstantProvider.Next(1));

                // The main log is rebuilt on every read, before it is returned.
                DiagnosticLogger.Instance.BuildMainLog();

                return DiagnosticLogger.Instance.MainLog.ToString();
            }
        }

        /// <summary>
        /// returns a buffer that contains trace information.
        /// </summary>
        public string TraceLog
        {
            get
            {
                DiagnosticLogger.Instance.LogFunctionPropertyTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(24), (DiagnosticLogger.PropertyTrace)ConstantProvider.Next(1));

                return DiagnosticLogger.Instance.BuildReportHeader(DiagnosticLogger.Instance.CommandLog2, StringTable.Lookup(18003), true);
            }
        }

        /// <summary>
        /// Returns a log of the commands sent over the communications channel
        /// </summary>
        public string CommandLog
        {
            get
            {
                DiagnosticLogger.Instance.LogFunctionPropertyTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(25), (DiagnosticLogger.PropertyTrace)ConstantProvider.Next(1));

                return DiagnosticLogger.Instance.BuildReportHeader(DiagnosticLogger.Instance.SummaryLog, StringTable.Lookup(17959), false);
            }
        }

        /// <summary>
        /// returns a var that contains the 
        /// virtual mode version that we will
        /// operate in.  use this to prevent incompatibilities
        /// with the actual version.
        /// </summary>
        public int IMCleanDriverVersion => _iMCleanAPIVersion;

        #endregion

        #region Open

        /// <summary>
        /// Opens the connection for J Factor.
        /// </summary>
        /// <returns>open response</returns>
        public DT_Com_Result Open()
        {
            // Text and Product are cleared here, and the overload called next sets them to the
            // same empty values.
            J2534Session.Instance.Text = string.Empty;
            J2534Session.Instance.Product = NoProduct;
            return Open(NoProduct, string.Empty);
        }

        /// <summary>
        /// this mode has been decommissioned.
        /// </summary>
        public DT_Com_Result Open(string Value)
        {
            throw new NotImplementedException("This mode has been decommissioned");
        }

        /// <summary>
        /// Opens the connection for J Factor.
        /// </summary>
        /// <param name="Product">the nominal value</param>
        /// <returns>opens the connection for J-Factor</returns>
        public DT_Com_Result Open(DT_Product Product)
        {
            return Open(Product, string.Empty);
        }

        /// <summary>
        /// Opens the connection for J Factor.
        /// </summary>
        /// <param name="Product">the nominal value</param>
        /// <param name="Name">the selected value</param>
        /// <returns>opens the connection for J-Factor</returns>
        public DT_Com_Result Open(DT_Product Product, string Name)
        {
            // Calling Open again drops any existing channel, so a second open always starts
            // without one.
            DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(26));

            if (_channel != null)
            {
                _channel.Reset();
                _channel = null;
            }

            // Mode, Text and Product are set before the connection check, so they keep these
            // values even when the check fails.
            J2534Session.Instance.Mode = J2534Session.RetryCount;
            J2534Session.Instance.Text = Name;
            J2534Session.Instance.Product = Product;

            var returnValue = ConnectionController.Instance.GetResult();

            if (returnValue != NoError)
            {
                LastDTOpenFunctionSucceeded = false;
                return returnValue;
            }

            string version = null;
            string region = null;
            string owner = null;
            string serialNum = null;

            // The identity is read only when no serial is cached in SerialNumber. GetFirmwareVersion
            // fills that cache, and after it this block is skipped, so version and region stay
            // null.
            if (string.IsNullOrEmpty(J2534Session.Instance.SerialNumber))
            {
                try
                {
                    if (DeviceBridge.ReadDeviceIdentity(out version, out region, out owner, out serialNum) != 0u)
                    {
                        LastDTOpenFunctionSucceeded = false;

                        DiagnosticLogger.Instance.SendNotice("IMClean", "IMClean-1158");

                        return (DT_Com_Result)ConstantProvider.Next(7);
                    }
                }
                catch (DADException)
                {
                    LastDTOpenFunctionSucceeded = false;

                    DiagnosticLogger.Instance.SendNotice("IMClean", "IMClean-1170");

                    return (DT_Com_Result)ConstantProvider.Next(7);
                }
            }

            if (J2534Session.Instance.IsValid)
            {
                // Null version and region become empty strings, because a cached SerialNumber means they
                // were never read.
                if (string.IsNullOrEmpty(version))
                {
                    version = string.Empty;
                }

                if (string.IsNullOrEmpty(region))
                {
                    region = string.Empty;
                }

                DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(27), StringTable.Lookup(18914));
                DeviceBridge.SendLogEntry(J2534Session.Instance.SerialNumber, version, region);
                DiagnosticLogger.Instance.LogStringMessage((DiagnosticLogger.ChannelKind)ConstantProvider.Next(6), (ProtocolConstants.StatusMapper.Phase)(uint)ConstantProvider.Next(20), StringTable.Lookup(18887));
            }

            if (J2534Session.Instance.HasAdmin)
            {
                // Always true at this point, because any failed result has already returned. The
                // window is started only for admin sessions.
                if (returnValue == NoError)
                {
                    ShowCommWindow();
                }
            }

            // This flag is the gate that Initialize checks.
            LastDTOpenFunctionSucceeded = true;

            DiagnosticLogger.Instance.LogFunctionMessageTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(26), returnValue.ToString());

            return returnValue;
        }

        #endregion

        #region Flashing

        /// <summary>
        /// this is the API function that is supposed to
        /// update the J-Factor with new ECU to VPT maps
        /// </summary>
        /// <param name="itemList">a potential list of lists of string then other int values to help the database convert stuff</param>
        /// <returns>the result of the update</returns>
        public DT_IGenericResponse<bool> UpdateVPT(object itemList)
        {
            // Any exception from the filter returns a failure code with false.
            try
            {
                return new GenericResponse<bool>
                {
                    CommResult = NoError,
                    Data = ProductRegistry.FilterByIds(itemList)
                };
            }
            catch (Exception)
            {
                return new GenericResponse<bool>
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(7),
                    Data = false
                };
            }
        }

        #endregion

        #region Devices

        /// <summary>
        /// Returns a list of devices based on the product
        /// </summary>
        /// <param name="Product">the product being evaluated</param>
        /// <returns>the devices that correspond to this product</returns>
        public DT_IGenericResponse<string[]> GetDevices(DT_Product Product)
        {
            DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(28), Product.ToString());

            DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(29), "Retrieve device list from generic device registry entry");

            var i = 0;
            var list = new List<string>();
            // Registry names come first, with all spaces removed, and finder manufacturers are
            // added after them. Duplicates between the two sources are kept.
            var result = BluetoothDeviceFinder.Instance.GetDeviceNames(Product);

            for (; i < result.Count; i += 1)
            {
                // hack to ensure all characters are removed
                result[i] = result[i].Replace(" ", string.Empty).Trim();

                DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(29), result[i]);
            }

            var parsedDeviceList = DeviceFinder.Instance.FindDevices(Product);
            var j = 0;

            DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(29), StringTable.Lookup(19936));

            for (; j < parsedDeviceList.Count; j += 1)
            {
                DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(29), parsedDeviceList[j].Manufacturer);
            }

            list.AddRange(result);

            foreach (var device in parsedDeviceList)
            {
                list.Add(device.Manufacturer);
            }

            DiagnosticLogger.Instance.LogFunctionMessageTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(28), "SUCCESS: " + Product);

            return new GenericResponse<string[]>
            {
                CommResult = NoError,
                Data = list.ToArray()
            };
        }

        /// <summary>
        /// Returns the list of devices without specifying a product
        /// </summary>
        /// <returns>all the devices</returns>
        public DT_IGenericResponse<string[]> GetDevices()
        {
            DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(28), "Reading the device registry table, product unspecified");

            return GetDevices(NoProduct);
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Returns all the products that are supported
        /// </summary>
        /// <returns>all the supported products</returns>
        public DT_IGenericResponse<DT_Product[]> GetSupportedProducts()
        {
            DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(30), "Reading the Product registry table");

            var list = new List<DT_Product>();
            var products = new StringBuilder();

            // The devices are scanned only when none are known. The selected product is cleared
            // during the scan and restored after it.
            if (PassThruSupport.Instance.Devices == null || PassThruSupport.Instance.Devices.Length == 0)
            {
                var currentProduct = J2534Session.Instance.Product;

                J2534Session.Instance.Product = NoProduct;
                PassThruSupport.Instance.ScanDevices(null);

                J2534Session.Instance.Product = currentProduct;
            }

            // If the list is still null after the scan, a failure with null data is returned. An
            // empty list returns success with an empty array.
            if (PassThruSupport.Instance.Devices != null)
            {
                var devices = PassThruSupport.Instance.Devices;

                for (var i = 0; i < devices.Length; i += 1)
                {
                    var product = ProductRegistry.FindOrCreateProduct(devices[i].Name);

                    list.Add((DT_Product)product.ProductId);

                    int productId = product.ProductId;
                    products.Append(productId.ToString() + ", ");
                }

                if (products.Length > 2)
                {
                    // remove the trailing ", "
                    products.Remove(products.Length - 2, 2);
                }
            }
            else
            {
                return new GenericResponse<DT_Product[]>
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(20),
                    Data = null
                };
            }

            DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(30), "SUCCESS: " +
                                                              products + "' returned");

            return new GenericResponse<DT_Product[]>
            {
                CommResult = NoError,
                Data = list.ToArray()
            };
        }

        /// <summary>
        /// Initializes the module with the protocols to attempt in order
        /// and the mask for the VIN.
        /// </summary>
        /// <param name="OBDProtocolAttemptOrder">a list of protocols/you can pass <b>null</b></param>
        /// <param name="VinMask">the mask for the VIN (set it to null for no mask)</param>
        /// <returns>the result of the initialization</returns>
        public DT_Com_Result Initialize(
            IList<string> OBDProtocolAttemptOrder,
            string VinMask)
        {
            DT_Com_Result returnValue;

            if (string.IsNullOrWhiteSpace(VinMask))
            {
                DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(1));
            }
            else
            {
                DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(1), StringTable.Lookup(20010) + VinMask);
            }

            if (OBDProtocolAttemptOrder != null &&
                OBDProtocolAttemptOrder.Count > 0)
            {
                DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(29), $"Protocols to attempt are defined as: ");
                for (var i = 0; i < OBDProtocolAttemptOrder.Count; i += 1)
                {
                    DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(29), string.Format(StringTable.Lookup(21462), OBDProtocolAttemptOrder[i]));
                }
            }

            // Open must have succeeded first. Close and DTClose clear the flag, so after either
            // one Initialize refuses until Open runs again.
            if (!LastDTOpenFunctionSucceeded)
            {
                return (DT_Com_Result)ConstantProvider.Next(21);
            }

            // The mask is stored before anything can fail, so it stays in the session even when no
            // channel connects.
            J2534Session.Instance.Serial = VinMask;

            // Any channel from an earlier Initialize is reset and dropped, so a failed attempt
            // here never leaves an old channel answering PID reads.
            if (_channel != null)
            {
                _channel.Reset();
                _channel = null;
            }

            // This failure returns without touching Locked, which keeps whatever the previous call
            // left in it.
            if (ConnectionController.Instance.GetResult() != NoError)
            {
                var failure = (DT_Com_Result)ConstantProvider.Next(7);
                DiagnosticLogger.Instance.LogFunctionMessageTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(1), failure.ToString());
                return (DT_Com_Result)ConstantProvider.Next(7);
            }

            // The pause comes before the voltage read, right after the connection check. A low
            // reading only raises a notice and never stops the initialization.
            Thread.Sleep(ConstantProvider.Next(31));

            if (GetVoltage().Data < _minimumVoltage)
            {
                DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(22763), StringTable.Lookup(22743));
            }

            try
            {
                // Locked is cleared before the attempts, so any exit from the try that does not
                // reach a connection leaves it false.
                J2534Session.Instance.Locked = false;

                if (OBDProtocolAttemptOrder != null &&
                    OBDProtocolAttemptOrder.Count > 0)
                {
                    J2534Session.Instance.Locked = ConnectProtocols(OBDProtocolAttemptOrder.ToArray(), VinMask);
                }
                else
                {
                    // IsExtended is on only while the built-in protocol lists are tried, and is
                    // turned off again right after.
                    J2534Session.Instance.IsExtended = true;

                    // The third-list choice needs a mask that reaches the minimum length and has
                    // one of the proscribed characters at a fixed position. A null, short or plain
                    // mask uses the secondary list.
                    if (VinMask != null &&
                        VinMask.Length >= ConstantProvider.Next(20) &&
                        _proscribedVinChars.Contains(VinMask[ConstantProvider.Next(32)]))
                    {
                        J2534Session.Instance.Locked = ConnectProtocols(ProductCatalog.TertiaryNames, VinMask);
                    }
                    else
                    {
                        J2534Session.Instance.Locked = ConnectProtocols(ProductCatalog.SecondaryNames, VinMask);
                    }

                    J2534Session.Instance.IsExtended = false;
                }

                // Locked holds the outcome of ConnectProtocols, so false here means no protocol
                // connected.
                if (!J2534Session.Instance.Locked)
                {
                    J2534Session.Instance.LoadResponse();

                    returnValue = (DT_Com_Result)ConstantProvider.Next(22);
                    DiagnosticLogger.Instance.LogFunctionMessageTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(1), returnValue.ToString());

                    return returnValue;
                }

                DiagnosticLogger.Instance.LogFunctionMessageTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(1), string.Concat(NoError.ToString(), StringTable.Lookup(23521), DeviceBridge.BuildDefaultLabel()));

                returnValue = NoError;
            }
            catch (DADException exception)
            {
                var failure = (DT_Com_Result)ConstantProvider.Next(7);
                DiagnosticLogger.Instance.LogFunctionMessageTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(1), string.Concat(failure.ToString(), StringTable.Lookup(23405), exception.Message, StringTable.Lookup(23311)));

                returnValue = exception.ComResult;
            }

            return returnValue;
        }

        #endregion

        #region Battery and Voltage

        /// <summary>
        /// Returns the battery voltage that is reported by the module
        /// </summary>
        /// <returns>the battery voltage</returns>
        public DT_IGenericResponse<decimal> GetVoltage()
        {
            DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(5));

            // This starts non-null on purpose. Only ReadValueWithRetry can turn it null, and a
            // null reading gets its own result code rather than a failure exception.
            int? measuredValue = 0;
            var retVal = new GenericResponse<decimal>();

            try
            {
                // The slots are checked before every reading. A DADException from the check or
                // from the read gives a zero voltage with the exception's code.
                DeviceBridge.CheckAllSlots();

                var res = DeviceBridge.ReadValueWithRetry(ref measuredValue);

                if (res.ComResult != NoError)
                {
                    retVal.CommResult = res.ComResult;
                    retVal.Data = decimal.Zero;

                    return retVal;
                }
            }
            catch (DADException exception)
            {
                retVal.CommResult = exception.ComResult;
                retVal.Data = decimal.Zero;

                return retVal;
            }

            // return a safe value instead of throwing an exception
            if (!measuredValue.HasValue)
            {
                retVal.CommResult = (DT_Com_Result)ConstantProvider.Next(8);
                retVal.Data = decimal.Zero;
            }
            else
            {
                retVal.CommResult = NoError;
                // Decimal division keeps the fractional part of the scaled reading. Every failure
                // path returns decimal.Zero, so callers must check CommResult rather than compare
                // the value with zero.
                retVal.Data = (decimal)measuredValue.Value / new decimal(ConstantProvider.Next(2));
            }

            DiagnosticLogger.Instance.LogDecimalResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(5), retVal);

            return retVal;
        }

        #endregion

        #region Identification

        /// <summary>
        /// Returns serial number of the connected module
        /// </summary>
        /// <returns>the serial number of the device.</returns>
        public DT_IGenericResponse<string> GetSerialNumber()
        {
            DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(9));

            var returnValue = new GenericResponse<string>
            {
                CommResult = NoError,
            };

            // Every exception type is caught here. Any failure returns the fixed placeholder text
            // together with a failure code rather than an empty serial.
            try
            {
                if (DeviceBridge.ReadDeviceIdentity(
                        out _,
                        out _,
                        out _,
                        out var finalSerialNumber) == 0u)
                {
                    returnValue.Data = finalSerialNumber;
                }
                else
                {
                    var ret = new GenericResponse<string>
                    {
                        CommResult = (DT_Com_Result)ConstantProvider.Next(7),
                        Data = StringTable.Lookup(24800)
                    };

                    DiagnosticLogger.Instance.LogStringResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(9), ret);

                    return ret;
                }
            }
            catch (Exception)
            {
                var ret = new GenericResponse<string>
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(7),
                    Data = StringTable.Lookup(24800)
                };

                DiagnosticLogger.Instance.LogStringResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(9), ret);

                return ret;
            }

            DiagnosticLogger.Instance.LogStringResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(9), returnValue);

            return returnValue;
        }

        #endregion

        #region Identification Code/Version

        /// <summary>
        /// returns the firmware version
        /// </summary>
        /// <returns>the firmware version</returns>
        public DT_IGenericResponse<string> GetFirmwareVersion()
        {
            DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(6));

            var returnValue = new GenericResponse<string>();

            string version;
            string region;
            string owner;
            string serial;

            // Only DADException is caught, so other exceptions from the identity read go to the
            // caller.
            try
            {
                if (DeviceBridge.ReadDeviceIdentity(
                        out version,
                        out region,
                        out owner,
                        out serial) != 0u)
                {
                    returnValue.CommResult = (DT_Com_Result)ConstantProvider.Next(7);
                    returnValue.Data = StringTable.Lookup(24654);

                    DiagnosticLogger.Instance.LogStringResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(9), returnValue);

                    return returnValue;
                }
            }
            catch (DADException exception)
            {
                if (exception != null)
                {
                    returnValue.CommResult = exception.ComResult;
                    returnValue.Data = string.Empty;
                }
                else
                {
                    returnValue.CommResult = (DT_Com_Result)ConstantProvider.Next(7);
                    returnValue.Data = string.Empty;
                }

                return returnValue;
            }

            // Spaces are removed from the serial. The cached identity is refreshed only when
            // something is left, and the NUL padding is trimmed from the other fields.
            serial = serial.Replace(" ", string.Empty);

            if (serial != string.Empty)
            {
                // update the cache with the actual values
                J2534Session.Instance.SerialNumber = serial;
                J2534Session.Instance.Key = version.Trim('\0');
                J2534Session.Instance.Owner = owner.Trim('\0');
                J2534Session.Instance.Region = region.Trim('\0');
            }

            // the version is on the line after the first line break
            var currentPosition = version.IndexOf("\r\n") + ConstantProvider.Next(7);
            var remainder = version.Substring(currentPosition);

            returnValue.Data = remainder.Substring(0, remainder.IndexOf("\r\n"));
            returnValue.CommResult = NoError;

            DiagnosticLogger.Instance.LogStringResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(6), returnValue);

            return returnValue;
        }

        /// <summary>
        /// Erases all logs from capture log memory
        /// </summary>
        public void ClearLogs()
        {
            DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(18));

            DiagnosticLogger.Instance.ResetSession();
        }

        /// <summary>
        /// Erases all activity from the CommandLog which
        /// are commands over the communications channel.
        /// </summary>
        public void ClearCommandLog()
        {
            DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(33));

            DiagnosticLogger.Instance.ResetSessionKeepingFiles();
        }

        #endregion

        #region IMClean Status

        /// <summary>
        /// performs a self-test.
        /// </summary>
        /// <returns>the status of the self-test.</returns>
        public DT_IGenericResponse<DT_SelfTestRes> SelfTest()
        {
            DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(34));

            GenericResponse<DT_SelfTestRes> response;
            var message = string.Empty;
            // Only one result code leads to the message checks and the retry below. Any other code
            // is final: zero passes, anything else fails, and CommResult is NoError either way.
            var code = (int)DeviceBridge.TryConnect(out message);

            if (code != ConstantProvider.Next(21))
            {
                response = new GenericResponse<DT_SelfTestRes>
                {
                    Data = code != 0 ? SelfTestFailed : SelfTestPassed,
                    CommResult = NoError
                };

                DiagnosticLogger.Instance.LogSelfTestResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(9), response);

                return response;
            }

            // These two message prefixes are reported as notices and returned at once without a
            // retry, because a session restart is not attempted for them.
            if (message.StartsWith("Internal error"))
            {
                DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(25035), StringTable.Lookup(24950));

                response = new GenericResponse<DT_SelfTestRes>
                {
                    Data = code != 0 ? SelfTestFailed : SelfTestPassed,
                    CommResult = NoError
                };

                DiagnosticLogger.Instance.LogSelfTestResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(9), response);

                return response;
            }

            if (message.StartsWith("Target driver"))
            {
                DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(25035), StringTable.Lookup(25254));

                response = new GenericResponse<DT_SelfTestRes>
                {
                    Data = code != 0 ? SelfTestFailed : SelfTestPassed,
                    CommResult = NoError
                };

                DiagnosticLogger.Instance.LogSelfTestResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(9), response);

                return response;
            }

            // restart the session and try again
            ConnectionController.Instance.CloseSession();

            if (_channel != null)
            {
                _channel.Reset();
                _channel = null;
            }

            // If the session cannot be reopened, the test counts as not run, not failed, and
            // CommResult carries the failure.
            if (ConnectionController.Instance.GetResultWithMessage(out message) != NoError)
            {
                response = new GenericResponse<DT_SelfTestRes>
                {
                    Data = SelfTestNotRun,
                    CommResult = (DT_Com_Result)ConstantProvider.Next(7)
                };

                DiagnosticLogger.Instance.LogSelfTestResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(9), response);

                return response;
            }

            code = (int)DeviceBridge.TryConnect(out message);

            if (message.StartsWith("Internal error"))
            {
                DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(25035), StringTable.Lookup(24950));
            }
            else if (message.StartsWith("Target driver"))
            {
                DiagnosticLogger.Instance.SendNotice(StringTable.Lookup(25035), StringTable.Lookup(25254));
            }

            return new GenericResponse<DT_SelfTestRes>
            {
                Data = code != 0 ? SelfTestFailed : SelfTestPassed,
                CommResult = NoError
            };
        }

        /// <summary>
        /// This will perform an extended powerup self-test.
        /// </summary>
        /// <param name="ErrorCode">The output string that has the failure message</param>
        /// <returns>0 if the test passed.</returns>
        public int ExtendedSelfTest(out string ErrorCode)
        {
            // A null response maps to the same code that the overload returns when the connection
            // check fails.
            var testResults = ExtendedSelfTest(CommunicationsTest, out ErrorCode);

            if (testResults != null)
            {
                return testResults.Data;
            }

            return ConstantProvider.Next(21);
        }

        /// <summary>
        /// This will perform an extended powerup self-test.
        /// </summary>
        /// <param name="testID">the test to try</param>
        /// <param name="ErrorCode">The output string that has the failure message</param>
        /// <returns>the result of the test, 0 if it passed.</returns>
        public DT_ISelfTestResponse<int> ExtendedSelfTest(DT_SelfTests testID, out string ErrorCode)
        {
            DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(35), StringTable.Lookup(25483) + testID);

            // The connection is checked first. If it fails, no command is sent and Data holds a
            // fixed code.
            var retValue = ConnectionController.Instance.GetResultWithMessage(out ErrorCode);

            if (retValue != NoError)
            {
                return new SelfTestResponse<int>
                {
                    CommResult = retValue,
                    Data = ConstantProvider.Next(21)
                };
            }

            var returnValue = 0;
            ProtocolConstants.EcuTables.Index[] commands = null;

            if (testID != CommunicationsTest)
            {
                // Test ids are counted from a base value. Ids two and three share one table, and
                // ids four to seven share another.
                switch ((int)testID - ConstantProvider.Next(36))
                {
                    case 0:
                        commands = ProtocolConstants.EcuTables.Table1;
                        break;

                    case 1:
                        commands = ProtocolConstants.EcuTables.Table2;
                        break;

                    case 2:
                    case 3:
                        commands = ProtocolConstants.EcuTables.Table3;
                        break;

                    case 4:
                    case 5:
                    case 6:
                    case 7:
                        commands = ProtocolConstants.EcuTables.Table4;
                        break;

                    default:
                        // An unknown id falls back to the plain communications test. One
                        // particular id does so without the warning trace.
                        if ((int)testID != ConstantProvider.Next(37))
                        {
                            DiagnosticLogger.Instance.LogFunctionMessageTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(35), StringTable.Lookup(25496) + testID + StringTable.Lookup(25441));
                        }

                        testID = CommunicationsTest;
                        returnValue = (int)DeviceBridge.TryConnect(out ErrorCode);
                        break;
                }
            }
            else
            {
                returnValue = (int)DeviceBridge.TryConnect(out ErrorCode);
            }

            // For table tests, the common commands always run first. The specific table runs only
            // if every common command returned zero, and the first nonzero code stops the run and
            // becomes the result.
            if (testID != CommunicationsTest)
            {
                var commonCommands = ProtocolConstants.EcuTables.Table5;

                for (var i = 0; i < commonCommands.Length; i += 1)
                {
                    returnValue = (int)DeviceBridge.ExecuteCommand((uint)commonCommands[i], out ErrorCode);

                    if (returnValue != 0)
                    {
                        // right away, get out and don't go further
                        break;
                    }
                }

                if (commands != null)
                {
                    if (returnValue == 0)
                    {
                        for (var i = 0; i < commands.Length; i += 1)
                        {
                            returnValue = (int)DeviceBridge.ExecuteCommand((uint)commands[i], out ErrorCode);

                            if (returnValue != 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // ErrorCode holds the message from the last command that ran, whether it succeeded or
            // failed.
            DiagnosticLogger.Instance.LogFunctionMessageTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(35), ErrorCode);

            return new SelfTestResponse<int>
            {
                CommResult = NoError,
                Data = returnValue,
                Result = ErrorCode
            };
        }

        /// <summary>
        /// This returns the result of the requested battery operation.
        /// </summary>
        /// <returns>The battery result</returns>
        public DT_IGenericResponse<int> BatteryStatus(DT_BatteryIOCtl command)
        {
            var retValue = new GenericResponse<int>();
            uint reading = 0;

            // Commands are counted from a base value. Cases zero to four read a value through
            // OpenChannel, each with its own flag set. Cases five and six close a channel and
            // leave Data at zero. Any other command returns a fixed error code.
            switch ((int)command - ConstantProvider.Next(38))
            {
                case 0:
                {
                    var res = DeviceBridge.OpenChannel((ProtocolConstants.EcuTables.FlagSet)ConstantProvider.Next(38), out reading);
                    retValue.CommResult = res.ComResult;

                    if (retValue.CommResult == NoError)
                    {
                        retValue.Data = (int)reading;
                    }

                    return retValue;
                }

                case 1:
                {
                    var res = DeviceBridge.OpenChannel((ProtocolConstants.EcuTables.FlagSet)ConstantProvider.Next(41), out reading);
                    retValue.CommResult = res.ComResult;

                    if (retValue.CommResult == NoError)
                    {
                        retValue.Data = (int)reading;
                    }

                    return retValue;
                }

                case 2:
                {
                    var res = DeviceBridge.OpenChannel((ProtocolConstants.EcuTables.FlagSet)ConstantProvider.Next(40), out reading);
                    retValue.CommResult = res.ComResult;

                    if (retValue.CommResult == NoError)
                    {
                        // This is integer division, so any remainder of the raw reading is
                        // dropped.
                        retValue.Data = (int)reading / ConstantProvider.Next(20);
                    }

                    return retValue;
                }

                case 3:
                {
                    var res = DeviceBridge.OpenChannel((ProtocolConstants.EcuTables.FlagSet)ConstantProvider.Next(39), out reading);
                    retValue.CommResult = res.ComResult;

                    if (retValue.CommResult == NoError)
                    {
                        retValue.Data = (int)reading;
                    }

                    return retValue;
                }

                case 4:
                {
                    var res = DeviceBridge.OpenChannel((ProtocolConstants.EcuTables.FlagSet)ConstantProvider.Next(42), out reading);
                    retValue.CommResult = res.ComResult;

                    if (retValue.CommResult == NoError)
                    {
                        retValue.Data = (int)reading;
                    }

                    return retValue;
                }

                case 5:
                {
                    var res = DeviceBridge.CloseChannel((ProtocolConstants.EcuTables.FlagSet)ConstantProvider.Next(38));
                    retValue.CommResult = res.ComResult;

                    return retValue;
                }

                case 6:
                {
                    var res = DeviceBridge.CloseChannel((ProtocolConstants.EcuTables.FlagSet)ConstantProvider.Next(43));
                    retValue.CommResult = res.ComResult;

                    return retValue;
                }

                default:
                    retValue.CommResult = (DT_Com_Result)ConstantProvider.Next(32);
                    retValue.Data = 0;

                    return retValue;
            }
        }

        #endregion

        #region 53's Functions

        /// <summary>
        /// Perform the actual power down of the imClean
        /// </summary>
        /// <returns>result of the query</returns>
        public DT_Com_Result PowerDownImclean()
        {
            DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(44));

            IJ2534Result result = DeviceBridge.StopDevice();

            if (result.ComResult == NoError)
            {
                if (_channel != null)
                {
                    _channel.Reset();
                    _channel = null;
                }
            }

            DiagnosticLogger.Instance.LogFunctionMessageTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(44), result.ComResult.ToString());

            return result.ComResult;
        }

        /// <summary>
        /// this hardware reboot is supposed to reset the
        /// processor back to the bootloader.
        /// </summary>
        /// <returns>The result of the reboot</returns>
        public DT_Com_Result RebootIMclean()
        {
            DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(45));

            IJ2534Result result = DeviceBridge.StartDevice();

            DiagnosticLogger.Instance.LogFunctionMessageTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(45), result.ComResult.ToString());

            return result.ComResult;
        }

        /// <summary>
        /// Returns the voltage measured at the diagnostic connector
        /// </summary>
        /// <returns>the voltage</returns>
        public DT_IGenericResponse<decimal> GetVoltageDLC()
        {
            DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(46));

            // This follows the same rules as GetVoltage, but reads through GetNextValue and uses
            // its own trace id.
            int? measuredValue = 0;
            var retVal = new GenericResponse<decimal>();

            try
            {
                DeviceBridge.CheckAllSlots();

                var res = DeviceBridge.GetNextValue(ref measuredValue);

                if (res.ComResult != NoError)
                {
                    retVal.CommResult = res.ComResult;
                    retVal.Data = decimal.Zero;

                    return retVal;
                }
            }
            catch (DADException exception)
            {
                retVal.CommResult = exception.ComResult;
                retVal.Data = decimal.Zero;

                return retVal;
            }

            // return a safe value instead of throwing an exception
            if (!measuredValue.HasValue)
            {
                retVal.CommResult = (DT_Com_Result)ConstantProvider.Next(8);
                retVal.Data = decimal.Zero;
            }
            else
            {
                retVal.CommResult = NoError;
                retVal.Data = (decimal)measuredValue.Value / new decimal(ConstantProvider.Next(2));
            }

            DiagnosticLogger.Instance.LogDecimalResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(46), retVal);

            return retVal;
        }

        #endregion

        #region Safeguard Requests

        /// <summary>
        /// This function gets the exact device type.
        /// </summary>
        /// <returns>the int representing the Device Type.</returns>
        public DT_IGenericResponse<int> GetDeviceType()
        {
            DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(47));

            var ret = DeviceBridge.GetProductId();

            DiagnosticLogger.Instance.LogFunctionMessageTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(47), ret.CommResult.ToString() + " with reading of " + ret.Data.ToString());

            return ret;
        }

        /// <summary>
        /// Returns the kind of communication mode in use.
        /// </summary>
        public DT_IGenericResponse<DT_CommunicationMode> GetCommunicationMode
        {
            get
            {
                DiagnosticLogger.Instance.LogFunctionPropertyTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(47), (DiagnosticLogger.PropertyTrace)ConstantProvider.Next(1));

                var ret = new GenericResponse<DT_CommunicationMode>();

                DT_CommunicationMode getter = default;

                // When the mode cannot be read, the product id is looked up and its reading is
                // thrown away. Data is then set to the -1 unknown mode while CommResult keeps the
                // failure.
                var result = DeviceBridge.GetCommunicationMode(out getter);

                ret.CommResult = result.ComResult;

                if (ret.CommResult == NoError)
                {
                    ret.Data = getter;
                }
                else
                {
                    DeviceBridge.GetProductId();

                    ret.Data = UnknownCommunicationMode;
                }

                DiagnosticLogger.Instance.LogPropertyValueTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(47), (DiagnosticLogger.PropertyTrace)ConstantProvider.Next(1), ret.Data.ToString());

                return ret;
            }
        }

        #endregion

        #region Multiple PIDs

        /// <summary>
        /// Read multiple PIDs, returning a single integer for each one
        /// </summary>
        /// <param name="mode">Mode of the request</param>
        /// <param name="pids">an immutable collection of index bytes for pids to read</param>
        /// <returns>A read on all programmed PIDs</returns>
        public DT_IMpr GetMultiplePIDs(byte mode, IList<byte> pids)
        {
            DiagnosticLogger.Instance.LogByteArgumentsTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(8), mode, pids, null);

            var returnValue = GetMultiplePIDs(mode, pids, new List<byte[]>());

            DiagnosticLogger.Instance.LogModuleResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(8), returnValue);

            return returnValue;
        }

        /// <summary>
        /// Read all PIDs in a given Mode, returning a single integer for each one
        /// </summary>
        /// <param name="mode">Mode of the request</param>
        /// <param name="pids">an immutable collection of index bytes for pids to read</param>
        /// <param name="ecus">an immutable list of ecu ids to talk to</param>
        /// <returns>A read on all programmed PIDs</returns>
        public DT_IMpr GetMultiplePIDs(byte mode, IList<byte> pids, IList<byte[]> ecus)
        {
            DiagnosticLogger.Instance.LogByteArgumentsTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(8), mode, pids, ecus);

            // Without a channel from a successful Initialize, no request is sent and Data is null.
            if (_channel == null)
            {
                DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(25988));

                return new EcuResultSource
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(21),
                    Data = null
                };
            }

            DT_IMpr returnValue;

            try
            {
                // MaxWaitTime is read through its property, so each request also writes a trace
                // entry.
                returnValue = _channel.MapMessageBytesPayloads(
                        mode,
                        pids,
                        ecus,
                        (uint)MaxWaitTime)
                    .BuildComResponse();
            }
            catch (FormatException exception)
            {
                DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(25901) + exception.Message);

                return new EcuResultSource
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(7)
                };
            }
            catch (ApplicationException exception)
            {
                DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(25901) + exception.Message);

                return new EcuResultSource
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(7)
                };
            }
            catch (Exception)
            {
                return new EcuResultSource
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(7)
                };
            }

            // Results are passed to the window only in admin sessions, and only while the window
            // exists. The window is created on its own thread, so right after Open it may still be
            // null.
            if (J2534Session.Instance.HasAdmin)
            {
                if (_arbitrationUsageMessageProvider != null)
                {
                    _arbitrationUsageMessageProvider.OnCommProgress((EcuResultSource)returnValue);
                }
            }

            DiagnosticLogger.Instance.LogModuleResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(8), returnValue);

            return returnValue;
        }

        /// <summary>
        /// Read a PID for a given mode
        /// </summary>
        /// <param name="mode">Mode of the request</param>
        /// <param name="pid">index byte for requested pid</param>
        /// <returns>The read of the pid</returns>
        public DT_IMpr GetModePID(byte mode, byte pid)
        {
            DiagnosticLogger.Instance.LogByteArrayArgumentsTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(7), mode, pid, null);

            // This has the same rules as the multi-PID read, but no ecu list or wait time is
            // passed to the channel.
            if (_channel == null)
            {
                DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(26528));

                return new EcuResultSource
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(21),
                    Data = null
                };
            }

            DT_IMpr returnValue;

            try
            {
                returnValue = _channel.MapMessage(
                        mode,
                        pid)
                    .BuildComResponse();
            }
            catch (FormatException exception)
            {
                DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(26477) + exception.Message);

                return new EcuResultSource
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(7)
                };
            }
            catch (Exception)
            {
                return new EcuResultSource
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(7)
                };
            }

            if (J2534Session.Instance.HasAdmin)
            {
                if (_arbitrationUsageMessageProvider != null)
                {
                    _arbitrationUsageMessageProvider.OnCommProgress((EcuResultSource)returnValue);
                }
            }

            DiagnosticLogger.Instance.LogModuleResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(7), returnValue);

            return returnValue;
        }

        /// <summary>
        /// Read a PID for a given mode
        /// </summary>
        /// <param name="mode">Mode of the request</param>
        /// <param name="pid">index byte for requested pids</param>
        /// <param name="ecus">index byte for requested ecus</param>
        /// <returns>The read of the  single pid</returns>
        public DT_IMpr GetModePID(byte mode, byte pid, IList<byte[]> ecus)
        {
            DiagnosticLogger.Instance.LogByteArrayArgumentsTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(7), mode, pid, ecus);

            if (_channel == null)
            {
                DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(26861));

                return new EcuResultSource
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(7),
                    Data = null
                };
            }

            DT_IMpr returnValue;

            try
            {
                returnValue = _channel.MapMessagePayloads(
                        mode,
                        pid,
                        ecus,
                        (uint)MaxWaitTime)
                    .BuildComResponse();
            }
            catch (FormatException exception)
            {
                DiagnosticLogger.Instance.AppendSessionLogLine(StringTable.Lookup(26795) + exception.Message);

                return new EcuResultSource
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(7)
                };
            }
            catch (Exception)
            {
                return new EcuResultSource
                {
                    CommResult = (DT_Com_Result)ConstantProvider.Next(7)
                };
            }

            if (J2534Session.Instance.HasAdmin)
            {
                if (_arbitrationUsageMessageProvider != null)
                {
                    _arbitrationUsageMessageProvider.OnCommProgress((EcuResultSource)returnValue);
                }
            }

            DiagnosticLogger.Instance.LogModuleResponseTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(7), returnValue);

            return returnValue;
        }

        #endregion

        #region Resets

        /// <summary>
        /// Resets the module, closing the channel
        /// </summary>
        /// <returns>if reset successfully</returns>
        public DT_IGenericResponse<bool> Reset()
        {
            return Reset(true);
        }

        /// <summary>
        /// Resets the module.
        /// </summary>
        /// <param name="CloseDevice">if true the channel is reset and released, else it is closed</param>
        /// <returns>the success of the request</returns>
        public DT_IGenericResponse<bool> Reset(bool CloseDevice)
        {
            DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(48), "got good reset cypher " + CloseDevice + "_");

            // With CloseDevice false, the channel is closed but kept in _channel, so later PID
            // reads still find a channel object. With true, it is reset and dropped.
            if (_channel != null)
            {
                if (CloseDevice)
                {
                    _channel.Reset();
                    _channel = null;
                }
                else
                {
                    _channel.Close();
                }
            }

            return J2534Session.Instance.LoadResponse();
        }

        #endregion

        #region Closes

        /// <summary>
        /// Closes the API and releases the session
        /// </summary>
        public void Close()
        {
            DiagnosticLogger.Instance.LogFunctionTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(3));

            // The window is shut before the channel and the session, so it receives no more
            // results during teardown.
            if (J2534Session.Instance.HasAdmin)
            {
                ShutdownArbitrationUtility();
            }

            if (_channel != null)
            {
                _channel.Reset();
                _channel = null;
            }

            ConnectionController.Instance.CloseSession();

            // reset global variables to prevent confusion, should prevent duplicate opens
            J2534Session.Instance.Text = string.Empty;
            J2534Session.Instance.Locked = false;
            J2534Session.Instance.Product = (DT_Product)ConstantProvider.Next(49);
            J2534Session.Instance.Serial = string.Empty;
            DiagnosticLogger.Instance.SaveAndArchiveLogs();
            LastDTOpenFunctionSucceeded = false;
            J2534Session.Instance.LoadResponse();
        }

        /// <summary>
        /// closes the device and unloads the pass-through library.
        /// </summary>
        public void DTClose()
        {
            // The firmware read happens while the device is still open, which refreshes the cached
            // serial, key, owner and region before teardown. Its result is not used.
            GetFirmwareVersion();

            if (J2534Session.Instance.HasAdmin)
            {
                ShutdownArbitrationUtility();
            }

            J2534Session.Instance.LoadResponse();
            ConnectionController.Instance.CloseSession();

            if (_channel != null)
            {
                _channel.Reset();
                _channel = null;
            }

            LastDTOpenFunctionSucceeded = false;
            // The pass-through library is unloaded last, after the session is closed and the
            // channel is reset.
            PassThruSupport.Instance.UnloadLibrary();
        }

        #endregion

        #endregion

        #region Fingerprint

        /// <summary>
        /// checks whether a fingerprint id is free.
        /// </summary>
        public DT_IGenericResponse<bool> Fingerprint_IsIDFree(int id, out bool isFree)
        {
            // A failed command reports the id as not free. A nonzero first return value means the
            // id is taken.
            isFree = false;

            var command = new FingerPrintCommandContainer();
            command.commReq = (FingerprintCommand)ConstantProvider.Next(58);
            command.reqArg1 = (uint)id;

            var result = new FingerPrintResultContainer();

            if (FingerprintCtrl.Instance.DeviceFingerprintCtrl(command, out result) != NoError)
            {
                return new GenericResponse<bool>((DT_Com_Result)ConstantProvider.Next(7), false);
            }

            if (result.retVal1 != 0u)
            {
                return new GenericResponse<bool>(NoError, false);
            }

            isFree = true;
            return new GenericResponse<bool>(NoError, isFree);
        }

        /// <summary>
        /// starts the enrollment of a fingerprint under the given id.
        /// </summary>
        public DT_IGenericResponse<IFingerPrintResultContainer> Fingerprint_StartEnroll(int id)
        {
            var command = new FingerPrintCommandContainer();
            command.reqArg1 = (uint)id;
            command.commReq = (FingerprintCommand)ConstantProvider.Next(59);

            var result = new FingerPrintResultContainer();

            return new GenericResponse<IFingerPrintResultContainer>(FingerprintCtrl.Instance.DeviceFingerprintCtrl(command, out result), result);
        }

        /// <summary>
        /// performs one enrollment step.
        /// </summary>
        public DT_IGenericResponse<IFingerPrintResultContainer> Fingerprint_TryEnroll(int whatStep, out FingerprintResult enrollResult)
        {
            enrollResult = FingerprintSuccess;

            var command = new FingerPrintCommandContainer();

            // Only steps one and two and one further step number choose a command. Any other step
            // sends the container with commReq left at its default.
            if (whatStep == 1)
            {
                command.commReq = (FingerprintCommand)ConstantProvider.Next(60);
            }
            else if (whatStep == 2)
            {
                command.commReq = (FingerprintCommand)ConstantProvider.Next(61);
            }
            else if (whatStep == ConstantProvider.Next(7))
            {
                command.commReq = (FingerprintCommand)ConstantProvider.Next(62);
            }

            var result = new FingerPrintResultContainer();
            var commResult = FingerprintCtrl.Instance.DeviceFingerprintCtrl(command, out result);

            // The enroll result is copied even when the command itself failed.
            enrollResult = result.fpRes;

            return new GenericResponse<IFingerPrintResultContainer>(commResult, result);
        }

        /// <summary>
        /// returns the first free fingerprint id, or -1 if none is free.
        /// </summary>
        public DT_IGenericResponse<int> Fingerprint_GetNextFreeID()
        {
            var isFree = false;
            var response = new GenericResponse<int>();

            // Ids are probed from zero up to a fixed limit, not including the limit. An id whose
            // command fails counts as taken, and the scan continues. If no id is free, Data is -1
            // with its own code.
            for (var id = 0; id < ConstantProvider.Next(63); id += 1)
            {
                var result = Fingerprint_IsIDFree(id, out isFree);

                if (isFree)
                {
                    response.CommResult = result.CommResult;
                    response.Data = id;
                    return response;
                }
            }

            response.CommResult = (DT_Com_Result)ConstantProvider.Next(56);
            response.Data = -1;

            return response;
        }

        /// <summary>
        /// deletes all enrolled fingerprints.
        /// </summary>
        public DT_IGenericResponse<IFingerPrintResultContainer> Fingerprint_DeleteAllIDs()
        {
            var command = new FingerPrintCommandContainer();
            command.commReq = (FingerprintCommand)ConstantProvider.Next(64);

            var result = new FingerPrintResultContainer();

            return new GenericResponse<IFingerPrintResultContainer>(FingerprintCtrl.Instance.DeviceFingerprintCtrl(command, out result), result);
        }

        /// <summary>
        /// checks whether a finger is on the reader.
        /// </summary>
        public DT_IGenericResponse<IFingerPrintResultContainer> Fingerprint_IsFingerPressed(out bool retbool)
        {
            retbool = false;

            var command = new FingerPrintCommandContainer();
            command.commReq = (FingerprintCommand)ConstantProvider.Next(65);

            var result = new FingerPrintResultContainer();
            var commResult = FingerprintCtrl.Instance.DeviceFingerprintCtrl(command, out result);

            // retbool is true only when the command succeeded and the reader reported a nonzero
            // value.
            if (commResult == NoError)
            {
                if (result.retVal1 != 0u)
                {
                    retbool = true;
                }
            }

            return new GenericResponse<IFingerPrintResultContainer>(commResult, result);
        }

        /// <summary>
        /// switches the reader light on or off.
        /// </summary>
        public DT_IGenericResponse<IFingerPrintResultContainer> Fingerprint_TryLEDControl(bool on)
        {
            var command = new FingerPrintCommandContainer();
            command.commReq = (FingerprintCommand)ConstantProvider.Next(66);

            if (on)
            {
                command.reqArg1 = 1u;
            }
            else
            {
                command.reqArg1 = 0u;
            }

            var result = new FingerPrintResultContainer();

            return new GenericResponse<IFingerPrintResultContainer>(FingerprintCtrl.Instance.DeviceFingerprintCtrl(command, out result), result);
        }

        /// <summary>
        /// captures a fingerprint, blinking the light when it succeeded.
        /// </summary>
        public DT_IGenericResponse<IFingerPrintResultContainer> Fingerprint_TryCaptureFingerprint(out FingerprintResult fpres)
        {
            fpres = FingerprintSuccess;

            var command = new FingerPrintCommandContainer();
            command.commReq = (FingerprintCommand)ConstantProvider.Next(67);
            command.reqArg1 = 1u;

            var result = new FingerPrintResultContainer();
            var commResult = FingerprintCtrl.Instance.DeviceFingerprintCtrl(command, out result);

            if (commResult == NoError)
            {
                // After a successful capture, the light goes off, stays off for a pause and comes
                // back on as a blink. The results of the light commands are ignored.
                if (result.fpRes == FingerprintSuccess)
                {
                    _ = Fingerprint_TryLEDControl(false).CommResult;
                    Thread.Sleep(ConstantProvider.Next(57));
                    _ = Fingerprint_TryLEDControl(true).CommResult;
                }
            }

            fpres = result.fpRes;

            return new GenericResponse<IFingerPrintResultContainer>(commResult, result);
        }

        /// <summary>
        /// identifies the captured fingerprint.
        /// </summary>
        public DT_IGenericResponse<IFingerPrintResultContainer> Fingerprint_TryIdentifyFingerprint(out bool isIDd)
        {
            isIDd = false;

            var command = new FingerPrintCommandContainer();
            command.commReq = (FingerprintCommand)ConstantProvider.Next(68);

            var result = new FingerPrintResultContainer();
            var commResult = FingerprintCtrl.Instance.DeviceFingerprintCtrl(command, out result);

            // isIDd follows the reader result alone, without checking whether the command
            // succeeded.
            if (result.fpRes == FingerprintSuccess)
            {
                isIDd = true;
            }

            return new GenericResponse<IFingerPrintResultContainer>(commResult, result);
        }

        /// <summary>
        /// opens the fingerprint reader.
        /// </summary>
        public DT_IGenericResponse<IFingerPrintResultContainer> Fingerprint_TryOpenFingerprintReader()
        {
            var command = new FingerPrintCommandContainer();
            command.commReq = (FingerprintCommand)ConstantProvider.Next(3);
            command.reqArg1 = 0u;

            var result = new FingerPrintResultContainer();

            return new GenericResponse<IFingerPrintResultContainer>(FingerprintCtrl.Instance.DeviceFingerprintCtrl(command, out result), result);
        }

        #endregion

        #region Private Methods

        private void EnsureMinimumInputMode()
        {
            // This only ever raises the input mode to the minimum and never lowers it.
            if (_eInputMode < ConstantProvider.Next(50))
            {
                _eInputMode = ConstantProvider.Next(50);
            }
        }

        /// <summary>
        /// tries the given protocols in order and keeps the first channel that connects.
        /// </summary>
        /// <param name="protocols">the list of protocols to try</param>
        /// <param name="vinMask">the mask for the vin</param>
        /// <returns>true if a channel was connected</returns>
        private bool ConnectProtocols(string[] protocols, string vinMask)
        {
            // The first protocol whose channel connects wins and stays in _channel. Each attempt
            // replaces _channel with a new instance, so after a false return it holds whichever
            // channel was tried last, or its earlier value if no prefix matched.
            var vinMatched = false;

            for (var i = 0; i < protocols.Length; i += 1)
            {
                var protocol = protocols[i];

                // Every entry must be at least as long as the prefix. A shorter one releases the
                // message handle and ends the whole search with a DADException, even if later
                // entries would have connected.
                if (protocol.Length < ConstantProvider.Next(8))
                {
                    ConnectionController.Instance.ReleaseChannel();

                    throw new DADException
                    {
                        ComResult = (DT_Com_Result)ConstantProvider.Next(48),
                        ExtraResultInfo = StringTable.Lookup(26949)
                    };
                }

                // Only the entry is upper-cased, so the table prefixes it is compared with have to
                // be stored in upper case.
                var prefix = protocol.Substring(0, ConstantProvider.Next(8)).ToUpper();

                if (prefix == StringTable.Lookup(26899))
                {
                    // The two characters right after the prefix choose between a session channel
                    // and a CAN driver for this family.
                    var useSession = protocol.Substring(ConstantProvider.Next(8), 2) == StringTable.Lookup(27288);

                    // The VIN mask is matched against the catalog patterns only until one matches.
                    // After that, every later entry with this prefix is skipped without a connect
                    // attempt. With an empty or blank mask, nothing is skipped.
                    if (!string.IsNullOrWhiteSpace(vinMask) && !vinMatched)
                    {
                        foreach (var pattern in ProductCatalog.CatalogNames)
                        {
                            if (Regex.IsMatch(vinMask, WildcardPattern.ToRegexPattern(pattern)))
                            {
                                DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(1), StringTable.Lookup(27287));
                                vinMatched = true;
                                break;
                            }
                        }
                    }

                    // A matched mask skips only this prefix family. The other prefixes in the list
                    // are still tried.
                    if (vinMatched)
                    {
                        continue;
                    }

                    if (useSession)
                    {
                        _channel = new PassThruSession();

                        if (_channel.TryConnect(false))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        _channel = new CanDriver();

                        if (_channel.TryConnect(true))
                        {
                            return true;
                        }
                    }
                }
                else if (prefix == StringTable.Lookup(27385))
                {
                    _channel = new PassThruChannel3();

                    if (_channel.TryConnect())
                    {
                        return true;
                    }
                }
                else if (prefix == StringTable.Lookup(27378))
                {
                    _channel = new PassThruChannel4();

                    if (_channel.TryConnect())
                    {
                        return true;
                    }
                }
                else if (prefix == StringTable.Lookup(27351))
                {
                    // Enabled is set before the connect attempt and cleared on failure, so a
                    // failed attempt never leaves it set for the entries that follow.
                    J2534Session.Instance.Enabled = true;
                    _channel = new ChannelSession();

                    if (_channel.TryConnect(true))
                    {
                        J2534Session.Instance.Enabled = true;
                        return true;
                    }

                    J2534Session.Instance.Enabled = false;
                }
                else if (prefix == StringTable.Lookup(27324))
                {
                    J2534Session.Instance.Enabled = false;
                    _channel = new ChannelSession();

                    if (_channel.TryConnect(false))
                    {
                        J2534Session.Instance.Enabled = false;
                        return true;
                    }
                }
                else if (prefix == StringTable.Lookup(27266))
                {
                    _channel = new Iso9141Channel();

                    if (_channel.TryConnect())
                    {
                        return true;
                    }
                }
                else if (prefix == StringTable.Lookup(27295))
                {
                    // The probe is a disconnect, not a connect. The LastError it leaves behind
                    // decides the next step: one code adopts the probe as the channel as is, and
                    // another starts two reconnect attempts. Any other outcome falls through to
                    // the next entry.
                    PassThruChannelBase probe = new Iso9141Channel();

                    if (probe.TryDisconnect())
                    {
                        if ((int)probe.LastError == ConstantProvider.Next(7))
                        {
                            _channel = probe;
                            return true;
                        }

                        if ((int)probe.LastError == ConstantProvider.Next(8))
                        {
                            J2534Session.Instance.Enabled = false;
                            _channel = new ChannelSession();

                            // The first retry passes _hasCommThreadShared along. If that fails, a
                            // pause and a slot pass come before a plain connect.
                            if (_channel.TryConnectWithFlags(false, _hasCommThreadShared))
                            {
                                J2534Session.Instance.Enabled = false;
                                return true;
                            }

                            Thread.Sleep(ConstantProvider.Next(55));

                            DeviceBridge.ProcessSlots();
                            J2534Session.Instance.Enabled = false;
                            _channel = new ChannelSession();

                            if (_channel.TryConnect(false))
                            {
                                J2534Session.Instance.Enabled = false;
                                return true;
                            }
                        }
                    }
                }
            }

            // Reached only when no entry connected. The message handle is released here, as it is
            // before the throw above.
            ConnectionController.Instance.ReleaseChannel();

            return false;
        }

        /// <summary>
        /// starts the communication server and waits until it answers.
        /// </summary>
        private bool StartComServer()
        {
            // Without a server folder, this fails at once and marks the last open as failed. A
            // thrown exception also returns false, but leaves that flag unchanged.
            if (string.IsNullOrEmpty(_sLocation))
            {
                LastOpenFunctionSucceeded = false;
                return false;
            }

            try
            {
                // WaitForInputIdle waits for the started process to finish starting up before the
                // pipe is polled.
                Process.Start(Path.Combine(_sLocation, _comServerExe)).WaitForInputIdle();

                var attempt = 0;

                // Each attempt waits through one full pipe probe, and a pause follows each failed
                // probe. LastOpenFunctionSucceeded is set to true only when a probe succeeds.
                while (attempt < ConstantProvider.Next(9))
                {
                    if (!IsComServerRunning())
                    {
                        Thread.Sleep(ConstantProvider.Next(56));
                        attempt += 1;
                        continue;
                    }

                    LastOpenFunctionSucceeded = true;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// checks whether the communication server answers on its pipe.
        /// </summary>
        private bool IsComServerRunning()
        {
            // The pipe client is disconnected and disposed on both exits. The result is also
            // stored in LastCommComProContainerProcessWasRunning.
            var client = new NamedPipeStreamClient(StringTable.Lookup(27901));
            var start = DateTime.Now;

            while (true)
            {
                var now = DateTime.Now;
                var elapsed = new TimeSpan(now.Ticks - start.Ticks);

                // The time limit is checked before each pause, so the probe lasts at most the
                // limit plus one pause.
                if (elapsed.TotalSeconds >= ConstantProvider.bvb(1))
                {
                    client.Disconnect();
                    client.Dispose();
                    LastCommComProContainerProcessWasRunning = false;
                    return false;
                }

                Thread.Sleep(ConstantProvider.Next(57));

                if (client.IsConnected)
                {
                    client.Disconnect();
                    client.Dispose();
                    LastCommComProContainerProcessWasRunning = true;
                    return true;
                }
            }
        }

        /// <summary>
        /// starts the thread that shows the communication window.
        /// </summary>
        private void ShowCommWindow()
        {
            // Only one window thread exists at a time. A form left behind without a thread is
            // closed through its own message loop before a new thread starts.
            if (createInfoThread == null)
            {
                if (_arbitrationUsageMessageProvider != null)
                {
                    _arbitrationUsageMessageProvider.Invoke(new MethodInvoker(CloseCommWindow));
                    _arbitrationUsageMessageProvider = null;
                }

                // The form is created inside RunCommWindow on the new thread, so
                // _arbitrationUsageMessageProvider stays null until that thread has run.
                createInfoThread = new Thread(RunCommWindow);
                createInfoThread.Start();
            }
        }

        /// <summary>
        /// closes the communication window and stops its thread.
        /// </summary>
        private void ShutdownArbitrationUtility()
        {
            if (createInfoThread != null)
            {
                if (_arbitrationUsageMessageProvider != null)
                {
                    // Invoke is called while the form may already be closing or have lost its
                    // handle, so errors from it are ignored and shutdown continues.
                    try
                    {
                        _arbitrationUsageMessageProvider.Invoke(new MethodInvoker(CloseCommWindow));
                    }
                    catch (Exception)
                    {
                    }

                    _arbitrationUsageMessageProvider = null;
                }

                createInfoThread.Abort();
                createInfoThread = null;
            }
        }

        /// <summary>
        /// This runs on the window thread through Invoke. ExitThread ends that thread's message
        /// loop, which lets Application.Run in RunCommWindow return.
        /// </summary>
        private void CloseCommWindow()
        {
            if (_arbitrationUsageMessageProvider != null)
            {
                _arbitrationUsageMessageProvider.Close();
                _arbitrationUsageMessageProvider = null;
            }

            Application.ExitThread();
        }

        private object GetIsEnabled()
        {
            // With no window, this returns false.
            if (_arbitrationUsageMessageProvider == null)
            {
                return false;
            }

            // When called from another thread, the read is run again on the window thread through
            // the stored callback.
            if (_arbitrationUsageMessageProvider.InvokeRequired)
            {
                return _arbitrationUsageMessageProvider.Invoke(_isEnabledCallback);
            }

            return _arbitrationUsageMessageProvider.IsEnabled;
        }

        private object GetValues()
        {
            // With no window, the values are an empty array. Otherwise they are exactly two bytes,
            // first value then second.
            if (_arbitrationUsageMessageProvider == null)
            {
                return new byte[0];
            }

            if (_arbitrationUsageMessageProvider.InvokeRequired)
            {
                return _arbitrationUsageMessageProvider.Invoke(_valuesCallback);
            }

            var values = new byte[2];
            values[0] = _arbitrationUsageMessageProvider.FirstValue;
            values[1] = _arbitrationUsageMessageProvider.SecondValue;
            return values;
        }

        private void RunCommWindow()
        {
            Application.Run(_arbitrationUsageMessageProvider = new RandomizerForm(this));
        }

        #endregion
    }
}
