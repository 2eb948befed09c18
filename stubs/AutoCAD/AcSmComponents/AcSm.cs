// Stand-in for AutoCAD's Sheet Set Manager COM library (ACSMCOMPONENTS23Lib): the sheet sets the manager has
// open, their subsets and sheets, each sheet naming its layout in a drawing file.
using System.Collections.Generic;

namespace ACSMCOMPONENTS23Lib
{
    public interface IAcSmPersist { string GetTypeName(); }
    public interface IAcSmComponent : IAcSmPersist { string GetName(); }
    public interface IAcSmCustomPersist : IAcSmPersist { }

    public interface IAcSmEnumComponent { IAcSmComponent Next(); void Reset(); }
    public interface IAcSmEnumDatabase { AcSmDatabase Next(); void Reset(); }

    class Enumerator<T> : IAcSmEnumComponent, IAcSmEnumDatabase where T : class
    {
        readonly List<T> items; int next;
        public Enumerator(List<T> items) { this.items = new List<T>(items); }
        T NextItem() => next < items.Count ? items[next++] : null;
        IAcSmComponent IAcSmEnumComponent.Next() => NextItem() as IAcSmComponent;
        AcSmDatabase IAcSmEnumDatabase.Next() => NextItem() as AcSmDatabase;
        public void Reset() { next = 0; }
    }

    public class AcSmObjectId
    {
        readonly string handle;
        public AcSmObjectId(string handle) { this.handle = handle; }
        public string GetHandle() => handle;
    }

    public class AcSmAcDbLayoutReference
    {
        public string FileName { get; set; }
        public string Name { get; set; }
        public string GetFileName() => FileName;
        public string GetName() => Name;
    }

    public class AcSmSheet : IAcSmComponent
    {
        public string Name { get; set; }
        public string Number { get; set; }
        public string Handle { get; set; }
        public AcSmAcDbLayoutReference Layout { get; set; } = new AcSmAcDbLayoutReference();
        public string GetTypeName() => "AcSmSheet";
        public string GetName() => Name;
        public string GetNumber() => Number;
        public AcSmObjectId GetObjectId() => new AcSmObjectId(Handle);
        public AcSmAcDbLayoutReference GetLayout() => Layout;
    }

    public class AcSmSubset : IAcSmComponent
    {
        public string Name { get; set; }
        public List<IAcSmComponent> Components { get; } = new List<IAcSmComponent>();
        public string GetTypeName() => "AcSmSubset";
        public string GetName() => Name;
        public IAcSmEnumComponent GetSheetEnumerator() => new Enumerator<IAcSmComponent>(Components);
    }

    public class AcSmSheetSet : AcSmSubset
    {
        /// <summary>
        /// This hides rather than overrides GetTypeName, so a sheet set reached through
        /// IAcSmComponent or IAcSmPersist reports "AcSmSubset" in this stub, unlike the sheet set
        /// manager, which reports "AcSmSheetSet".
        /// </summary>
        public new string GetTypeName() => "AcSmSheetSet";
    }

    public class AcSmDatabase
    {
        public string FileName { get; set; }
        public AcSmSheetSet SheetSet { get; set; } = new AcSmSheetSet();
        public string GetFileName() => FileName;
        public string GetName() => SheetSet.Name;
        public AcSmSheetSet GetSheetSet() => SheetSet;
    }

    public interface IAcSmSheetSetMgr
    {
        IAcSmEnumDatabase GetDatabaseEnumerator();
        AcSmDatabase OpenDatabase(string fileName, bool failIfAlreadyOpen);
    }

    /// <summary>The sheet set manager: the sheet set databases open in this AutoCAD session.</summary>
    public class AcSmSheetSetMgr : IAcSmSheetSetMgr
    {
        public static readonly List<AcSmDatabase> Open = new List<AcSmDatabase>();
        public IAcSmEnumDatabase GetDatabaseEnumerator() => new Enumerator<AcSmDatabase>(Open);
        /// <summary>
        /// In this stub, failIfAlreadyOpen is ignored and an already open database is simply
        /// returned. A name that is not yet open gives a new, empty database without any file being
        /// read, unlike the real manager, which loads the sheet set file.
        /// </summary>
        public AcSmDatabase OpenDatabase(string fileName, bool failIfAlreadyOpen)
        {
            var db = Open.Find(d => d.FileName == fileName);
            if (db == null) Open.Add(db = new AcSmDatabase { FileName = fileName });
            return db;
        }
    }
}
