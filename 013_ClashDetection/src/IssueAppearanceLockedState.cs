/*
 * Holds one shared boolean lock flag, starting false, and raises OnChanged each time it flips.
 * Toggle flips the flag and reapplies the current marker view without moving the camera. It
 * applies all view options when unlocked, and only the last appearance and selection when locked.
 */
using System;

public class IssueAppearanceLockedState : IGetEventedProperty<bool>
{
   public static IssueAppearanceLockedState Instance => aux.LSingleton<IssueAppearanceLockedState>.Instance;
   public bool Value
   {
      get;
      private set;
   }

   public event Action<bool> OnChanged;

   public IssueAppearanceLockedState()
   {
      Value = false;
   }

   public void Toggle()
   {
      Value = !Value;
      // Listeners are notified before the marker view is reapplied.
      OnChanged( Value );

      if( Value )
         ApplyLockedState();
      else
         ApplyIssueState();
   }

   public void GoToLockedStateWithAppearanceChange()
   {
      if( !Value )
      {
         Value = true;
         OnChanged( Value );
      }
      ApplyLockedState();
   }

   /// <summary>
   /// Raises the event only when the flag actually changes, and reapplies no marker view.
   /// </summary>
   public void GoToLockedStateWithNoAppearanceChange()
   {
      if( !Value )
      {
         Value = true;
         OnChanged( Value );
      }
   }

   static void ApplyIssueState()
   {
      var opts = new Markers2.ApplyIssueView( Markers2.IssueCameraOptions.DONT_MOVE, Markers2.IssueViewOptions.APPLY_ALL, true );
      aux.Singleton<Markers2>.Instance.SetCurrentMarkerView_WithBlockerUI( opts, null );
   }

   static void ApplyLockedState()
   {
      var opts = new Markers2.ApplyIssueView( Markers2.IssueCameraOptions.DONT_MOVE, Markers2.IssueViewOptions.APPLY_LAST_APPEARANCE_AND_SELECTION, true );
      aux.Singleton<Markers2>.Instance.SetCurrentMarkerView_WithBlockerUI( opts, null );
   }
}
