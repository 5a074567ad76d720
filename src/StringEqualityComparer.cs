/// <summary>
/// The name PassThruLoader uses for ContainsComparer.
/// </summary>
internal class StringEqualityComparer : ContainsComparer
{
}
