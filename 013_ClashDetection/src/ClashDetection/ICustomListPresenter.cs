/*
 * Input- and toggle-consuming list presenter with an items-visible query and passive selection set
 * and clear.
 */
using input2;

namespace ClashDetection
{
	public interface ICustomListPresenter: IInteractableConsumer, IToggleConsumer
	{
		bool							AnyItemsVisible			{ get; }

		void							PassiveSelectSet		( );
		void							PassiveSelectClear		( );
	}
}
