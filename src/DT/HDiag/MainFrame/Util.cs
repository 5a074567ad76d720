using System;

namespace DT.HDiag.MainFrame
{
    internal static class Util
    {
        /// <summary>
        /// The machine-wide application data folder (ProgramData on Windows).
        /// </summary>
        internal static string GetProgramDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        internal const string LOG_EXTENSION = ".log";

        internal static string sys_NewLine => Environment.NewLine;
    }
}
