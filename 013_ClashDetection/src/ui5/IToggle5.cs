// New in the build: written from Toggle5, the one class that names it.
using System;

namespace ui5
{
	/// <summary>
	/// An on/off switch that tells when its state changes.
	/// </summary>
	public interface IToggle5
	{
		bool IsOn { get; }
		event Action OnChanged;
		void SetState(bool on);
	}
}
