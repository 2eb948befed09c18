/*
 * Mutable 2D point with double X and Y, both zero by default.
 */
namespace ExportToIFC
{
	public class POINT2D
	{
		public POINT2D() { X = 0; Y = 0; }
		public POINT2D(double dX, double dY) { X = dX; Y = dY; }

		public double X { get; set; }
		public double Y { get; set; }
	}
}
