/// <summary>
/// Generic holder that wraps a single value of any type behind a settable Value property.
/// </summary>
public class Container<T>
{
    public T Value { get; set; }

    public Container(T value)
    {
        Value = value;
    }
}
