/// <summary>
/// Sheet page index paired with a rotation that defaults to zero.
/// </summary>
public struct Page
{
    public int index { get; private set; }
    public int rotation { get; private set; }
    public Page(int index, int rotation = 0)
    {
        this.index = index;
        this.rotation = rotation;
    }
}
