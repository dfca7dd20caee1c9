// Stand-in for the CAD host's command registration API (Autodesk.AutoCAD.Runtime), written from the plug-in's
// callers: the stand-in host finds [CommandMethod] handlers and the IExtensionApplication by reflection.
// It is not the host's code.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        /// <summary>The command runs in the application's context, not a document's.</summary>
        Session = 0x200000,
    }

    /// <summary>Marks a method as the handler of a typed command; the host matches GlobalName without regard to case.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
            Flags = flags;
        }

        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>The plug-in's load and unload hooks; the host calls Initialize after loading the assembly.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
