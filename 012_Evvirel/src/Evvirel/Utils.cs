/*
 * Holds the export settings. Create builds the defaults, lets global config flags override some of
 * them, and then loads "rhino_export_settings.txt" through the global config. LimitedMeshPrecision
 * is checked to be a power of ten before the settings are returned.
 */
using amazon.lib;
using System;
using System.Linq;
using ralveto;
using vim;
using vimexp;

namespace Evvirel
{
    class Utils
    {
        public Utils()
        {
        }

        internal class ExportSettings
        {
            public int FileVersion { get; private set; }

            const int Version = 0;

            public bool SplitNWDToScenes { get; private set; }

            public int MaxDepth { get; private set; }

            public bool NoProps { get; private set; }

            public bool SceneTransform { get; private set; }

            public bool SFL_props { get; private set; }

            public bool CheckGeomExist { get; private set; }

            public bool LogAllModelItem { get; private set; }

            public bool CheckCylinder { get; private set; }
            public bool UseDefaultModelMatrix { get; private set; }

            public bool AddNodeForMultiplyRoots { get; private set; }

            public int LimitedMeshPrecision { get; private set; }

            public bool SkipTextObjects { get; private set; }

            /// <summary>
            /// The int parameter only sets this constructor apart from the public one. It sets the
            /// defaults first and then applies the registry overrides.
            /// </summary>
            private ExportSettings(int dummy)
            {
                MaxDepth = 50;
                SplitNWDToScenes = true;
                NoProps = false;
                SceneTransform = false;
                SFL_props = true;
                CheckGeomExist = true;
                UseDefaultModelMatrix = false;
                AddNodeForMultiplyRoots = true;
                LimitedMeshPrecision = 1000;
                LoadFromRegistry();
            }

            /// <summary>
            /// Leaves every property at its type default, for example 0 and false.
            /// </summary>
            public ExportSettings()
            {
            }

            /// <summary>
            /// Overrides MaxDepth, SplitNWDToScenes and NoProps from global config. A value is
            /// logged only when it differs from the current one.
            /// </summary>
            void LoadFromRegistry()
            {
                int cur_max_hierarchy = ralveto.Utils.GlobalConfig.GetNavisMaxHierarchyDepth(MaxDepth);
                if (MaxDepth != cur_max_hierarchy)
                {
                    Log.Write(string.Format("MaxDepth from registy = {0}", cur_max_hierarchy));
                    MaxDepth = cur_max_hierarchy;
                }

                // Scenes are split unless the single-file flag is set.
                var cur_splitScenesParam = !ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.f_SINGLE_FILE);
                if(SplitNWDToScenes != cur_splitScenesParam)
                {
                    Log.Write(string.Format("SplitNWDToScenes from registy = {0}", cur_splitScenesParam));
                    SplitNWDToScenes = cur_splitScenesParam;
                }

                var cur_noPropsParam = ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.f_NO_PROPS);
                if(cur_noPropsParam != NoProps)
                {
                    Log.Write(string.Format("NoProps from registy = {0}", cur_noPropsParam));
                    NoProps = cur_noPropsParam;
                }
            }

            public static ExportSettings Create()
            {
                // Log flags are reset before the defaults are built, so flags left over from an
                // earlier call cannot leak into LoadFromRegistry.
                ralveto.Utils.GlobalConfig.ResetLogFlags();
                var orig = new ExportSettings(1);
                // The defaults and a shallow copy of them both go to LoadSettings, together with
                // the validation callback, and LoadSettings produces the returned object.
                var copy = (ExportSettings)orig.MemberwiseClone();
                return ralveto.Utils.GlobalConfig.LoadSettings("rhino_export_settings.txt", orig, copy,
                    s =>
                    {
                        // A value is accepted only when log10 of it is a whole number. 1000 gives
                        // 3 and is kept. 500 gives about 2.699 and is reset to 1000, and a
                        // negative value gives NaN and is reset as well.
                        var v = Math.Log10(s.LimitedMeshPrecision);
                        if (v != Math.Truncate(v))
                        {
                            Log.Write("Invalid LimitedMeshPrecision ({0}). Setting to default. ", s.LimitedMeshPrecision);
                            s.LimitedMeshPrecision = 1000;
                        }
                    });
            }
        }
    }
}
