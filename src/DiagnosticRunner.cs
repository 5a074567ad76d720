/*
 * Reports which install checks pass as a list of ids. It also opens and then closes an IMClean,
 * recording whether the open succeeded in IsReady and StatusText, with IsActive set to true while
 * that runs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ElroLio.IIMClean;
using FENLAVIA.DAD;

internal class DiagnosticRunner
{
	/// <summary>
	/// Adds 0 and then 1, in that order, for each check that passes; the list is empty when neither
	/// passes.
	/// </summary>
	internal List<int> CollectAvailableIds()
	{
		List<int> list = new List<int>();
		if (InstallChecks.IsDtInstalled())
		{
			list.Add(0);
		}
		if (InstallChecks.IsDaInstalled())
		{
			list.Add(1);
		}
		return list;
	}

	internal async Task RunAsync()
	{
		IsActive = true;
		IMClean iMClean = new IMClean();
		SetStatus(iMClean.Open());
		iMClean.Close();
		IsActive = false;
	}

	internal void ResetIMClean()
	{
		IsActive = true;
		IMClean iMClean = new IMClean();
		SetStatus(iMClean.Open());
		iMClean.Close();
		IsActive = false;
	}

	/// <summary>
	/// Only an exact Success result counts as ready; any other result sets the error text.
	/// </summary>
	private void SetStatus(DT_Com_Result result)
	{
		IsReady = result == DT_Com_Result.Success;
		StatusText = IsReady ? "device ready" : "error, unable to open device";
	}

	internal bool IsReady;
	internal bool IsActive;
	internal string StatusText = "";
}
