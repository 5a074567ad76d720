using FENLAVIA.DAD;
internal partial class ProtocolSession : PassThruChannelBase
{
  internal const int InitialState = 1;
  private uint defaultValue = (uint) ConstantProvider.Next(57);

  internal ProtocolSession()
  {
  }

  public PassThruChannelBase Handler { get; set; }

  /// <summary>
  /// Opens a channel on the device and sets Handler from the adapter's identification bytes.
  /// Returns the status to pass back to the caller.
  /// </summary>
  private uint ResolveHandler(uint deviceId)
  {
    uint num = (uint) ConstantProvider.Next(1);
    int num1;
    // A zero result leads to the identification check. Any other result takes the failed-open path
    // below.
    if ((num = this.ConfigureChannel(deviceId)) == 0U)
      num1 = 0;
    else
      num1 = 1;
    if (num1 == 0)
    {
      // When the buffer is null or the wrong length, Handler keeps its previous value and the zero
      // status is returned.
      if (J2534Session.Instance.Buffer != null && J2534Session.Instance.Buffer.Length == ConstantProvider.Next(6))
      {
        // Both identification bytes must match as a pair for a branch to choose its handler.
        if (J2534Session.Instance.Buffer[ConstantProvider.Next(1)] == ConstantProvider.Next(22) && J2534Session.Instance.Buffer[ConstantProvider.Next(3)] == ConstantProvider.Next(22))
          this.Handler = (PassThruChannelBase) new Iso9141Channel();
        else if (J2534Session.Instance.Buffer[ConstantProvider.Next(1)] == ConstantProvider.Next(226) && J2534Session.Instance.Buffer[ConstantProvider.Next(3)] == ConstantProvider.Next(226))
          this.Handler = (PassThruChannelBase) new Iso9141Channel();
        else if (J2534Session.Instance.Buffer[ConstantProvider.Next(1)] == ConstantProvider.Next(221) && J2534Session.Instance.Buffer[ConstantProvider.Next(3)] == ConstantProvider.Next(301))
          this.Handler = (PassThruChannelBase) new ChannelSession();
        else if (J2534Session.Instance.Buffer[ConstantProvider.Next(1)] == ConstantProvider.Next(221) && J2534Session.Instance.Buffer[ConstantProvider.Next(3)] == ConstantProvider.Next(193))
          this.Handler = (PassThruChannelBase) new ChannelSession();
        else if (J2534Session.Instance.Buffer[ConstantProvider.Next(1)] == ConstantProvider.Next(221) && J2534Session.Instance.Buffer[ConstantProvider.Next(3)] == ConstantProvider.Next(194))
          this.Handler = (PassThruChannelBase) new ChannelSession();
        else if (J2534Session.Instance.Buffer[ConstantProvider.Next(1)] == ConstantProvider.Next(221) && J2534Session.Instance.Buffer[ConstantProvider.Next(3)] == ConstantProvider.Next(307))
        {
          this.Handler = (PassThruChannelBase) new ChannelSession();
        }
        else
        {
          // An unrecognised identification clears Handler and replaces the zero status.
          this.Handler = (PassThruChannelBase) null;
          num = (uint) ConstantProvider.Next(1);
        }
      }
      return num;
    }
    int num3;
    // The failure code depends on whether this session is already marked connected. Handler is
    // cleared either way.
    if (this.IsEnabled)
      num3 = 0;
    else
      num3 = 1;
    if (num3 == 0)
    {
      this.Handler = (PassThruChannelBase) null;
      num = (uint) ConstantProvider.Next(1);
      return num;
    }
    this.Handler = (PassThruChannelBase) null;
    num = (uint) ConstantProvider.Next(34);
    return num;
  }

  internal enum ChannelStatus
  {
    Open = 2,
    Closed = 3,
    Busy = 4,
    Error = 5,
  }
}
