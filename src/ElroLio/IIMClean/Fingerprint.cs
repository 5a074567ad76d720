namespace ElroLio.IIMClean
{
    /// <summary>
    /// Status of a fingerprint command; zero is success.
    /// </summary>
    public enum FingerprintResult
    {
        Success = 0,
        GeneralError,
        NoDevice = GeneralError
    }

    /// <summary>
    /// Fingerprint command codes, the same values as ProtocolConstants.PacketType and
    /// ProtocolConstants.CommandCode; the codes are cast from numbers. The range checks expect the
    /// first member to be the lowest code and the last the highest.
    /// </summary>
    public enum FingerprintCommand : uint
    {
        GetInfo = 1u,
        InitReader = GetInfo,
        DevCtrl_Poll = 65283u,
        selfTest = DevCtrl_Poll
    }

    public interface IFingerprintSupport
    {
    }

    public interface IFingerPrintCommandContainer
    {
        FingerprintCommand commReq { get; }
    }

    public interface IFingerPrintResultContainer
    {
    }

    /// <summary>
    /// A fingerprint command with its arguments.
    /// </summary>
    public class FingerPrintCommandContainer : IFingerPrintCommandContainer
    {
        public FingerprintCommand commReq { get; set; }
        public uint reqArg1 { get; set; }
        public uint reqArg2 { get; set; }
        public byte[] reqData { get; set; }
    }

    /// <summary>
    /// The outcome of a fingerprint command, with the request it answers.
    /// </summary>
    public class FingerPrintResultContainer : IFingerPrintResultContainer
    {
        public DT_Com_Result commRes { get; set; }
        public FingerprintResult fpRes { get; set; }
        public IFingerPrintCommandContainer origReq { get; set; }
        public byte[] resData { get; set; }
        public uint retVal1 { get; set; }
    }
}
