/*
 * Twelve public doubles arranged as four rows of three. IdentityMatrix sets _d11, _d22 and _d33 to
 * 1 and the rest to 0, whereas a plain new MATRIX() is all zero.
 */
namespace ExportToIFC
{
	public class MATRIX
	{
		public static MATRIX IdentityMatrix() => new MATRIX { _d11 = 1, _d12 = 0, _d13 = 0, _d21 = 0, _d22 = 1, _d23 = 0, _d31 = 0, _d32 = 0, _d33 = 1, _d41 = 0, _d42 = 0, _d43 = 0 };
		public double _d11 = 0; public double _d12 = 0; public double _d13 = 0;
		public double _d21 = 0; public double _d22 = 0; public double _d23 = 0;
		public double _d31 = 0; public double _d32 = 0; public double _d33 = 0;
		public double _d41 = 0; public double _d42 = 0; public double _d43 = 0;
	}
}
