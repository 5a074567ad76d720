/*
 * Holds one ECU exchange: byte lists for address and data, a mode byte, a PID byte and a
 * communication result. Callers fill the internal AddressBuffer and DataBuffer lists, and the
 * public Address and Data properties hand out array snapshots of them. The constructor starts both
 * lists empty and mode and PID at zero.
 */
using System.Collections.Generic;
using System.Linq;
using ElroLio.IIMClean;

internal partial class EcuData : DT_IECUData
{
  private List<byte> addressList;

  private List<byte> dataList;

  private byte mode;

  private byte pid;

  private DT_Com_Result result;

  public byte[] Address
  {
    get
    {
      // ToArray copies the list, so writing to the returned array does not change AddressBuffer.
      return this.AddressBuffer.ToArray();
    }
  }

  public byte[] Data
  {
    get
    {
      return this.DataBuffer.ToArray();
    }
  }

  public byte Mode
  {
    get
    {
      return this.mode;
    }
    set
    {
      this.mode = value;
    }
  }

  public byte PID
  {
    get
    {
      return this.pid;
    }
    set
    {
      this.pid = value;
    }
  }

  public DT_Com_Result CommResult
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

  internal List<byte> DataBuffer
  {
    get
    {
      return this.dataList;
    }
    set
    {
      this.dataList = value;
    }
  }

  internal List<byte> AddressBuffer
  {
    get
    {
      return this.addressList;
    }
    set
    {
      this.addressList = value;
    }
  }

  internal EcuData()
  {
    this.DataBuffer = new List<byte>();
    this.AddressBuffer = new List<byte>();
    this.PID = 0;
    this.Mode = 0;
  }
}
