/*
 * Fills an about panel with version, build, revision and third-party notice texts, and wires its
 * buttons to copy version strings, open a per-platform licenses page, view help or logs, check for
 * updates, or close. Refresh rebuilds the texts each time the view appears, so the year and
 * revision always match the current run. Closing goes through the features controller's
 * RevertState instead of hiding the panel directly. The nested Controller listens to that
 * controller's screen transitions and minimizes or restores the view, but leaves it alone when a
 * message or modal box opens or closes over it.
 */
using System;
using aux;
using application.logic;
using UnityEngine;
using FeaturesController = application.logic.FeaturesController;

namespace ui5 {
  sealed public class AboutScreen : Screen5 {
    [Header("3d connexion")]
    [SerializeField]
    private UnityEngine.GameObject connexionGroup;

    [SerializeField]
    private ZText connexionInfoElement;

    [Header("Foxit PDF")]
    [SerializeField]
    private UnityEngine.GameObject foxitGroup;

    [SerializeField]
    private ZText foxitInfoElement1;
    [SerializeField]
    private ZText foxitInfoElement2;

    [Header("Evvirel")]
    [SerializeField]
    private ZText evvirelInfoElement;

    [SerializeField]
    private Area5 closeElement;

    [SerializeField]
    private Area5 copyToClipBoardElement;

    [SerializeField]
    private Area5 thirdPartyLicensesElement;

    [Space]
    [SerializeField]
    private Area5 checkForUpdateElement;
    
    [SerializeField]
    private Area5 viewHelpElement;
    
    [SerializeField]
    private Area5 viewLogsElement;

    void Refresh() {
      // Shows at most nine characters of the revision hash. A 40-character hash is cut to its
      // first 9, a shorter one is kept whole, and a null or empty one is replaced by a fixed
      // nine-character string.
      var rev = String.IsNullOrEmpty( RevisionHolder.revisionHash ) ? "xxxxxxxxx" :
                RevisionHolder.revisionHash.Length > 9 ? RevisionHolder.revisionHash.Substring( 0, 9 ) : RevisionHolder.revisionHash;
      var year = DateTime.Today.Year;

      evvirelInfoElement.text =
        string.Format( aux.UserText.EvvirelVersionCopyright, aux.UserText.versionShort, RevisionHolder.revisionN, rev, year );
      connexionInfoElement.text = string.Format( aux.UserText.ThreeDconnexionCopyright, year );

      foxitInfoElement1.text = aux.UserText.PoweredByFoxit;
      foxitInfoElement2.text = string.Format( aux.UserText.PoweredByFoxitCopyright, year );

      var isOsx = Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor;
      var isWin = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
      // Update checking is offered only on Windows, only when the updater executable is found, and
      // only when the build is not a consolidated binary. On macOS and every other platform the
      // button stays hidden.
      var enableCheckForUpdates = !config.StartupSettings.IsBinaryConsolidated
                                    && ( isWin && Updater.HasUpdaterExe() );
      
      connexionGroup.SetActive( isWin | isOsx );
      checkForUpdateElement.gameObject.SetActive( enableCheckForUpdates );
    }


    protected override void ViewDidAppear() {
      Refresh();
    }

    protected override void Awake() {
      base.Awake();
      forceHideOnStart = false;
    }

    protected override void Start() {
      base.Start();

      closeElement.onPointerClickWasOccurred += eventData => Singleton<FeaturesController>.Instance.RevertState();
      copyToClipBoardElement.onPointerClickWasOccurred += eventData => HandleCopyBaseVersionToClipBoard();
      // A single click copies the short version line and a double click copies the extended
      // platform info.
      copyToClipBoardElement.onPointerDoubleClickWasOccurred += eventData => HandleCopyExtendedVersionToClipBoard();

      thirdPartyLicensesElement.onPointerClickWasOccurred += eventData => HandleShowThirdPartyLicenses();
      
      viewHelpElement.onPointerClickWasOccurred += eventData => aux.UnityHelpers.ViewHelp();

      checkForUpdateElement.onPointerClickWasOccurred += eventData => HandleCheckForUpdatesClick();

      viewLogsElement.onPointerClickWasOccurred += eventData => aux.UnityHelpers.ViewLogs();
      
      // Android is counted here too, so the logs button works on Windows and Android. Only the
      // Area5 component's enabled flag is changed, not its game object.
      var isWin = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor
                  || Application.platform == RuntimePlatform.Android;
      viewLogsElement.enabled = isWin;
    }

    private void HandleCheckForUpdatesClick() {
      Singleton<Updater>.Instance.UserRequestsCheckUpdate();
    }
    
    private void HandleCopyExtendedVersionToClipBoard() {
      GUIUtility.systemCopyBuffer = aux.PlatformHelper.GetExtendedVersionInfo();
    }

    private void HandleCopyBaseVersionToClipBoard() {
      // Unlike the on-screen text, the copied line carries the full revision hash, not the
      // nine-character cut.
      GUIUtility.systemCopyBuffer
        = "Version " + aux.UserText.versionShort + " / build " + RevisionHolder.revisionN + " / hash " + RevisionHolder.revisionHash;
    }

    private void HandleShowThirdPartyLicenses() {
      aux.UnityHelpers.OpenURL( GetThirdPartyLicensesUrl() );
    }

    private string GetThirdPartyLicensesUrl() {
      // The macOS player, iOS and Android each get their own page. Every other platform, including
      // both editors, falls through to the Windows page.
      switch ( Application.platform ) {
        case RuntimePlatform.OSXPlayer:
          return "https://licenses.example/tree/master/Mac";
        case RuntimePlatform.IPhonePlayer:
          return "https://licenses.example/tree/master/iOS";
        case RuntimePlatform.Android:
          return "https://licenses.example/tree/master/Android";
        default:
          return "https://licenses.example/tree/master/Windows";
      }
    }

    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) { }

    sealed public class Controller {
      
      public AboutScreen View { get { return Singleton<AboutScreen>.Instance; } }

      public bool IsViewInstantiated { get { return Singleton<AboutScreen>.IsInstantiated(); } }


      public Controller() {
        // The handler is removed in the finalizer, which first checks that the features controller
        // instance still exists.
        Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
      }

      ~Controller() {
        if ( Singleton<FeaturesController>.Instance != null )
          Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
      }

      void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
        // Transitions into or out of a message or modal box leave the view as it is, so an overlay
        // box neither minimizes nor restores the about screen.
        if ( from == ScreensEnum.MEASSAGE_BOX || from == ScreensEnum.MODAL_BOX ) return;
        if ( to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX ) return;

        if ( to == ScreensEnum.ABOUT_SCREEN ) {
          View.IsMinimized = false;
          return;
        }

        // Any other destination minimizes the view, but only when the singleton reports it is
        // already instantiated.
        if ( IsViewInstantiated ) View.IsMinimized = true;
      }
    }
  }
}
