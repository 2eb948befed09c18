/*
 * Animates a progress element's height inside a container, shrinking it over time from the
 * container's full height. The height is read in Awake and can be reread with RefershMaxHeight.
 * ShowAndStartAnimation enables the container and restarts the coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class StatusAnimator : MonoBehaviour
{
    [SerializeField] iGUI.iGUIElement container;
    [SerializeField] iGUI.iGUIElement progress;

    float maxHeight;

    IEnumerator enumerator;
    Coroutine coroutine;

    void Awake()
    {
        RefershMaxHeight();
        progress.setHeight(maxHeight);
    }

    public bool IsVisible()
    {
        return container.enabled;
    }

    public void ShowAndStartAnimation()
    {
        container.setEnabled(true);
        StopAnimation();
        // Shrinks toward 13 percent of the full height over 10 seconds.
        enumerator = HeightAnimation(maxHeight, 10f, 13);
        coroutine = StartCoroutine(enumerator);
    }

    public void StopAnimation()
    {
        if (coroutine != null)
        {
            StopCoroutine(enumerator);
        }
    }

    public void Hide()
    {
        container.setEnabled(false);
    }

    public void RefershMaxHeight()
    {
        maxHeight = container.getAbsoluteRectNonScaled().height;
    }

    /// <summary>
    /// Example: heightFrom 200, 10 seconds and 13 percent give heightTo 26; halfway through, t is
    /// 0.5, so the height is 113.
    /// </summary>
    IEnumerator HeightAnimation(float heightFrom, float timeUntilCompleteStop, int percentsLeftWhenStop)
    {
        float time = timeUntilCompleteStop;
        float timeLeft = time;

        float heightTo = heightFrom * (percentsLeftWhenStop / 100f);
        SetHeight(heightFrom);

        while (timeLeft >= 0f)
        {
            SetHeight(Mathf.Lerp(heightFrom, heightTo, (1f - (timeLeft / time))));
            yield return new WaitForEndOfFrame();
            timeLeft -= Time.deltaTime;
        }

        // Sets the exact final height after the loop, since the last frame can overshoot timeLeft.
        SetHeight(heightTo);
    }

    void SetHeight(float height)
    {
        progress.setHeight(height);
    }
}
