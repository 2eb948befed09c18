// New in the build: written from its callers (GeneralHelper.CreateNN(x) and x.CreateNN()).
public static class GeneralHelper
{
    /// <summary>
    /// Null for a null reference, else the reference wrapped as not null.
    /// </summary>
    public static NN<T>? CreateNN<T>(this T value)
    {
        return NN<T>.TryCreate(value);
    }
}
