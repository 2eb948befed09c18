/*
 * Defines a fixed set of entity attribute definitions as public static fields, each tagged with a
 * numeric static id. When the class is first used, it builds a two-way lookup between those ids
 * and the definitions. The static constructor scans the class's public static fields by
 * reflection, files each tagged one in an id-to-definition map and a definition-to-id map, and
 * rejects a repeated id. The definition-to-id map compares by content rather than by reference, so
 * a definition read elsewhere with the same five defining values resolves to the same static id.
 * ModelPersistentAttribs gathers seven of these definitions into a fixed list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ralveto.db {
    /// <summary>
    /// All lookups read the two maps that the static constructor fills once; nothing in this class
    /// adds or removes entries afterwards, so the set of static ids is fixed by the tagged fields.
    /// </summary>
    public static class EntityAttributes {
        /// <summary>
        /// Private and limited to fields, so only fields declared inside EntityAttributes can carry
        /// a static id; AllowMultiple keeps its default of false, so a field has at most one tag.
        /// </summary>
        [AttributeUsage(AttributeTargets.Field)]
        private sealed class EntityAttributeStaticIdAttribute : Attribute {
            /// <summary>
            /// The number the static constructor files the field under; it must differ from every
            /// other tagged field's number, or type initialization fails.
            /// </summary>
            public ulong DefinitionId { get; }

            public EntityAttributeStaticIdAttribute(ulong definitionId) {
                DefinitionId = definitionId;
            }
        };

        /// <summary>
        /// Static field initializers, this one and every definition below included, run before the
        /// static constructor body, so the map exists and each field already holds its value when
        /// the scan starts.
        /// </summary>
        private static readonly Dictionary<UInt64, AttribBase> AttribsById = new Dictionary<ulong, AttribBase>();

        /// <summary>
        /// Keyed with StrictComparer, so a lookup matches any AttribBase whose two category names,
        /// two property names and value type equal a stored definition, not only the same instance;
        /// an Attrib's database id plays no part. Because the indexer assigns, two tagged fields
        /// with identical defining values would leave only the later one here, while AttribsById
        /// keeps both.
        /// </summary>
        private static readonly Dictionary<AttribBase, UInt64> IdsByAttrib = new Dictionary<AttribBase, UInt64>(new AttribBase.StrictComparer());

        //predefined entity attributes

        [EntityAttributeStaticId(1)]
        public static readonly Attrib NwNameAttrib = new Attrib() {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaSceneBaseUserName",
            display_name = "Name",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        /// <summary>
        /// Ids 1 to 5, 8, 9, 11, 13 and 36 use the category pair LcOaNode and Item; all the others,
        /// and the UserAttrib at the end, use evvirel and Evvirel.
        /// </summary>
        [EntityAttributeStaticId(2)]
        public static readonly Attrib NwTypeAttrib = new Attrib() {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaSceneBaseClassUserName",
            display_name = "Type",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(3)]
        public static readonly Attrib NwSourceFileNameAttrib = new Attrib() {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaPartitionSourceFilename",
            display_name = "Source File Name",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(4)]
        public static readonly Attrib NwSourceFileAttrib = new Attrib() {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaNodeSourceFile",
            display_name = "Source File",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(5)]
        public static readonly Attrib NwLayerAttrib = new Attrib() {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "LcOaNodeLayer",
            display_name = "Layer",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        /// <summary>
        /// The only definition here with value type SceneNode, a kind that IsNeddedValueTable
        /// counts as needing a value table.
        /// </summary>
        [EntityAttributeStaticId(6)]
        public static readonly Attrib EvvirelSceneNodeDataAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_scene_data",
            display_name = "Evvirel Scene Data",
            value_type = (int)AttribBase.ValueType.SceneNode
        };

        [EntityAttributeStaticId(7)]
        public static readonly Attrib EvvirelSceneIdAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_scene_uid",
            display_name = "Evvirel Scene UID",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        /// <summary>
        /// Although its internal name starts with evvirel_, this definition sits in the LcOaNode
        /// category, so equals_internal and HashInternal, which compare category_name, group it
        /// there; ids 9, 11 and 13 are the same.
        /// </summary>
        [EntityAttributeStaticId(8)]
        public static readonly Attrib EvvirelExportAuthorAttrib = new Attrib() {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "evvirel_export_author",
            display_name = "Last Exported By",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(9)]
        public static readonly Attrib EvvirelAuthoringToolAttrib = new Attrib() {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "evvirel_authoring_tool",
            display_name = "Authoring Tool",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        /// <summary>
        /// Int64-typed, as are ids 14 and 18; IsNeddedValueTable gives false for this kind, and for
        /// DateTime and Bool, unlike the DisplayString definitions around it.
        /// </summary>
        [EntityAttributeStaticId(10)]
        public static readonly Attrib EvvirelHostAppIdAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_host_app_id",
            display_name = "Host App Id",
            value_type = (int)AttribBase.ValueType.Int64
        };

        /// <summary>
        /// One of two DateTime definitions; the other has id 34.
        /// </summary>
        [EntityAttributeStaticId(11)]
        public static readonly Attrib EvvirelExportTimeStampAttrib = new Attrib() {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "evvirel_export_timestamp",
            display_name = "Last Export",
            value_type = (int)AttribBase.ValueType.DateTime
        };

        [EntityAttributeStaticId(12)]
        public static readonly Attrib EvvirelExportVersionAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_export_version",
            display_name = "Evvirel Version",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(13)]
        public static readonly Attrib EvvirelSourceFileAttrib = new Attrib() {
            category_name = "LcOaNode",
            category_display_name = "Item",
            name = "evvirel_source_file",
            display_name = "Source File Path",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(14)]
        public static readonly Attrib EvvirelIdAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_id",
            display_name = "Evvirel Id",
            value_type = (int)AttribBase.ValueType.Int64
        };

        [EntityAttributeStaticId(15)]
        public static readonly Attrib EvvirelNameAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_name",
            display_name = "Evvirel Name",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(16)]
        public static readonly Attrib EvvirelAuthoringToolIdAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_authoring_tool_id",
            display_name = "Authoring Tool Id",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(17)]
        public static readonly Attrib EvvirelIfcGuidAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_ifc_guid",
            display_name = "Ifc Guid",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(18)]
        public static readonly Attrib EvvirelNodeTypeAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_node_type",
            display_name = "Evvirel Node Type",
            value_type = (int)AttribBase.ValueType.Int64
        };

        /// <summary>
        /// Binary, as are ids 22, 23 and 35 and the UserAttrib at the end; Binary counts as needing
        /// a value table.
        /// </summary>
        [EntityAttributeStaticId(19)]
        public static readonly Attrib EntityPathAttrib = new Attrib {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_entity_path",
            display_name = "Entity Path",
            value_type = (int)AttribBase.ValueType.Binary
        };

        [EntityAttributeStaticId(20)]
        public static readonly Attrib RoomNumberAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_room_number",
            display_name = "Room Number",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(21)]
        public static readonly Attrib RevitLinkNumberAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "revit_link_number",
            display_name = "Link Number",
            value_type = (int)AttribBase.ValueType.DisplayString
        };

        [EntityAttributeStaticId(22)]
        public static readonly Attrib EvvirelPositioningAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_positioning",
            display_name = "Evvirel Positioning",
            value_type = (int)AttribBase.ValueType.Binary
        };

        [EntityAttributeStaticId(23)]
        public static readonly Attrib EvvirelCustomPositioningAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_custom_positioning",
            display_name = "Evvirel Custom Positioning",
            value_type = (int)AttribBase.ValueType.Binary
        };


        /// <summary>
        /// Ids 24 to 33 are all Bool-typed. Field name and internal name need not match: id 26 is
        /// stored under evvirel_space_flag.
        /// </summary>
        [EntityAttributeStaticId(24)]
        public static readonly Attrib EvvirelRoomFlagAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_room_flag",
            display_name = "Room",
            value_type = (int)AttribBase.ValueType.Bool
        };

        [EntityAttributeStaticId(25)]
        public static readonly Attrib EvvirelAreaFlagAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_area_flag",
            display_name = "Area",
            value_type = (int)AttribBase.ValueType.Bool
        };

        [EntityAttributeStaticId(26)]
        public static readonly Attrib AlvaTecaceFlagAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_space_flag",
            display_name = "Space",
            value_type = (int)AttribBase.ValueType.Bool
        };


        [EntityAttributeStaticId(27)]
        public static readonly Attrib EvvirelDisciplineArchAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_discipline_architecture",
            display_name = "Architecture",
            value_type = (int)AttribBase.ValueType.Bool
        };

        [EntityAttributeStaticId(28)]
        public static readonly Attrib EvvirelDisciplineStructAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_discipline_structure",
            display_name = "Structure",
            value_type = (int)AttribBase.ValueType.Bool
        };

        [EntityAttributeStaticId(29)]
        public static readonly Attrib EvvirelDisciplineMechAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_discipline_mechanical",
            display_name = "Mechanical",
            value_type = (int)AttribBase.ValueType.Bool
        };

        [EntityAttributeStaticId(30)]
        public static readonly Attrib EvvirelDisciplineElecAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_discipline_electrical",
            display_name = "Electrical",
            value_type = (int)AttribBase.ValueType.Bool
        };

        [EntityAttributeStaticId(31)]
        public static readonly Attrib EvvirelDisciplinePipesAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_discipline_plumbing",
            display_name = "Plumbing",
            value_type = (int)AttribBase.ValueType.Bool
        };

        [EntityAttributeStaticId(32)]
        public static readonly Attrib EvvirelMirroredObjectAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "evvirel_mirrored",
            display_name = "Mirrored",
            value_type = (int)AttribBase.ValueType.Bool            
        };

        [EntityAttributeStaticId(33)]
        public static readonly Attrib EvvirelCollisionTypeAttrib = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "CollisionType",
            display_name = "CollisionType",
            value_type = (int)AttribBase.ValueType.Bool
        };

        [EntityAttributeStaticId(34)]
        public static readonly Attrib EvvirelModelModifiedDate = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "ModelModifiedDate",
            display_name = "Source Model Modification Date",
            value_type = (int)AttribBase.ValueType.DateTime
        };

        [EntityAttributeStaticId(35)]
        public static readonly Attrib EvvirelModelState = new Attrib() {
            category_name = "evvirel",
            category_display_name = "Evvirel",
            name = "ModelState",
            display_name = "Source Model State",
            value_type = (int)AttribBase.ValueType.Binary
        };

        /// <summary>
        /// The highest static id in use; ModelPersistentAttribs lists this definition first.
        /// </summary>
        [EntityAttributeStaticId(36)]
        public static readonly Attrib NwFileNameAttrib = new Attrib() {
            category_name         = "LcOaNode",
            category_display_name = "Item",
            name                  = "LcOaPartitionFilename",
            display_name          = "File Name",
            value_type            = (int)AttribBase.ValueType.DisplayString
        };

        /// <summary>
        /// Carries its own Int64 id instead of a static id tag, so the static constructor skips it,
        /// and GetStaticId on it throws ArgumentException unless a tagged definition has the same
        /// five defining values.
        /// </summary>
        public static readonly UserAttrib EvvirelUnitsAndTrasformAttrib = new UserAttrib() {
            id                    = 2863599583551662723L,
            category_name         = "evvirel",
            category_display_name = "Evvirel",
            name                  = "evvirel_units_transform",
            display_name          = "Units And Transform",
            value_type            = (int)AttribBase.ValueType.Binary
        };

        /// <summary>
        /// Runs once, on first use of EntityAttributes, after every field initializer. The scan
        /// covers only public static fields, so a tag on a private field would be ignored, and
        /// untagged fields are skipped. An exception thrown here reaches callers as a
        /// TypeInitializationException and leaves the class unusable.
        /// </summary>
        static EntityAttributes() {
            var type = typeof(EntityAttributes);
            // Reflection makes no promise about field order, so nothing may depend on which field
            // is filed first; the duplicate check below works in any order.
            var fieldInfos = type.GetFields(BindingFlags.Public | BindingFlags.Static);
            foreach (var fieldInfo in fieldInfos) {
                var idAttribute = fieldInfo.GetCustomAttribute<EntityAttributeStaticIdAttribute>();
                if (idAttribute == null)
                    continue;
                var definitionId = idAttribute.DefinitionId;
                // Example: tagging two fields with 5 makes whichever is met second throw here,
                // naming StaticId = 5.
                if (AttribsById.ContainsKey(definitionId))
                    throw new ArgumentException($"Entity attribute with StaticId = {definitionId} already defined.");

                // Static fields are read with a null target. The cast requires each tagged field
                // to hold an Attrib; a tagged field of another AttribBase type would throw
                // InvalidCastException, and a null value would make the IdsByAttrib write throw.
                var value = (Attrib)fieldInfo.GetValue(null);
                AttribsById[definitionId] = value;
                IdsByAttrib[value] = definitionId;
            }
        }

        /// <summary>
        /// Extension form of GetStaticIdOfAttribute, so callers can write attrib.GetStaticId(); it
        /// throws the same exceptions.
        /// </summary>
        public static UInt64 GetStaticId(this AttribBase attrib) {
            return GetStaticIdOfAttribute(attrib);
        }

        /// <summary>
        /// Reverse of GetStaticId: for an id from 1 to 36 it returns the static field's own
        /// instance; any other id, 0 included, throws ArgumentException rather than returning null.
        /// </summary>
        public static AttribBase GetAttributeById(UInt64 id) {
            if (AttribsById.TryGetValue(id, out var attrib))
                return attrib;

            throw new ArgumentException($"Entity attribute with id = {id} not found.");
        }

        /// <summary>
        /// Content lookup through StrictComparer: an Attrib loaded from a database with the same
        /// category names, property names and value type as a definition here gets that
        /// definition's id. Null throws ArgumentNullException before the lookup, and an unmatched
        /// value throws ArgumentException.
        /// </summary>
        public static UInt64 GetStaticIdOfAttribute(AttribBase attrib) {
            if (IdsByAttrib.TryGetValue(attrib ?? throw new ArgumentNullException(nameof(attrib)), out var id))
                return id;

            throw new ArgumentException($"Entity attribute is not defined.");
        }
    }


    /// <summary>
    /// Seven of the definitions above, in this order. Reading the list runs EntityAttributes'
    /// static initialization if it has not run yet, so a duplicate static id would fail here too.
    /// </summary>
    public static class ModelPersistentAttribs {
        public static readonly IReadOnlyList<AttribBase> Attribs = new List<AttribBase> {
            EntityAttributes.NwFileNameAttrib,
            EntityAttributes.NwSourceFileNameAttrib,
            EntityAttributes.EvvirelExportTimeStampAttrib,
            EntityAttributes.EvvirelExportAuthorAttrib, 
            EntityAttributes.EvvirelExportVersionAttrib,
            EntityAttributes.EvvirelModelModifiedDate,
            EntityAttributes.EvvirelModelState
        };
    }
}
