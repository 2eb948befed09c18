/*
 * Shell made of a list of 3D polygons, empty and non-null after construction.
 */
using System.Collections.Generic;

namespace ExportToIFC
{
	public class SHELL
	{
		public SHELL()
		{ Polygons = new List<POLYGON3D>(); }

		public IList<POLYGON3D> Polygons { get; private set; }
	}
}
