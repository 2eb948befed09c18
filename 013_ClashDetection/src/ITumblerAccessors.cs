/// <summary>
/// Two tumbler accessors, one by index with a Clear method and one by typed value. Each raises its
/// own change event.
/// </summary>
internal interface ITumblerIndexAccessor
{
    event System.Action SelectedIndexChanged;
    int CurrentSelectedIndex { get; }
    void SetSelectedIndex(int index);
    void Clear();
}
public interface ITumblerValueAccessor<T>
{
    event System.Action<T> SelectedValueChanged;
    T CurrentSelectedValue { get; }
    void SetSelectedValue(T value);
}
