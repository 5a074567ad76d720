/*
 * Picks the concrete channel object that serves a device once its channel has been configured.
 * ResolveHandler calls ConfigureChannel, and on a zero result reads two entries of the shared
 * J2534Session.Instance buffer, matches them against fixed value pairs and stores an
 * Iso9141Channel or ChannelSession in Handler. On a configure failure it clears Handler and
 * returns one of two codes chosen by IsEnabled.
 */
using FENLAVIA.DAD;
internal partial class ProtocolSession : PassThruChannelBase
{
  internal const int InitialState = 1;
  private uint defaultValue = (uint) ConstantProvider.Next(57);

  internal ProtocolSession()
  {
  }

  /// <summary>
  /// Only ResolveHandler assigns this here; it stays unchanged when the buffer is null or has
  /// another length.
  /// </summary>
  public PassThruChannelBase Handler { get; set; }

  private uint ResolveHandler(uint deviceId)
  {
    uint status = (uint) ConstantProvider.Next(1);
    int configureFailed;
    // A zero status is the only success path; any nonzero value from ConfigureChannel is later
    // replaced, never returned.
    if ((status = this.ConfigureChannel(deviceId)) == 0U)
      configureFailed = 0;
    else
      configureFailed = 1;
    if (configureFailed == 0)
    {
      // If this check fails, Handler keeps its previous value and the zero status is returned.
      if (J2534Session.Instance.Buffer != null && J2534Session.Instance.Buffer.Length == ConstantProvider.Next(6))
      {
        // Checks run in order and the first matching pair wins. Two pairs select Iso9141Channel
        // and four select ChannelSession.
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
          // An unmatched pair clears Handler and overwrites the zero status.
          this.Handler = (PassThruChannelBase) null;
          status = (uint) ConstantProvider.Next(1);
        }
      }
      return status;
    }
    int notEnabled;
    // IsEnabled picks which of two failure codes is returned.
    if (this.IsEnabled)
      notEnabled = 0;
    else
      notEnabled = 1;
    if (notEnabled == 0)
    {
      this.Handler = (PassThruChannelBase) null;
      status = (uint) ConstantProvider.Next(1);
      return status;
    }
    this.Handler = (PassThruChannelBase) null;
    status = (uint) ConstantProvider.Next(34);
    return status;
  }

  /// <summary>
  /// Members are explicitly numbered 2 through 5, so casting any other integer yields no named
  /// member.
  /// </summary>
  internal enum ChannelStatus
  {
    Open = 2,
    Closed = 3,
    Busy = 4,
    Error = 5,
  }
}
