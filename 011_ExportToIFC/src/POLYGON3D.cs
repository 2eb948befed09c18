/*
 * 3D polygon held as two lists of point sequences, Vectors and OpeningVectors, both empty and
 * non-null after construction.
 */
using System.Collections.Generic;

namespace ExportToIFC
{
	public class POLYGON3D
	{
		public POLYGON3D()
		{
			Vectors = new List<VECTOR3D>();
			OpeningVectors = new List<VECTOR3D>();
		}

		public IList<VECTOR3D> Vectors { get; private set; }
		public IList<VECTOR3D> OpeningVectors { get; private set; }
	}
}
