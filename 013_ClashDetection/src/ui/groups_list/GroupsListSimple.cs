/*
 * Fixes the generic groups list to toggleable presenters, forwarding the list builder and
 * delimiter factory and passing null, null and false for the base's remaining parameters.
 */
using System;
using JetBrains.Annotations;
#pragma warning disable 1591

namespace ui.groups_list
{
    public class GroupsListSimple : GroupsListGeneric<IToggleablePresenterInGroup>
    {
        public GroupsListSimple([NotNull] ui6.IListBuilder listBuilder, [NotNull] Func<IDelimeterInGroup> delimeterBuilder)
            : base(listBuilder, delimeterBuilder, null, null, false)
        {}
    }
}
