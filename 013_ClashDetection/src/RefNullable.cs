/// <summary>
/// Holds a struct value inside a class, so the value is passed and shared by reference.
/// </summary>
public class RefNullable<T> where T : struct
{
    public RefNullable(T value)
    {
        Value = value;
    }

    public T Value { get; set; }
}
