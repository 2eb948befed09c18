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
      Disconnect();
      this.btnLock = btnLock;
      this.btnIssue = btnIssue;
      btnLock.clickCallback += ClickCallback;
      btnIssue.clickCallback += ClickCallback;
      // This lambda is never removed in Disconnect, so each Connect call adds one more listener on
      // the shared state.
      prop.OnChanged += v =>
      {
         RefreshState();
      };

      RefreshState();
   }

   public void Disconnect()
   {
      if( btnLock != null )
         btnLock.clickCallback -= ClickCallback;
      if( btnIssue != null )
         btnIssue.clickCallback -= ClickCallback;
   }

   void ClickCallback()
   {
      prop.Toggle();
   }

   void RefreshState()
   {
      // The two buttons always show opposite states: locked gives lock 1 and issue 0.
      var isLocked = prop.Value;
      btnLock.CurrentState = isLocked ? 1 : 0;
      btnIssue.CurrentState = isLocked ? 0 : 1;
   }
}
