/*
 * Toggle base whose SetData ignores input and whose GetData returns default(T) unless overridden.
 */
using ui5;

public class AdvancedToggle5<T> : ButtonToggle5
{
    public virtual void SetData(T data) {}
    public virtual T GetData()
    {
        return default(T);
    }
}
