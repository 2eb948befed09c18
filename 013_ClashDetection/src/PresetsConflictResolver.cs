/*
 * Works through a list of preset conflicts one at a time. It shows the shared resolve window for
 * each conflict unless the user chose apply-to-all, in which case the last answer is reused. Each
 * outcome raises ConflictResolvedEvent. Finishing raises ResolutionCompleteEvent with true, while
 * Cancel raises it with false and stops. Subclasses supply the dialog texts and the actual
 * resolution.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using UnityEngine;
using vim;

public abstract class PresetsConflictResolver : MonoBehaviour
{
	private Queue<StampPresetConflict> _conflictsQueue;
	
	public event Action<bool> ResolutionCompleteEvent = delegate { };
	public event Action<MarkerPreset, ConflictResolveResult> ConflictResolvedEvent = delegate { };

	private StampsConflictResolveWindow conflictWindow => Singleton<OldGUIResolveWindow>.Instance;

	public void ResolveConflicts(List<StampPresetConflict> conflicts)
	{
		_conflictsQueue = new Queue<StampPresetConflict>(conflicts);
		// Starting with forAll false means the first conflict always reaches the window. An empty
		// list completes with true at once.
		ResolveNextConflict(ConflictResolveResult.Skipped, false);
	}

	private void ResolveNextConflict(ConflictResolveResult lastResult, bool forAll)
	{
		if (_conflictsQueue.Count == 0)
		{
			ResolutionCompleteEvent(true);
			return;
		}

		var conflict = _conflictsQueue.Dequeue();
		if (!forAll)
		{
			var conflictData = GetConflictData(conflict);
			// The template receives the number of conflicts left after this one. With three
			// conflicts, the first dialog shows 2 and offers the toggle, and the last shows 0
			// without it.
			conflictData.ApplyToAllText = string.Format(conflictData.ApplyToAllText, _conflictsQueue.Count);
			conflictData.ShowApplyToAllToggle = _conflictsQueue.Count != 0;
			
			conflictWindow.ResolveConflict((x, y) => ConflictResolvedCallback(conflict, x, y), conflictData);
		}
		else
		{
			ConflictResolvedCallback(conflict, lastResult, forAll);
		}
	}

	private void ConflictResolvedCallback(StampPresetConflict conflict, ConflictResolveResult result, bool toogle)
	{
		switch (result)
		{
			case ConflictResolveResult.Resolved:
				var resolvePreset = ResolveConflictInternal(conflict);
				if (resolvePreset != null)
				{
					ConflictResolvedEvent(resolvePreset, ConflictResolveResult.Resolved);
				}
				else
				{
					ConflictResolvedEvent(conflict.ConflictedPreset, ConflictResolveResult.Skipped);
				}

				break;
			case ConflictResolveResult.Skipped:
				ConflictResolvedEvent(conflict.ConflictedPreset, ConflictResolveResult.Skipped);
				break;
			case ConflictResolveResult.Canceled:
			default:
				ResolutionCompleteEvent(false);
				return;
		}
		ResolveNextConflict(result, toogle);
	}

	protected abstract StampsPresetConflictData GetConflictData(StampPresetConflict conflict);
	protected abstract MarkerPreset ResolveConflictInternal(StampPresetConflict conflict);
}
