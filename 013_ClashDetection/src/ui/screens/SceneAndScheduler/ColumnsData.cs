/*
 * ColumnData describes a column by value, width, a left-align flag and a type, and CheckboxState
 * gives three checkbox states.
 */
using UnityEngine;

using ui.groups_list;


namespace ui.screens.SceneAndScheduler
{
  public struct ColumnData
  {
    public string Value;
    public float Width;
    public bool AlignTextOnLeftSide;
    public ColumnType Type;
  }
  
  public enum CheckboxState
  {
    Nothing,
    Everything,
    Something
  }
}
