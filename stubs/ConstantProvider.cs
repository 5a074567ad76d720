// Stand-in for ConstantProvider. The program's constants are hidden behind this class: its calls
// name a key, and the values are not part of this source and are not decoded. Each call here
// returns its key, so what the program computes through it is not the value the program had.
// Next/NextFloat/bvb use the key space of one copy of the device library, buv/GetValue/Get/buy
// that of the other.
internal static class ConstantProvider
{
    internal static int Next(int key)
    {
        return key;
    }

    internal static float NextFloat(int key)
    {
        return key;
    }

    internal static int bvb(int key)
    {
        return key;
    }

    internal static int buv(int key)
    {
        return key;
    }

    internal static int GetValue(int key)
    {
        return key;
    }

    internal static int Get(int key)
    {
        return key;
    }

    internal static int buy(int key)
    {
        return key;
    }
}
