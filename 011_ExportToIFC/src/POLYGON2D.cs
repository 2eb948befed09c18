/*
 * Ordered list of 2D points forming a polygon, with no added members.
 */
using System.Collections.Generic;

namespace ExportToIFC
{
    public class POLYGON2D : List<POINT2D>
    {
    }
}
