/*
 * Saves and loads the current window-tree layout as JSON in PlayerPrefs, wrapped with a version
 * number. Loading returns a root node only when the stored version matches and the root has a
 * layout and children. JSON errors are logged and marked handled instead of thrown. The optional
 * logger receives the raw text of each load and save.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ui6.windows.tree.serialization;
using UnityEngine;
using ErrorEventArgs = Newtonsoft.Json.Serialization.ErrorEventArgs;

namespace ui6.windows.tree
{
    public class LayoutStorage
    {
        /// <summary>
        /// A stored layout with any other version is ignored on load.
        /// </summary>
        private const int LayoutVersion = 1;
        private const string CurrentLayout3DPrefsKey = "CurrentLayout_3D";
        
        private JsonSerializerSettings serializerSettings;
        private ILayoutLogger logger;
        
        public LayoutStorage()
        {
            serializerSettings = new JsonSerializerSettings
            {
                Error = LogError
            };
        }

        public void SetLogger(ILayoutLogger logger)
        {
            this.logger = logger;
        }

        public NodeData? TryLoadCurrentLayout()
        {
            // A missing key yields an empty string, which skips deserialization and returns null.
            string data = PlayerPrefs.GetString(CurrentLayout3DPrefsKey, string.Empty);
            
            logger?.LogLayoutStorageEvent("LOAD", data);
            
            NodeData? result = null;
            if (!string.IsNullOrEmpty(data))
            {
                var layoutData = JsonConvert.DeserializeObject<LayoutData>(data, serializerSettings);
                if (layoutData.version == LayoutVersion && CheckIsValidLayout(layoutData.rootNodeData))
                {
                    result = layoutData.rootNodeData;
                }
            }

            return result;
        }

        public void SaveCurrentLayout(NodeData rootNodeData)
        {
            var layoutData = new LayoutData
            {
                version = LayoutVersion,
                rootNodeData = rootNodeData
            };
            
            string data = JsonConvert.SerializeObject(layoutData, serializerSettings);
            
            logger?.LogLayoutStorageEvent("SAVE", data);
            
            PlayerPrefs.SetString(CurrentLayout3DPrefsKey, data);
        }

        private void LogError(object sender, ErrorEventArgs args)
        {
            var ctx = args.ErrorContext;
            Debug.LogErrorFormat("LayoutStorage serialization exception: {0}", ctx.Error);
            // Marking the error handled makes Json.NET continue past the failing member instead of
            // throwing out of the load or save.
            ctx.Handled = true;
        }

        /// <summary>
        /// A usable root must split into children along some layout; a root with no layout, or with
        /// no children, is rejected.
        /// </summary>
        private bool CheckIsValidLayout(NodeData data)
        {
            return data.layout != NodeLayout.None &&
                   data.children != null &&
                   data.children.Count > 0;
        }
    }
}
