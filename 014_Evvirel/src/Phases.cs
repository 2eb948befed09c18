/*
 * Declares a static ExportPhases method that takes a Tekla model and returns nothing.
 */
using System.Windows.Forms;
using vim;
using vimexp;
using Tekla.Structures.Model;

namespace Evvirel
{
    class Phases
    {
        public static void ExportPhases(Tekla.Structures.Model.Model model)
        {
        }
    }
}
