/*
 * Operations of a window for editing properties: create properties for entities or for their
 * category, change a value, and rename categories or properties.
 */
using System;
using System.Collections.Generic;
using UserAttrib = ralveto.db.UserAttrib;
using EntityID = ralveto.Project.Props5.EntityID;
using AttribValue = ralveto.Project.Props5.AttribValue;
using PropertyCondition = ralveto.Project.Props5.Search.PropertyCondition;

public interface IEditPropertyWindow
{
  /// <summary>
  /// The callback's bool reports whether anything was changed, so callers learn the outcome after
  /// the window finishes.
  /// </summary>
  void CreateNewPropertyForEntities(List<EntityID> entities, Action<bool> hasAnyChangesCallback);

  void RenameCategory(PropertyCondition.NameType categoryNameType);

  void CreateNewPropertyForEntitysCategory(List<EntityID> entities, PropertyCondition.NameType categoryNameType, Action<bool> hasAnyChangesCallback);

  void ChangePropertyValue(List<EntityID> entities, AttribValue attrib, Action<bool> hasAnyChangesCallback);

  void CreateNewProperty();

  void RenameProperty(UserAttrib attrib);
}
