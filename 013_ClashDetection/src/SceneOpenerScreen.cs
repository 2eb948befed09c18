/*
 * Hands out a start URL stored in player preferences once. In debug builds, it also reloads the
 * scene screen when the 1 key is released.
 */
using UnityEngine;
using UnityEngine.UI;
using application.logic;
using aux;

public sealed class SceneOpenerScreen : MonoBehaviour
{
    public static string GetStartUrl()
    {
        var url = PlayerPrefs.GetString("url");
        Debug.Log("PlayerPrefs > raw  URL: " + url);
        if (string.IsNullOrEmpty(url)) return string.Empty;

        // Clearing and saving makes the URL one-shot. A missing or empty value returns empty
        // without touching the preferences.
        PlayerPrefs.SetString("url", "");
        PlayerPrefs.Save();

        return url;
    }

    void Update()
    {
        if (UIHelper.IsSomeInputFieldFocusedLastTwoFrames) return;

        if (!Debug.isDebugBuild) return;

        if (Input.GetKeyUp(KeyCode.Alpha1))
        {
            Debug.LogWarning("_____________________ reload state...");
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.INITIALIZATiON;
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
        }
    }
}
