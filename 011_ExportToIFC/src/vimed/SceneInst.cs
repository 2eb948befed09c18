using System.Collections.Generic;
using System.IO;
using System.Linq;
using vim;
using ralveto;
using static ralveto.Project;
using static ralveto.Project.Props5;
using ArrayStates = ralveto.Project.Props5.ArrayStates;

namespace vimed
{
    /// <summary>
    /// One scene to export: its node in the cad's tree, the cad, the node's hidden entities, the scene's part and the
    /// open databases; Reader fills the transforms before the scene is handed on.
    /// </summary>
    public class SceneInst
    {
        public SceneInst(VimedTreeNode node, Cad cad, ArrayStates hiddenStates)
        {
            Node = node;
            Cad = cad;
            HiddenStates = hiddenStates;
        }

        public VimedTreeNode Node { get; }
        public Cad Cad { get; }
        public ArrayStates HiddenStates { get; }
        public ralveto.Project.CadPart CadPartDef { get; set; }
        public DBConnection CadPartDbc { get; set; }
        public DBConnection CadDbc { get; set; }
        public string FileName { get; set; }

        public Transform_d SceneTransform { get; set; }
        public Transform_d NormalizedTransform { get; set; }
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double ScaleZ { get; set; } = 1;
        public Transform_d SceneCenter { get; set; }
        public Transform_d CS { get; set; }

        /// <summary>
        /// File names for the scene, best first: the user's name for it (else its display name) with the characters
        /// a file name can't hold replaced by '_', then the same with " (1)", " (2)", ... for the duplicates.
        /// </summary>
        public IEnumerable<string> FileNameGenerator(string userDefinedName, string extension)
        {
            var name = string.IsNullOrWhiteSpace(userDefinedName) ? Node.DisplayName : userDefinedName;
            if (string.IsNullOrWhiteSpace(name))
                name = "Scene";
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            name = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            yield return name + extension;
            for (var i = 1; ; i++)
                yield return $"{name} ({i}){extension}";
        }
    }
}
