/*
 * Publishes fade distances as global shader floats: _FadeDistance for ordinary issues and
 * _ClashDistance for clashes, which is also stored as a squared threshold on ClashGameObject. Both
 * values are set in the constructor. They are refreshed when the screen switches to or from the
 * map, and the clash value also when the clash visibility setting changes.
 */
using aux;

public class IssueFadeDistanceController {

    const float MAP_FADE_DISTANCE = 3000;
    const float NOT_CLASHES_FADE_DISTANCE = 220;

    const application.logic.ScreensEnum MAP = application.logic.ScreensEnum.MAP_SCREEN;

    public IssueFadeDistanceController() {
        RefreshRegularIssuesFade();
        RefershClashIssuesFade();

        Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += Instance_CurrentStateChanged;

        SettingsService.Instance.CurrentSettings.OnClashVisibilityDistanceChanged += CurrentSettings_OnClashVisibilityDistanceChanged;
    }

    void CurrentSettings_OnClashVisibilityDistanceChanged() {
        RefershClashIssuesFade();
        DisableScreenshot.Call();
    }

    void Instance_CurrentStateChanged(application.logic.ScreensEnum fromS, application.logic.ScreensEnum toS) {
        // Only transitions that touch the map screen can change the chosen distances, so other
        // screen switches are ignored.
        if(fromS == MAP || toS == MAP) {
            RefreshRegularIssuesFade();
            RefershClashIssuesFade();
        }
    }


    void RefershClashIssuesFade() {
        float value;
        // On the map both kinds of issue use 3000; elsewhere clashes use the user setting and
        // other issues use 220.
        if(Singleton<application.logic.FeaturesController>.Instance.CurrentState == MAP) {
            value = MAP_FADE_DISTANCE;
        } else {
            value = SettingsService.Instance.CurrentSettings.ClashVisibilityDistance;
        }

        UnityEngine.Shader.SetGlobalFloat("_ClashDistance", value);

        // Stored squared, e.g. a distance of 50 gives 2500.
        ClashGameObject.ThresholdVisibilitySqr = value * value;
    }

    void RefreshRegularIssuesFade() {
        float value;
        if(Singleton<application.logic.FeaturesController>.Instance.CurrentState == MAP) {
            value = MAP_FADE_DISTANCE;
        } else {
            value = NOT_CLASHES_FADE_DISTANCE;
        }

        UnityEngine.Shader.SetGlobalFloat("_FadeDistance", value);
    }
}
