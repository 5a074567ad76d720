/*
 * Pairs a DT_Com_Result with a payload of type T; the empty constructor leaves Data at default(T),
 * while the two-argument one sets both values through the properties.
 */
using ElroLio.IIMClean;

internal class GenericResponse<T> : DT_IGenericResponse<T>
{
  private DT_Com_Result commResult;

  private T data;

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

  public GenericResponse()
  {
  }

  public GenericResponse(DT_Com_Result commResult, T data)
  {
    this.CommResult = commResult;
    this.Data = data;
  }
}
