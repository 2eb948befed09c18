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
        /// <summary>The elements the user has selected.</summary>
        public List<Bentley.DgnPlatformNET.Elements.Element> Selection { get; } = new List<Bentley.DgnPlatformNET.Elements.Element>();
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
            // A key-in that no add-in registered is only logged in this stub and does nothing,
            // whereas MicroStation also runs its own built-in key-ins.
            if (cmd != null) keyins[cmd](keyin.Substring(cmd.Length).Trim());
        }
        /// <summary>Whether an add-in registered the key-in.</summary>
        public bool IsKeyin(string keyin) => keyins.Keys.Any(k => keyin.StartsWith(k, StringComparison.OrdinalIgnoreCase));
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
            // This stub always hands the add-in IntPtr.Zero as its module handle, while
            // MicroStation passes the loaded application's MDL descriptor.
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
    using System.Collections;
    using System.Dynamic;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Remoting.Proxies;
    using Bentley.DgnPlatformNET.Elements;

    public static class Utilities
    {
        /// <summary>The host's COM Application object, late bound as COM objects are: members are
        /// found by name, and each object converts to any COM interface the plug-in declares.</summary>
        public static dynamic ComApp { get; set; } = new ComApplication();
    }

    /// <summary>A COM object of the stand-in: converts to any interface (through ComProxy).</summary>
    public abstract class ComObject : DynamicObject
    {
        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            result = binder.Type.IsInterface ? ComProxy.For(this) : null;
            return result != null;
        }
    }

    /// <summary>Calls through an interface reach the COM object's member of the same name; the
    /// objects it returns come back the same way (collections enumerate them so).</summary>
    sealed class ComProxy : RealProxy, IRemotingTypeInfo
    {
        readonly object target;
        ComProxy(object target) : base(typeof(MarshalByRefObject)) { this.target = target; }
        public string TypeName { get; set; }
        public bool CanCastTo(System.Type fromType, object o) => true;

        public static object For(object o)
        {
            if (o is ComObject) return new ComProxy(o).GetTransparentProxy();
            if (o is IEnumerable e && !(o is string)) return new ComProxy(new ComCollection(e)).GetTransparentProxy();
            return o;
        }

        static object Unwrap(object o) =>
            o != null && RemotingServices.IsTransparentProxy(o) && RemotingServices.GetRealProxy(o) is ComProxy p ? p.target : o;

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var args = call.Args.Select(Unwrap).ToArray();
            var method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == call.MethodName && m.GetParameters().Length == args.Length);
            if (method == null)
                return new ReturnMessage(new MissingMemberException(target.GetType().Name, call.MethodName), call);
            try { return new ReturnMessage(For(method.Invoke(target, args)), null, 0, call.LogicalCallContext, call); }
            catch (TargetInvocationException e) { return new ReturnMessage(e.InnerException, call); }
        }
    }

    public class ComCollection : ComObject, IEnumerable
    {
        readonly IEnumerable items;
        public ComCollection(IEnumerable items) { this.items = items; }
        public IEnumerator GetEnumerator() => items.Cast<object>().Select(ComProxy.For).GetEnumerator();
    }

    /// <summary>The Application object: the session's active design file and model.</summary>
    public class ComApplication : ComObject
    {
        public string Version => "Version 10.17.00.00 (stand-in)";
        public ComDesignFile ActiveDesignFile => new ComDesignFile(Session.Instance.ActiveFile);
        public ComModelReference ActiveModelReference => new ComModelReference(Session.Instance.ActiveModel);
        /// <summary>Opens a design file the host knows; it becomes the active one.</summary>
        public ComDesignFile OpenDesignFile(string designFileName, bool readOnly, object v7Action)
        {
            // This stub ignores readOnly and v7Action and opens only a file already listed in
            // Session.Files, which then becomes active, while MicroStation opens the file from
            // disk and honours readOnly.
            if (Session.Instance.NewDesignFile(designFileName) != StatusInt.Success)
                throw new FileNotFoundException(designFileName);
            return ActiveDesignFile;
        }
    }

    public class ComDesignFile : ComObject
    {
        readonly DgnFile file;
        public ComDesignFile(DgnFile file) { this.file = file; }
        public IEnumerable<ComLevel> Levels => new ComLevels(file);
        public ComLevel AddNewLevel(string levelName) => new ComLevel(file.LevelCache.CreateLevel(levelName));
        /// <summary>
        /// Close does nothing in this stub, while in MicroStation it closes the design file.
        /// </summary>
        public void Close() { }
        public ComModelReference DefaultModelReference =>
            new ComModelReference(Session.Instance.ActiveModel?.File == file ? Session.Instance.ActiveModel : file.LoadRootModelById(out _, file.LastActiveModelId));
        public ComModels Models => new ComModels(file);
    }

    public class ComLevels : ComCollection, IEnumerable<ComLevel>
    {
        readonly DgnFile file;
        public ComLevels(DgnFile file) : base(file.LevelCache.GetHandles().Select(h => new ComLevel(h)).ToList()) { this.file = file; }
        public ComLevel Find(string namePattern, object previouslyFoundLevel)
        {
            var h = file.LevelCache.GetLevelByName(namePattern);
            return h == null ? null : new ComLevel(h);
        }
        /// <summary>
        /// Rewrite does nothing in this stub, while in MicroStation it writes level changes to the
        /// design file.
        /// </summary>
        public void Rewrite() { }
        IEnumerator<ComLevel> IEnumerable<ComLevel>.GetEnumerator() => file.LevelCache.GetHandles().Select(h => new ComLevel(h)).GetEnumerator();
    }

    public class ComLevel : ComObject
    {
        readonly LevelHandle level;
        public ComLevel(LevelHandle level) { this.level = level; }
        public int ID => (int)level.LevelId;
        public string Name => level.Name;
    }

    public class ComModels : ComCollection
    {
        readonly DgnFile file;
        public ComModels(DgnFile file) : base(file.Models.Select(m => new ComModelReference(m)).ToList()) { this.file = file; }
        /// <summary>A model by name, or by its index.</summary>
        public ComModelReference this[object indexOrName] =>
            new ComModelReference(indexOrName is string name ? file.Models.First(m => m.ModelName == name) : file.Models[Convert.ToInt32(indexOrName)]);
    }

    /// <summary>A model or an attachment.</summary>
    public class ComModelReference : ComObject
    {
        readonly DgnModelRef modelRef;
        public ComModelReference(DgnModelRef modelRef) { this.modelRef = modelRef; }
        public IEnumerable<ComModelReference> Attachments => modelRef.GetDgnAttachments().Select(a => new ComModelReference(a)).ToList();
        public bool ElementsLocatable { get; set; }
        public string AttachName => (modelRef as DgnAttachment)?.AttachName;
        /// <summary>
        /// This stub ignores displayAsSelected and only adds the element to Session.Selection,
        /// while MicroStation highlights the element when the flag is true.
        /// </summary>
        public void SelectElement(object element, bool displayAsSelected) => Session.Instance.Selection.Add(((ComElement)element).Element);
        public ComElementEnumerator GetSelectedElements() => new ComElementEnumerator(Session.Instance.Selection.ToList());
        public void Activate() => Session.Instance.SetActive(modelRef.GetDgnFile(), modelRef.GetDgnModel());
        public ComElement GetElementByID64(long elementID64)
        {
            long id = elementID64;
            var e = modelRef.GetDgnModel()?.FindElementById(new ElementId(ref id));
            return e == null ? null : new ComElement(e);
        }
    }

    public class ComElement : ComObject
    {
        public Element Element { get; }
        public ComElement(Element element) { Element = element; }
        public long ID => (long)Element.ElementId;
        public bool IsGraphical => Element.IsGraphics;
        public bool IsLocked { get; set; }
    }

    public class ComElementEnumerator : ComObject
    {
        readonly List<Element> elements;
        int index = -1;
        public ComElementEnumerator(List<Element> elements) { this.elements = elements; }
        public bool MoveNext() => ++index < elements.Count;
        public ComElement Current => new ComElement(elements[index]);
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
            /// <summary>
            /// This stub discards the printable size, so it never changes, unlike a MicroStation
            /// printer form.
            /// </summary>
            public void SetPrintableSize(DPoint2d size, Units units) { }
        }

        class Printer : IPrinter
        {
            public IList<IPrinterForm> Forms { get; } = new List<IPrinterForm>();
            public void InitializeFromPltcfgFile(FileSpec spec)
            {
                // This stub never reads the pltcfg file named by spec. Every printer gets the same
                // three forms, and a second call adds them again, whereas MicroStation loads the
                // forms the file defines.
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
            /// <summary>
            /// Maximize does nothing in this stub, while in MicroStation it fits the print area to
            /// the paper.
            /// </summary>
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
            /// <summary>
            /// This stub ignores the printer, so a definition's PrinterForm stays null until the
            /// caller sets it.
            /// </summary>
            public void InitializeFromPrinter(IPrinter printer) { }
            public IPrintDefinition[] CreatePrintDefinitions(FileSpec designFile, string[] modelNames) =>
                new IPrintDefinition[] { new Definition { Name = System.IO.Path.GetFileName(designFile.Path) } };
            public IFolder CreateFolder(string name) => new Folder { Name = name };
            public void Publish(PublishingParams p)
            {
                // Only definitions held in folders reach the output, so a definition placed
                // directly in Items is not printed by this stub.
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
