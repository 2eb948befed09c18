/*
 * Declares an empty class with no members.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Evvirel
{
    class EvvirelProjectTools
    {
    }
}
