using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// multi state for animations, does not have start entry animation
/// </summary>
public class MultiStateAnimator : MonoBehaviour
{
    [SerializeField] Animator animator;
    [SerializeField] List<RuntimeAnimatorController> states;

    public void SetState(int i)
    {
        // An index outside the list is ignored and the current controller stays as it is.
        if (i < 0 || i >= states.Count)
        {
            return;
        }

        // Swapping the whole controller restarts from its default state, as there is no entry
        // animation.
        animator.runtimeAnimatorController = states[i];
    }
}
