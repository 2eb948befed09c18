/*
 * Records a markup's move from one position to another. UpdateFromToData takes only the later
 * target, so merged moves keep the first start.
 */
using markup;

public class MarkupChangePositionData
{
    public IPositionData from;
    public IPositionData to;

    public MarkupChangePositionData(IPositionData from, IPositionData to)
    {
        this.from = from;
        this.to = to;
    }

    public void UpdateFromToData(MarkupChangePositionData pData)
    {
        to = pData.to;
    }
}
