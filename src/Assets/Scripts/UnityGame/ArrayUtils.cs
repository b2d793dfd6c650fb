using System;
using System.Runtime.CompilerServices;

public static class ArrayUtils
{
    // A copy of the array in which the length elements from index stand offset places further.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static T[] Copy<T>(T[] array, int index, int length, int offset)
    {
        var copy = (T[])array.Clone();
        Array.Copy(array, index, copy, index + offset, length);
        return copy;
    }
}
