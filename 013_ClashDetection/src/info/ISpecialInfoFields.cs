/*
 * Small info-panel contracts: clearing, and panels that also consume toggled input through
 * input2.IToggleConsumer.
 */
namespace info
{
	public interface IClearable {
		void Clear();
	}
	public interface IControllableInfo : input2.IToggleConsumer {
		void ForceCloseAnyEditPanel();
		void Clear();
		void RefreshFieldsAccessibility();
	}
	public interface iEditInfo : IToggleVisibilty , input2.IToggleConsumer{
		bool IsOpen();
	}
}
