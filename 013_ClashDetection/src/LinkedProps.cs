/*
 * Mirrors a source property's value into a destination property, and pushes noSourceValue instead
 * while no source is set. ChangeSource unsubscribes the old source before linking the new one.
 */
using aux;
public class LinkedProps<T>
{
    T noSourceValue;
    IGetEventedProperty<T> source;
    IEventedProperty<T> dest;

    public LinkedProps(IGetEventedProperty<T> source, IEventedProperty<T> dest, T noSourceValue)
    {
        this.noSourceValue = noSourceValue;
        this.source = source;
        this.dest = dest;

        Link();
    }

    public void ChangeSource(IGetEventedProperty<T> source) {

        if(this.source != null) {
            this.source.OnChanged -= Refresh;
        }

        this.source = source;

        Link();
    }

    void Link() {
        if (source != null)
        {
            // Removing Refresh first keeps it from being subscribed twice when the same source is
            // linked again.
            source.OnChanged -= Refresh;
            source.SetHandlerAndRefresh(Refresh);
        }
        else
        {
            Refresh(noSourceValue);
        }
    }

    void Refresh(T obj)
    {
        if (dest != null)
        {
            dest.Value = obj;
        }
    }
}
