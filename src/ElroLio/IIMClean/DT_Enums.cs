namespace ElroLio.IIMClean
{
    /// <summary>
    /// Result of a driver call; zero is success. The two library copies name the same result
    /// differently, so each role carries both sets of names with one value. Only success is known
    /// to be zero; the other values are numbered in declaration order here.
    /// </summary>
    public enum DT_Com_Result
    {
        Success = 0,
        OK = Success,
        COMRESULT_OK = Success,
        DT_CR_SUCCESS = Success,
        // ERR_DEVICE_NOT_CONNECTED in both J2534 result adapters.
        DeviceNotConnected,
        COMRESULT_NO_DEVICE = DeviceNotConnected,
        // Any error code the J2534 result adapters do not list.
        Abort,
        COMRESULT_FAILURE = Abort,
        // Empty payload in EcuMapping.
        NotFound,
        NoResponse = NotFound,
        // Rejected fingerprint command, or a flagged EcuMapping.
        InvalidLength,
        ArgumentError = InvalidLength,
        // Fingerprint reader not reachable.
        PortInitIssue,
        LocalExceptionOccurred = PortInitIssue,
        InvalidProtocol,
        DeviceNotOpen,
        DeviceError,
        InvalidParameter,
        COMRESULT_CHECK_BATT_VOLT,
        COMRESULT_NOT_SUPPORTED,
        COMRESULT_DEVICE_IN_USE,
        NothingToDo,
        InitError,
        Error,
        Disconnected,
        OutOfRange
    }

    /// <summary>
    /// Adapter product. Zero is no product (the default, which scans every adapter); the other
    /// values are numbered in declaration order here, each with the names of both library copies.
    /// </summary>
    public enum DT_Product
    {
        None = 0,
        ALL,
        AutoDetect = ALL,
        Unknown,
        cdz = Unknown
    }

    /// <summary>
    /// Self-test outcome; the library uses it only through numeric values.
    /// </summary>
    public enum DT_SelfTestRes
    {
    }

    /// <summary>
    /// Self-test identifier; the library uses it only through numeric values.
    /// </summary>
    public enum DT_SelfTests
    {
    }

    /// <summary>
    /// Communication mode; signed, since -1 marks a mode that could not be read.
    /// </summary>
    public enum DT_CommunicationMode : int
    {
    }

    /// <summary>
    /// Battery I/O control command; the library uses it only through numeric values.
    /// </summary>
    public enum DT_BatteryIOCtl
    {
    }
}
