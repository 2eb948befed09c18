/*
 * Extends EntityExport to write Vectorworks attributes into the entity storage and keep the id
 * generator's path in step with the entity tree. Each StartEntity overload opens an entity in the
 * base class, writes its name or properties, then pushes a path item for it. DoneEntity closes the
 * entity and pops that item, so every Start must be paired with one DoneEntity. When the generator
 * is null, only attributes are written.
 */
using System.Collections.Generic;

namespace Evvirel
{
  public sealed class VWEntityExport : vimexp.EntityExport
  {
    private readonly EvvirelIdGenerator _evvirelIdGenerator;

    /// <summary>
    /// Minimal constructor
    /// </summary>
    /// <param name="storage"></param>
    public VWEntityExport(vimexp.EntityStorage storage)
      : base(storage)
    {
      _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
    }

    /// <summary>
    /// Minimal factory
    /// </summary>
    /// <param name="storage"></param>
    public static VWEntityExport Create(vimexp.EntityStorage storage) => new VWEntityExport(storage);

    public void StoreLevels(string gridSystemName, vim.LevelDefCollection levels,
      vim.GridDefCollection grids) => storage.AddLevelsGrids(gridSystemName, levels, grids);

    /// <summary>
    /// Export entity attributes for main scene
    /// </summary>
    /// <param name="item_id"></param>
    /// <param name="ap"></param>
    public void
      ExportEntityAttributes(int item_id, VW_Project ap)
    {
      // Example: a path "dir/a.vwx" gives the name "a".
      string proj_name = System.IO.Path.GetFileName(System.IO.Path.GetFileNameWithoutExtension(ap.path));

      storage.AddAttribute(item_id,
          ralveto.db.EntityAttributes.NwNameAttrib, proj_name);

      //export unchangable file name for export
      storage.AddAttribute(item_id,
          ralveto.db.EntityAttributes.NwSourceFileNameAttrib, ap.path);
    }
    public void ExportEntityAttributes(int item_id, HYR hyr)
    {
      string name = hyr.name;
      string enw_name = "None";
      // Only an object named "None" is renamed by its type code. Example: wType 15 gives "Symbol
      // instance"; any code not listed gives "Object".
      if(name == enw_name)
      {

        if(hyr.wType == 11)
          name = "Group object";
        else if(hyr.wType == 15)
          name = "Symbol instance";
        else if(hyr.wType == 16)
          name = "Symbol definition";
        else if(hyr.wType == 24)
          name = "Extrude Node";
        else
          name = "Object";
      }

      storage.AddAttribute(item_id,
          ralveto.db.EntityAttributes.NwNameAttrib, name);
    }

    public void ExportEntityAttributes(int item_id, string story)
    {
      storage.AddAttribute(item_id,
          ralveto.db.EntityAttributes.NwNameAttrib, story);
    }

    /// <summary>
    /// General parameters for mesh elements
    /// </summary>
    /// <param name="item_id"></param>
    /// <param name="props"></param>
    public void
      ExportEntityAttributes(int item_id, Dictionary<string, string> props)
    {
      bool isCollision = false;
      storage.AddAttribute(item_id,
        ralveto.db.EntityAttributes.NwTypeAttrib, "Object");

      foreach(var pair in props)
      {
        // A key "G>P" gives group G and property P. A key without '>' has no group. A key with
        // more than one '>' also has no group, and its property is the first segment: "A>B>C"
        // gives "A".
        string[] group_prop = pair.Key.Split('>');
        string group = group_prop.Length == 2 ? group_prop[0] : null;
        string pname = group_prop.Length == 2 ? group_prop[1] : group_prop[0];

        // special property "Name"
        if(group == null && pname == "Name")
        {
          // Only an ungrouped "Name" sets the entity name; a grouped "Name" is stored as an
          // ordinary property.
          storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib,
            pair.Value);
        }
        else
          AddGroupProperty(pname, pair.Value, group, item_id);

        if(!isCollision)
        {
          // Marks the entity as a collision object at most once, when a category name or Name
          // value contains one of the listed words in any case. Example: "Exterior Wall" becomes
          // "exterior wall", which contains "wall".
          if(pname.Contains("Category name") || pname == "Name")
          {
            string pvalue = pair.Value.ToLower();

            if((pvalue.Contains("wall") || pvalue.Contains("slab") ||
              pvalue.Contains("column") || pvalue.Contains("stair") ||
              pvalue.Contains("site") || pvalue.Contains("roof")))
            {
              storage.AddAttribute(item_id, ralveto.db.EntityAttributes.EvvirelCollisionTypeAttrib, 1L);
              isCollision = true;
            }
          }
        }
      }
    }

    private void ExportPropertyAttributes(int item_id,
        ralveto.db.Attrib att, string pValue)
    {
      storage.AddAttribute(item_id, att, pValue);
    }

    public int StartEntity(string story)
    {
      int entityId = base.StartEntity();
      ExportEntityAttributes(entityId, story);

      _evvirelIdGenerator?.PushPathItemFor(entityId, story);

      return entityId;
    }

    public int StartEntity(HYR hyr)
    {
      int entityId = base.StartEntity();
      ExportEntityAttributes(entityId, hyr);

      _evvirelIdGenerator?.PushPathItemFor(entityId, hyr);

      return entityId;
    }

    public int StartEntity(Dictionary<string, string> props)
    {
      int entityId = base.StartEntity();
      ExportEntityAttributes(entityId, props);

      _evvirelIdGenerator?.PushPathItemFor(entityId, props);

      return entityId;
    }

    /// <summary>
    /// The new modifier hides the base DoneEntity, so a call through a base-class reference would
    /// skip PopPathItem and leave the path out of step.
    /// </summary>
    public new void DoneEntity()
    {
      base.DoneEntity();
      _evvirelIdGenerator?.PopPathItem();
    }
  }
}
