/*
 * Converts between Color32 and BCF hex color strings, and gathers BCF components for a selection
 * as part of the BCF environment implementation. fillComponets uses the model's selection: it
 * saves the selection states, runs a search that sets the selection, then fills components from
 * what is selected.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using UnityEngine;
using ralveto;
using static ralveto.Project.Props5;
using vim;

/// <summary>
/// ############# Scene model
/// </summary>
public sealed partial class SceneBuilder
{
    private partial class TreeModelScene
    {
        private partial class EnvBCFImpl : IEnvBCFImpl, vim.MarkerAPI.IEnvBCF
        {
            TreeModelScene model;
            TreeModelCancelToken treeModelCancelToken;
            ProgressAsyncInterface progress;
            CancellationTokenSource cancelSource;

            public bool AllowRClashExport { get; private set; }

            /// <summary>
            /// Writes a fixed FF alpha followed by uppercase RRGGBB, dropping the color's own
            /// alpha. Example: r 255, g 128, b 0 gives FFFF8000.
            /// </summary>
            string Color2BCFColor(Color32 color)
            {
                return "FF" + color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2");
            }

            /// <summary>
            /// Accepts RRGGBB, or FFRRGGBB with a case-insensitive prefix. Any other length, an
            /// alpha other than FF, or invalid hex returns false. Only r, g and b are set, so a
            /// keeps its default of 0. Example: FF102030 gives r 16, g 32, b 48.
            /// </summary>
            bool TryBCFColor2Color(string colorString, out Color32 color)
            {
                color = default(Color32);
                if (colorString == null)
                    return false;

                int offset = 0;
                if (colorString.Length == 8)
                {
                    offset = 2;
                    if (colorString.Substring(0, 2).ToUpperInvariant() != "FF")
                        return false;
                }
                else if (colorString.Length != 6)
                {
                    return false;
                }

                if (!byte.TryParse(colorString.Substring(offset, 2), NumberStyles.HexNumber, null, out byte r))
                    return false;
                color.r = r;

                if (!byte.TryParse(colorString.Substring(offset + 2, 2), NumberStyles.HexNumber, null, out byte g))
                    return false;
                color.g = g;

                if (!byte.TryParse(colorString.Substring(offset + 4, 2), NumberStyles.HexNumber, null, out byte b))
                    return false;
                color.b = b;

                return true;
            }

            /// <summary>
            /// Searches the selection and turns the selected entities into BCF components. A
            /// cancel, or any other search or fill failure, returns an empty array with the
            /// matching result.
            /// </summary>
            async Task<(ResultInfo, bcf.Component[])> fillComponets(SmartSelection selection, vim.Marker marker, string info)
            {
                model.SaveIsSelectedStates();
                var res = await model.search(selection);
                switch (res)
                {
                    case TreeModelResult.UserCancel:
                        return (new ResultInfo(Result.UserCancel, null, null), new bcf.Component[0]);
                    case TreeModelResult.OK:
                        break;
                    default:
                        return (new ResultInfo(Result.UnexpectedError, null, null), new bcf.Component[0]);
                }

                // More than 1000 selected entities is not an error: the case is logged and returns
                // Ok with no components, so the export goes on without them.
                if (model.countSelected > 1000)
                {
                    Log.Write($"ExportVisual marker to BCF:'{marker.Title}' {info} big: {model.countSelected}, skiped");
                    return (ResultInfo.Ok, new bcf.Component[0]);
                }

                // Components are keyed by string, so entries with the same key collapse into one.
                // The array order follows the dictionary's enumeration.
                var components = new ConcurrentDictionary<string, bcf.Component>();
                var fill_res = model.FillBCFComponetsBySelection(components);
                switch (fill_res)
                {
                    case TreeModelResult.UserCancel:
                        return (new ResultInfo(Result.UserCancel, null, null), new bcf.Component[0]);
                    case TreeModelResult.OK:
                        break;
                    default:
                        return (new ResultInfo(Result.UnexpectedError, null, null), new bcf.Component[0]);
                }

                var list = new bcf.Component[components.Count];
                int i = 0;
                foreach (var component in components.Values)
                    list[i++] = component;
                return (ResultInfo.Ok, list);
            }
        }
    }
}
