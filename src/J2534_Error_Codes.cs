/// <summary>
/// J2534 status codes as returned by the pass-through driver, numbered as in SAE J2534-1 v04.04.
/// ERR_INVALID_TIMESTAMP and ERR_INVALID_PARAMETER (used here) and ERR_SWCAN_HS_MSG (used by
/// J2534Err) are not in that table; they take the next free numbers, 0x1B to 0x1D, so that every
/// name has a value of its own.
/// </summary>
internal abstract class J2534_Error_Codes
{
    internal const uint STATUS_NOERROR = 0x00;
    internal const uint ERR_NOT_SUPPORTED = 0x01;
    internal const uint ERR_INVALID_PROTOCOL_ID = 0x03;
    internal const uint ERR_INVALID_FLAGS = 0x06;
    internal const uint ERR_FAILED = 0x07;
    internal const uint ERR_DEVICE_NOT_CONNECTED = 0x08;
    internal const uint ERR_TIMEOUT = 0x09;
    internal const uint ERR_INVALID_MSG = 0x0A;
    internal const uint ERR_INVALID_TIME_INTERVAL = 0x0B;
    internal const uint ERR_EXCEEDED_LIMIT = 0x0C;
    internal const uint ERR_INVALID_MSG_ID = 0x0D;
    internal const uint ERR_DEVICE_IN_USE = 0x0E;
    internal const uint ERR_INVALID_IOCTL_ID = 0x0F;
    internal const uint ERR_BUFFER_EMPTY = 0x10;
    internal const uint ERR_BUFFER_FULL = 0x11;
    internal const uint ERR_INVALID_DEVICE_ID = 0x1A;
    internal const uint ERR_INVALID_TIMESTAMP = 0x1B;
    internal const uint ERR_INVALID_PARAMETER = 0x1C;
    internal const uint ERR_SWCAN_HS_MSG = 0x1D;
}
