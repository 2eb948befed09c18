/*
 * Drives the track recording window, which has a record/stop toggle, a stop hotkey, an exit
 * button, a microphone toggle, a timer label and a thumbnail of the last recorded video. It
 * reports user actions through the OnRecord, OnStop and OnClose events. Setting Visible connects
 * or disconnects this recorder with TrackingPresenter and adds or removes document handlers.
 * RefreshUI derives every button state from the private isRecording flag, the presenter's saving
 * flag and the project's RECORD_VIDEO_TRACK permission. RefreshPanel swaps the preview thumbnail.
 * Awake must cache window before Start or Visible are used, because both read it.
 */
using aux;
using iGUI;
using System;
using System.Collections;
using static settings.Paramerters;
using UnityEngine;
using static ralveto.Project;
using ui.common;
using ui.screens.gallery.mvc;
using application.logic;
using vim;

[RequireComponent(typeof(iGUIElement))]
public class TrackingViewRecorderImpl2 : MonoBehaviour, ITrackingViewRecorder
{
    /// <summary>
    /// The events start with empty delegates, so Invoke works even when nobody has subscribed.
    /// </summary>
    public event Action OnClose = () => { };
    public event Action OnRecord = () => { };
    public event Action OnStop = () => { };

    public iGUIElement panel;
    public iGUIElement previewElement;
    [SerializeField]
    private iGUIButtonExtended preview;

    [SerializeField]
    private ToggleButton recordElement;
    [SerializeField]
    private Area stopRecordHotkey;
    public Element exitButton;

    [SerializeField]
    private Element timerElement;
    public HighlighterAnimation borderAnimation;

    public ToggleButton microphoneButton;
    public MicrophoneController microphoneController;

    private double recordTime;
    /// <summary>
    /// The label shows hours:minutes once a full hour is reached and minutes:seconds before that;
    /// for example 125 s shows "02:05" and 3725 s shows "01:02".
    /// </summary>
    public double RecordTime
    {
        get { return recordTime; }
        set
        {
            recordTime = value;
            TimeSpan timeSpan = TimeSpan.FromSeconds(value);
            int hours = timeSpan.Hours > 0 ? timeSpan.Hours : timeSpan.Minutes;
            int minutes = timeSpan.Hours > 0 ? timeSpan.Minutes : timeSpan.Seconds;
            timerElement.label.text = string.Format("{0:00}:{1:00}", hours, minutes);
        }
    }

    private void OnEnable()
    {
        // The microphone controller is activated each time this component is enabled, not only on
        // the first start.
        microphoneController.Activate();
    }

    private void Awake()
    {
        // window is cached here because Visible, RefreshUI and both RefreshPanel overloads read
        // it.
        window = GetComponent<iGUIElement>();
    }

    private void Start()
    {
        recordElement.clickCallback += ToggleStartStopCallback;
        stopRecordHotkey.clickCallback += StopRecord;
        exitButton.clickCallback += CloseCallback;
        // The window element's enable callback triggers a full refresh.
        window.enableCallback += delegate(iGUIElement e)
        {
            RefreshUI();
        };

        // Clicking the thumbnail opens the full-view screen for the last recorded video, but only
        // when such an id exists.
        preview.clickCallback += delegate
        {
            string lastVideoPreviewId = ProjectHelper.LastVideoPreviewId;
            if (!string.IsNullOrEmpty(lastVideoPreviewId))
            {
                Singleton<VideoTrackFullViewScreen>.Instance.VisualizedModelId = lastVideoPreviewId;
            }
        };

        // The button state mirrors the sound setting (1 on, 0 off), and OnSoundEnableChanged keeps
        // it in sync afterwards.
        microphoneButton.CurrentState = Singleton<SettingsService>.Instance.CurrentSettings.SoundEnable ? 1 : 0;
        Singleton<SettingsService>.Instance.CurrentSettings.SoundEnableChanged += OnSoundEnableChanged;

        microphoneButton.clickCallback += MicrophoneClick;

        // These handlers are removed in OnDestroy, like the click callbacks.
        ProjectHelper.OnLastPreviewWasChanged += RefreshPanel;
        Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshUI;

        Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += onDocumentsWereChanged;
        Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += onDocumentsWereChanged;

        RefreshUI();
    }

    /// <summary>
    /// The panel refreshes once if any changed document is a Track; the loop stops at the first
    /// match.
    /// </summary>
    private void onDocumentsWereChanged(System.Collections.Generic.List<IDocument> list)
    {
        foreach (var item in list)
        {
            if (item is ralveto.Project.Track)
            {
                RefreshPanel();
                break;
            }
        }
    }

    private void OnSoundEnableChanged(bool value)
    {
        microphoneButton.CurrentState = value ? 1 : 0;
    }

    private void MicrophoneClick()
    {
        // Only the setting is flipped here; the button follows through the SoundEnableChanged
        // event.
        Singleton<SettingsService>.Instance.CurrentSettings.SoundEnable = !Singleton<SettingsService>.Instance.CurrentSettings.SoundEnable;
    }

