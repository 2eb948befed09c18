/*
 * Defines the scope of settings transfer. OptionType lists the kinds of items that can be
 * transferred, and TransferOperation gives the direction. The alias SettingsTransferOptions for a
 * List of OptionType applies only inside this namespace block.
 */
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using @async;
using settings.transfer;
using fts;

namespace settings.transfer
{
  using SettingsTransferOptions = List< OptionType >;
  
  public enum OptionType { 
    Tags                   = 0 , 
    ClashSyncSettings      = 1 , 
    SharedIssueFilters     = 2 , 
    StampTemplates         = 3 , 
    Reports                = 4 , 
    Dashboards             = 5 , 
    UsersAndPermissions    = 6 , 
    CustomObjectProperties = 7 , 
    SharedSearchSets       = 8 , 
    SharedFavoriteProperties= 9 , 
    /// <summary>
    /// The values are explicit and run 0 to 10 with no gaps.
    /// </summary>
    Viewpoints             = 10       
  }
  
  public enum TransferOperation    { Import = 0, Export = 1 };
}
