/*
 * Toggle base whose SetData ignores input and whose GetData returns default(T) unless overridden.
 */
using ui.common;
using iGUI;

public class AdvancedToggle<T> : ComplexToggle
{
    public virtual void SetData(T data) {}
    public virtual T GetData()
    {
        return default(T);
    }
}
