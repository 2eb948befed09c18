// New in the build: written from its callers (NN<T>.TryCreate, GeneralHelper.CreateNN, the .nn reads).
/// <summary>
/// A reference that is known not to be null. It is only made through TryCreate (or
/// GeneralHelper.CreateNN), which gives null for a null reference, so holding an NN means nn is set.
/// </summary>
public readonly struct NN<T>
{
    public readonly T nn;

    private NN(T value)
    {
        nn = value;
    }

    public static NN<T>? TryCreate(T value)
    {
        if (value == null)
            return null;
        return new NN<T>(value);
    }

    public override string ToString()
    {
        return nn?.ToString();
    }
}
