// Stand-in for StringTable. The program's strings are hidden behind this class: its calls name an
// id, and the texts are not part of this source and are not decoded. Each call here returns the
// id as decimal text, so what the program shows, compares or opens through it is not the text
// the program had. Lookup uses the id space of one copy of the device library, bup/Get/GetString
// that of the other.
using System.Globalization;

internal static class StringTable
{
    internal static string Lookup(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }

    internal static string bup(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }

    internal static string Get(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }

    internal static string GetString(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
