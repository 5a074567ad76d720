using ElroLio.IIMClean;
using System.Collections.Generic;
using System.Linq;

namespace FENLAVIA.DAD.DTObjects
{
  [System.Serializable()]
  internal class EcuMapping
  {

    internal bool IsEnabled
    {
      get;
      set;
    }

    internal byte[] Address
    {
      get;
      set;
    }

    internal byte[] Payload
    {
      get;
      set;
    }

    internal byte Mode
    {
      get;
      set;
    }

    internal byte Pid
    {
      get;
      set;
    }

    internal bool IsInverted
    {
      get; 
      set;
    }

    internal bool IsLocked
    {
      get;
      set;
    }

    internal EcuMapping()
    {
      // A new mapping has six zero address bytes and an empty payload, so it yields NoResponse.
      Address = new byte[6];
      Payload = new byte[0];
      IsEnabled = false;
      IsInverted = false;
      Pid = 0;
      Mode = 0;
      IsLocked = false;
    }

    /// <summary>
    /// Copies address and payload into a new EcuData. An empty payload gives NoResponse before
    /// IsInverted is checked. IsEnabled and IsLocked are not read here.
    /// </summary>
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
