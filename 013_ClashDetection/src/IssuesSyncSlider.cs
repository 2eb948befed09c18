/*
 * Shows issue upload progress as a bar and label, and switches to an offline label when the upload
 * monitor reports no connection. Init sets the online view at full progress, which hides the bar,
 * then subscribes to the monitor. Each monitor event updates the progress first and then the
 * online or offline content.
 */
using aux;
using UnityEngine;
using iGUI;
using ui.common;

public class IssuesSyncSlider : MonoBehaviour
{
   [SerializeField]
   public iGUIElement containerProgressBar;
   [SerializeField]
   private iGUIElement containerProgressBarSlider;
   [SerializeField]
   private iGUILabel offlineLabel;
   [SerializeField]
   private iGUILabel progressLabel;
   [SerializeField]
   private Element thumb;

   public void Init()
   {
      ToggleProgressContent( true );
      SetProgress( 1 );

      Singleton<IssuesUploadMonitor>.Instance.OnIssuesUploadChanged += HandleIssuesUploadChanged;
   }

   void ToggleProgressContent( bool online )
   {
      containerProgressBarSlider.setEnabled( online );
      offlineLabel.enabled = !online;
   }

   void HandleIssuesUploadChanged( bool online, float progress )
   {
      SetProgress( progress );
      ToggleProgressContent( online );

      if( !online )
      {
         var offlineChangesCount = Singleton<IssuesUploadMonitor>.Instance.OfflineIssueChangesCount;
         if( offlineChangesCount > 0 )
            offlineLabel.label.text = string.Format( UserText.NIssueChangesOffline, offlineChangesCount );
         else
            offlineLabel.label.text = UserText.Offline;
      }
   }

   void SetProgress( float progress )
   {
      progress = Mathf.Clamp( progress, 0, 1 );

      // The bar shows only while the clamped progress is below 1; for example, 0.456 shows the bar
      // labelled 45%.
      var uploadingEnabled = progress < 1;

      containerProgressBar.setEnabled( uploadingEnabled );

      if( uploadingEnabled )
         progressLabel.label.text = Mathf.FloorToInt( progress * 100 ).ToString() + "%";

      if( uploadingEnabled )
      {
         float MagicWidth = progress;
         thumb.setWidth( MagicWidth );

         // Below 20%, the thumb width, which was set to the raw fraction, is raised to 6 when its
         // unscaled width measures under 6.
         if( progress < 0.2f )
         {
            if( thumb.getAbsoluteRectNonScaled().width < 6 )
               thumb.setWidth( 6 );
         }
      }
   }
}
