/*
 * Keeps a static FingerprintCtrl instance slot and a per-object initialised flag that starts
 * false.
 */
using ElroLio.IIMClean;

namespace FENLAVIA.DAD.Fingerprint
{
	public partial class FingerprintCtrl
	{
		private static FingerprintCtrl instance;
		private bool isInitialised = false;
		private bool IsInitialised
		{
			get { return isInitialised; }
			set { isInitialised = value; }
		}
	}
}
