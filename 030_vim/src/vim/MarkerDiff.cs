/*
 * Holds a Marker.Field value and two markers; the constructor sets none.
 */
namespace vim
{
	public class MarkerDiff
	{
		public Marker.Field Fields { get; private set; }
		public Marker Prev { get; private set; }
		public Marker New { get; private set; }

		public MarkerDiff()
		{
		}
	}
}
