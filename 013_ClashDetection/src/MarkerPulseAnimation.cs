/*
 * Pulses a transform between 1 and 1.2 times a base scale in an endless coroutine, one eased
 * second each way. Starting restarts the cycle, and stopping restores the base scale.
 */
using System.Collections;
using UnityEngine;

public class MarkerPulseAnimation : MonoBehaviour
{
    private Transform tr;
    
    private Vector3 originalScale = Vector3.one;
    
    private Coroutine scaleRoutine;

    private void Awake()
    {
        tr = transform;
        // The base scale is captured at Awake, and SetOriginalScale can replace it.
        originalScale = tr.localScale;
    }

    public void SetOriginalScale(Vector3 originalScale)
    {
        this.originalScale = originalScale;
    }

    public void StartScaleAnimation()
    {
        // Stops any running pulse first, so two coroutines never write the scale.
        if (scaleRoutine != null)
        {
            StopCoroutine(scaleRoutine);
            scaleRoutine = null;
        }
        
        scaleRoutine = StartCoroutine(Scale(1f, 1.2f, SetScale));
    }

    public void StopScaleAnimation()
    {
        if (scaleRoutine != null)
        {
            StopCoroutine(scaleRoutine);
            scaleRoutine = null;
            // Restores the base scale only if a pulse was running.
            SetScale(1);
        }
    }
    
    private void SetScale(float scale)
    {
        tr.localScale = originalScale * scale;
    }

    /// <summary>
    /// Progress is 1 - left/duration; after 0.25 s it is 0.25. On the last frame it can pass 1, so
    /// each half ends by setting the exact end value.
    /// </summary>
    public static IEnumerator Scale(float scaleFrom, float scaleTo, System.Action<float> setScale)
    {
        var duration = 1f;

        // The loop runs until the coroutine is stopped.
        while (true)
        {
            var animTimeLeft = duration;

            while (animTimeLeft > 0)
            {
                animTimeLeft -= Time.deltaTime;
                
                var scale = UIHelper.easeInOutCubic(scaleFrom, scaleTo, 1 - (animTimeLeft / duration));
                setScale(scale);
                yield return null;
            }

            setScale(scaleTo);
                
            animTimeLeft = duration;

            while (animTimeLeft > 0)
            {
                animTimeLeft -= Time.deltaTime;
                
                var scale = UIHelper.easeInOutCubic(scaleTo, scaleFrom, 1 - (animTimeLeft / duration));
                setScale(scale);
                yield return null;
            }

            setScale(scaleFrom);
            yield return null;
        }
    }
}
