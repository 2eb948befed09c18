/*
 * Formats script commands as text and wraps section-cut plane lists in two distinct types, so
 * viewer and world cuts stay apart; only the viewer wrapper converts to marker planes.
 */
using System.Collections.Generic;
using System.Linq;

#pragma warning disable IDE1006

namespace DorviLin
{
    public static class ScriptCommandExtensions
    {
        public static string ToString(this ScriptCommands.Command command)
        {
            switch (command.type)
            {
                case ScriptCommands.Command.CommandType.OverlaySheet:
                    // An overlay command with sheet "A101" and viewport 2 prints as "OverlaySheet
                    // A101 2"; other command types print only their type name.
                    return $"{command.type} {command.overlaySheet.sheetName} {command.overlaySheet.viewportIndex}";
                default:
                    return command.type.ToString();
            }
        }
    }

    class ViewerCuts
    {
        public readonly List<vim.SPlane5> Value;

        public ViewerCuts(List<vim.SPlane5> sectionCuts)
        {
            Value = sectionCuts;
        }

        /// <summary>
        /// Builds a fresh list on each call, one marker plane per stored plane, in the same order.
        /// </summary>
        public List<vim.Marker.Plane> ToPlanes()
            => Value.Select(p => new vim.Marker.Plane(p)).ToList();
    }
    class WorldCuts
    {
        public readonly List<vim.SPlane5> Value;

        public WorldCuts(List<vim.SPlane5> sectionCuts)
        {
            Value = sectionCuts;
        }
    }
}
