using System;
using System.Reflection;
using System.Windows.Forms;

internal static class AppEnvironment {
	internal const string SuffixX = "_x";
	internal const string IssueTitle = "Issues with download";
	internal const string DownloadTimeoutPrompt = "Downloading is take much longer than expected ( > 2 Minutes). Would you like to skip this download?\r\n" + "This can be due to an unstable internet connection; unavailable DNS servers, or other ISP related issues.\r\n" + " Abort: Cancels all software updates\r\n" + "Retry: Attempts again to download." + "Ignore: Cancels current download, but will attempt the next upgrade.";
	internal const string DownloadTimeoutInfo = "Downloading is take much longer than expected ( > 2 Minutes). Do you have an active internet connection?\r\n";
	internal const int PollIntervalMs = 1000;
	internal const uint MaxUInt = uint.MaxValue;
	internal const int DefaultLimit = 100;
	internal const int BufferSize = 512;
	internal const int RetryLimit = 200;
	internal const int MediumLimit = 150;
	internal const int SmallLimit = 150;
	internal const int StatusLimit = 241;
	internal const int TimeoutSeconds = 30;
	internal const int NoneValue = 0;
	internal const int OneValue = 1;
	internal const short ShortZero = 0;
	internal const int FlagMask = 4128;

	internal static uint Generation;

	internal static uint LastGeneration;

	internal static int RetryCount;

	internal static string GetAssemblyFolder()
	{
		return Assembly.GetExecutingAssembly().Location.Substring(ConstantProvider.Next(1), Assembly.GetExecutingAssembly().Location.LastIndexOf(StringTable.Lookup(19938)));
	}

	static AppEnvironment () {
		Generation = (uint)ConstantProvider.Next (1);
		LastGeneration = (uint)ConstantProvider.Next (1);
		RetryCount = ConstantProvider.Next (13);
	}

	internal enum StatusCode : uint {
		Unset = 0u,
		Started = 1u,
		Running = 2u,
		Paused = 3u,
		Stopped = 4u,
		Queued = 5u,
		Waiting = 6u,
		Failed = 7u,
		Cancelled = 8u,
		Completed = 9u,
		Retrying = 10u,
		Skipped = 11u,
		Deferred = 12u,
		Blocked = 13u,
		Throttled = 14u,
		Expired = 15u,
		Pending = 16u,
		Queued2 = 17u,
		Acknowledged = 18u,
		Verified = 19u,
		Installed = 20u,
		Removed = 21u,
		Upgraded = 22u,
		Rollback = 23u,
		Timeout = 24u,
		Aborted = 25u,
		Ignored = 26u,
		Ready = 100u,
		Connected = 101u,
		LargeFlag = 65536u,
		SmallFlag = 4u,
		Limit160 = 160u,
		Extended01 = 33558529u,
		Extended02 = 33558530u,
		Extended03 = 33558531u,
		Extended04 = 33558532u,
		Extended05 = 33558533u,
		Extended06 = 33558534u,
		Extended07 = 33558535u,
		Extended08 = 33558536u,
		Extended09 = 33558537u,
		Extended10 = 33558538u,
		Extended11 = 33558539u,
		Extended12 = 33558540u,
		Extended13 = 33558541u,
		Extended14 = 33558542u,
		Extended15 = 33558543u,
		Extended16 = 33558544u,
		Extended17 = 33558545u,
		Extended18 = 33558546u
	}

	internal enum ResultFlags : uint {
		Primary = 1u,
		Secondary = 16u
	}
}
