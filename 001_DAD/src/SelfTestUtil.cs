using System.ServiceModel;
using ElroLio.IIMClean;

internal class GenericResponse<T0> : DT_IGenericResponse<T0>
{
    #region Constructor/Destructor
    /// <summary>
    /// Leaves CommResult at the enum's zero value and Data at default(T0).
    /// </summary>
    public GenericResponse()
    {
    }

    public GenericResponse(DT_Com_Result resp, T0 data)
    {
        this.CommResult = resp;
        this.Data = data;
    }
    #endregion

    #region Public Members

    public DT_Com_Result CommResult { get; set; }
    public T0 Data { get; set; }

    #endregion
}



/// <summary>
/// Like GenericResponse, but also carries the self-check text in Result.
/// </summary>
internal class SelfTestResponse<T0> : DT_ISelfTestResponse<T0>
{

    /// <summary>
    /// CommResult stays at the enum's zero value, and Data and Result stay at their defaults.
    /// </summary>
    public SelfTestResponse()
    {
    }

    public SelfTestResponse(DT_Com_Result resp, T0 data, string SelfCheck)
    {
        this.CommResult = resp;
        this.Data = data;
        this.Result = SelfCheck;
    }

    #region Public Properties
    public DT_Com_Result CommResult { get; set; }
    public T0 Data { get; set; }
    public string Result { get; set; }
    #endregion
}
