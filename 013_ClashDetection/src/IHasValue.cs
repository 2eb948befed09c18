/// <summary>
/// Generic read-only accessor that exposes one value of type T.
/// </summary>
public interface IHasValue<T>
{
	T Value { get; }
}
