using DT.HDiag.MainFrame;

namespace FENLAVIA.DAD.DBHelper
{
    /// <summary>
    /// File names of the five logs that DiagnosticLog.SaveLogArchives writes before archiving them.
    /// </summary>
    internal static class Constants
    {
        internal const string ErrorLogName = "ErrorLog" + Util.LOG_EXTENSION;
        internal const string TraceLogName = "TraceLog" + Util.LOG_EXTENSION;
        internal const string AdapterLogName = "AdapterLog" + Util.LOG_EXTENSION;
        internal const string SerialDataLogName = "SerialDataLog" + Util.LOG_EXTENSION;
        internal const string PIDCalLogName = "PIDCalLog" + Util.LOG_EXTENSION;
    }
}
