/*
 * Parameterless load trigger; nothing is returned through this contract.
 */
namespace loader {
	public interface ILoaderProcess {
		void Load();
	}
}
