using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using vim;
using static SceneBuilder;
using Vector3 = UnityEngine.Vector3;

namespace Evvirel.Clashes {
    public partial class ClashesAPI {
        public partial class Box {
            /// <summary>
            /// Center of the box.
            /// </summary>
            public Vector3 Center { get; set; }
            public Vector3 Ext { get; set; }
            public Vector3 Up { get; set; }
        }
    }
}
