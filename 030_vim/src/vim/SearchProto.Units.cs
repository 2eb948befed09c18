/*
 * Lists length unit codes starting at 1, with no zero member.
 */
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public enum UnitsEnum
		{
			M = 1,
			CM = 2,
			MM = 3,
			FT = 4,
			IN = 5,
			YRD = 6,
			KM = 7,
			MI = 8,
			UM = 9,
			MILS = 10,
			UIN = 11,
		}
	}
}
