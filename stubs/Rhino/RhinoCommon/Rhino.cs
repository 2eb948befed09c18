// Stand-in for Rhino's RhinoCommon assembly (the .NET SDK of Rhino 6+): only the types and members that
// the Rhino plug-in (012_Evvirel) uses, and what a host needs to fill a document. A document holds the
// layers, materials, objects, block definitions and views put into it; meshes, transforms and viewport
// cameras are computed for real. No renderer and no window: a view captures a blank bitmap, and a panel
// is only recorded as open. Plug-ins load and commands run as in Rhino: PlugIn.LoadPlugIn, then
// RhinoApp.ExecuteCommand by the command's English name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Rhino.PlugIns;

namespace Rhino
{
    public enum UnitSystem
    {
        None, Microns, Millimeters, Centimeters, Meters, Kilometers, Microinches, Mils, Inches, Feet, Miles, Yards
    }

    public class DocumentOpenEventArgs : EventArgs
    {
        public DocumentOpenEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    public class RhinoDoc
    {
        static uint lastSerialNumber;

        public static RhinoDoc ActiveDoc { get; private set; }

        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        RhinoDoc(string path)
        {
            Path = path;
            Name = path == null ? null : System.IO.Path.GetFileName(path);
            RuntimeSerialNumber = ++lastSerialNumber;
            Objects = new ObjectTable(this);
            Layers = new LayerTable();
            Materials = new MaterialTable();
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Views = new ViewTable();
        }

        /// <summary>
        /// A new empty document, saved at path (null: not saved yet), that becomes the active one.
        /// Opening a file raises BeginOpenDocument first; the stand-in reads no .3dm file.
        /// </summary>
        public static RhinoDoc Create(string path)
        {
            if (path != null)
                BeginOpenDocument?.Invoke(null, new DocumentOpenEventArgs(path));
            return ActiveDoc = new RhinoDoc(path);
        }

        public string Name { get; }
        public string Path { get; }
        public uint RuntimeSerialNumber { get; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public ViewTable Views { get; }

        /// <summary>
        /// Full path of a file with this name in the document's folder, or null.
        /// </summary>
        public string FindFile(string filename)
        {
            if (string.IsNullOrEmpty(Path) || string.IsNullOrEmpty(filename))
                return null;
            var candidate = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), filename);
            return File.Exists(candidate) ? candidate : null;
        }

        internal void OnSelectionChanged(RhinoObject obj, bool selected)
        {
            var args = new RhinoObjectSelectionEventArgs(this, selected, new[] { obj });
            (selected ? SelectObjects : DeselectObjects)?.Invoke(this, args);
        }
    }

    public static class RhinoApp
    {
        public static Version Version => new Version(6, 0);
        public static int SdkVersion => 6;
        public static int ExeVersion => 6;

        /// <summary>
        /// Runs the loaded plug-ins' command of that English name on the document.
        /// </summary>
        public static Result ExecuteCommand(RhinoDoc document, string commandName)
        {
            var command = PlugIn.Commands.FirstOrDefault(c => string.Equals(c.EnglishName, commandName, StringComparison.OrdinalIgnoreCase));
            if (command == null)
                return Result.UnknownCommand;
            return command.RunCommand(document, RunMode.Scripted);
        }

        /// <summary>
        /// Closing Rhino shuts every loaded plug-in down.
        /// </summary>
        public static void Exit()
        {
            PlugIn.ShutDownAll();
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure, UnknownCommand }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { ErrorNoDialog = -1, ErrorShowDialog = 0, Success = 1 }

    public abstract class PlugIn
    {
        static readonly List<PlugIn> loaded = new List<PlugIn>();
        internal static readonly List<Command> Commands = new List<Command>();

        public Guid Id => GetType().GUID;

        protected internal virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected internal virtual void OnShutdown() { }

        /// <summary>
        /// Loads a plug-in assembly as Rhino does: creates its one PlugIn class and each of its commands,
        /// then calls OnLoad. False (with the plug-in's message) when it has no plug-in class or OnLoad fails.
        /// </summary>
        public static bool LoadPlugIn(string path, out Guid plugInId, out string errorMessage)
        {
            var assembly = System.Reflection.Assembly.LoadFrom(path);
            Type[] all;
            try
            {
                all = assembly.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                // types that can't load here (WPF ones, under Mono) are left aside
                all = e.Types.Where(t => t != null).ToArray();
            }
            var types = all.Where(t => !t.IsAbstract).ToList();
            var plugInType = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t));
            plugInId = Guid.Empty;
            errorMessage = null;
            if (plugInType == null)
            {
                errorMessage = "no plug-in class in " + path;
                return false;
            }
            var plugIn = (PlugIn)Activator.CreateInstance(plugInType);
            plugInId = plugIn.Id;
            foreach (var commandType in types.Where(t => typeof(Command).IsAssignableFrom(t)))
            {
                Commands.Add((Command)Activator.CreateInstance(commandType));
            }
            if (plugIn.OnLoad(ref errorMessage) != LoadReturnCode.Success)
                return false;
            loaded.Add(plugIn);
            return true;
        }

        internal static void ShutDownAll()
        {
            foreach (var plugIn in loaded)
                plugIn.OnShutdown();
            loaded.Clear();
        }
    }
}

namespace Rhino.UI
{
    public static class PanelIds
    {
        public static Guid Layers { get; } = new Guid("5c8a2f61-3e0b-4d7a-9b4e-1f62d08c7a31");
    }

    /// <summary>
    /// Panels registered by plug-ins and which of them are open; no window is shown.
    /// </summary>
    public static class Panels
    {
        static readonly Dictionary<Guid, Type> registered = new Dictionary<Guid, Type>();
        static readonly HashSet<Guid> open = new HashSet<Guid>();

        public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, System.Drawing.Icon icon)
        {
            registered[panelType.GUID] = panelType;
        }

        public static void OpenPanelAsSibling(Guid panelId, Guid siblingPanelId)
        {
            if (registered.ContainsKey(panelId))
                open.Add(panelId);
        }

        public static bool IsPanelVisible(Guid panelId) => open.Contains(panelId);
        public static Guid[] GetOpenPanelIds() => open.ToArray();
    }
}
