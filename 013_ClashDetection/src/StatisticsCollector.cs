/*
 * Measures how long the user stays out of fly mode. Turning fly mode off starts the walk timer,
 * and turning it on stops the timer and records the elapsed seconds as a statistic. When the
 * application quits, both timers are stopped, so a timer that is still running reports its
 * duration.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using vim;

public class StatisticsCollector : MonoBehaviour
{
    /// <summary>
    /// A second start keeps the first start time, and a stop without a start does nothing, so each
    /// run yields exactly one entry.
    /// </summary>
    private class MyTimer
    {
        private readonly StatActionType actionType;
        private bool started;
        private DateTime startTime;

        public MyTimer(StatActionType actionType)
        {
            this.actionType = actionType;
        }

        public void StartIfNotRunning()
        {
            if (!started)
            {
                started = true;
                startTime = DateTime.UtcNow;
            }
        }

        public bool IsRunning()
        {
            return started;
        }

        public void StopAndSendStatistic()
        {
            if (started)
            {
                started = false;
                // Elapsed UTC time in fractional seconds, formatted with the current culture.
                string duration = (DateTime.UtcNow - startTime).TotalSeconds.ToString();
                IDictionary<string, string> dict = new Dictionary<string, string> { { "duration", duration } };
                Statistics.AddStat(actionType, dict);
            }
        }
    }


    private MyTimer rulerTimer = new MyTimer(StatActionType.RULLER_USE);
    private MyTimer walkTimer = new MyTimer(StatActionType.WALK_USE);

    void Awake()
    {
        Singleton<StatisticsManager>.Instance.OnQuittingApplication += OnQuittingApplicationHandler;

        Singleton<FeaturesHlp>.Instance.FlyModeChanged += HandleFlyModeChanged;
    }

    private void OnQuittingApplicationHandler()
    {
        walkTimer.StopAndSendStatistic();
        rulerTimer.StopAndSendStatistic();
    }

    private void HandleFlyModeChanged(bool fly)
    {
        if (fly)
        {
            walkTimer.StopAndSendStatistic();
        }
        else
        {
            walkTimer.StartIfNotRunning();
        }
    }

}
