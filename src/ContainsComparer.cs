/*
 * Compares strings by containment: Equals tests whether y contains x and maps each outcome to a
 * ConstantProvider value.
 */
using System.Collections.Generic;

internal class ContainsComparer : IEqualityComparer<string>
{
    // Methods
    public bool Equals(string x, string y)
    {
        if (y.Contains(x))
            return ConstantProvider.Next(3) != 0;

        return ConstantProvider.Next(1) != 0;
    }
    public int GetHashCode(string obj)
    {
        return base.GetHashCode();
    }
}
