// Stand-in for AutoCAD's program (not rebuilt): acad.exe <plug-in DLL> <drawing> opens the drawing,
// loads the plug-in and calls Initialize, then reads commands as AutoCAD's command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace acad
{
    public static class Host
    {
        static string queue = "";
        static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static Type handler;

        public static void Main(string[] args)
        {
            Open(args[1]);
            Load(args[0]);
            for (string command; (command = Prompt("\nCommand: ")) != null;)
                Run(command);
        }

        public static void Open(string drawing) => Application.DocumentManager.MdiActiveDocument = new Document(drawing);

        public static void Load(string plugin)
        {
            foreach (var type in Assembly.LoadFrom(plugin).GetTypes())
            {
                if (typeof(ICommand).IsAssignableFrom(type))
                    handler = type;
                // Instance methods only: Mono can't read the attributes of the static getBitmap (WPF).
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                    foreach (CommandMethodAttribute command in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                        commands[command.GlobalName] = method;
                if (typeof(IExtensionApplication).IsAssignableFrom(type))
                    ((IExtensionApplication)Activator.CreateInstance(type)).Initialize();
            }
        }

        internal static void Post(string input) => queue += input;

        internal static void RunQueue()
        {
            while (queue != "")
                Run(Answer(false));
        }

        // The next answer: queued input first, then standard input. A space or Enter ends it (only Enter
        // where the prompt takes spaces); a quoted answer is one answer. Null at the end of input.
        static string Answer(bool spaces)
        {
            if (queue == "")
            {
                string typed = Console.ReadLine();
                if (typed == null)
                    return null;
                queue = typed + "\n";
            }
            int start = queue[0] == '"' ? 1 : 0;
            int end = start == 1 ? queue.IndexOf('"', 1) : queue.IndexOfAny(spaces ? new[] { '\n' } : new[] { ' ', '\n' });
            if (end < 0)
                end = queue.Length;
            string answer = queue.Substring(start, end - start);
            queue = queue.Substring(Math.Min(queue.Length, end + start + 1));
            return spaces ? answer.Trim() : answer;
        }

        internal static string Prompt(string message, bool spaces = false)
        {
            Console.Write(message);
            return Answer(spaces);
        }

        static void Run(string command)
        {
            try
            {
                switch (command.ToUpperInvariant())
                {
                    case "": return;
                    case "SETVAR": Prompt("Variable name: "); Prompt("New value: "); return; // none is kept: STLOUT always asks for its file
                    case "STLOUT": StlOut(); return;
                    case "CLICK": ((ICommand)Activator.CreateInstance(handler)).Execute(new RibbonButton { Name = Prompt("Button: ") }); return;
                }
                if (commands.TryGetValue(command, out var method))
                    method.Invoke(Activator.CreateInstance(method.DeclaringType), null);
                else
                    Console.WriteLine("Unknown command \"" + command + "\".");
            }
            catch (System.Exception e)
            {
                Console.WriteLine((e as TargetInvocationException)?.InnerException ?? e);
            }
        }

        // Writes the selected solids' faces as a binary STL, the only kind here; nothing when none is selected.
        static void StlOut()
        {
            bool all = false;
            for (string selection; !string.IsNullOrEmpty(selection = Prompt("Select objects: "));)
                all |= selection.Equals("All", StringComparison.OrdinalIgnoreCase);
            Prompt("Create a binary STL file? [Yes/No] <Yes>: ");
            string file = Prompt("Enter file name: ", true);
            var faces = Application.DocumentManager.MdiActiveDocument.Faces;
            if (!all || faces.Count == 0 || string.IsNullOrEmpty(file))
            {
                Console.WriteLine("No solids selected.");
                return;
            }
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                writer.Write(new byte[80]);
                writer.Write(faces.Count);
                foreach (var face in faces)
                {
                    writer.Write(new byte[12]); // a zero normal: readers take it from the vertices' order
                    foreach (float n in face)
                        writer.Write(n);
                    writer.Write((ushort)0);
                }
            }
        }
    }
}
