// Stand-in for AutoCAD's .NET API (AutoCAD is a CAD system and is not rebuilt): only the types and
// members that the plug-in names, working against the stand-in host in Host.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using acad;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum CommandFlags { Transparent = 1, Session = 2 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, flags) { }
        /// <summary>
        /// The group name is dropped here and only GlobalName is kept, while AutoCAD's attribute
        /// also exposes it as GroupName.
        /// </summary>
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) { GlobalName = globalName; }
        public readonly string GlobalName;
    }

    public class Exception : System.Exception { }

    // Microsoft.Win32's registry (Mono keeps it in files).
    public static class Registry
    {
        public static readonly RegistryKey CurrentUser = new RegistryKey(Microsoft.Win32.Registry.CurrentUser);
    }

    public sealed class RegistryKey : IDisposable
    {
        readonly Microsoft.Win32.RegistryKey key;
        internal RegistryKey(Microsoft.Win32.RegistryKey key) { this.key = key; }
        public RegistryKey OpenSubKey(string name) => new RegistryKey(key.OpenSubKey(name));
        public object GetValue(string name) => key.GetValue(name);
        public void Dispose() => key.Dispose();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    // A drawing here is a text file of its solids' faces, one triangle (9 numbers) a line.
    public class Document
    {
        public Document(string name)
        {
            Name = name;
            Faces = File.ReadAllLines(name).Where(line => line.Trim() != "")
                .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray()).ToList();
        }
        public readonly string Name;
        internal readonly List<float[]> Faces;
        public readonly EditorInput.Editor Editor = new EditorInput.Editor();
        public object GetAcadDocument() => new Interop.AcadDocument();
        /// <summary>
        /// The three flags are ignored here and the command only joins the host's queue, whereas
        /// AutoCAD acts on them, for example echoing the command when echoCommand is true.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Host.Post(command);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static readonly DocumentCollection DocumentManager = new DocumentCollection();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument;
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public sealed class Color { }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class Database { }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, None, Cancel }

    public class PromptResult
    {
        internal PromptResult(string answer)
        {
            Status = answer == null ? PromptStatus.Cancel : answer == "" ? PromptStatus.None : PromptStatus.OK;
            StringResult = answer;
        }
        public readonly PromptStatus Status;
        public readonly string StringResult;
    }

    public class Editor
    {
        public PromptResult GetString(string message) => new PromptResult(Host.Prompt(message));
        public void WriteMessage(string message) => Console.Write(message);
    }
}

namespace Autodesk.AutoCAD.Interop
{
    public class AcadDocument
    {
        public void PostCommand(string command) => Host.Post(command);
        // Runs the queued input, this too, before it returns.
        public void SendCommand(string command)
        {
            Host.Post(command);
            Host.RunQueue();
        }
    }
}

namespace Autodesk.Windows
{
    // The ribbon is WPF, which does not run under Mono: Ribbon stays null, as in AutoCAD before its
    // ribbon exists, and images and orientation take any object.
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; }
        /// <summary>
        /// Nothing in this stub ever raises this event, while AutoCAD raises it as ribbon items are
        /// initialized.
        /// </summary>
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
    }

    public class RibbonItemEventArgs : EventArgs { }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs = new List<RibbonTab>();
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(tab => tab.Id == id);
    }

    public class RibbonTab
    {
        public string Title, Id;
        public List<RibbonPanel> Panels = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source;
    }

    public class RibbonPanelSource
    {
        public string Title;
        public List<RibbonCommandItem> Items = new List<RibbonCommandItem>();
    }

    public enum RibbonItemSize { Standard, Large }

    public class RibbonCommandItem
    {
        public string Name, Text;
        public bool ShowText;
        public RibbonItemSize Size;
        public object LargeImage, Image, CommandParameter;
        public System.Windows.Input.ICommand CommandHandler;
    }

    public class RibbonButton : RibbonCommandItem
    {
        public object Orientation;
    }
}
