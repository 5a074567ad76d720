/*
 * Pairs a communication result with an array of DT_IECUData in a DT_IMpr subclass, and supplies
 * generic array helpers. The helpers do count-bounded strided fills, block copies that pass
 * through to Array.Copy, and byte checks that return the byte as an int when it lies in a range
 * and a fallback value otherwise. Every start index, stride and bound comes from
 * ConstantProvider.buv.
 */
using System;
using ElroLio.IIMClean;

class ImprintResult : DT_IMpr
{

    /// <summary>
    /// The properties read and write the fields directly, with no checks, so null is kept as given.
    /// </summary>
    DT_Com_Result commResult;

    DT_IECUData[] ecuData;


    // Summary:
    //     This item contains the communication result
    public DT_Com_Result CommResult
    {
        get { return commResult; }
        set { commResult = value; }
    }

    //
    // Summary:
    //     This object contains the resulting data in the format of DT_IECUData[].
    public DT_IECUData[] Data
    {
        get {return ecuData; }
        set { ecuData = value; }
    }
}

internal static class ArrayHelpers
{
    /// <summary>
    /// The loop ends at the array's end or once the index reaches count, whichever comes first; the
    /// index is compared with count, not the number of writes.
    /// </summary>
    internal static void FillStrided<T0>(ref T0[] array, T0 value, int count) {
        for (int index = ConstantProvider.buv(1); index < array.Length; index += ConstantProvider.buv(3))
        {
            if (index >= count)
            {
                break;
            }
            array[index] = value;
        }
    }

    /// <summary>
    /// Same walk as FillStrided, but each index is shifted by start before the write.
    /// </summary>
    internal static void FillRangeStrided<T0>(ref T0[] array, int start, T0 value, int count) {
        for (int index = ConstantProvider.buv(1); index < array.Length; index += ConstantProvider.buv(3))
        {
            if (index >= count)
            {
                break;
            }
            array[start + index] = value;
        }
    }

    internal static void CopyPrefixAt<T0>(ref T0[] target, int targetIndex, T0[] source, int count) {
        ArrayHelpers.CopyBlock<T0>(ref target, targetIndex, source, ConstantProvider.buv(1), count);
    }

    internal static void CopyFromOffset<T0>(ref T0[] target, T0[] source, int sourceIndex, int count) {
        ArrayHelpers.CopyBlock<T0>(ref target, ConstantProvider.buv(1), source, sourceIndex, count);
    }

    internal static void CopyPrefix<T0>(ref T0[] target, T0[] source, int count) {
        ArrayHelpers.CopyBlock<T0>(ref target, ConstantProvider.buv(1), source, ConstantProvider.buv(1), count);
    }

    /// <summary>
    /// Array.Copy throws when either range runs past its array's end.
    /// </summary>
    internal static void CopyBlock<T0>(ref T0[] target, int targetIndex, T0[] source, int sourceIndex, int count) {
        Array.Copy(source, sourceIndex, target, targetIndex, count);
    }

    /// <summary>
    /// Both bounds are inclusive, so a byte equal to either bound is returned unchanged.
    /// </summary>
    internal static int ToRangeOrDefault(byte value) {
        if (value > ConstantProvider.buv(187) || value < ConstantProvider.buv(163))
        {
            return ConstantProvider.buv(1);
        }
        return (int)value;
    }

    internal static int ToWideRangeOrDefault(byte value) {
        if (value < ConstantProvider.buv(66) || value > ConstantProvider.buv(187))
        {
            return ConstantProvider.buv(1);
        }
        return (int)value;
    }

    /// <summary>
    /// Bounds are inclusive here too.
    /// </summary>
    internal static int ToNarrowRangeOrDefault(byte value) {
        if (value < ConstantProvider.buv(163) || value > ConstantProvider.buv(169))
        {
            return ConstantProvider.buv(1);
        }
        return (int)value;
    }
}
