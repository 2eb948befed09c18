using SQLite;
using System;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using vim;

namespace ralveto.db {
    /// <summary>
    /// Equality comes in three strengths: equals(other) and Hash use all five defining fields,
    /// equals_internal and HashInternal use category_name, name and value_type, and equals(other,
    /// flags) with HashByFlags drop each name whose Ignore bit is set. value_type is compared in
    /// all three.
    /// </summary>
    public class AttribBase {

        /// <summary>
        /// Bits combine: for example, 5 = IgnoreCategoryUserName | IgnorePropertyUserName makes
        /// equals(other, flags) compare exactly what equals_internal does.
        /// </summary>
        [Flags]
        public enum FlagsEnum : int {
            None = 0,
            IgnoreCategoryUserName = 1,
            IgnoreCategoryInternalName = 2,
            IgnorePropertyUserName = 4,
            IgnorePropertyInternalName = 8,
            // Request hints the viewer passes with a lookup (the value's kind, origin, skip and
            // view-preparation hints); attribute matching reads only the four name bits above.
            Long = 16,
            Origin = 32,
            Flag = 64,
            Int = 128,
            Skip = 256,
            LoadPrepareForView = 512,
        };

        /// <summary>
        /// value_type holds these numbers as a plain int, and values 0 to 10 pass unchanged through
        /// ValueTypeAsDataTypeEnum, so their numbering carries meaning beyond this enum.
        /// </summary>
        public enum ValueType : int {
            None = 0,
            Int64 = 1,
            Double = 2,
            Bool = 3,
            IdentifierString = 4,
            DisplayString = 5,
            DateTime = 6,
            DoubleLength = 7,
            DoubleAngle = 8,
            DoubleArea = 9,
            DoubleVolume = 10,
            Point2D = 11,
            Point3D = 12,
            ReferenceId = 13,
            SceneNode = 14,   // only for entities
            Binary = 15,
            // Kinds of the older attribute layout, read by the v4 value tables.
            Boolean = 16,
            Int = 17,
            Long = 18,
            Id = 19,
            DX_ID = 20,
            IFC_ID = 21,
            ABSTRACT_ID = 22,
            String = 23,
            StringUTF8 = 24,
            Bytes = 25,
            Image = 26,
            // the Revit plug-in's names
            VT_STRING = DisplayString,
            /// <summary>
            /// Each alias shares its number with the kind it names, so VT_STRING stores 5, the same
            /// as DisplayString; Enum.ToString on such a value may print either name.
            /// </summary>
            VT_INTEGER = Int64,
            VT_BOOL = Bool,
            VT_FLOAT = Double,
            VT_FLOAT_DISTANCE = DoubleLength,
            VT_FLOAT_ANGLE = DoubleAngle,
            VT_FLOAT_AREA = DoubleArea,
            VT_FLOAT_VOLUME = DoubleVolume,
        };

        public string category_name { get; set; }          // internal attrib group id
        public string category_display_name { get; set; }  // attrib group
        public string name { get; set; }                   // internal attrib id
        public string display_name { get; set; }           // attrib

        /// <summary>
        /// Stored as an int column; any int is accepted, including values that match no ValueType
        /// member.
        /// </summary>
        public int value_type { get; set; }

        [Ignore]
        public ValueType value_type_enum { get => (ValueType)value_type; set => value_type = (int)value; }

        /// <summary>
        /// Copies only the five defining fields; subclass fields such as Attrib.id, table_num or
        /// UserAttrib.id keep their values.
        /// </summary>
        public void CopyFrom(AttribBase other) {
            category_name = other.category_name;
            category_display_name = other.category_display_name;
            name = other.name;
            display_name = other.display_name;
            value_type = other.value_type;
        }

