/*
 * Returns a CdeResult status with the data in an out parameter, plus extra error text.
 */
namespace loader {
	public interface IHasDataOrCdeResult<DATA> {
		CdeResult GetResult(out DATA info);
		string GetExtraErrorText();
	}
}
