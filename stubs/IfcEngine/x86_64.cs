// Stand-in binding of the RDF IfcEngine (ifcengine.dll) for the IFC importer (019) and exporter (011):
// the P/Invoke declarations that their code calls, over the native stand-in stubs/Native/ifcengine.c.
// Attribute and entity names that the callers pass as UTF-16 bytes are handed on as text.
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
    }
}
