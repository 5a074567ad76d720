using System.Collections.Generic;
using System.ServiceModel;
using ElroLio.IIMClean;

/// <summary>
/// Address and Data are read-only views over the byte lists. Writes must go through DataBytes and
/// AddressBytes.
/// </summary>
internal class EcuData : DT_IECUData
{
    #region Constructor and Destructor
    internal EcuData()
    {

        this.DataBytes = new List<byte>();
        this.AddressBytes = new List<byte>();
        this.PID = 0;
        // CommResult is not set here and starts at the enum's zero value.
        this.Mode = 0;
    }

    #endregion

    #region Public Members
    /// <summary>
    /// ToArray returns a new copy on every read, so changes to the returned array are not kept.
    /// </summary>
    public byte[] Address {
        get { return AddressBytes.ToArray(); }
    }

    public byte[] Data { 
        get { return DataBytes.ToArray(); } 
    }

    public byte Mode { get; set; }
    public byte PID { get; set; }
    public DT_Com_Result CommResult { get; set; }

    internal List<byte> DataBytes { get; set; }
    internal List<byte> AddressBytes { get; set; }
    #endregion
}
