/*
 * Base for a Unity component that shows one preset conflict and reports the chosen result, plus a
 * flag, through the given callback.
 */
using System;

using UnityEngine;

public abstract class StampsConflictResolveWindow : MonoBehaviour
{
    public abstract void ResolveConflict(Action<ConflictResolveResult, bool> resolveCallback, StampsPresetConflictData conflictData);
}
