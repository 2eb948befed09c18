using aux;
using application.logic;

/// <summary>
/// Shows the track recorder panel while the application is in TRACK_RECORDER_SCREEN and hides it
/// on any other state; message and modal boxes overlay it and leave it as it is.
/// </summary>
public sealed class TrackingViewRecorderScreenLogic
{
    public TrackingViewRecorderScreenLogic()
    {
        FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
    }

    ~TrackingViewRecorderScreenLogic()
    {
        if (FeaturesController.Instance != null)
            FeaturesController.Instance.CurrentStateChanged -= ProcessStateChanging;
    }

    void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
            return;

        if (to == ScreensEnum.TRACK_RECORDER_SCREEN)
            Singleton<TrackingViewRecorderImpl2>.Instance.Visible = true;
        else if (Singleton<TrackingViewRecorderImpl2>.IsInstantiated())
            Singleton<TrackingViewRecorderImpl2>.Instance.Visible = false;
    }
}
