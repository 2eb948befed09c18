/*
 * Adapts an RClash to IAutomatedClash. For each clash item, GetClashingItems appends the entity
 * IDs that SceneBuilder resolves, without clearing the list first. It uses FirstObject for items
 * that collide as the first object and Geometry otherwise, and passes the side flag through.
 */
using System.Collections.Generic;
using static ralveto.Project.Props5;
using static vim.Marker;

public class RAutomatedClash : IAutomatedClash
{
    public readonly RClash rclash;

    public System.Guid GUID => rclash.GUID;

    public RAutomatedClash(RClash rclash)
    {
        this.rclash = rclash;
    }

    public void GetClashingItems(bool second, List<EntityID> auxList)
    {
        if (rclash.Items?.Count > 0)
        {
            foreach (var item in rclash.Items)
            {
                if (item.IsCollideAsFirstObject)
                    SceneBuilder.Instance?.FirstObject(item, second, auxList);
                else
                    SceneBuilder.Instance?.Geometry(item, second, auxList);
            }
        }
    }
}
