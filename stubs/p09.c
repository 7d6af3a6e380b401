/* Stand-in for p09.dll, the native library under test: min, max and normalise over the first
   length elements of an int array. Built with gcc as libp09.so beside P09Test.exe. */

int min(int *array, int length)
{
    int result = array[0];
    for (int i = 1; i < length; i++)
        if (array[i] < result)
            result = array[i];
    return result;
}

int max(int *array, int length)
{
    int result = array[0];
    for (int i = 1; i < length; i++)
        if (array[i] > result)
            result = array[i];
    return result;
}

void normalise(int *array, int length, int minFactor, int maxFactor)
{
    int low = min(array, length);
    int high = max(array, length);
    for (int i = 0; i < length; i++)
        array[i] = (array[i] - low) * (maxFactor - minFactor) / (high - low) + minFactor;
}
