/*
 * A slot for a toggle consumer that can be swapped: Set installs one and Release empties it. While
 * empty, it reports inactive and Consume and Fill do nothing.
 */
namespace input2.tools {
public class ToggleConsumerWrapper : IToggleConsumer
{
    private IToggleConsumer internalConsumer;

    public bool IsActive => internalConsumer?.IsActive ?? false;

    public void Set(IToggleConsumer internalConsumer)
    {
        this.internalConsumer = internalConsumer;
    }

    public void Release()
    {
        internalConsumer = null;
    }

    public void Consume(IReusableData inputData)
    {
        internalConsumer?.Consume(inputData);
    }

    public void Fill(Input2Log log)
    {
        internalConsumer?.Fill(log);
    }
}
}
