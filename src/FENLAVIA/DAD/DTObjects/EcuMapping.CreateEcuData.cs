/*
 * Turns this mapping into an EcuData by copying its address, payload, PID and mode, then choosing
 * CommResult: NoResponse for an empty payload, ArgumentError when IsInverted is true, otherwise
 * Success.
 */
using ElroLio.IIMClean;
using System.Collections.Generic;
using System.Linq;

namespace FENLAVIA.DAD.DTObjects
{
  internal partial class EcuMapping
  {

    internal byte[] Address
    {
      get { return key; }
      set { key = value; }
    }

    internal bool IsInverted
    {
      get { return isValid; }
      set { isValid = value; }
    }

    internal EcuData CreateEcuData()
    {
      EcuData retVal = new EcuData();

      retVal.AddressBuffer.AddRange(this.Address);
      retVal.DataBuffer.AddRange(this.Payload);
      retVal.PID = this.Pid;
      retVal.Mode = this.Mode;

      //handle result
      if (this.Payload.Count() == 0)
      {
        // The empty check comes first, so an inverted mapping with no payload still reports
        // NoResponse.
        retVal.CommResult = DT_Com_Result.NoResponse;
      }
      else if (this.IsInverted)
      {
        retVal.CommResult = DT_Com_Result.ArgumentError;
      }
      else
      {
        retVal.CommResult = DT_Com_Result.Success;
      }

      return retVal;
    }
  }
}
