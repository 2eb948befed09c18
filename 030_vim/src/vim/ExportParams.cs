/*
 * Holds the options of an export job and converts them to and from the protocol buffers wire
 * format through SilentOrbit's ProtocolParser, plus helpers that read and change those options.
 * Every Deserialize overload runs SetDefaults on its instance, then passes each key byte to
 * ReadField until the stream ends or a byte limit is reached. Serialize writes the same fields
 * back in ascending field number, using literal key bytes. ReadField and Serialize must agree on
 * each field number and wire type, so a new field needs a case in both, and a line in SetDefaults
 * if it has a default. The helpers below work on the same properties: flag accessors for
 * develFlags and exportFlags, a sheet lookup through int_image_doc_id and docs_sheets, a transform
 * built from origin_position and origin_angle, and a compare-and-copy pair over the scheduled
 * options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// Each property handled in ReadField maps to one protobuf field. sc_matchlist,
    /// copy_2Points_to_Matchlist, hardcopy_printer_name and the derived properties are never read
    /// or written by the serialization methods.
    /// </summary>
    public class ExportParams
    {
        /// <summary>
        /// Read from field 15 as 0 or 1.
        /// </summary>
        public enum SheetFormat
        {
            DEFAULT,
            DWF,
        }

        /// <summary>
        /// Fields 1 to 5, each a varint bool. Their single-byte keys 8, 16, 24, 32 and 40 are the
        /// field number times eight, since the varint wire type is 0.
        /// </summary>
        public bool model3d { get; set; }

        public bool sheets { get; set; }

        public bool clashes { get; set; }

        public bool views { get; set; }

        public bool render_appearance { get; set; }

        /// <summary>
        /// Repeated field 6, with each id written under its own key. With the default unchecked
        /// casts, a negative id such as -1 becomes a ten-byte varint, and the (int) cast on reading
        /// restores -1.
        /// </summary>
        public List<int> int_sheets { get; set; }

        public List<string> string_sheets { get; set; }

        public bool all_sheets { get; set; }

        public string view { get; set; }

        public bool rooms { get; set; }

        public bool grids { get; set; }

        public bool levels { get; set; }

        public string view_uuid { get; set; }

        /// <summary>
        /// Repeated field 14 (key 114 = 14 × 8 + 2). Each workset is a nested message with its own
        /// length prefix.
        /// </summary>
        public List<ExportWorkset> night_worksets { get; set; }

        /// <summary>
        /// Field 15 is the highest field whose key fits in one byte (120). The value read is cast
        /// without a range check, so an unknown number becomes an unnamed SheetFormat value.
        /// </summary>
        public SheetFormat sheet_format { get; set; }
        // 009: the scene type that the editor is asked to answer for (not in the protobuf form)
        public string request_scene_type { get; set; }

        /// <summary>
        /// Fields 16 and above need two-byte keys, which ReadField decodes through ReadKey and
        /// Serialize writes through WriteKey.
        /// </summary>
        public bool night_sync_with_central { get; set; }

        public bool night_sync_with_central_relinquish { get; set; }

        /// <summary>
        /// Field 20. Its indices line up with int_image_doc_id, whose entry at the same index is a
        /// position in docs_sheets; IsVectorSheet relies on this pairing.
        /// </summary>
        public List<int> int_image_sheets { get; set; }

        public bool phases { get; set; }

        public bool overwrite_sheets_with_same_name { get; set; }

        /// <summary>
        /// Field 23. Names added through getOrAddDocIndex are not duplicated, so each name keeps
        /// one stable index.
        /// </summary>
        public List<string> docs_sheets { get; set; }

        public List<int> int_sheets_doc_id { get; set; }

        public List<int> int_image_doc_id { get; set; }

        public bool multithreaded_export { get; set; }

        public PositioningType positioning_type { get; set; }

        /// <summary>
        /// Field 28. It is written only when non-null, and an incoming message is merged into an
        /// existing group instead of replacing it.
        /// </summary>
        public VisGroup sheetGroup { get; set; }

        public bool sheets_from_linked_docs { get; set; }

        /// <summary>
        /// Bit flags: SHOW_DO_IMPORT_MSG is 1 and SHOW_EDITOR is 2, so a develFlags value of 3 has
        /// both. msgbox_demo is another name for bit 1, not a new bit.
        /// </summary>
        public enum DevelFlags
        {
            DF_DEFAULT = 0,
            SHOW_DO_IMPORT_MSG = 1,
            SHOW_EDITOR = 2,
            msgbox_demo = SHOW_DO_IMPORT_MSG,
        }

        /// <summary>
        /// Field 30 holds the raw bit set behind show_editor and show_do_import. Bits outside the
        /// named ones that are read from the stream are kept as they are.
        /// </summary>
        public DevelFlags develFlags { get; set; }

        public int units { get; set; }

        /// <summary>
        /// Field 32, a nested message written on every Serialize. CalculateTransform divides this
        /// translation by its scale, and SameAs does not compare it.
        /// </summary>
        public Vector3d origin_position = new Vector3d();

        /// <summary>
        /// Field 33, a fixed32 float in degrees (CalculateTransform multiplies it by π/180), read
        /// and written as four little-endian bytes through BinaryReader and BinaryWriter.
        /// </summary>
        public float origin_angle { get; set; }

        public bool point_cloud { get; set; }

        public ObjectDescripData file_descrip { get; set; }

        public bool night_suppress_all_popups { get; set; }

        public bool export_dwf_to_pdf { get; set; }

        /// <summary>
        /// Bit flags stored in field 38. Bits 0 to 3 are 1, 2, 4 and 8, the six sheet formats take
        /// bits 4 to 9 (16 to 512), and bits 10, 11 and 12 are 1024, 2048 and 4096. The second
        /// group of members only gives other names to the same values.
        /// </summary>
        public enum ExportFlags
        {
            EF_NONE = 0,
            // when set, clashes and views are exported as visibility tables, not sheets,
            // i.e. are bound to current sheet only.
            EF_SHEET_BINDING_ONLY = 1,
            EF_EXPORT_DWF_TO_PDF = 2,

            EF_EXPORT_DWFX = 1 << 4,
            EF_EXPORT_PDF_ADOBE = 1 << 5,
            EF_EXPORT_PDF_MS = 1 << 6,
            EF_EXPORT_PDF_CUTE = 1 << 7,
            EF_EXPORT_PDF_BULLZIP = 1 << 8,
            EF_EXPORT_PDF_REVIT = 1 << 9,
            // the scene processor writes the scene in its second format
            uses3dSceneV2 = 1 << 11,
            /// <summary>
            /// Union of EF_EXPORT_DWF_TO_PDF and bits 4 to 9: 2 + 16 + 32 + 64 + 128 + 256 + 512 =
            /// 1010. Masking exportFlags with it keeps only the sheet format bits; for example, 2 |
            /// 8 masked gives 2.
            /// </summary>
            EF_EXPORT_SHEET_TYPE_MASK = EF_EXPORT_DWF_TO_PDF | EF_EXPORT_DWFX | EF_EXPORT_PDF_ADOBE | EF_EXPORT_PDF_MS | EF_EXPORT_PDF_CUTE | EF_EXPORT_PDF_BULLZIP | EF_EXPORT_PDF_REVIT,
            EF_USE_DEFAULT_MODEL_MATRIX = 1 << 2,
            EF_HI_RES_TEXTURES = 1 << 3,
            // sheets are exported as their coordinates only (the sheet pickers' check box)
            ExportSheetCoordinatesOnly = 1 << 10,
            // 009: textures from the definition asset
            TextureDefinitionAsset = 1 << 12,
            // the Revit plug-in's names of the same bits (its sheet window, printer manager and sheet
            // exporter each name them their own way; the order of the sheet formats is that of bits 2, 4-9)
            None = EF_NONE, export_empty = EF_NONE,
            skipVectorSheets = EF_SHEET_BINDING_ONLY,
            export_dwf_to_pdf = EF_EXPORT_DWF_TO_PDF, UseDwfConverter = EF_EXPORT_DWF_TO_PDF, ExportAsDwf = EF_EXPORT_DWF_TO_PDF,
            export_dwfx = EF_EXPORT_DWFX, Dwfx = EF_EXPORT_DWFX, ExportAsDwfx = EF_EXPORT_DWFX,
            export_pdf_adobe = EF_EXPORT_PDF_ADOBE, AdobePdfPrinter = EF_EXPORT_PDF_ADOBE, ExportAsAdobePdf = EF_EXPORT_PDF_ADOBE,
            export_pdf_bluebeam = EF_EXPORT_PDF_MS, BluebeamPdf = EF_EXPORT_PDF_MS, ExportAsBluebeamPdf = EF_EXPORT_PDF_MS,
            export_pdf_cute = EF_EXPORT_PDF_CUTE, CutePdf = EF_EXPORT_PDF_CUTE, ExportAsCutepdfWriter = EF_EXPORT_PDF_CUTE,
            export_pdf_bullzip = EF_EXPORT_PDF_BULLZIP, BullZipPdf = EF_EXPORT_PDF_BULLZIP, ExportAsBullzipPdfPrinter = EF_EXPORT_PDF_BULLZIP,
            export_pdf_revit = EF_EXPORT_PDF_REVIT, PdfMultiCad = EF_EXPORT_PDF_REVIT, ExportAsRevitPdf = EF_EXPORT_PDF_REVIT,
            ExportSheetsCoordinatesOnly = ExportSheetCoordinatesOnly,
        }
        /// <summary>
        /// Field 38. Bits are set or tested through SetExportFlag and HasExportFlag.
        /// </summary>
        public ExportFlags exportFlags { get; set; }

        /// <summary>
        /// Field 39. updateProductInfo fills it with a JSON string.
        /// </summary>
        public string productInfo { get; set; }

        /// <summary>
        /// Read from field 40 as 0 or 1. SetDefaults resets it to AdLM.
        /// </summary>
        public enum LicenseType
        {
            AdLM,
            BIM360
        }
        public LicenseType night_license { get; set; }

        public bool lines { get; set; }

        /// <summary>
        /// Field 42, a fixed32 float. SameAs treats two values within 1e-6 of each other as equal.
        /// </summary>
        public float pointCloudDistance { get; set; }

        /// <summary>
        /// Field 43, written on every Serialize like origin_position.
        /// </summary>
        public Vector3d rotationVector = new Vector3d();

        /// <summary>
        /// Repeated field 44, with each element a nested message.
        /// </summary>
        public List<LinkState> linkStates { get; set; }

        public bool user_properties { get; set; }

        public bool areas { get; set; }

        /// <summary>
        /// Field 47, kept as a raw int. WorksetsLoadType names only the value 0.
        /// </summary>
        public int worksets_load_type { get; set; }

        /// <summary>worksets_load_type values (009 NightTab): 0 loads all worksets.</summary>
        public enum WorksetsLoadType
        {
            All = 0,
        }

        public string positioning_name { get; set; }

        /// <summary>
        /// Read from field 49 as values 0 to 2. SetDefaults resets it to HighPerformance (0).
        /// </summary>
        public enum TriangQual
        {
            HighPerformance,
            Balanced,
            HighQuality,
        }

        public TriangQual Triangulation_Quality { get; set; }



        /// <summary>
        /// Shape of the JSON that updateProductInfo stores in productInfo. LitJson maps its public
        /// fields to JSON members.
        /// </summary>
        private struct ProductInfo
        {
            public string product;
            public DateTime updated;
            public bool night;
        }

        /// <summary>
        /// Leaves every list null and rooms, grids and levels false, because only the Deserialize
        /// methods apply SetDefaults. getOrAddDocIndex and IsVectorSheet therefore need their lists
        /// set before they are used on an instance built here.
        /// </summary>
        public ExportParams()
        {
        }

        #region serialization
        /// <summary>
        /// Reads a message that fills the rest of the stream, with no length prefix.
        /// </summary>
        public static ExportParams Deserialize(Stream stream)
        {
            var instance = new ExportParams();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint length prefix and then exactly that many bytes. The stream must support
        /// Position.
        /// </summary>
        public static ExportParams DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ExportParams();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a message whose length the caller already knows, starting at the stream's current
        /// Position.
        /// </summary>
        public static ExportParams DeserializeLength(Stream stream, int length)
        {
            var instance = new ExportParams();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ExportParams Deserialize(byte[] buffer)
        {
            var instance = new ExportParams();
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize((Stream)ms, instance);
            }
            return instance;
        }

        /// <summary>
        /// Fills the given instance instead of a new one. Its lists keep their entries, and
        /// repeated fields append to them.
        /// </summary>
        public static ExportParams Deserialize(byte[] buffer, ExportParams instance)
        {
            using (var ms = new MemoryStream(buffer))
            {
                Deserialize((Stream)ms, instance);
            }
            return instance;
        }

        /// <summary>
        /// Parses until ReadByte returns -1, so everything up to the end of the stream is treated
        /// as this message.
        /// </summary>
        public static ExportParams Deserialize(Stream stream, ExportParams instance)
        {
            // The reader is used only for fixed32 floats and is never disposed, so the stream
            // stays open for the caller.
            var reader = new BinaryReader(stream);
            // Defaults go in before any field is read, so a field absent from the stream keeps its
            // default and a field present overwrites it.
            SetDefaults(instance);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, reader, keyByte, instance);
            }
            return instance;
        }

        public static ExportParams DeserializeLengthDelimited(Stream stream, ExportParams instance)
        {
            var reader = new BinaryReader(stream);
            SetDefaults(instance);
            // Example: reading a prefix of 5 from Position 0 leaves Position at 1, so limit
            // becomes 6.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadToLimit(stream, reader, limit, instance);
        }

        public static ExportParams DeserializeLength(Stream stream, int length, ExportParams instance)
        {
            var reader = new BinaryReader(stream);
            SetDefaults(instance);
            long limit = stream.Position + length;
            return ReadToLimit(stream, reader, limit, instance);
        }

        /// <summary>
        /// Shared loop for the bounded readers. It stops exactly at limit, and a field that
        /// overruns the limit or a stream that ends early throws.
        /// </summary>
        private static ExportParams ReadToLimit(Stream stream, BinaryReader reader, long limit, ExportParams instance)
        {
            while (true)
            {
                // A field whose value ends beyond limit is only noticed here, on the next pass,
                // and raises InvalidOperationException.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // The stream ended before limit was reached.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, reader, keyByte, instance);
            }
            return instance;
        }

        /// <summary>
        /// Scalar defaults are always reset, but lists are created only when null. Deserializing
        /// into an existing instance therefore appends to its lists instead of clearing them.
        /// </summary>
        private static void SetDefaults(ExportParams instance)
        {
            if (instance.int_sheets == null) instance.int_sheets = new List<int>();
            if (instance.string_sheets == null) instance.string_sheets = new List<string>();
            // rooms, grids, levels, overwrite_sheets_with_same_name and sheets_from_linked_docs
            // default to true, so a stream without these fields enables them. Other bools such as
            // model3d are not reset here and keep any earlier value.
            instance.rooms = true;
            instance.grids = true;
            instance.levels = true;
            if (instance.night_worksets == null) instance.night_worksets = new List<ExportWorkset>();
            instance.sheet_format = SheetFormat.DEFAULT;
            if (instance.int_image_sheets == null) instance.int_image_sheets = new List<int>();
            instance.overwrite_sheets_with_same_name = true;
            if (instance.docs_sheets == null) instance.docs_sheets = new List<string>();
            if (instance.int_sheets_doc_id == null) instance.int_sheets_doc_id = new List<int>();
            if (instance.int_image_doc_id == null) instance.int_image_doc_id = new List<int>();
            instance.positioning_type = PositioningType.SharedCoordinates;
            instance.sheets_from_linked_docs = true;
            instance.develFlags = DevelFlags.DF_DEFAULT;
            instance.exportFlags = ExportFlags.EF_NONE;
            instance.night_license = LicenseType.AdLM;
            if (instance.linkStates == null) instance.linkStates = new List<LinkState>();
            instance.Triangulation_Quality = TriangQual.HighPerformance;
        }

        /// <summary>
        /// Decodes one field whose first key byte has already been read. Fields 1 to 15 are matched
        /// on that byte alone, and the rest go through ProtocolParser.ReadKey.
        /// </summary>
        private static void ReadField(Stream stream, BinaryReader reader, int keyByte, ExportParams instance)
        {
            // Each case byte is (field << 3) | wire type for fields 1 to 15; for example, 58 = 7 ×
            // 8 + 2 is field 7 as a length-delimited string. A known field number with another
            // wire type misses this switch and is skipped by the default case below.
            switch (keyByte)
            {
                case 8:
                    instance.model3d = ProtocolParser.ReadBool(stream);
                    return;
                case 16:
                    instance.sheets = ProtocolParser.ReadBool(stream);
                    return;
                case 24:
                    instance.clashes = ProtocolParser.ReadBool(stream);
                    return;
                case 32:
                    instance.views = ProtocolParser.ReadBool(stream);
                    return;
                case 40:
                    instance.render_appearance = ProtocolParser.ReadBool(stream);
                    return;
                case 48:
                    // The cast keeps the varint's low 32 bits, reversing the (ulong) widening in
                    // Serialize.
                    instance.int_sheets.Add((int)ProtocolParser.ReadUInt64(stream));
                    return;
                case 58:
                    instance.string_sheets.Add(ProtocolParser.ReadString(stream));
                    return;
                case 64:
                    instance.all_sheets = ProtocolParser.ReadBool(stream);
                    return;
                case 74:
                    instance.view = ProtocolParser.ReadString(stream);
                    return;
                case 80:
                    instance.rooms = ProtocolParser.ReadBool(stream);
                    return;
                case 88:
                    instance.grids = ProtocolParser.ReadBool(stream);
                    return;
                case 96:
                    instance.levels = ProtocolParser.ReadBool(stream);
                    return;
                case 106:
                    instance.view_uuid = ProtocolParser.ReadString(stream);
                    return;
                case 114:
                    // Each element arrives under its own key, so repeated entries are read one at
                    // a time and appended in stream order.
                    instance.night_worksets.Add(ExportWorkset.DeserializeLengthDelimited(stream));
                    return;
                case 120:
                    instance.sheet_format = (SheetFormat)(int)ProtocolParser.ReadUInt64(stream);
                    return;
            }

            // keyByte is either the first byte of a multi-byte key or a one-byte key not handled
            // above. ReadKey reads any remaining bytes; for example, 141 then 2 give field 33 with
            // wire type fixed32.
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            bool isVarint = key.WireType == Wire.Varint;
            bool isLengthDelimited = key.WireType == Wire.LengthDelimited;
            bool isFixed32 = key.WireType == Wire.Fixed32;
            switch (key.Field)
            {
                // Field number 0 cannot occur in valid data, so it signals a misaligned stream.
                case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                case 16:
                    // Each case reads a value only when the wire type is the one Serialize writes
                    // for that field.
                    if (isVarint)
                        instance.night_sync_with_central = ProtocolParser.ReadBool(stream);
                    break;
                case 17:
                    if (isVarint)
                        instance.night_sync_with_central_relinquish = ProtocolParser.ReadBool(stream);
                    break;
                case 20:
                    if (isVarint)
                        instance.int_image_sheets.Add((int)ProtocolParser.ReadUInt64(stream));
                    break;
                case 21:
                    if (isVarint)
                        instance.phases = ProtocolParser.ReadBool(stream);
                    break;
                case 22:
                    if (isVarint)
                        instance.overwrite_sheets_with_same_name = ProtocolParser.ReadBool(stream);
                    break;
                case 23:
                    if (isLengthDelimited)
                        instance.docs_sheets.Add(ProtocolParser.ReadString(stream));
                    break;
                case 24:
                    if (isVarint)
                        instance.int_sheets_doc_id.Add((int)ProtocolParser.ReadUInt64(stream));
                    break;
                case 25:
                    if (isVarint)
                        instance.int_image_doc_id.Add((int)ProtocolParser.ReadUInt64(stream));
                    break;
                case 26:
                    if (isVarint)
                        instance.multithreaded_export = ProtocolParser.ReadBool(stream);
                    break;
                case 27:
                    if (isVarint)
                        instance.positioning_type = (PositioningType)(int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 28:
                    // An existing sheetGroup is filled in place instead of replaced. Field 35 does
                    // the same for file_descrip.
                    if (isLengthDelimited)
                    {
                        if (instance.sheetGroup == null)
                            instance.sheetGroup = VisGroup.DeserializeLengthDelimited(stream);
                        else
                            VisGroup.DeserializeLengthDelimited(stream, instance.sheetGroup);
                    }
                    break;
                case 29:
                    if (isVarint)
                        instance.sheets_from_linked_docs = ProtocolParser.ReadBool(stream);
                    break;
                case 30:
                    if (isVarint)
                        instance.develFlags = (DevelFlags)(int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 31:
                    if (isVarint)
                        instance.units = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 32:
                    if (isLengthDelimited)
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.origin_position);
                    break;
                case 33:
                    if (isFixed32)
                        instance.origin_angle = reader.ReadSingle();
                    break;
                case 34:
                    if (isVarint)
                        instance.point_cloud = ProtocolParser.ReadBool(stream);
                    break;
                case 35:
                    if (isLengthDelimited)
                    {
                        if (instance.file_descrip == null)
                            instance.file_descrip = ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
                        else
                            ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.file_descrip);
                    }
                    break;
                case 36:
                    if (isVarint)
                        instance.night_suppress_all_popups = ProtocolParser.ReadBool(stream);
                    break;
                case 37:
                    if (isVarint)
                        instance.export_dwf_to_pdf = ProtocolParser.ReadBool(stream);
                    break;
                case 38:
                    if (isVarint)
                        instance.exportFlags = (ExportFlags)(int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 39:
                    if (isLengthDelimited)
                        instance.productInfo = ProtocolParser.ReadString(stream);
                    break;
                case 40:
                    if (isVarint)
                        instance.night_license = (LicenseType)(int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 41:
                    if (isVarint)
                        instance.lines = ProtocolParser.ReadBool(stream);
                    break;
                case 42:
                    if (isFixed32)
                        instance.pointCloudDistance = reader.ReadSingle();
                    break;
                case 43:
                    if (isLengthDelimited)
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.rotationVector);
                    break;
                case 44:
                    if (isLengthDelimited)
                        instance.linkStates.Add(LinkState.DeserializeLengthDelimited(stream));
                    break;
                case 45:
                    if (isVarint)
                        instance.user_properties = ProtocolParser.ReadBool(stream);
                    break;
                case 46:
                    if (isVarint)
                        instance.areas = ProtocolParser.ReadBool(stream);
                    break;
                case 47:
                    if (isVarint)
                        instance.worksets_load_type = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 48:
                    if (isLengthDelimited)
                        instance.positioning_name = ProtocolParser.ReadString(stream);
                    break;
                case 49:
                    if (isVarint)
                        instance.Triangulation_Quality = (TriangQual)(int)ProtocolParser.ReadUInt64(stream);
                    break;
                // Unknown field numbers, including 18 and 19, are skipped according to their wire
                // type, so data with extra fields still parses.
                default:
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        /// <summary>
        /// Writes a two-byte varint key. For field 33 fixed32 the key is 33 × 8 + 5 = 269: its low
        /// seven bits, 13, plus the continuation bit give 141, and 269 &gt;&gt; 7 = 2 gives the
        /// second byte.
        /// </summary>
        private static void WriteKey(Stream stream, byte first, byte second)
        {
            stream.Write(new byte[] { first, second }, 0, 2);
        }

        /// <summary>
        /// Writes a length-prefixed UTF-8 string. Encoding.GetBytes throws ArgumentNullException on
        /// null, so Serialize checks optional strings first, and entries in string_sheets and
        /// docs_sheets must be non-null.
        /// </summary>
        private static void WriteString(Stream stream, string value)
        {
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// A nested message needs its byte length before its content. The content is therefore
        /// written to a MemoryStream first, then its length as a varint, then the bytes; a 5-byte
        /// workset becomes 05 followed by those 5 bytes.
        /// </summary>
        private static void WriteMessage(Stream stream, Action<Stream> write)
        {
            using (var ms = new MemoryStream())
            {
                write(ms);
                var length = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, length);
                // GetBuffer returns the whole internal buffer, which can be longer than the data,
                // so only length bytes are copied.
                stream.Write(ms.GetBuffer(), 0, (int)length);
            }
        }

        /// <summary>
        /// Writes the fields in ascending number order. Bools, numbers, enums and both vectors are
        /// written even when zero or default, while null strings, null nested messages and null
        /// lists are left out.
        /// </summary>
        public static void Serialize(Stream stream, ExportParams instance)
        {
            // Used only for the fixed32 floats origin_angle and pointCloudDistance.
            var writer = new BinaryWriter(stream);

            stream.WriteByte(8);
            ProtocolParser.WriteBool(stream, instance.model3d);
            stream.WriteByte(16);
            ProtocolParser.WriteBool(stream, instance.sheets);
            stream.WriteByte(24);
            ProtocolParser.WriteBool(stream, instance.clashes);
            stream.WriteByte(32);
            ProtocolParser.WriteBool(stream, instance.views);
            stream.WriteByte(40);
            ProtocolParser.WriteBool(stream, instance.render_appearance);
            if (instance.int_sheets != null)
            {
                foreach (var id in instance.int_sheets)
                {
                    stream.WriteByte(48);
                    ProtocolParser.WriteUInt64(stream, (ulong)id);
                }
            }
            if (instance.string_sheets != null)
            {
                foreach (var name in instance.string_sheets)
                {
                    stream.WriteByte(58);
                    WriteString(stream, name);
                }
            }
            stream.WriteByte(64);
            ProtocolParser.WriteBool(stream, instance.all_sheets);
            if (instance.view != null)
            {
                stream.WriteByte(74);
                WriteString(stream, instance.view);
            }
            stream.WriteByte(80);
            ProtocolParser.WriteBool(stream, instance.rooms);
            stream.WriteByte(88);
            ProtocolParser.WriteBool(stream, instance.grids);
            stream.WriteByte(96);
            ProtocolParser.WriteBool(stream, instance.levels);
            if (instance.view_uuid != null)
            {
                stream.WriteByte(106);
                WriteString(stream, instance.view_uuid);
            }
            if (instance.night_worksets != null)
            {
                foreach (var workset in instance.night_worksets)
                {
                    stream.WriteByte(114);
                    WriteMessage(stream, ms => ExportWorkset.Serialize(ms, workset));
                }
            }
            // Enums are written as their int value widened to ulong, the form ReadField casts
            // back.
            stream.WriteByte(120);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.sheet_format);

            // From field 16 on, keys take two bytes: 16 × 8 + 0 = 128 is encoded as 128, 1.
            WriteKey(stream, 128, 1);
            ProtocolParser.WriteBool(stream, instance.night_sync_with_central);
            WriteKey(stream, 136, 1);
            ProtocolParser.WriteBool(stream, instance.night_sync_with_central_relinquish);
            if (instance.int_image_sheets != null)
            {
                foreach (var id in instance.int_image_sheets)
                {
                    WriteKey(stream, 160, 1);
                    ProtocolParser.WriteUInt64(stream, (ulong)id);
                }
            }
            WriteKey(stream, 168, 1);
            ProtocolParser.WriteBool(stream, instance.phases);
            WriteKey(stream, 176, 1);
            ProtocolParser.WriteBool(stream, instance.overwrite_sheets_with_same_name);
            if (instance.docs_sheets != null)
            {
                foreach (var doc in instance.docs_sheets)
                {
                    WriteKey(stream, 186, 1);
                    WriteString(stream, doc);
                }
            }
            if (instance.int_sheets_doc_id != null)
            {
                foreach (var id in instance.int_sheets_doc_id)
                {
                    WriteKey(stream, 192, 1);
                    ProtocolParser.WriteUInt64(stream, (ulong)id);
                }
            }
            if (instance.int_image_doc_id != null)
            {
                foreach (var id in instance.int_image_doc_id)
                {
                    WriteKey(stream, 200, 1);
                    ProtocolParser.WriteUInt64(stream, (ulong)id);
                }
            }
            WriteKey(stream, 208, 1);
            ProtocolParser.WriteBool(stream, instance.multithreaded_export);
            WriteKey(stream, 216, 1);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.positioning_type);
            var group = instance.sheetGroup;
            if (group != null)
            {
                WriteKey(stream, 226, 1);
                WriteMessage(stream, ms => VisGroup.Serialize(ms, group));
            }
            WriteKey(stream, 232, 1);
            ProtocolParser.WriteBool(stream, instance.sheets_from_linked_docs);
            WriteKey(stream, 240, 1);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.develFlags);
            WriteKey(stream, 248, 1);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.units);
            // Field 32, length-delimited: 32 × 8 + 2 = 258, written as 130, 2.
            WriteKey(stream, 130, 2);
            var originPosition = instance.origin_position;
            WriteMessage(stream, ms => Vector3d.Serialize(ms, originPosition));
            WriteKey(stream, 141, 2);
            writer.Write(instance.origin_angle);
            WriteKey(stream, 144, 2);
            ProtocolParser.WriteBool(stream, instance.point_cloud);
            var descrip = instance.file_descrip;
            if (descrip != null)
            {
                WriteKey(stream, 154, 2);
                WriteMessage(stream, ms => ObjectDescripDataSerializer.Serialize(ms, descrip));
            }
            WriteKey(stream, 160, 2);
            ProtocolParser.WriteBool(stream, instance.night_suppress_all_popups);
            WriteKey(stream, 168, 2);
            ProtocolParser.WriteBool(stream, instance.export_dwf_to_pdf);
            WriteKey(stream, 176, 2);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.exportFlags);
            if (instance.productInfo != null)
            {
                WriteKey(stream, 186, 2);
                WriteString(stream, instance.productInfo);
            }
            WriteKey(stream, 192, 2);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.night_license);
            WriteKey(stream, 200, 2);
            ProtocolParser.WriteBool(stream, instance.lines);
            // Field 42, fixed32 (42 × 8 + 5 = 341, written as 213, 2), followed by four raw float
            // bytes.
            WriteKey(stream, 213, 2);
            writer.Write(instance.pointCloudDistance);
            // Field 43 is written without a null check.
            WriteKey(stream, 218, 2);
            var rotation = instance.rotationVector;
            WriteMessage(stream, ms => Vector3d.Serialize(ms, rotation));
            if (instance.linkStates != null)
            {
                foreach (var linkState in instance.linkStates)
                {
                    WriteKey(stream, 226, 2);
                    WriteMessage(stream, ms => LinkState.Serialize(ms, linkState));
                }
            }
            WriteKey(stream, 232, 2);
            ProtocolParser.WriteBool(stream, instance.user_properties);
            WriteKey(stream, 240, 2);
            ProtocolParser.WriteBool(stream, instance.areas);
            WriteKey(stream, 248, 2);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.worksets_load_type);
            if (instance.positioning_name != null)
            {
                // Field 48 starts the third key range: 48 × 8 + 2 = 386, written as 130, 3.
                WriteKey(stream, 130, 3);
                WriteString(stream, instance.positioning_name);
            }
            WriteKey(stream, 136, 3);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.Triangulation_Quality);
        }

        /// <summary>
        /// Serializes into a MemoryStream and returns a copy of exactly the bytes written. It pairs
        /// with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(ExportParams instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion

        #region extra methods
        /// <summary>
        /// Reads and sets the SHOW_EDITOR bit of develFlags without touching other bits. It is not
        /// serialized itself but travels inside field 30.
        /// </summary>
        public bool show_editor
        {
            get { return DevelHasFlags(DevelFlags.SHOW_EDITOR); }
            set
            {
                if (value)
                    develFlags |= DevelFlags.SHOW_EDITOR;
                else
                    develFlags &= ~DevelFlags.SHOW_EDITOR;
            }
        }

        /// <summary>
        /// Same as show_editor, for the SHOW_DO_IMPORT_MSG bit (value 1).
        /// </summary>
        public bool show_do_import
        {
            get { return DevelHasFlags(DevelFlags.SHOW_DO_IMPORT_MSG); }
            set
            {
                if (value)
                    develFlags |= DevelFlags.SHOW_DO_IMPORT_MSG;
                else
                    develFlags &= ~DevelFlags.SHOW_DO_IMPORT_MSG;
            }
        }

        /// <summary>
        /// True if any bit of flag is set; for example, develFlags 2 with flag 3 gives true.
        /// HasExportFlag, by contrast, needs every bit.
        /// </summary>
        public bool DevelHasFlags(DevelFlags flag) { return (develFlags & flag) != 0; }

        /// <summary>
        /// Derived: true only when both model3d and views are set.
        /// </summary>
        public bool views_within_model { get { return model3d && views; } }
        /// <summary>The scene's matchlist file; 009 replaces it with the 2Points matchlist after an export when copy_2Points_to_Matchlist is set.</summary>
        public string sc_matchlist { get; set; }
        public bool copy_2Points_to_Matchlist { get; set; }
        /// <summary>The printer of the CAD's print actions that sheets are exported with (009 picks it from the file's description).</summary>
        public string hardcopy_printer_name { get; set; }
        /// <summary>What is exported, for the export's log lines (009).</summary>
        public string exportArgsString => $"(model3d={model3d}, sheets={sheets}, views={views}, clashes={clashes}, point_cloud={point_cloud})";

        /// <summary>
        /// Returns the position of docName in docs_sheets, appending the name first if absent.
        /// Example: with ["A"], "B" returns 1 and the list becomes ["A", "B"]; a later "A" returns
        /// 0. docs_sheets must not be null.
        /// </summary>
        public int getOrAddDocIndex(string docName)
        {
            // Null is stored and looked up as the empty string, so null and "" share one index.
            if (docName == null)
                docName = string.Empty;

            var i = docs_sheets.IndexOf(docName);
            if (i < 0)
            {
                i = docs_sheets.Count;
                docs_sheets.Add(docName);
            }
            return i;
        }

        /// <summary>
        /// Returns false when sheet_id appears in int_image_sheets at an index whose
        /// int_image_doc_id entry names docName in docs_sheets, and true otherwise. Example: with
        /// image sheets [5, 7, 5], doc ids [0, 0, 1] and docs ["A", "B"], the call (5, "B") finds
        /// index 0 mapping to "A", then index 2 mapping to "B", and returns false. The call (5,
        /// "C") ends at -1 and returns true.
        /// </summary>
        public bool IsVectorSheet(int sheet_id, string docName)
        {
            int i = -1;
            while (true)
            {
                // Each search resumes just after the last hit, so every occurrence of sheet_id is
                // tried; the first pass starts at i + 1 = 0.
                i = int_image_sheets.IndexOf(sheet_id, i + 1);
                if (i == -1)
                    break;
                // An occurrence with no doc-id entry at the same index is passed over.
                if (int_image_doc_id != null && i < int_image_doc_id.Count)
                {
                    var idocId = int_image_doc_id[i];
                    // ElementAtOrDefault gives null for an index outside docs_sheets, which only a
                    // null docName matches.
                    if (docs_sheets != null && docs_sheets.ElementAtOrDefault(idocId) == docName)
                        break;
                }
            }
            // i is -1 here only when no occurrence matched.
            return i == -1;
        }

        /// <summary>
        /// Sets or clears every bit of flag in exportFlags and leaves other bits as they are.
        /// Passing EF_EXPORT_SHEET_TYPE_MASK with false clears all sheet format bits at once.
        /// </summary>
        public void SetExportFlag(ExportFlags flag, bool set)
        {
            if (set)
                exportFlags |= flag;
            else
                exportFlags &= ~flag;
        }

        /// <summary>
        /// Enum.HasFlag is true only when every bit of flag is set. The mask therefore needs all
        /// seven of its bits, and EF_NONE (0) always gives true.
        /// </summary>
        public bool HasExportFlag(ExportFlags flag) { return exportFlags.HasFlag(flag); }

        /// <summary>
        /// Replaces productInfo with JSON holding ralveto.Utils.ProductVer, the local current time
        /// and the night argument.
        /// </summary>
        public void updateProductInfo(bool night)
        {
            var pi = new ProductInfo
            {
                product = ralveto.Utils.ProductVer,
                updated = DateTime.Now,
                night = night
            };

            this.productInfo = LitJson.JsonMapper.ToJson(pi);
        }

        /// <summary>
        /// Builds a transform that rotates by origin_angle about Z and moves to origin_position
        /// divided by scale. Example: an angle of 90, position (10, 20, 0) and scale 2 give BasisX
        /// ≈ (0, 1, 0), BasisY ≈ (-1, 0, 0) and Orig (5, 10, 0). A scale of 0 yields infinite or
        /// NaN coordinates rather than an exception.
        /// </summary>
        public Transform_d CalculateTransform(double scale)
        {
            // The basis vectors form the counter-clockwise rotation by this angle in the XY plane,
            // with BasisZ fixed at (0, 0, 1).
            var angle_in_radians = this.origin_angle * Math.PI / 180.0;
            var position = this.origin_position;

            return new Transform_d
            {
                BasisX = new Vector3d { x = Math.Cos(angle_in_radians), y = Math.Sin(angle_in_radians), z = 0.0 },
                BasisY = new Vector3d { x = -Math.Sin(angle_in_radians), y = Math.Cos(angle_in_radians), z = 0.0 },
                BasisZ = new Vector3d { x = 0.0, y = 0.0, z = 1.0 },
                Orig = new Vector3d { x = position.x / scale, y = position.y / scale, z = position.z / scale }
            };
        }

        /// <summary>
        /// Compares the options that SetScheduledParams copies, plus views_within_model. The list
        /// properties, view, view_uuid, sheetGroup, file_descrip, origin_position, productInfo,
        /// sheet_format, worksets_load_type and Triangulation_Quality are not compared.
        /// </summary>
        public bool SameAs(ExportParams other)
        {
            if (other == null) return false;
            // The same reference is equal without comparing fields.
            if (this == other) return true;
            
            // Only pointCloudDistance (1e-6) and rotationVector (1e-5, passed to Vector3d.Equals)
            // compare with a tolerance. origin_angle uses float.Equals, which is exact and counts
            // NaN as equal to NaN.
            return all_sheets == other.all_sheets
                && clashes == other.clashes
                && export_dwf_to_pdf == other.export_dwf_to_pdf
                && grids == other.grids
                && levels == other.levels
                && lines == other.lines
                && model3d == other.model3d
                && multithreaded_export == other.multithreaded_export
                && night_suppress_all_popups == other.night_suppress_all_popups
                && night_sync_with_central == other.night_sync_with_central
                && night_sync_with_central_relinquish == other.night_sync_with_central_relinquish
                && overwrite_sheets_with_same_name == other.overwrite_sheets_with_same_name
                && phases == other.phases
                && point_cloud == other.point_cloud
                && render_appearance == other.render_appearance
                && rooms == other.rooms
                && areas == other.areas
                && sheets == other.sheets
                && sheets_from_linked_docs == other.sheets_from_linked_docs
                && show_do_import == other.show_do_import
                && show_editor == other.show_editor
                && user_properties == other.user_properties
                && views == other.views
                && views_within_model == other.views_within_model
                && Math.Abs(pointCloudDistance - other.pointCloudDistance) < 1e-6
                && night_license == other.night_license
                && origin_angle.Equals(other.origin_angle)
                && rotationVector.Equals(other.rotationVector, 1e-5)
                && exportFlags == other.exportFlags
                && develFlags == other.develFlags
                && positioning_type == other.positioning_type
                && positioning_name == other.positioning_name
                && units == other.units;
        }

        /// <summary>
        /// Copies the options SameAs compares, except the derived views_within_model, which follows
        /// from the copied model3d and views. Lists, view names, origin_position and the other
        /// options SameAs ignores are kept. other must not be null.
        /// </summary>
        public void SetScheduledParams(ExportParams other)
        {
            all_sheets                         = other.all_sheets;                      
            clashes                            = other.clashes;                         
            export_dwf_to_pdf                  = other.export_dwf_to_pdf;               
            grids                              = other.grids;                           
            levels                             = other.levels;                          
            lines                              = other.lines;                           
            model3d                            = other.model3d;                        
            multithreaded_export               = other.multithreaded_export;           
            night_suppress_all_popups          = other.night_suppress_all_popups;      
            night_sync_with_central            = other.night_sync_with_central;        
            night_sync_with_central_relinquish = other.night_sync_with_central_relinquish;
            overwrite_sheets_with_same_name    = other.overwrite_sheets_with_same_name;
            phases                             = other.phases;                         
            point_cloud                        = other.point_cloud;                    
            render_appearance                  = other.render_appearance;              
            rooms                              = other.rooms;                          
            areas                              = other.areas;                             
            sheets                             = other.sheets;
            sheets_from_linked_docs            = other.sheets_from_linked_docs;        
            show_do_import                     = other.show_do_import;                 
            show_editor                        = other.show_editor;                    
            user_properties                    = other.user_properties;                     
            views                              = other.views;                          
            pointCloudDistance                 = other.pointCloudDistance;             
            night_license                      = other.night_license;                  
            origin_angle                       = other.origin_angle;                   
            rotationVector                     = other.rotationVector;
            exportFlags                        = other.exportFlags;                           
            // Assigned after show_do_import and show_editor, so develFlags ends up fully equal to
            // other's, including bits those setters do not cover.
            develFlags                         = other.develFlags;                     
            positioning_type                   = other.positioning_type;
            positioning_name                   = other.positioning_name;
            units                              = other.units;                
        }
        #endregion
    }
}
