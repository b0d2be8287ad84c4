public static class FloatExtension
{
    /// <summary>
    /// Maps the value from the range [fromMin, fromMax] to [toMin, toMax], linearly and without
    /// clamping: 0 from [-1, 1] to [0, 1] gives 0.5.
    /// </summary>
    public static float Remap(this float value, float fromMin, float fromMax, float toMin, float toMax)
    {
        return toMin + (value - fromMin) / (fromMax - fromMin) * (toMax - toMin);
    }
}
