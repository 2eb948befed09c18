/*
 * A clash identified by a GUID that writes its clashing entity IDs into a list the caller
 * supplies, chosen by a bool flag.
 */
using System;
using ralveto;

public interface IAutomatedClash
{
    Guid GUID { get; }

    void GetClashingItems(bool second, System.Collections.Generic.List<Project.Props5.EntityID> auxList);
}
