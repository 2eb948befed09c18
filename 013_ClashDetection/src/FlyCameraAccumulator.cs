// New in the build: written from its caller (AdvancedCamera's camera flights: started, stopped, finished, ticked each frame).
using System;

/// <summary>
/// Keeps the undo/redo changes made while the camera flies to a new view in one accumulation scope
/// (UndoRedo3D.AccumulateChanges), so the whole flight becomes one history entry. The scope is
/// closed when the flight stops or ends, and at the first tick without a running flight.
/// </summary>
public class FlyCameraAccumulator
{
	private IDisposable accumulation;

	/// <summary>
	/// Opens the scope for a flight that starts; a scope still open from an earlier flight is kept.
	/// </summary>
	public void Accumulate()
	{
		if (accumulation == null)
			accumulation = V50.UndoRedo3D.AccumulateChangesS();
	}

	public void DisposeIfExists()
	{
		accumulation?.Dispose();
		accumulation = null;
	}

	public void Tick(bool isFlyRunning)
	{
		if (!isFlyRunning)
			DisposeIfExists();
	}
}
