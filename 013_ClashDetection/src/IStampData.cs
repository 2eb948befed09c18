/*
 * Adds a category getter to manage-stamp list elements and defines an abbreviation existence
 * check.
 */
using UnityEngine;

using CallbackType = System.Action;

public interface IManageStampListElement : IStampListElement, ui6.ITogglable, UIHelper.IExist
{
    StampsCategory GetCategory();
}
public interface IStampExistsChecker
{
    bool IsExistsAbreviation(string abr);
}
