using System;

namespace ElroLio.IIMClean
{
    /// <summary>
    /// Raised by the device layer; carries the result code and extra text about the failure.
    /// </summary>
    public class DADException : Exception
    {
        public DT_Com_Result ComResult { get; set; }
        public string ExtraResultInfo { get; set; }
    }
}
