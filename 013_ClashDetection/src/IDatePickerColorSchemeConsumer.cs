/// <summary>
/// Receives a DatePickerColorScheme to apply to itself.
/// </summary>
public interface IDatePickerColorSchemeConsumer
{
    void ApplyColorScheme(DatePickerColorScheme scheme);
}
