using UnityEngine;

namespace input2
{
	/// <summary>
	/// Input snapshot shared by consumers. Consume methods take a key so that later consumers no
	/// longer see it.
	/// </summary>
	public interface IReusableData
	{
		bool anyKeyDown { get; }

		float deltaTime { get; }
		bool anyInputFocused { get; }
		int pressedKeysCount { get; }

		/// <summary>
		/// Key went down this frame. Unlike the Consume methods, this does not take the key.
		/// </summary>
		bool IsKeyDown(KeyCode key);

		/// <summary>
		/// Checks if key is pressed. Consider that consumers are first in priority
		/// make checks in IConsumer.Consume (via IReusableData)
		/// </summary>
		bool IsKeyPressed(KeyCode key);
		/// <summary>
		/// Returns whether the key was down and, presumably, takes it from later consumers.
		/// </summary>
		bool ConsumeKeyDown(KeyCode key);
		KeyPress ConsumeKey(KeyCode key);
		/// <summary>
		/// Try-style form: the bool says whether a press was present, and value holds it.
		/// </summary>
		bool ConsumeKey(KeyCode key, out KeyPress value);
		/// <summary>
		/// Reads key data without consuming it.
		/// </summary>
		KeyPress GetKeyData(KeyCode key);
		bool AnyShiftPressed();
		bool AnyCtrlPressed();
		bool AnyAltPressed();

		KeyPress ConsumeBrowserBack();
		KeyPress ConsumeBrowserForward();
		KeyPress ConsumeXBoxUp();
		KeyPress ConsumeXBoxDown();
		KeyPress ConsumeVRUp();
		KeyPress ConsumeVRDown();
		/// <summary>
		/// Clears all remaining input so no later consumer reacts this frame.
		/// </summary>
		void ConsumeAllData();
	}
	
	/// <summary>
	/// Consumer that can be inactive. IsActive reports its current state.
	/// </summary>
	public interface IToggleConsumer : IConsumer {
		bool IsActive { get; }
	}
}
