/// <summary>
/// Two button contracts, both exposing interactable and visible as evented bools plus Click. The
/// toggle version adds a state property.
/// </summary>
public interface IIconButtonConnection
{
    IGetEventedProperty<bool> interactable { get; }
    IGetEventedProperty<bool> visible { get; }
    void Click();
}
public interface IIconToggleButtonConnection
{
    IGetEventedProperty<bool> interactable { get; }
    IGetEventedProperty<bool> visible { get; }
    IGetEventedProperty<bool> state { get; }
    void Click();
}
