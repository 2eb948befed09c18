/*
 * Empty internal class with no members or behavior.
 */
using ralveto;

namespace Evvirel
{
    class VimexpProject
    {
    }
}
