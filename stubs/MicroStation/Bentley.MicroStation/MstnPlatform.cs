// Stand-in for MicroStation CONNECT's Bentley.MicroStation assembly (Bentley.MstnPlatformNET): the
// session with its active design file and model, the AddIn base class, key-ins, the COM
// application object and the print manager; only what the MicroStation plug-in (021) uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;

namespace Bentley.MstnPlatformNET
{
    /// <summary>The running host: the design file and model that are active, and key-ins.</summary>
    public class Session
    {
        public static Session Instance { get; } = new Session();
        public DgnFile ActiveFile { get; private set; }
        public DgnModel ActiveModel { get; private set; }
        /// <summary>Design files the host can open, by file name.</summary>
        public Dictionary<string, DgnFile> Files { get; } = new Dictionary<string, DgnFile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Key-ins typed or sent so far, and the handlers registered by add-ins.</summary>
        public List<string> KeyinLog { get; } = new List<string>();
        readonly Dictionary<string, Action<string>> keyins = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);

        public DgnFile GetActiveDgnFile() => ActiveFile;
        public DgnModel GetActiveDgnModel() => ActiveModel;
        public void SetActive(DgnFile file, DgnModel model)
        {
            if (file != null) Files[file.GetFileName()] = file;
            ActiveFile = file; ActiveModel = model;
        }
        /// <summary>Opens a design file the host knows and makes its last active model active.</summary>
        public StatusInt NewDesignFile(string fileName)
        {
            if (!Files.TryGetValue(fileName, out var f)) return StatusInt.Error;
            SetActive(f, f.LoadRootModelById(out _, f.LastActiveModelId));
            return StatusInt.Success;
        }
        /// <summary>Runs a key-in: the longest registered command that starts it gets the rest as its argument.</summary>
        public void Keyin(string keyin)
        {
            KeyinLog.Add(keyin);
            var cmd = keyins.Keys.Where(k => keyin.StartsWith(k, StringComparison.OrdinalIgnoreCase)).OrderByDescending(k => k.Length).FirstOrDefault();
            if (cmd != null) keyins[cmd](keyin.Substring(cmd.Length).Trim());
        }
        internal void RegisterKeyin(string command, Action<string> handler) { keyins[command] = handler; }
        public IEnumerable<string> Keyins => keyins.Keys;
    }

    /// <summary>Marks the add-in class: its MDL task id and the embedded resource holding its key-in table.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInAttribute : Attribute
    {
        public string MdlTaskID { get; set; }
        public string KeyinTree { get; set; }
    }

    /// <summary>The base of an add-in: the host creates it with its module handle and calls Run.</summary>
    public abstract class AddIn
    {
        static readonly List<AddIn> loaded = new List<AddIn>();
        public IntPtr MdlDesc { get; }
        protected AddIn(IntPtr mdlDesc) { MdlDesc = mdlDesc; }
        protected abstract int Run(string[] commandLine);
        public static IEnumerable<AddIn> Loaded => loaded;

        /// <summary>MDL LOAD: creates the assembly's AddIn class, registers the key-ins of the
        /// command table its AddInAttribute names (keyword path → static method of the add-in
        /// assembly taking the unparsed rest) and calls Run.</summary>
        public static AddIn Load(Assembly assembly, string[] commandLine)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var type = types.First(t => typeof(AddIn).IsAssignableFrom(t) && !t.IsAbstract);
            var addin = (AddIn)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero }, null);
            var attribute = type.GetCustomAttribute<AddInAttribute>();
            if (attribute?.KeyinTree != null)
                using (var s = assembly.GetManifestResourceStream(attribute.KeyinTree))
                    RegisterCommandTable(assembly, System.Xml.Linq.XDocument.Load(s));
            loaded.Add(addin);
            addin.Run(commandLine);
            return addin;
        }

        static void RegisterCommandTable(Assembly assembly, System.Xml.Linq.XDocument doc)
        {
            var ns = doc.Root.Name.Namespace;
            var tables = doc.Root.Descendants(ns + "KeyinTable").ToDictionary(t => (string)t.Attribute("ID"));
            var handlers = doc.Root.Descendants(ns + "KeyinHandler").ToDictionary(h => (string)h.Attribute("Keyin"), h => (string)h.Attribute("Function"), StringComparer.OrdinalIgnoreCase);
            void Walk(System.Xml.Linq.XElement table, string prefix)
            {
                foreach (var word in table.Elements(ns + "Keyword"))
                {
                    string path = (prefix + " " + (string)word.Attribute("CommandWord")).Trim();
                    var sub = (string)word.Attribute("SubtableRef");
                    if (sub != null && tables.TryGetValue(sub, out var t)) Walk(t, path);
                    else if (handlers.TryGetValue(path, out var fn))
                    {
                        int dot = fn.LastIndexOf('.');
                        var m = assembly.GetType(fn.Substring(0, dot), true).GetMethod(fn.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        Session.Instance.RegisterKeyin(path, arg => m.Invoke(null, new object[] { arg }));
                    }
                }
            }
            var root = doc.Root.Descendants(ns + "RootKeyinTable").FirstOrDefault();
            if (root != null) Walk(root, "");
        }
    }
}

namespace Bentley.MstnPlatformNET.InteropServices
{
    public static class Utilities
    {
        /// <summary>The host's COM Application object. The plug-in sees it through its own embedded
        /// interop interfaces; the stand-in answers by member name (Version, ActiveDesignFile, ...).</summary>
        public static dynamic ComApp { get; set; } = new ComApplication();
    }

