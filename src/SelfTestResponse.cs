/*
 * Carries a DT_Com_Result, a payload of type T and a result string; the three-argument constructor
 * sets all of them through the properties, while the empty one leaves Data at default(T) and
 * Result null.
 */
using ElroLio.IIMClean;

internal class SelfTestResponse<T> : DT_ISelfTestResponse<T>
{
  private DT_Com_Result commResult;

  private T data;

  private string result;

  public DT_Com_Result CommResult
  {
    get
    {
      return this.commResult;
    }
    set
    {
      this.commResult = value;
    }
  }

  public T Data
  {
    get
    {
      return this.data;
    }
    set
    {
      this.data = value;
    }
  }

  public string Result
  {
    get
    {
      return this.result;
    }
    set
    {
      this.result = value;
    }
  }

  public SelfTestResponse()
  {
  }

  public SelfTestResponse(DT_Com_Result commResult, T data, string result)
  {
    this.CommResult = commResult;
    this.Data = data;
    this.Result = result;
  }
}
