/*
 * Defines the ruler measuring modes and how many points have been placed: none, one or two.
 */
using RulerSystem;
using UnityEngine;

namespace RulerSystem
{
    public enum MODE { REGULAR, PERPENDUCULAR, PARALLEL }

    public enum PointsCount { NONE, ONE, TWO }
}
