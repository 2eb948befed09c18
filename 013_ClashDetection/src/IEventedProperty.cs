/// <summary>
/// An observable property whose Value can also be set; the new Value hides the getter-only one it
/// inherits.
/// </summary>
public interface IEventedProperty<T> : IGetEventedProperty<T>, IHasValue<T>
{
    new T Value { get; set; }
}
