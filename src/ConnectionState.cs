/// <summary>
/// Plain holder for one connection's settings and state flags; it has no logic.
/// </summary>
internal class ConnectionState
{
  internal byte Level { get; set; }
  internal int Timeout { get; set; }
  internal bool IsEnabled { get; set; }
  internal bool IsConnected { get; set; }
}
