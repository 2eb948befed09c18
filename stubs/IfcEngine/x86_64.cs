// Stand-in binding of the RDF IfcEngine (ifcengine.dll) for the IFC importer (019) and exporter (011):
// the P/Invoke declarations that their code calls, over the native stand-in stubs/Native/ifcengine.c.
// Names and texts that the callers pass as UTF-16 bytes are handed on as text; handles go by value,
// numbers through a pointer.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IfcEngine
{
    /// <summary>The engine's value type codes, as the callers number them.</summary>
    public enum ASTypes
    {
        SdaiAdb = 1, SdaiAggr = 2, SdaiBinary = 3, SdaiBoolean = 4, SdaiEnum = 5, SdaiInstance = 6,
        SdaiInteger = 7, SdaiLogical = 8, SdaiReal = 9, SdaiString = 10, SdaiUnicode = 11
    }

    public static class x86_64
    {
        const string DLL = "ifcengine.dll";

        public const long sdaiADB = 1;
        public const long sdaiAGGR = 2;
        public const long sdaiBINARY = 3;
        public const long sdaiBOOLEAN = 4;
        public const long sdaiENUM = 5;
        public const long sdaiINSTANCE = 6;
        public const long sdaiINTEGER = 7;
        public const long sdaiLOGICAL = 8;
        public const long sdaiREAL = 9;
        public const long sdaiSTRING = 10;
        public const long sdaiUNICODE = 11;

        static string Name(byte[] unicodeName) => Encoding.Unicode.GetString(unicodeName).TrimEnd('\0');

        [DllImport(DLL)] public static extern long sdaiOpenModelBN(long repository, string fileName, string schemaName);
        [DllImport(DLL)] public static extern void sdaiCloseModel(long model);
        [DllImport(DLL)] public static extern void cleanMemory(long model, long mode);

        [DllImport(DLL, EntryPoint = "sdaiGetAttrBN")] static extern long GetAttr(long instance, string attributeName, long valueType, out long value);
        [DllImport(DLL, EntryPoint = "sdaiGetAttrBN")] static extern long GetAttr(long instance, string attributeName, long valueType, out IntPtr value);
        [DllImport(DLL, EntryPoint = "sdaiGetAttrBN")] static extern long GetAttr(long instance, string attributeName, long valueType, out double value);
        public static long sdaiGetAttrBN(long instance, byte[] attributeName, long valueType, out long value) => GetAttr(instance, Name(attributeName), valueType, out value);
        public static long sdaiGetAttrBN(long instance, byte[] attributeName, long valueType, out IntPtr value) => GetAttr(instance, Name(attributeName), valueType, out value);
        public static long sdaiGetAttrBN(long instance, byte[] attributeName, long valueType, out double value) => GetAttr(instance, Name(attributeName), valueType, out value);

        [DllImport(DLL)] public static extern long sdaiGetMemberCount(long aggregate);
        [DllImport(DLL)] public static extern long engiGetAggrElement(long aggregate, long index, long valueType, out long value);
        [DllImport(DLL)] public static extern long engiGetAggrElement(long aggregate, long index, long valueType, out IntPtr value);
        [DllImport(DLL)] public static extern long engiGetAggrElement(long aggregate, long index, long valueType, out double value);

        [DllImport(DLL)] public static extern long sdaiGetEntity(long model, string entityName);
        public static long sdaiGetEntity(long model, byte[] entityName) => sdaiGetEntity(model, Name(entityName));
        [DllImport(DLL, EntryPoint = "sdaiGetEntityExtentBN")] static extern long GetExtent(long model, string entityName);
        public static long sdaiGetEntityExtentBN(long model, byte[] entityName) => GetExtent(model, Name(entityName));
        [DllImport(DLL)] public static extern long sdaiGetInstanceType(long instance);
        [DllImport(DLL)] public static extern long engiGetEntityName(long entity, long valueType, out IntPtr entityName);

        [DllImport(DLL)] public static extern long sdaiGetADBType(long adb);
        [DllImport(DLL)] public static extern long sdaiGetADBTypePath(long adb, long typeNameNumber, out IntPtr path);
        [DllImport(DLL)] public static extern long sdaiGetADBValue(long adb, long valueType, out double value);
        [DllImport(DLL)] public static extern long sdaiGetADBValue(long adb, long valueType, out long value);

        [DllImport(DLL)] public static extern long GetSPFFHeaderItem(long model, long itemIndex, long itemSubIndex, long valueType, out IntPtr value);
        [DllImport(DLL)] public static extern double getUnitConversionFactor(long model, string unitType, out IntPtr unitPrefix, out IntPtr unitName, out IntPtr SIUnitName);
    

        // writing
        [DllImport(DLL)] public static extern long sdaiCreateModelBN(long repository, string fileName, string schemaName);
        [DllImport(DLL)] public static extern long sdaiCreateInstanceBN(long model, string entityName);
        [DllImport(DLL)] public static extern long sdaiCreateAggrBN(long instance, string attributeName);

        [DllImport(DLL, EntryPoint = "sdaiPutAttrBN")] static extern long PutAttr(long instance, string attributeName, long valueType, IntPtr value);
        [DllImport(DLL, EntryPoint = "sdaiPutAttrBN")] static extern long PutAttr(long instance, string attributeName, long valueType, ref long value);
        [DllImport(DLL, EntryPoint = "sdaiPutAttrBN")] static extern long PutAttr(long instance, string attributeName, long valueType, ref double value);
        [DllImport(DLL, EntryPoint = "sdaiPutAttrBN")] static extern long PutAttr(long instance, string attributeName, long valueType, string value);
        /// <summary>A handle (instance, aggregate, ADB), or an integer when the type says so.</summary>
        public static long sdaiPutAttrBN(long instance, string attributeName, long valueType, long value) =>
            valueType == sdaiINTEGER ? PutAttr(instance, attributeName, valueType, ref value) : PutAttr(instance, attributeName, valueType, new IntPtr(value));
        public static long sdaiPutAttrBN(long instance, string attributeName, long valueType, in long value) { long v = value; return PutAttr(instance, attributeName, valueType, ref v); }
        public static long sdaiPutAttrBN(long instance, string attributeName, long valueType, ref double value) => PutAttr(instance, attributeName, valueType, ref value);
        public static long sdaiPutAttrBN(long instance, string attributeName, long valueType, string value) => PutAttr(instance, attributeName, valueType, value);
        public static long sdaiPutAttrBN(long instance, string attributeName, long valueType, byte[] unicodeValue) => PutAttr(instance, attributeName, valueType, Name(unicodeValue));

        [DllImport(DLL, EntryPoint = "sdaiAppend")] static extern void Append(long aggregate, long valueType, IntPtr value);
        public static void sdaiAppend(long aggregate, long valueType, long value) => Append(aggregate, valueType, new IntPtr(value));
        [DllImport(DLL, EntryPoint = "sdaiAppend")] static extern void Append(long aggregate, long valueType, ref double value);
        /// <summary>A real, such as a point's coordinate.</summary>
        public static void sdaiAppend(long aggregate, long valueType, ref double value) => Append(aggregate, valueType, ref value);

        [DllImport(DLL)] public static extern long sdaiCreateADB(long valueType, ref long value);
        [DllImport(DLL)] public static extern long sdaiCreateADB(long valueType, ref double value);
        [DllImport(DLL)] public static extern long sdaiCreateADB(long valueType, string value);
        public static long sdaiCreateADB(long valueType, byte[] unicodeValue) => sdaiCreateADB(valueType, Name(unicodeValue));
        [DllImport(DLL)] public static extern void sdaiPutADBTypePath(long adb, long pathCount, string typeName);

        [DllImport(DLL, EntryPoint = "sdaiSaveModelBN")] static extern long SaveModel(long model, string fileName);
        /// <summary>Writes the model as an IFC STEP file; an IOException when the file can't be written.</summary>
        public static void sdaiSaveModelBNUnicode(long model, byte[] fileName)
        {
            // The save here reports failure as an IOException, which the wrapper raises when the
            // native call returns 0. In the RDF IfcEngine, sdaiSaveModelBN returns void, so a
            // failed save there raises no exception.
            if (SaveModel(model, Name(fileName)) == 0)
                throw new System.IO.IOException("Can't write " + Name(fileName));
        }
    }
}
