using System.Collections.Generic;
using System.Threading.Tasks;
using FENLAVIA.DAD;

/// <summary>
/// Adds 0 when IsDtInstalled reports true, then 1 for IsDaInstalled; the list is empty when neither
/// does.
/// </summary>
internal class DiagnosticRunner
{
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
		IMClean iMClean = new IMClean();
		iMClean.Open();
		iMClean.Close();
	}

	internal void ResetIMClean()
	{
		IMClean iMClean = new IMClean();
		iMClean.Open();
		iMClean.Close();
	}

	internal bool IsReady;
	internal bool IsActive;
	internal string StatusText = "";
}
