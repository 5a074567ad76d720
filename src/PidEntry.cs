/// <summary>
/// Plain holder for what a request has learned about one id; it has no logic.
/// </summary>
internal class PidEntry
{
  internal byte Id { get; set; }
  internal int DataLength { get; set; }
  internal bool IsEnabled { get; set; }
  internal bool NeedsProbe { get; set; }
}
