/*
 * Wraps one J2534 status code and its message, exposing whether the call faulted and translating
 * the code into a DT_Com_Result category. Every constructor chains to the (code, message) one,
 * which sets all properties. The parameterless form yields STATUS_NOERROR.
 */
using System.Collections.Generic;
using ElroLio.IIMClean;
using FENLAVIA.DAD.J2534.Objects;

internal partial class J2534Result : IJ2534Result
{
    private readonly List<uint> mErrCodes;

    /// <summary>
    /// The message defaults to empty, so LastError and ErrorDetail start empty rather than null.
    /// </summary>
    public J2534Result(uint code) : this(code, string.Empty) { }

    /// <summary>
    /// Success: STATUS_NOERROR with an empty message.
    /// </summary>
    public J2534Result() : this(J2534Err.STATUS_NOERROR) { }

    public J2534Result(uint code, string message)
    {
        // The list starts with exactly the one code passed in.
        mErrCodes = new List<uint> { code };
        ErrCode = code;
        LastError = message;
        ErrorDetail = message;
        // Any code but STATUS_NOERROR stops a sequence such as PassThruInterop.CheckAllResults.
        IsFaulted = code != J2534Err.STATUS_NOERROR;
    }

    internal static uint initialErrCode;

    internal static bool useLegacyMode;

    internal static bool logEnabled;

    /// <summary>
    /// Runs once before the type is first used, so these values hold until something reassigns the
    /// fields.
    /// </summary>
    static J2534Result()
    {
        initialErrCode = J2534Err.ERR_SWCAN_HS_MSG;
        useLegacyMode = false;
        logEnabled = true;
    }

    public uint ErrCode { get; private set; }

    public string LastError { get; private set; }

    public string ErrorDetail { get; private set; }

    public bool IsFaulted { get; private set; }

    public DT_Com_Result ComResult
    {
        get
        {
            // Several codes fold into one category, and any code not listed falls to
            // COMRESULT_FAILURE.
            switch (ErrCode) 
            {
                case J2534Err.STATUS_NOERROR:
                    return DT_Com_Result.COMRESULT_OK;
                case J2534Err.ERR_FAILED:
                    return DT_Com_Result.COMRESULT_CHECK_BATT_VOLT;
                case J2534Err.ERR_DEVICE_NOT_CONNECTED:
                    return DT_Com_Result.COMRESULT_NO_DEVICE;
                // This shares the battery-voltage category with ERR_FAILED.
                case J2534Err.ERR_SWCAN_HS_MSG:
                    return DT_Com_Result.COMRESULT_CHECK_BATT_VOLT;
                case J2534Err.ERR_NOT_SUPPORTED:
                case J2534Err.ERR_INVALID_IOCTL_ID:
                    return DT_Com_Result.COMRESULT_NOT_SUPPORTED;
                case J2534Err.ERR_DEVICE_IN_USE:
                    return DT_Com_Result.COMRESULT_DEVICE_IN_USE;
                case J2534Err.ERR_INVALID_MSG:
                case J2534Err.ERR_INVALID_TIME_INTERVAL:
                case J2534Err.ERR_EXCEEDED_LIMIT:
                case J2534Err.ERR_INVALID_MSG_ID:
                    return DT_Com_Result.COMRESULT_FAILURE;

                // Here ComResult and IsFaulted disagree. ERR_TIMEOUT gives IsFaulted true but
                // COMRESULT_OK, so a caller checking only ComResult treats a timeout or an empty
                // or full buffer as success.
                case J2534Err.ERR_TIMEOUT:
                case J2534Err.ERR_BUFFER_EMPTY:
                case J2534Err.ERR_BUFFER_FULL:
                    return DT_Com_Result.COMRESULT_OK;
                default:
                    return DT_Com_Result.COMRESULT_FAILURE;
            }    
        }
    }
}
