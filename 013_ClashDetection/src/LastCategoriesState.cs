/*
 * Remembers, per category id, whether a category was last opened or closed. Ids that were never
 * saved return null.
 */
using System.Collections.Generic;

public class LastCategoriesState
{
    HashSet<string> OpenedCategories = new HashSet<string>();
    HashSet<string> ClosedCategories = new HashSet<string>();
    
    public LastCategoriesState()
    {
        
    }

    /// <summary>
    /// An id stays in at most one of the two sets, so the latest call wins.
    /// </summary>
    public void SaveCategoryState(string id, bool open)
    {
        if (open)
        {
            this.OpenedCategories.Add(id);
            this.ClosedCategories.Remove(id);
        }
        else
        {
            this.OpenedCategories.Remove(id);
            this.ClosedCategories.Add(id);            
        }
    }

    public bool? GetCategoryState(string id)
    {
        if (this.OpenedCategories.Contains(id))
            return true;
        if (this.ClosedCategories.Contains(id))
            return false;

        return null;
    }
}
