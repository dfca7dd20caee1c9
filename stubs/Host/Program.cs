// Stand-in for the CAD program itself (not its API): a console host that loads the plug-in, calls its
// IExtensionApplication.Initialize, opens the drawings named on the command line and runs typed commands, one a
// line from standard input, on the UI thread while the WinForms message loop runs. It is not the host's code.
//
//   acad.exe [--plugin path/to/CadBatchPrint.dll] [drawing.dwg ...]
//
// Without --plugin, CadBatchPrint.dll beside acad.exe is loaded. The first drawing becomes the active document.
// A line names a [CommandMethod] (without regard to case; a leading "_" or "." is dropped); QUIT or the end of
// input ends the host. Editor prompts read their answer from the next line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Application = System.Windows.Forms.Application;

namespace StandInHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CadBatchPrint.dll");
            var drawings = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--plugin" && i + 1 < args.Length) plugin = args[++i];
                else drawings.Add(args[i]);
            }

            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => Report("Error in the message loop", e.Exception);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Editor.Input = new TypedLines(Console.In);

            Type[] types = LoadTypes(plugin);
            var applications = new List<IExtensionApplication>();
            foreach (Type type in types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
            {
                try
                {
                    var application = (IExtensionApplication)Activator.CreateInstance(type);
                    application.Initialize();
                    applications.Add(application);
                }
                catch (System.Exception ex) { Report("Initialize of " + type.FullName + " failed", ex); }
            }
            var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in types)
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                {
                    CommandMethodAttribute[] names;
                    // A method whose signature names an assembly missing here (WPF) cannot be inspected, nor run.
                    try { names = method.GetCustomAttributes<CommandMethodAttribute>().ToArray(); }
                    catch (FileNotFoundException) { continue; }
                    foreach (CommandMethodAttribute command in names) commands[command.GlobalName] = method;
                }

            Document first = null;
            foreach (string drawing in drawings)
            {
                try
                {
                    Document document = AcApp.DocumentManager.Open(drawing, false);
                    first = first ?? document;
                }
                catch (System.Exception ex) { Report("Cannot open " + drawing, ex); }
            }
            if (first != null) AcApp.DocumentManager.MdiActiveDocument = first;

            var instances = new Dictionary<Type, object>();
            string line;
            while ((line = Editor.ReadLine()) != null)
            {
                string name = line.Trim().TrimStart('_', '.');
                if (name.Length == 0) continue;
                Console.Out.WriteLine("Command: " + name);
                if (string.Equals(name, "QUIT", StringComparison.OrdinalIgnoreCase)) break;
                if (!commands.TryGetValue(name, out MethodInfo method))
                {
                    Console.Out.WriteLine("Unknown command \"" + name.ToUpperInvariant() + "\".");
                    continue;
                }
                try
                {
                    object target = null;
                    if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType, out target))
                        instances[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType);
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException ex) { Report("Command " + name + " failed", ex.InnerException); }
                catch (System.Exception ex) { Report("Command " + name + " failed", ex); }
            }

            foreach (IExtensionApplication application in applications)
            {
                try { application.Terminate(); }
                catch (System.Exception ex) { Report("Terminate failed", ex); }
            }
            foreach (Document document in AcApp.DocumentManager.Cast<Document>().ToList())
            {
                try { document.CloseAndDiscard(); }
                catch (System.Exception ex) { Report("Cannot close " + document.Name, ex); }
            }
            Console.Out.Flush();
            return 0;
        }

        /// <summary>The plug-in's types; those that cannot load here (they need WPF) are left out.</summary>
        private static Type[] LoadTypes(string plugin)
        {
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(plugin));
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            return types.Where(LaysOut).ToArray();
        }

        /// <summary>Mono hands out a type whose fields name WPF types, and fails when it first lays it out.</summary>
        private static bool LaysOut(Type type)
        {
            try { typeof(IExtensionApplication).IsAssignableFrom(type); return true; }
            catch (TypeLoadException) { return false; }
        }

        private static void Report(string what, System.Exception ex) => Console.Out.WriteLine(what + ": " + ex);
    }

    /// <summary>
    /// Typed lines from standard input, read on a background thread. Waiting for the next line keeps the message
    /// loop running (windows stay alive) and raises the application's Idle event.
    /// </summary>
    internal sealed class TypedLines : TextReader
    {
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public TypedLines(TextReader input)
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true, Name = "standard input" };
            reader.Start();
        }

        public override string ReadLine()
        {
            while (true)
            {
                Application.DoEvents();
                if (lines.TryTake(out string line, 20)) return line;
                if (lines.IsCompleted) return null;
                try { AcApp.RaiseIdle(); }
                catch (System.Exception ex) { Report(ex); }
            }
        }

        private static void Report(System.Exception ex) => Console.Out.WriteLine("Error in an Idle handler: " + ex);
    }
}