    /// <summary>The part of the COM Application object that the stand-in answers.</summary>
    public class ComApplication
    {
        public string Version => "Version 10.17.00.00 (stand-in)";
        public int MainWindowHandle => 0;
    }
}

namespace Bentley.MstnPlatformNET.Print
{
    public enum Units { Inches = 1, Millimeters = 2, TenThousandthsOfMeter = 3 }

    public class FileSpec
    {
        public string Path { get; }
        public FileSpec(string path) { Path = path; }
        public FileSpec(string path, bool isLocal) { Path = path; }
    }

    /// <summary>A paper form, its size kept in tenths of a millimetre.</summary>
    public interface IPrinterForm
    {
        string Name { get; }
        DPoint2d GetTotalSize(Units units);
        void SetTotalSize(DPoint2d size, Units units);
        void SetPrintableSize(DPoint2d size, Units units);
    }

    public interface IPrinter
    {
        IList<IPrinterForm> Forms { get; }
        void InitializeFromPltcfgFile(FileSpec spec);
        IPrinterForm FindFormByName(string name);
        void Release();
    }

    public interface IPrintDefinition { string Name { get; } }

    public interface ICadPrintDefinition : IPrintDefinition
    {
        string ViewGroupName { get; set; }
        IPrinterForm PrinterForm { get; set; }
        void Maximize();
    }

    public interface IPrintItem { }
    public interface IFolder : IPrintItem { List<IPrintDefinition> Items { get; } }

    public class PublishingParams
    {
        public bool UseSeparateJobs { get; set; }
        public FileSpec OutputFspec { get; set; }
    }

    public interface IPrintSet
    {
        bool UseWorkerMicroStation { get; set; }
        List<IPrintItem> Items { get; }
        void InitializeFromPrinter(IPrinter printer);
        IPrintDefinition[] CreatePrintDefinitions(FileSpec designFile, string[] modelNames);
        IFolder CreateFolder(string name);
        void Publish(PublishingParams p);
        void Close();
    }

    public interface IPrintManager
    {
        IPrinter CreatePrinter();
        IPrintSet CreatePrintSet();
    }

    public static class PrintManagerProxy
    {
        public static IPrintManager GetLocalPrintManager() => new PrintManager();
    }

    /// <summary>Stand-in print manager: no renderer; Publish writes a one-page PDF naming each
    /// printed definition (view group and form) to the output file.</summary>
    class PrintManager : IPrintManager
    {
        public IPrinter CreatePrinter() => new Printer();
        public IPrintSet CreatePrintSet() => new PrintSet();

        class Form : IPrinterForm
        {
            DPoint2d total;
            public string Name { get; }
            public Form(string name, double w, double h) { Name = name; total = new DPoint2d(w, h); }
            static double Factor(Units u) => u == Units.Inches ? 254 : u == Units.Millimeters ? 10 : 1;
            public DPoint2d GetTotalSize(Units units) => new DPoint2d(total.X / Factor(units), total.Y / Factor(units));
            public void SetTotalSize(DPoint2d size, Units units) { total = new DPoint2d(size.X * Factor(units), size.Y * Factor(units)); }
            public void SetPrintableSize(DPoint2d size, Units units) { }
        }

        class Printer : IPrinter
        {
            public IList<IPrinterForm> Forms { get; } = new List<IPrinterForm>();
            public void InitializeFromPltcfgFile(FileSpec spec)
            {
                Forms.Add(new Form("ANSI A", 2794, 2159));
                Forms.Add(new Form("ISO A4", 2970, 2100));
                Forms.Add(new Form("ISO A3", 4200, 2970));
            }
            public IPrinterForm FindFormByName(string name) => Forms.FirstOrDefault(f => f.Name == name);
            public void Release() { }
        }

        class Definition : ICadPrintDefinition
        {
            public string Name { get; set; }
            public string ViewGroupName { get; set; }
            public IPrinterForm PrinterForm { get; set; }
            public void Maximize() { }
        }

        class Folder : IFolder
        {
            public string Name;
            public List<IPrintDefinition> Items { get; } = new List<IPrintDefinition>();
        }

        class PrintSet : IPrintSet
        {
            public bool UseWorkerMicroStation { get; set; }
            public List<IPrintItem> Items { get; } = new List<IPrintItem>();
            public void InitializeFromPrinter(IPrinter printer) { }
            public IPrintDefinition[] CreatePrintDefinitions(FileSpec designFile, string[] modelNames) =>
                new IPrintDefinition[] { new Definition { Name = System.IO.Path.GetFileName(designFile.Path) } };
            public IFolder CreateFolder(string name) => new Folder { Name = name };
            public void Publish(PublishingParams p)
            {
                var lines = Items.OfType<Folder>().SelectMany(f => f.Items).OfType<Definition>()
                    .Select(d => $"{d.Name} {d.ViewGroupName} {d.PrinterForm?.Name}").ToList();
                string text = string.Join(" / ", lines).Replace("(", "").Replace(")", "").Replace("\\", "/");
                string content = "BT /F1 12 Tf 40 760 Td (" + text + ") Tj ET";
                var objs = new[] {
                    "<< /Type /Catalog /Pages 2 0 R >>",
                    "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                    "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
                    "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
                var sb = new System.Text.StringBuilder("%PDF-1.4\n");
                var offsets = new List<int>();
                for (int i = 0; i < objs.Length; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
                int xref = sb.Length;
                sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
                foreach (var o in offsets) sb.Append(o.ToString("D10") + " 00000 n \n");
                sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(p.OutputFspec.Path)));
                File.WriteAllText(p.OutputFspec.Path, sb.ToString(), System.Text.Encoding.ASCII);
            }
            public void Close() { }
        }
    }
}
