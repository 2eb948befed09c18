/*
 * Keeps this object floating at a world-space offset from a reference transform and re-aligns it
 * only after drift. Drift means the flattened reference forward differs from this object's forward
 * by more than the angle limit, or the distance to the reference differs from the starting offset
 * length by more than the threshold. Once drift has lasted longer than the wait time, a coroutine
 * eases position and facing toward the target over the float time, following a curve. Only one
 * coroutine runs at a time.
 */
using System;
using System.Collections;
using UnityEngine;

public sealed class RulerVRFloat : MonoBehaviour
{
    private const float MinFloatTime = 0.1f;
    private const float DefualtFloatTime = 1f;
    private const float MaxFloatTime = 5f;
    
    private const float DefaultDeltaAngle = 60f; // degrees
    private const float MaxDeltaAngle = 180f;

    [SerializeField]
    private Transform _refTransform;
    
    [SerializeField]
    [Range(0f, MaxFloatTime)]
    private float _waitTime = DefualtFloatTime;

    [SerializeField]
    [Range(MinFloatTime, MaxFloatTime)]
    private float _floatTime = DefualtFloatTime;

    [SerializeField]
    [Range(0f, MaxDeltaAngle)]
    private float _angleDelta = DefaultDeltaAngle;

    [SerializeField]
    AnimationCurve _floatCurve;

    [SerializeField]
    private Vector3 targetOffset = Vector3.zero;

    [SerializeField]
    private float thresholdDistanceOffsetFeets = 2f;
    private float defaultOffset;

    private Coroutine _coroutine;
    private float _holdTime;

    private void Awake()
    {
        transform.position = _refTransform.position + targetOffset;
        // Target distance, e.g. offset (3, 0, 4) gives 5.
        defaultOffset = targetOffset.magnitude;

    }

    private void Update()
    {
        bool needUpdate = false;

        Vector3 direction = GetDirection();

        needUpdate |= GetAngle(direction) > _angleDelta;

        if (!needUpdate)
        {
            // For example, distance 8 with default 5 gives |8 - 5| = 3, which is above the
            // threshold of 2, so a move is due.
            float dist = (_refTransform.position - transform.position).magnitude;
            dist -= defaultOffset;
            dist = Mathf.Abs(dist);

            needUpdate |= (dist > thresholdDistanceOffsetFeets);
        }
        
        // _holdTime accumulates only over consecutive frames that need an update while no float is
        // running. Any other frame resets it, so excursions shorter than _waitTime are ignored.
        if (needUpdate && _coroutine == null)
        {
            _holdTime += Time.deltaTime;
            if (_holdTime > _waitTime)
            {
                _holdTime = 0;
                _coroutine = StartCoroutine(FloatCorutine());
            }
        }
        else
        {
            _holdTime = 0;
        }
    }

    private float GetAngle(Vector3 direction)
    {
        float angle = Vector3.Angle(transform.forward, direction);
        return Mathf.Abs(angle);
    }

    private IEnumerator FloatCorutine()
    {
        float time = 0f;
        // Targets are captured once, so reference movement during the float is not followed.
        Vector3 targetDirection = GetDirection();
        Vector3 targetPos = _refTransform.position + targetOffset;
        while (time < _floatTime)
        {
            yield return null;
            time += Time.deltaTime;

            float t = _floatCurve.Evaluate(time / _floatTime);

            // Each frame lerps from the already-moved values, so the curve value is the fraction
            // of the remaining gap closed that frame.
            transform.forward = Vector3.Lerp(transform.forward, targetDirection, t);
            transform.position = Vector3.Lerp(transform.position, targetPos, t);
        }
        _coroutine = null;
    }

    private Vector3 GetDirection()
    {
        // Drops the vertical part so only horizontal heading is compared. The vector is left
        // unnormalized.
        Vector3 v = _refTransform.forward;
        v.y = 0f;
        return v;
    }
}
