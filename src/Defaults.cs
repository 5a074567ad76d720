/// <summary>
/// Holds a single shared integer constant, DefaultValue, set to zero.
/// </summary>
internal class Defaults
{
    internal const int DefaultValue = 0;
}
