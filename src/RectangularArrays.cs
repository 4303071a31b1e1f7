/// <summary>Helper class
/// </summary>
static class RectangularArrays
{
    /// <summary>Creates a rectangular two dimensions array
    /// </summary>
    /// <param name="Size1">The size of the first dimension of the array</param>
    /// <param name="Size2">The size of the second dimension of the array</param>
    /// <returns>A two dimensions array</returns>
    internal static sbyte[][] ReturnRectangularSbyteArray(int Size1, int Size2)
    {
        // Every row has the same length Size2; a Size1 of 0 gives an empty outer array.
        sbyte[][] newArray = new sbyte[Size1][];
        for (int array1 = 0; array1 < Size1; array1++)
        {
            newArray[array1] = new sbyte[Size2];
        }
        
        return newArray;
    }
}
