/*
 * Outcome of a unit of work: Ok is 0, Failed is 1.
 */
namespace LightWeightSaga
{
	public enum WorkResult
	{
		Ok,
		Failed
	}
}
