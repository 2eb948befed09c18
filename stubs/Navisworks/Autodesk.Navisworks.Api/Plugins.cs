// Stand-in for Navisworks' plug-in framework (Autodesk.Navisworks.Api.Plugins): the attributes the host reads
// from a plug-in assembly and the base classes it creates (an event watcher is loaded, a command handler runs
// the commands of its ribbon).
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
        public PluginAttribute(string name, string developerId) { Name = name; DeveloperId = developerId; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StringsAttribute : Attribute
    {
        public string Name { get; }
        public StringsAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RibbonLayoutAttribute : Attribute
    {
        public string Name { get; }
        public RibbonLayoutAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RibbonTabAttribute : Attribute
    {
        public string Id { get; }
        public string DisplayName { get; set; }
        public RibbonTabAttribute(string id) { Id = id; }
    }

    public enum CallCanExecute { DocumentNotClear, Always, Never }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CommandAttribute : Attribute
    {
        public string Id { get; }
        public string DisplayName { get; set; }
        public string Icon { get; set; }
        public string LargeIcon { get; set; }
        public string ToolTip { get; set; }
        public CallCanExecute CallCanExecute { get; set; }
        public bool CanToggle { get; set; }
        public bool LoadForCanExecute { get; set; }
        public string ShortcutWindowTypes { get; set; }
        public CommandAttribute(string id) { Id = id; }
    }

    public class CommandState
    {
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; }
        public bool IsChecked { get; set; }
    }

    /// <summary>
    /// This base class is empty in the stub. Navisworks' Plugin base class also carries members
    /// such as the plug-in's record.
    /// </summary>
    public abstract class Plugin
    {
    }

    public abstract class EventWatcherPlugin : Plugin
    {
        public abstract void OnLoaded();
        public abstract void OnUnloading();
    }

    public abstract class CommandHandlerPlugin : Plugin
    {
        public abstract int ExecuteCommand(string commandId, params string[] parameters);
        public virtual CommandState CanExecuteCommand(string commandId) => new CommandState { IsEnabled = true, IsVisible = true };
        public virtual bool CanExecuteRibbonTab(string name) => true;
        public virtual bool TryShowCommandHelp(string name) => false;
    }
}
