/*
 * Collects usage statistics and sends them. Start registers device-id storage in PlayerPrefs,
 * hooks application quit and starts a coroutine that waits for the viewer's uploader app before
 * starting a stats session. Update counts the auto-send timer down, and entering pause also
 * triggers a send. The single coroutine field serializes the work: while it is set, no auto, pause
 * or quit send starts. Each started coroutine receives a completion callback that clears the
 * field.
 */
using System;
using System.Collections;
using amazon.lib;
using amazon.lib.v2;
using aux;
using ralveto;
using DorviLin;
using UnityEngine;
using Utils = ralveto.Utils;

internal sealed class StatisticsManager : MonoBehaviour
{
    private const string deviceIdKey = "ProjectStatisctic.DeviceIdKey";

    public event Action OnQuittingApplication;

    private float sendingRequestInterval = 5;
    
    [SerializeField]
    private float autoSendInterval = 120;
    
    private bool paused;
    [SerializeField]
    private bool autoSend;
    private float currentTime;
    private Coroutine coroutine;

    private void Start()
    {
        // The device-id delegates are registered before the consolidated check, so they are in
        // place even when Start returns early.
        amazon.lib.v2.RevisionControl.ReadDeviceIdFunc += () => PlayerPrefs.GetString(deviceIdKey, string.Empty);
        amazon.lib.v2.RevisionControl.WriteDeviceIdFunc += (key) => PlayerPrefs.SetString(deviceIdKey, key);

        // In consolidated mode there is no quit hook, hardware-info provider or session, but
        // Update still runs AutoSend.
        if (config.StartupSettings.IsBinaryConsolidated)
        {
            return;
        }

        Singleton<ApplicationQuitter>.Instance.OnQuit += OnAppQuit;

        Utils.GetHardwareInfo = () =>
        {
            var systemInfo = Statistics.CollectSystemInfo();
            Debug.LogFormat("CollectSystemInfo done{0}", DateTime.Now.TimeOfDay);
            return systemInfo;
        };

        Utils.SystemInfo systemInfoTemp;
        amazon.lib.v2.RevisionControl.TryReadDeviceId(out systemInfoTemp);

        // The first automatic send waits a full interval, for example 120 seconds.
        currentTime = autoSendInterval;

        var v = StartSession(() =>
        {
            coroutine = null;
        });
        coroutine = StartCoroutine(v);
    }

    private IEnumerator StartSession(Action finishAction)
    {
        using (new ActionDisposer(finishAction))
        {
            var sessionStartResult = Result.Ok;
            if (sessionStartResult != Result.Ok)
            {
                yield return new WaitForSeconds(sendingRequestInterval);
            }

            // Polls once a second. The null-conditional covers a missing ViewerMaster instance as
            // well as a missing uploader app.
            while (DorviLin.ViewerMaster.Instance?.CurrentUploaderApp == null)
            {
                yield return new WaitForSeconds(1);
            }

            sessionStartResult = amazon.lib.v2.RevisionControl.StatsSessionStart(null);
            Debug.LogFormat("session was stated: {0}", sessionStartResult);
        }
    }

    private void Update()
    {
        AutoSend();
    }
    
    /// <summary>
    /// Only a change of state counts, and a send is attempted only when the app enters pause.
    /// </summary>
    private void OnApplicationPause(bool _paused)
    {
        if (paused == _paused)
        {
            return;
        }
        
        Debug.LogWarningFormat("OnApplicationPause: {0} => {1}", paused, _paused);
        paused = _paused;

        if (!paused)
        {
            return;
        }

        if (!CanSendStatistic)
        {
            return;
        }

        var v = SendStatistic(() =>
        {
            currentTime = autoSendInterval;
            coroutine = null;
        });
        coroutine = StartCoroutine(v);
    }

    /// <summary>
    /// Sends are blocked while a coroutine runs and in navigation mode on the scene screen.
    /// Otherwise they are allowed only when InputHelper reports the application inactive.
    /// </summary>
    private bool CanSendStatistic
    {
        get
        {
            if (coroutine != null)
            {
                return false;
            }

            if (NavigationManager.IsThisNavigationMode && Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.SCENE_SCREEN)
            {
                return false;
            }

            return !InputHelper.IsApplicationActive;
        }
    }

    /// <summary>
    /// Subscribers of OnQuittingApplication run before serialization, so anything they record is
    /// included in the final send.
    /// </summary>
    public void OnAppQuit()
    {
        if (coroutine != null)
        {
            return;
        }

        if (Singleton<ApplicationQuitter>.Instance.silentQuit)
        {
            return;
        }

        if (OnQuittingApplication != null)
        {
            OnQuittingApplication();
        }

        var serialized = Statistics.SerializeStatistic();
        Debug.LogFormat("Collected statistic:{0}", serialized);
        var collectStatisticProcess = new @async.SendStatisticActionProcess(serialized);
        collectStatisticProcess.Action(5000);
    }

    private bool AutoSend()
    {
        if (!autoSend)
        {
            return false;
        }

        // The timer keeps falling while sending is blocked, so an overdue send starts on the first
        // frame it becomes allowed.
        currentTime -= Time.deltaTime;

        if (!CanSendStatistic || Statistics.IsStatisticsEmpty)
        {
            return false;
        }

        if (currentTime < 0)
        {
            var v = SendStatistic(() =>
            {
                // Rearming the timer only after the send finishes means the next interval counts
                // from completion, not from start.
                currentTime = autoSendInterval;
                coroutine = null;
            });
            coroutine = StartCoroutine(v);
        }

        return true;
    }

    private IEnumerator SendStatistic(Action finishAction)
    {
        using (new ActionDisposer(finishAction))
        {
            var serialized = Statistics.SerializeStatistic();

            Debug.LogFormat("Collected statistic:{0}", serialized);

            if (string.IsNullOrEmpty(serialized))
            {
                yield break;
            }

            var sendProcess = new @async.SendStatisticActionProcess(serialized);
            sendProcess.Activate();

            // Checks the process once per frame until it reports completion.
            while (!sendProcess.IsCompleted)
            {
                yield return new WaitForEndOfFrame();
            }

            var result = sendProcess.Result.res;
            // Statistics are cleared only on success; after a failure they are kept for the next
            // attempt.
            if (result == Result.Ok)
            {
                Debug.Log("ProjectStatistic : Sending completed successfully");
                Statistics.ClearStatistic();
            }
            else
            {
                Debug.LogErrorFormat("During sending statistic error happend: {0}", result);
            }
        }
    }
}
