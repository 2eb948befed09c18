using UnityEngine;

namespace input2 {
	/// <summary>
	/// Input consumer. Consume reads and takes keys from the shared per-frame data, and Fill writes
	/// state into the input log.
	/// </summary>
	public interface IConsumer {
		void Consume(IReusableData inputData);
		void Fill(Input2Log log);
	}


	/// <summary>
	/// A toggle consumer that reports user interaction.
	/// </summary>
	public interface IInteractableConsumer : IToggleConsumer
	{
		event System.Action OnInteracted;
	}
	
	/// <summary>
	/// Stored as a byte, so any value added here must fit in 0 to 255.
	/// </summary>
	public enum VKCode: byte {
		VK_BROWSER_BACK = 0xa6,// Browser Back key
		VK_BROWSER_FORWARD = 0xa7,// Browser Forward key
		VK_LBUTTON = 0x01,// Left mouse button
	}
}
