/*
 * Binds two toggle buttons to the shared lock flag. Clicking either one flips the flag, and each
 * flag change redraws both buttons. When locked, the lock button is set to state 1 and the issue
 * button to 0, and the reverse when unlocked.
 */
using aux;
using ui.common;
using UnityEngine;

public class IssueAppearanceLockedToggle
{
   IssueAppearanceLockedState prop => LSingleton<IssueAppearanceLockedState>.Instance;

   ToggleButton btnLock;
   ToggleButton btnIssue;

   public void Connect( ToggleButton btnLock, ToggleButton btnIssue )
   {
      // Drops the handlers from any earlier pair first, so repeated Connect calls do not stack
      // callbacks.
      Disconnect();
      this.btnLock = btnLock;
      this.btnIssue = btnIssue;
      btnLock.clickCallback += ClickCallback;
      btnIssue.clickCallback += ClickCallback;
      // This handler is removed in Disconnect, so the shared state keeps at most one listener per toggle.
      prop.OnChanged += OnStateChanged;

      RefreshState();
   }

   public void Disconnect()
   {
      if( btnLock != null )
         btnLock.clickCallback -= ClickCallback;
      if( btnIssue != null )
         btnIssue.clickCallback -= ClickCallback;
      prop.OnChanged -= OnStateChanged;
   }

   void OnStateChanged( bool v )
   {
      RefreshState();
   }

   void ClickCallback()
   {
      prop.Toggle();
   }

   void RefreshState()
   {
      var isLocked = prop.Value;
      btnLock.CurrentState = isLocked ? 1 : 0;
      btnIssue.CurrentState = isLocked ? 0 : 1;
   }
}
