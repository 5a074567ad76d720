/*
 * Wraps a J2534 error code and message as an IJ2534Result. The constructor fixes the code, copies
 * the message into both LastError and Detail, and sets IsFatal. ComResult maps the code to a
 * DT_Com_Result on each read. Only no-error, invalid protocol and device-not-connected get their
 * own results, and every other code becomes Abort.
 */
using System.Collections.Generic;
using ElroLio.IIMClean;

partial class J2534ResultAdapter : IJ2534Result
{
    private readonly List<uint> PassThruErrors;

    public uint ErrCode { get; private set; }
    public string LastError { get; private set; }
    public string Detail { get; private set; }
    public bool IsFatal { get; private set; }
    public DT_Com_Result ComResult
    {
        get
        {
            switch (ErrCode)
            {
                case J2534_Error_Codes.STATUS_NOERROR:
                    {
                        return DT_Com_Result.OK;
                    }
                case J2534_Error_Codes.ERR_INVALID_PROTOCOL_ID:
                    {
                        return DT_Com_Result.InvalidProtocol;
                    }
                case J2534_Error_Codes.ERR_DEVICE_NOT_CONNECTED:
                    {
                        return DT_Com_Result.DeviceNotConnected;
                    }
                // These codes fall through to default, so they map to Abort exactly like any
                // unrecognised code.
                case J2534_Error_Codes.ERR_INVALID_TIMESTAMP:
                case J2534_Error_Codes.ERR_INVALID_FLAGS:
                case J2534_Error_Codes.ERR_INVALID_MSG:
                case J2534_Error_Codes.ERR_INVALID_DEVICE_ID:
                case J2534_Error_Codes.ERR_INVALID_PARAMETER:
                default:
                    {
                        return DT_Com_Result.Abort;
                    }
            }
        }
    }

    internal static uint DefaultError = (uint)ConstantProvider.Next(87);
    internal static bool ShowDetails = false;
    internal static bool EnableTracing = true;

    /// <summary>
    /// Same as passing an empty message, so LastError and Detail are both empty.
    /// </summary>
    public J2534ResultAdapter(uint errorcode)
        : this(errorcode, string.Empty)
    {

    }

    /// <summary>
    /// Success: STATUS_NOERROR with an empty message.
    /// </summary>
    public J2534ResultAdapter()
        : this(J2534_Error_Codes.STATUS_NOERROR)
    {

    }

    public J2534ResultAdapter(uint errorcode, string message)
    {
        // The list starts with the constructor's code as its only entry.
        PassThruErrors = new List<uint> { errorcode };
        ErrCode = errorcode;
        LastError = message;
        Detail = message;
        // Any code but STATUS_NOERROR stops a sequence such as DeviceBridge.CheckAllSlots.
        IsFatal = errorcode != J2534_Error_Codes.STATUS_NOERROR;
    }
}
