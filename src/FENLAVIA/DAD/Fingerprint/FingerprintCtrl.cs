/*
 * Sends fingerprint-reader commands to the pass-through device through one lazily created shared
 * instance. DeviceFingerprintCtrl probes the reader once with GetInfo and marks it ready only
 * after a Success; it then forwards the caller's command. FingerprintControl rejects null
 * commands, a closed device and out-of-range commands before handing the command to
 * PassThruSupport.ExecuteCommand. A failed probe leaves the ready flag false, so the next call
 * probes again.
 */
using System.ServiceModel;

using ElroLio.IIMClean;
using FENLAVIA.DAD.Common;
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.Console;
using System.Security.Cryptography;


namespace FENLAVIA.DAD.Fingerprint
{
    public partial class FingerprintCtrl
    {

        private static FingerprintCtrl minstance = null;
        private bool readerReady = false;

        private bool ReaderReady
        {
            get { return readerReady; }
            set { readerReady = value; }
        }
        /// <summary>
        /// Built on first access and reused afterwards, so every caller of Instance shares the same
        /// ready flag.
        /// </summary>
        public static FingerprintCtrl Instance
        {
            get
            {
                if (minstance == null)
                { minstance = new FingerprintCtrl(); }

                return minstance;
            }
        }

        public DT_Com_Result DeviceFingerprintCtrl(FingerPrintCommandContainer cmd, out FingerPrintResultContainer rslt)
        {
            // The out parameter must hold a value on every path, including the exception path
            // below.
            rslt = null;

            try
            {
                if (!ReaderReady)
                {
                    FingerPrintCommandContainer container = new FingerPrintCommandContainer();
                    container.reqArg1 = 0;
                    container.commReq = FingerprintCommand.GetInfo;
                    rslt = (FingerPrintResultContainer)this.FingerprintControl(container);

                    // When the probe fails, the caller's command is never sent, and rslt describes
                    // the GetInfo probe rather than cmd.
                    if (rslt.commRes != DT_Com_Result.Success)
                    {
                        return rslt.commRes;
                    }

                    ReaderReady = true;
                }

                rslt = (FingerPrintResultContainer)this.FingerprintControl(cmd);
                return rslt.commRes;
            }
            catch (DADException dadEx)
            {
                rslt = new FingerPrintResultContainer();
                rslt.commRes = DT_Com_Result.PortInitIssue;
                rslt.fpRes = FingerprintResult.GeneralError;
                rslt.origReq = cmd;
                return dadEx.ComResult;
            }
        }

        public IFingerPrintResultContainer FingerprintControl(IFingerPrintCommandContainer cmd)
        {
            FingerPrintResultContainer rslt = new FingerPrintResultContainer();
            rslt.origReq = cmd;

            // The single-pass loop lets each failed check break straight to the one return with
            // its error fields already set.
            do
            {
                if (cmd == null)
                {
                    rslt.origReq = null;
                    rslt.commRes = DT_Com_Result.InvalidLength;
                    rslt.fpRes = FingerprintResult.GeneralError;
                    rslt.resData = null;
                    break;
                }

                if (!PassThruSupport.Instance.IsDeviceOpen)
                {
                    rslt.resData = null;
                    rslt.commRes = DT_Com_Result.PortInitIssue;
                    rslt.fpRes = FingerprintResult.GeneralError;
                    break;
                }

                // This check relies on the numeric order of FingerprintCommand: any value below
                // GetInfo or above DevCtrl_Poll is rejected before it reaches the device.
                if ((cmd.commReq < FingerprintCommand.GetInfo) || (cmd.commReq > FingerprintCommand.DevCtrl_Poll))
                {
                    rslt.fpRes = FingerprintResult.GeneralError;
                    rslt.commRes = DT_Com_Result.InvalidLength;
                    rslt.resData = null;
                    break;
                }

                // The prepared result is replaced by whatever ExecuteCommand returns. cmd is
                // passed by ref, so that call can swap the reference.
                rslt = PassThruSupport.Instance.ExecuteCommand(ref cmd);
            }
            while (false);

            return rslt;

        }

    }


}