        /// <summary>
        /// Covers the same five fields as equals(other), so objects that StrictComparer finds equal
        /// also hash alike. Not a column.
        /// </summary>
        [Ignore]
        public Int64 Hash {
            get {
                var hash = vim.Hash.Reset(0);
                hash.Update(category_name);
                hash.Update(category_display_name);
                hash.Update(name);
                hash.Update(display_name);
                hash.Update(value_type);
                return (Int64)hash.Get();
            }
        }

        [Ignore]
        public Int64 HashInternal {
            get {
                var hash = vim.Hash.Reset(0);
                hash.Update(category_name);
                hash.Update(name);
                hash.Update(value_type);
                return (Int64)hash.Get();
            }
        }

        /// <summary>
        /// The seed is the whole flags value, hint bits from 16 up included, so only hashes made
        /// with the same flags should be compared. Each name is fed only when its Ignore bit is
        /// clear; value_type always is. With flags None, the seed is 0 and the fields go in the
        /// same order as in Hash, so the two results match.
        /// </summary>
        public Int64 HashByFlags(FlagsEnum flags)  {
             var hash = vim.Hash.Reset((UInt64)flags);

            if ((flags & FlagsEnum.IgnoreCategoryInternalName) == 0) hash.Update(category_name);
            if ((flags & FlagsEnum.IgnoreCategoryUserName) == 0) hash.Update(category_display_name);
            if ((flags & FlagsEnum.IgnorePropertyInternalName) == 0) hash.Update(name);
            if ((flags & FlagsEnum.IgnorePropertyUserName) == 0) hash.Update(display_name);

            hash.Update(value_type);

            return (Int64)hash.Get();
        }

        /// <summary>
        /// Checks value_type first, then each name whose Ignore bit is clear; string.Equals treats
        /// two nulls as equal. A null other throws NullReferenceException.
        /// </summary>
        public bool equals(AttribBase other, FlagsEnum flags) {
            if (value_type != other.value_type)
                return false;
            else if ((flags & FlagsEnum.IgnorePropertyUserName) == 0 && !string.Equals(display_name, other.display_name))
                return false;
            else if ((flags & FlagsEnum.IgnorePropertyInternalName) == 0 && !string.Equals(name, other.name))
                return false;
            else if ((flags & FlagsEnum.IgnoreCategoryInternalName) == 0 && !string.Equals(category_name, other.category_name))
                return false;
            else if ((flags & FlagsEnum.IgnoreCategoryUserName) == 0 && !string.Equals(category_display_name, other.category_display_name))
                return false;

            return true;
        }

        public bool equals(AttribBase other) {

            if (value_type != other.value_type)
                return false;
            else if (!string.Equals(display_name, other.display_name))
                return false;
            else if (!string.Equals(name, other.name))
                return false;
            else if (!string.Equals(category_name, other.category_name))
                return false;
            else if (!string.Equals(category_display_name, other.category_display_name))
                return false;

            return true;
        }

        /// <summary>
        /// Ignores both display names, so two definitions that differ only in the names users see
        /// still match.
        /// </summary>
        public bool equals_internal(AttribBase other) {

            if (value_type != other.value_type)
                return false;
            else if (!string.Equals(name, other.name))
                return false;
            else if (!string.Equals(category_name, other.category_name))
                return false;

            return true;
        }

