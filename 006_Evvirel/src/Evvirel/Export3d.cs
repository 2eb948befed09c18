/*
 * Declares Export3d, a class with no fields or behavior beyond a public parameterless constructor.
 */
using Inventor;

namespace Evvirel
{
    class Export3d
    {
        public Export3d() { }
    }
}
