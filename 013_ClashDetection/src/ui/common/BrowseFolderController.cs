/*
 * Shows a folder path and lets the user pick a new one with a native folder dialog. The path is
 * held in one field with two setters: PathSilent updates the label only, while Path also raises
 * the public OnPathWasChanged. Picked folders are accepted only when the dialog was approved and
 * the directory exists. The whole control is enabled only on Windows players or the Windows editor
 * outside consolidated builds.
 */
using System;
using UnityEngine;
using config;

namespace ui.common
{
  [RequireComponent (typeof (Area))]
  public sealed class BrowseFolderController : MonoBehaviour
  {
    #region IN
    [SerializeField]
    Element pathElement;
    [SerializeField]
    Element browseElement;
    #endregion
    #region Cache
    string _path;
    #endregion
    Area holder;
    public string PathSilent
    {
      private get
      {
        return _path;
      }
      
      set
      {
        // Paths are compared case-insensitively, so "C:\Data" to "c:\data" is not a change and
        // raises nothing.
        if (string.Compare (_path, value, ignoreCase:true) == 0)
          return;
        
        _path = value;
        
        // This private event drives Refresh, so setting PathSilent relabels without notifying
        // outside listeners.
        if (OnPathSilentWasChanged != null)
          OnPathSilentWasChanged ();
      }
    }
    event Action OnPathSilentWasChanged;
    public string Path
    {
      get
      {
        return PathSilent;
      }
      
      // Sets through PathSilent so the label refreshes first, then raises OnPathWasChanged.
      set
      {
        if (string.Compare (PathSilent, value, ignoreCase:true) == 0)
          return;
        
        PathSilent = value;
        
        if (OnPathWasChanged != null)
          OnPathWasChanged ();
      }
    }
    public event Action OnPathWasChanged;
    void Awake ()
    {
      holder = GetComponent<Area> ();
    }
    void Start ()
    {
      browseElement.clickCallback += HandleBrowseClick;
      // Refresh is hooked here, so only path changes made after Start update the label.
      OnPathSilentWasChanged += Refresh;
      var enable = (Application.platform == RuntimePlatform.WindowsPlayer
              || Application.platform == RuntimePlatform.WindowsEditor)
        && !StartupSettings.IsBinaryConsolidated;
      holder.setEnabled (enable);
    }
    public void Refresh ()
    {
      pathElement.Title = Path;
    }
    /// <summary>
    /// Null, empty or nonexistent paths are rejected; any exception from the directory check is
    /// logged and also counts as invalid.
    /// </summary>
    bool IsPathValid (string path)
    {
      try
      {
        if (string.IsNullOrEmpty (path))
        {
          return false;
        }
        
        if (! System.IO.Directory.Exists (path))
        {
          return false;
        }
        
        return true;
      }
      catch (Exception e)
      {
        Debug.LogException (e);
        return false;
      }
    }
    void HandleBrowseClick ()
    {
      // Cancelled or invalid choices leave Path unchanged; an accepted one goes through Path and
      // raises both change events.
      Action<bool, string> browseCallback = (approved, path) => {
        try
        {
          if (! approved)
          {
            return;
          }
          if (! IsPathValid (path))
          {
            return;
          }
          
          Path = path;
        }
        catch (Exception e)
        {
          aux.Trace.Error (string.Format ("{0}", e));
        }
      };
      
      // The dialog opens at the current Path.
      NativeDialogs.ShowSelectFolderDialog (Path, browseCallback);
    }
  }
}
