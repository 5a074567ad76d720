// Stand-in for the commercial Authenticode library (namespaces SBAuthenticode and SBUtils), which
// is not available here. It holds only what PassThruSupport.LoadDriver and
// PassThruLoader.LoadFunctionLibrary call. It reads no signatures: Open reports that it could not
// read one, so those callers take their "no valid signature" branch. No licence key is accepted.
namespace SBUtils
{
    public static class __Global
    {
        public static void SetLicenseKey(string key)
        {
        }
    }
}

namespace SBAuthenticode
{
    using System;

    public class TElAuthenticodeManager
    {
        public bool Open(string path)
        {
            return false;
        }

        public int SignatureCount
        {
            get { return 0; }
        }

        public TElAuthenticodeSignature get_Signatures(int index)
        {
            throw new ArgumentOutOfRangeException("index");
        }
    }

    public enum SignatureValidity
    {
    }

    public class SubjectName
    {
        public string CommonName { get; }
    }

    public class SigningCertificate
    {
        public SubjectName SubjectName { get; }
    }

    public class TElAuthenticodeSignature
    {
        public SigningCertificate SigningCertificate { get; }
        public TElAuthenticodeTimestamp Timestamp { get; }
        public SignatureValidity Validity { get; }
    }

    public class TElAuthenticodeTimestamp
    {
        public SigningCertificate SigningCertificate { get; }
        public SignatureValidity Validity { get; }
    }
}
