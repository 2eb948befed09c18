/*
 * Wraps a CAD for display in a selection list, with a name built on demand; a null CAD stands for
 * the entry labelled with the append-as-new resource.
 */
using System.Text;
using static ralveto.Project;

namespace BribeRo.Windows
{
    public class MappedCad
    {
        private string _cachedName;

        public MappedCad(Cad cad)
        {
            Cad = cad;
        }

        /// <summary>
        /// Built on first read and cached; when the link root has a user name it is added in
        /// parentheses, as in 'Model (Root)'.
        /// </summary>
        public string Name => _cachedName ?? (_cachedName = CreateName(Cad));
        public Cad Cad { get; }

        private static string CreateName(Cad cad)
        {
            if (cad == null)
            {
                return LocResources.Resources.Export_AppendAsNew;
            }

            var sb = new StringBuilder();

            sb.Append(cad.GetModelName());
            var rootName = cad.link?.root?.UserName;

            if (!string.IsNullOrEmpty(rootName))
            {
                sb.Append(" (" + rootName + ")");
            }

            return sb.ToString();
        }
    }
}