    private void OnDestroy()
    {
        recordElement.clickCallback -= ToggleStartStopCallback;
        stopRecordHotkey.clickCallback -= StopRecord;
        exitButton.clickCallback -= CloseCallback;
        Singleton<SettingsService>.Instance.CurrentSettings.SoundEnableChanged -= OnSoundEnableChanged;
        ProjectHelper.OnLastPreviewWasChanged -= RefreshPanel;
        Singleton<Markers2>.Instance.OnPermissionsChanged -= RefreshUI;
        Singleton<ProjectManager>.Instance.Prj4_AddedDocuments -= onDocumentsWereChanged;
        Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments -= onDocumentsWereChanged;
    }

    private void CloseCallback()
    {
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
    }

    public bool Visible
    {
        get
        {
            return window.enabled;
            
        }
        set
        {
            // The early return for an unchanged value keeps the Refresh handlers and the presenter
            // connection from being added twice.
            if (window.enabled == value)
            {
                return;
            }

            if (value)
            {
                // These Refresh handlers exist only while the window is shown, in addition to the
                // onDocumentsWereChanged handlers added in Start.
                Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += Refresh;
                Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += Refresh;
                Singleton<TrackingPresenter>.Instance.ConnectRecorder(this);
            }
            else
            {
                Singleton<ProjectManager>.Instance.Prj4_AddedDocuments -= Refresh;
                Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments -= Refresh;
                // Close runs while the window is still enabled, so the RefreshUI call made by
                // stopping a recording is not skipped by the Visible check.
                Close();
                Singleton<TrackingPresenter>.Instance.DisconnectRecorder();
            }

            window.setEnabled(value);
        }
    }

    /// <summary>
    /// Calls UnUse on the current thumbnail before the thumbnail is replaced or cleared.
    /// </summary>
    private void DisposeResources()
    {
        if (preview.styleData.normalBackground != null)
        {
            this.preview.styleData.normalBackground.UnUse();
        }
    }

    private void Refresh(System.Collections.Generic.List<IDocument> list)
    {
        // Unlike onDocumentsWereChanged, only the first document in the list is checked.
        if (list == null ||
            list.Count <= 0 ||
            !(list[0] is ralveto.Project.Track))
        {
            return;
        }

        RefreshPanel();
    }

    public void RefreshUI()
    {
        if (!Visible)
        {
            return;
        }

        // While recording, the microphone goes passive, the timer shows, exit hides, and the stop
        // hotkey works. The thumbnail is blocked while recording and also while the presenter is
        // saving.
        microphoneController.SetPassive(isRecording);
        microphoneButton.Passive = isRecording;


        timerElement.setEnabled(isRecording);
        exitButton.setEnabled(!isRecording);

        preview.Blocked = isRecording || Singleton<TrackingPresenter>.Instance.IsSaving;
        recordElement.CurrentState = isRecording ? 1 : 0;
        stopRecordHotkey.Blocked = !isRecording;
        // The record and microphone buttons are blocked whenever the project does not allow
        // recording video tracks.
        bool newState = LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.RECORD_VIDEO_TRACK);
        recordElement.Blocked = !newState;
        microphoneButton.Blocked = !newState;

        RefreshPanel();
    }

    private void RefreshPanel(Texture texture)
    {
        if (!Visible)
        {
            return;
        }

        // The texture is replaced only when it differs, and the old one is released first; the
        // panel rect is refreshed in every case.
        if (texture != preview.styleData.normalBackground)
        {
            DisposeResources();
            preview.styleData.normalBackground = texture as Texture2D;
            this.preview.refreshStyle();
        }
        this.panel.refreshRect();
    }

    private void RefreshPanel()
    {
        if(!Visible)
        {
            return;
        }

        // The thumbnail element is shown only when a last video preview id exists.
        bool visible = !string.IsNullOrEmpty(ProjectHelper.LastVideoPreviewId);
        this.previewElement.setEnabled(visible);

        Texture lastPreview = ProjectHelper.LastVideoPreview;

        RefreshPanel(lastPreview);
    }

    private void ToggleStartStopCallback()
    {
        // On start, mouse-over on the record button is ignored for 1.1 s by the coroutine below.
        if (!isRecording)
        {
            this.recordElement.ignoreMouseOver = true;
            StartCoroutine(EnableStopRecordButton());
        }

        // isRecording has not changed since the check above, so both branches test the same state.
        if (!isRecording)
        {
            StartRecord();
        }
        else
        {
            StopRecord();
        }
    }

    private IEnumerator EnableStopRecordButton()
    {
        yield return new WaitForSeconds(1.1f);
        this.recordElement.ignoreMouseOver = false;
    }

    public bool IsSaving { get; set; }

    private void StartRecord()
    {
        isRecording = true;
        OnRecord.Invoke();
        RefreshUI();
    }

    private void StopRecord()
    {
        // The guard makes the hotkey, and Close, do nothing when no recording is running.
        if (!isRecording)
        {
            return;
        }

        isRecording = false;
        OnStop.Invoke();
        // The border animation plays each time a recording stops.
        borderAnimation.Active = true;
        RefreshUI();
    }

    private void Close()
    {
        DisposeResources();
        // Clearing the background makes the next RefreshPanel see a difference and re-apply the
        // last preview.
        preview.styleData.normalBackground = null;
        if (isRecording)
        {
            StopRecord();
        }

        OnClose.Invoke();
    }

    private bool isRecording;
    private iGUIElement window;
}
