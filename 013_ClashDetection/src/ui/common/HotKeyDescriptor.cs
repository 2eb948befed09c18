/*
 * Describes a hot key as a main key plus up to two modifier keys and checks whether it is held
 * this frame.
 */
using System;
using UnityEngine;
using aux;

namespace ui.common
{
  [Serializable]
  public sealed class HotKeyDescriptor
  {
    public KeyCode key;
    public KeyCode modifier1;
    public KeyCode modifier2;
    public bool IsAssign
    {
      get
      {
        return key != KeyCode.None;
      }
    }
    public int NumberOfKeys
    {
      get
      {
        var result = 0;
        
        if (key != KeyCode.None)
          result++;
        
        if (modifier1 != KeyCode.None)
          result++;
        
        if (modifier2 != KeyCode.None)
          result++;
        
        return result;
      }
    }
    /// <summary>
    /// True only while the key and each set modifier are held and no other key counts: Ctrl+S has
    /// two keys, so holding Shift as well makes the frame count 3 and fails. Input.GetKey reports
    /// held keys, so this stays true every frame the combination is held.
    /// </summary>
    public static bool CheckIfIsActivated (HotKeyDescriptor descriptor)
    {
      if (! descriptor.IsAssign)
        return false;
      
      if (InputHelper.FrameKeys.Count != descriptor.NumberOfKeys)
        return false;
      
      if (! Input.GetKey (descriptor.key))
        return false;

      if (descriptor.modifier1 != KeyCode.None)
      {
        if (!Input.GetKey (descriptor.modifier1))
          return false;
      }
      
      if (descriptor.modifier2 != KeyCode.None)
      {
        if (!Input.GetKey (descriptor.modifier2))
          return false;
      }
      
      return true;
    }
  }
}
