/*
 * 3D point with public x, y and z fields, plus an engine instance slot that stays 0 until set.
 * IdentityPoint returns the origin, and VECTOR3D is an ordered list of such points.
 */
using System.Collections.Generic;

namespace ExportToIFC
{
	public class POINT3D
	{
		public POINT3D() { x = 0; y = 0; z = 0; CartesianPointInstance = 0; }
		public POINT3D(double dX, double dY, double dZ)
		{ x = dX; y = dY; z = dZ;}

		public double x;
		public double y;
		public double z;
        public long CartesianPointInstance { get; set; }

        public static POINT3D IdentityPoint() => new POINT3D();
    }

    public class VECTOR3D : List<POINT3D>
    {
    }
}
