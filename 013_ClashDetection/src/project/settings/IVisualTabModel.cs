/*
 * Declares editable visual settings: the watermark path, the shadow and double-sided overrides,
 * point cloud size, the level, grid and zone models, and the 2D sorting rules. It also provides
 * change tracking, Revert, and an asynchronous ApplyChanges.
 */
using System;
using vim;
using ralveto;
using @async;

namespace project.settings
{
  
  public enum LineWidthEnum
  {
    Thick = 0,
    Thing = 1
  }

  public interface IVisualTabModel
  {
    event          Action   OnModelWasChanged;

    string WatermarkFilePath { get; set; }

    bool AreShadowsForciblyDisabled { get; set; }
    bool AreDoubleSidedMaterialsForsiblyEnabled { get; set; }

    float CloudPointSize { get; set; }

    LevelModel Level {get;set;}
    GridModels Grids {get;set;}
    ZonesModel Zones {get;set;}

    SSorting2dRules Sorting2dRules { get; set; }

    bool           IsChanged { get; }
    void            Revert();
    IAsyncProcess   ApplyChanges();
  }
}