        /// <summary>
        /// True for the identifier string, display string, 2D point, 3D point, binary, image and
        /// scene node kinds; every other value, unknown ints included, gives false. Of the older
        /// kinds from 16 up, only Image counts: String (23) and Bytes (25) give false.
        /// </summary>
        [Ignore]
        public bool IsNeddedValueTable {
            get {
                var type = value_type_enum;

                if ((type == ValueType.IdentifierString)
                || (type == ValueType.DisplayString)
                || (type == ValueType.Point2D)
                || (type == ValueType.Point3D)
                || (type == ValueType.Binary)
                || (type == ValueType.Image)
                || (type == ValueType.SceneNode)
            ) {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// True only for Double (2) and the four unit-tagged double kinds, 7 to 10.
        /// </summary>
        [Ignore]
        public bool IsDouble {
            get {
                var type = value_type_enum;

                if ((type == ValueType.Double)
                || (type == ValueType.DoubleLength)
                 || (type == ValueType.DoubleAngle)
                 || (type == ValueType.DoubleArea)
                 || (type == ValueType.DoubleVolume)
            ) {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Content comparer for dictionaries keyed by AttribBase. Equals returns false when either
        /// side is null, even for two nulls, and GetHashCode folds the 64-bit Hash into an int.
        /// </summary>
        public class StrictComparer : IEqualityComparer<AttribBase> {
            public bool Equals(AttribBase left, AttribBase right) {
                return left != null && right != null && left.equals(right);
            }

            public int GetHashCode(AttribBase value) {
                return value.Hash.GetHashCode();
            }
        };

        /// <summary>
        /// Each pairs an internal name with its display name, category here and property on the
        /// next line, in the form the property search conditions take.
        /// </summary>
        public Project.Props5.Search.PropertyCondition.NameType CategoryAsNameType { get => new Project.Props5.Search.PropertyCondition.NameType(category_name, category_display_name); }
        public Project.Props5.Search.PropertyCondition.NameType PropertyAsNameType { get => new Project.Props5.Search.PropertyCondition.NameType(name, display_name); }
        /// <summary>
        /// Example: DoubleVolume (10) passes through as 10, while Point2D (11), Binary (15) and
        /// every older kind map to None; a negative int would also pass through the cast unchanged.
        /// </summary>
        public Project.Props5.Search.PropertyCondition.DataType.TypeEnum ValueTypeAsDataTypeEnum {
            get {
                var i = value_type;
                if (i <= 10) return (Project.Props5.Search.PropertyCondition.DataType.TypeEnum)i;
                return Project.Props5.Search.PropertyCondition.DataType.TypeEnum.None;
            }
        }

    }

    /// <summary>
    /// id is assigned by the database on insert and takes no part in equals or Hash, so a loaded
    /// Attrib can still match a static definition by content.
    /// </summary>
    public class Attrib : AttribBase {
        [PrimaryKey]
        [AutoIncrement]
        public int id { get; set; }

        public int table_num { get; set; }
        public int one_attrib_in_table { get; set; }
    }

    [Table("EntityAttribValue")]
    public class EntityAttribValue {
        [PrimaryKey]
        [AutoIncrement]
        public int id { get; set; }
        public int entity_id { get; set; }
        public int attrib_id { get; set; }
        public Int64 value_id { get; set; }
    }

    /// <summary>
    /// ValueBlob and ValueString both map the Value table, so its value column can be read or
    /// written as bytes or as text under the same auto-increment id.
    /// </summary>
    [Table("Value")]
    public class ValueBlob {
        [PrimaryKey]
        [AutoIncrement]
        public int id { get; set; }
        public Byte[] value { get; set; } //blob
    }

    [Table("Value")]
    public class ValueString {
        [PrimaryKey]
        [AutoIncrement]
        public int id { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// No column is marked as a key, so id is an ordinary column here.
    /// </summary>
    [Table("PhaseDesc")]
    public class PhaseDesc {
        public int id { get; set; }
        public Byte[] value { get; set; } //phases
    }

    public class LevelGridData {
        public string grid_system_name { get; set; }

        [SerializedToBytes(typeof(LevelGridData), "SerializeGridsProperty", "DeserializeGridsProperty")]
        [Ignore]
        public vim.GridDefCollection grids { get; set; }        

        [SerializedToBytes(typeof(LevelGridData), "SerializeLevelsProperty", "DeserializeLevelProperty")]
        [Ignore]
        public vim.LevelDefCollection levels { get; set; }

        // The sqlite-net package knows no SerializedToBytes: these byte columns, named as the two
        // properties, go through the methods the attributes name.
        [Column("grids")]
        public byte[] grids_bytes { get => SerializeGridsProperty(this); set => DeserializeGridsProperty(this, value); }

        /// <summary>
        /// Each read serializes the current levels afresh and each write replaces them by
        /// deserializing; a null collection reads as a null column.
        /// </summary>
        [Column("levels")]
        public byte[] levels_bytes { get => SerializeLevelsProperty(this); set => DeserializeLevelProperty(this, value); }

        /// <summary>
        /// Named by string in the attribute on grids, so a rename must be made in both places. A
        /// null collection gives null bytes.
        /// </summary>
        static byte[] SerializeGridsProperty(LevelGridData data) {
            if (data.grids != null) {
                return vim.GridDefCollection.SerializeToBytes(data.grids);
            }

            return null;
        }

        /// <summary>
        /// Null bytes leave grids untouched rather than clearing it, so a row with a null column
        /// keeps whatever the object already held; levels follow the same rule.
        /// </summary>
        static void DeserializeGridsProperty(LevelGridData data, byte[] bytesData) {
            if (bytesData != null) {
                data.grids = vim.GridDefCollection.Deserialize(bytesData);
            }
        }

        static byte[] SerializeLevelsProperty(LevelGridData data) {
            if (data.levels != null) {
                return vim.LevelDefCollection.SerializeToBytes(data.levels);
            }

            return null;
        }

        static void DeserializeLevelProperty(LevelGridData data, byte[] bytesData) {
            if (bytesData != null) {
                data.levels = vim.LevelDefCollection.Deserialize(bytesData);
            }
        }
    }

    /// <summary>
    /// id is the primary key but is not auto-incremented, so the caller must set it before insert;
    /// the copying constructor leaves it at 0.
    /// </summary>
    public class UserAttrib : AttribBase {
        [PrimaryKey]
        public Int64 id { get; set; }

        public UserAttrib() {
        }

        public UserAttrib(AttribBase other) {
            category_name = other.category_name;
            category_display_name = other.category_display_name;
            name = other.name;
            display_name = other.display_name;
            value_type = other.value_type;
        }
    }

    /// <summary>
    /// One row per node; mesh_id, mesh_count and skin_id are nullable, so a node can have none of
    /// them, and both transforms are stored as raw bytes.
    /// </summary>
    public class NodeData {
        [PrimaryKey]
        [Unique]
        public int id { get; set; } //"equals entity_id"
        public int? mesh_id { get; set; }
        public int? mesh_count { get; set; }
        public int? skin_id { get; set; }
        public Byte[] transform { get; set; } //node tranform
        public Byte[] geom_transform { get; set; } //node geometric transform
    }


    public class NodeInstance {
        public int entity_id { get; set; }
        public int id { get; set; }
        public int parent_id { get; set; }
    }

    /// <summary>
    /// Being the primary key, each id appears once, so an entity has at most one mesh row here.
    /// </summary>
    public class NodeMeshInstance {
        [PrimaryKey]
        [Unique]
        public int id { get; set; } //equals entity_id
        public int mesh_id { get; set; } // FK to Mesh
    }


    // v5 classes

    public class ObjectsInSceneHierarchy {
        /// <summary>
        /// CreateIndexes indexes EvvirelId and ParentObject of this table; no column here is marked
        /// as a key.
        /// </summary>
        public Int64 EvvirelId { get; set; }
        public string Guid { get; set; }
        public Int64 ParentObject { get; set; }
        public Int64 Properties { get; set; }
        public string AuthoringToolId { get; set; }
        public uint BlobId { get; set; }
    }

    public class ObjIfcGuid {
        public Int64 EvvirelId { get; set; }
        public string IfcGuid { get; set; }
    }


    [NoRowId]
    public class ObjectData {
        [PrimaryKey]
        public uint Id { get; set; }
        public byte[] data { get; set; }
    }

    [NoRowId]
    public class ObjectPropertiesHierarchy {
        [PrimaryKey]
        public Int64 Id { get; set; }
        public Int64 ParentProperties { get; set; }
    }

    /// <summary>
    /// The v2 property layout, which InitTables builds for any version other than v3; its Id
    /// carries no key attribute.
    /// </summary>
    public class PropertyKeysValues {
        public Int64 Id { get; set; }
        public uint GroupKeyId { get; set; }
        public uint KeyId { get; set; }
        public uint ValueId { get; set; }
    }

    public class Properties {
        public Int64 PropId { get; set; }
        public uint gkvId { get; set; }
    }

    /// <summary>
    /// The v3 layout: rows get a primary-key Id, and Properties holds PropId and gkvId pairs beside
    /// them. GetPropVer takes the presence of this table as the sign of v3.
    /// </summary>
    public class PropertyKeysValues3 {
        [PrimaryKey]
        public uint Id { get; set; }
        public uint GroupKeyId { get; set; }
        public uint KeyId { get; set; }
        public uint ValueId { get; set; }
    }

    [NoRowId]
    public class StringsDictionary {
        [PrimaryKey]
        public uint Id { get; set; }
        public string Value { get; set; }
    }

    public class UserPropertyKeysValues {
        public string Guid { get; set; }
        public uint GroupKeyId { get; set; }
        public uint KeyId { get; set; }
        public uint ValueId { get; set; }
    }

    public static class Utils
    {
        /// <summary>
        /// A database without a PropertyKeysValues3 table, or whose table info comes back null or
        /// empty, is read as v2; the table's presence alone means v3, and its rows are not checked.
        /// </summary>
        static public PropVer GetPropVer(SQLiteConnection db) {
            var res = db.GetTableInfo("PropertyKeysValues3");
            return res is null || res.Count == 0 ? PropVer.v2 : PropVer.v3;
        }

        /// <summary>
        /// Leaves the transaction open; CreateIndexes later commits it, so the calls go
        /// TuneAndStart, InitTables, the inserts, then CreateIndexes.
        /// </summary>
        static public void TuneAndStart(SQLiteConnection dbProps)
        {
            // SQLite applies page_size only to a database not yet written, or after VACUUM;
            // synchronous=OFF skips waiting for disk syncs, and temp_store=MEMORY keeps temporary
            // tables in memory.
            dbProps.Execute("PRAGMA page_size=4096");
            dbProps.Execute("PRAGMA synchronous=OFF");
            dbProps.Execute("PRAGMA temp_store=MEMORY");
            dbProps.BeginTransaction();
        }

        /// <summary>
        /// Drops and recreates each table, so any existing rows are lost. Any prop_ver other than
        /// v3 builds PropertyKeysValues instead of PropertyKeysValues3 and Properties.
        /// </summary>
        static public void InitTables(SQLiteConnection dbc, PropVer prop_ver = PropVer.v3)
        {
            dbc.RecreateTable<ObjectsInSceneHierarchy>();
            dbc.RecreateTable<ObjectPropertiesHierarchy>();
            dbc.RecreateTable<ObjectData>();
            dbc.RecreateTable<StringsDictionary>();

            if (prop_ver == PropVer.v3)
            {
                dbc.RecreateTable<PropertyKeysValues3>();
                dbc.RecreateTable<Properties>();
            }
            else 
            {
                dbc.RecreateTable<PropertyKeysValues>();
            }
        }

        /// <summary>
        /// Plain CREATE INDEX fails if an index of that name already exists; it works after
        /// InitTables because dropping a table drops its indexes. prop_ver must match the value
        /// given to InitTables, or an index names a table that was not created. The call ends by
        /// committing the transaction opened in TuneAndStart.
        /// </summary>
        static public void CreateIndexes(SQLiteConnection dbc, PropVer prop_ver = PropVer.v3) {
            dbc.ExecuteScalar<string>("CREATE INDEX StringsIndx on StringsDictionary (Id)");
            if (prop_ver == PropVer.v3)
            {
                dbc.ExecuteScalar<string>("CREATE INDEX PropertyIndx on PropertyKeysValues3 (Id)");
                dbc.ExecuteScalar<string>("CREATE INDEX PropertyPropIdIndx on Properties (PropId)");
            }
            else
            {
                dbc.ExecuteScalar<string>("CREATE INDEX PropertyIndx on PropertyKeysValues (Id)");
            }
            dbc.ExecuteScalar<string>("CREATE INDEX ObjectPropertiesIndx on ObjectPropertiesHierarchy (Id)");
            dbc.ExecuteScalar<string>("CREATE INDEX ObjectsInSceneIndx on ObjectsInSceneHierarchy (EvvirelId)");
            dbc.ExecuteScalar<string>("CREATE INDEX ObjectsInSceneParentIndx on ObjectsInSceneHierarchy (ParentObject)");
            dbc.Commit();
        }

        /// <summary>
        /// DropTable followed by CreateTable gives an empty table with the class's current layout,
        /// whether or not the table existed.
        /// </summary>
        private static void RecreateTable<T>(this SQLiteConnection dbc) where T : new()
        {
            dbc.DropTable<T>();
            dbc.CreateTable<T>();
        }
    }

    /// <summary>
    /// The ProjectParam id column holds these by number, counting on from Unknown = 0: Name is 1
    /// and last_update_revision_number is 23. Appending keeps stored numbers; inserting a member in
    /// the middle shifts every later one.
    /// </summary>
    public enum ProjectParamType {
        Unknown = 0,

        Name,
        Description,
        Address,
        Number,
        Status,
        Client,
        Author,
        BuildingName,

        CreationTime,
        ModificationTime,

        uuid,
        title,
        title_changed,
        abbreviate,
        thumb_url,
        prefs,
        permissions,
        ownerFullName,
        license_id,
        project_created,
        project_cleared,
        last_revision_id,
        last_update_revision_number,
        saved_heads_loaded,
        home_viewpoint_changed,
        external_links,
        clashAutomation,
        allowClashBCFExport,
        regularIssuesCreationDisabled,
        bucket_name,
        region,
        cloud_storage_api,
        cloud_storage_local_dir,
        bucketNameBeforeDetaching,
        revisionBeforeDetaching,
        lastDateUpdateDB,
        lastDateLoadFullCache,
        cache_format,
        // 031: non-zero when the local copy must not be committed back to the cloud
        Deprecated,
        // 009: the project's cloud storage settings (AppShareGUIMaster reads them as a string)
        aws_conf,
        // the viewer's names (aliases): the cloud revision number that the local copy was last updated to, which
        // the viewer compares with the server's to see whether an update is pending
        LocalRevNumber = last_update_revision_number,
        /// <summary>
        /// Both aliases are 23, so they reach the same row as last_update_revision_number.
        /// </summary>
        ViewerBranchCurrentRevisionNum = last_update_revision_number,
    };

    /// <summary>
    /// The five ProjectParam classes map one table keyed by the enum id, each giving the value
    /// column a different type, so the class used to read a row decides how its value is converted.
    /// </summary>
    [Table("ProjectParam")]
    public class ProjectParamAsInt {
        [PrimaryKey]
        public ProjectParamType id { get; set; }
        public int value { get; set; }
    }

    [Table("ProjectParam")]
    public class ProjectParamAsLong {
        [PrimaryKey]
        public ProjectParamType id { get; set; }
        public Int64 value { get; set; }
    }

    [Table("ProjectParam")]
    public class ProjectParamAsString {
        [PrimaryKey]
        public ProjectParamType id { get; set; }
        public string value { get; set; }
    }

    [Table("ProjectParam")]
    public class ProjectParamAsBool {
        [PrimaryKey]
        public ProjectParamType id { get; set; }
        public bool value { get; set; }
    }

    [Table("ProjectParam")]
    public class ProjectParamAsDateTime {
        [PrimaryKey]
        public ProjectParamType id { get; set; }
        public DateTime value { get; set; }
    }
}
