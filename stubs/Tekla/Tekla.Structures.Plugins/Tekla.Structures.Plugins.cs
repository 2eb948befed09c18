// Stand-in for the Tekla Structures API assembly Tekla.Structures.Plugins (no Tekla here): the base
// class of a model plug-in and the attributes by which Tekla finds it and its dialog.
using System;
using System.Collections.Generic;

namespace Tekla.Structures.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public string Name { get; }
        public PluginAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginUserInterfaceAttribute : Attribute
    {
        public string Description { get; }
        public PluginUserInterfaceAttribute(string description) { Description = description; }
    }

    // One input the user picked for the plug-in (points or objects).
    public class InputDefinition
    {
        public object Input { get; }
        public InputDefinition(object input) { Input = input; }
    }

    // Tekla creates the plug-in, asks for its input (DefineInput) and runs it with that input (Run).
    public abstract class PluginBase
    {
        public abstract List<InputDefinition> DefineInput();
        public abstract bool Run(List<InputDefinition> Input);
    }
}
