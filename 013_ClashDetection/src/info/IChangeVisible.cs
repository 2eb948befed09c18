/*
 * Single-method contract for switching an element's visibility on or off.
 */
namespace info {
	public interface IChangeVisible{
		void SetVisible(bool visible);
	}
}
