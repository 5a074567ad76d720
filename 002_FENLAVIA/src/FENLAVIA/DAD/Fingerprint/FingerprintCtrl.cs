using ElroLio.IIMClean;

namespace FENLAVIA.DAD.Fingerprint
{
	/// <summary>
	/// Entry point for reader commands; the reader gets one InitReader command before the first
	/// command forwarded through this instance.
	/// </summary>
	public class FingerprintCtrl
	{
		private static FingerprintCtrl instance;
		private bool isInitialised = false;

		public static FingerprintCtrl Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new FingerprintCtrl();
				}
				return instance;
			}
		}

		private bool IsInitialised
		{
			get { return isInitialised; }
			set { isInitialised = value; }
		}

		/// <summary>
		/// If the reader is not yet initialised, InitReader is sent first. A failed init returns
		/// its code without sending cmd, and rslt then holds the init result rather than one for
		/// cmd.
		/// </summary>
		public DT_Com_Result DeviceFingerprintCtrl(FingerPrintCommandContainer cmd, out FingerPrintResultContainer rslt)
		{
			rslt = null;

			try
			{
				//Initialize FingerPrint hardware on first use.
				if(!IsInitialised)
				{
					var InitCmd = new FingerPrintCommandContainer();
					InitCmd.commReq = FingerprintCommand.InitReader;
					InitCmd.reqArg1 = 0;
					rslt = (FingerPrintResultContainer)FingerprintControl(InitCmd);
					// Only success marks the reader initialised, so a failed init is tried again
					// on the next call.
					if(rslt.commRes == DT_Com_Result.Success)
					{
						IsInitialised = true;
					}
					else
					{
						return rslt.commRes;
					}
				}

				rslt = (FingerPrintResultContainer)FingerprintControl(cmd);
			}
			catch (DADException e)
			{
				// The returned code comes from the exception, while rslt.commRes says
				// LocalExceptionOccurred, so the two can differ.
				rslt = new FingerPrintResultContainer();
				rslt.commRes = DT_Com_Result.LocalExceptionOccurred;
				rslt.fpRes = FingerprintResult.NoDevice;
				rslt.origReq = cmd;
				return e.ComResult;
			}
			return rslt.commRes;
		}

		/// <summary>
		/// Checks run in order: null command, no connection, then command code outside
		/// InitReader..selfTest. Each failure returns a result without reaching the device.
		/// </summary>
		public IFingerPrintResultContainer FingerprintControl(IFingerPrintCommandContainer cmd)
		{
			FingerPrintResultContainer res = new FingerPrintResultContainer();
			res.origReq = cmd;

			if (cmd == null)
			{
				res.origReq = null;
				res.commRes = DT_Com_Result.ArgumentError;
				res.fpRes = FingerprintResult.NoDevice;
				res.resData = null;
				return res;
			}

			if(!PassThruLoader.Instance.IsConnected)
			{
				res.commRes = DT_Com_Result.LocalExceptionOccurred;
				res.fpRes = FingerprintResult.NoDevice;
				res.resData = null;
				return res;
			}
			
			//Check if fpCmdCode is valid
			if ((cmd.commReq < FingerprintCommand.InitReader) || (cmd.commReq > FingerprintCommand.selfTest))
			{
				res.commRes = DT_Com_Result.ArgumentError;
				res.fpRes = FingerprintResult.NoDevice;
				res.resData = null;
				return res;
			}

			//perform Fingerprint command
			res = PassThruLoader.Instance.ExecuteFingerprintCommand(ref cmd);
			return res;
		}
	}
}
