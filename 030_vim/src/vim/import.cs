/*
 * Holds one search-set record (ids, parent link, timestamps, sharing, role, name, optional storage
 * link and a nested SearchProto.Set) and converts it to and from protobuf binary, JSON and a
 * database cache row, plus a file container that holds a list of such records. Each record keeps
 * its ids twice: System.Guid properties used by the app and string fields used on the wire.
 * BeforeSerialize/update_guid copy Guids into strings before writing, and
 * AfterDeserialize/update_GUID parse them back after reading, so the two stay in step only through
 * those calls. The binary readers take one key byte at a time, fill known fields and skip unknown
 * ones, and the three variants differ only in where reading stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LitJson;

namespace vim {
    public class MarkerSearchSet {
        /// <summary>
        /// Caches a path together with a tick and two hashes of it, all recomputed together by
        /// Update.
        /// </summary>
        public struct Quik {
            public long tick;
            public List<string> path;
            public ulong hash_path;
            public ulong hash_name;

            /// <summary>
            /// Stores the list reference as given, then resets both hashes to 0, so a null or empty
            /// path leaves them at 0; otherwise hash_name comes from the last element alone and
            /// hash_path folds every element in order, so ["a","b"] takes hash_name from "b" and
            /// hash_path from "a" then "b".
            /// </summary>
            public void Update(long tick, List<string> path) {
                this.tick = tick;
                this.path = path;
                hash_path = 0UL;
                hash_name = 0UL;
                if(path == null || path.Count == 0) return;

                var n = path.Count;

                hash_name = Hash.Long(path[n - 1], 0UL);

                var hash = Hash.Reset();

                foreach(var x in path)
                    hash.Update(x);

                hash_path = hash.Get();
            }
        }
        /// <summary>
        /// Per-instance path cache; it is not part of the binary or JSON form.
        /// </summary>
        internal Quik quik;

        internal MarkerAPI.Cache.dbSearchSetBodyLog dbBodyLog;

        /// <summary>
        /// Written as binary field 5 and mapped to JSON "visibility" as 1 for Everyone and 0
        /// otherwise.
        /// </summary>
        public enum ShareEnum {
            Personal = 0,
            Everyone = 1
        }


        public enum SearchSetStatus {
            Ok = 0,
            BrokenLink = 1,
            RecursiveLink = 2,
            LinkFromSharedToPersonal = 3
        }

        /// <summary>
        /// Written as binary field 6 and as the integer JSON "nodeRole"; casts from input accept
        /// any number, not only the named values.
        /// </summary>
        public enum NodeRole {
            Unknown = 0,
            Node = 1,
            Folder = 2
        }

        /// <summary>
        /// Wire form of GUID; update_guid sets it to null when GUID is Guid.Empty, and Serialize
        /// then omits field 1.
        /// </summary>
        public string guid { get; set; }

        /// <summary>
        /// Binary form is the DateTime tick count written as an unsigned varint; created and
        /// updated round trip exactly through Serialize and Deserialize.
        /// </summary>
        public System.DateTime created { get; set; }

        public System.DateTime updated { get; set; }

        /// <summary>
        /// Wire form of ParentGUID, null when the parent is Guid.Empty, which marks a root node.
        /// </summary>
        public string parent_guid { get; set; }

        public ShareEnum share { get; set; }

        public NodeRole node_role { get; set; }

        public string name { get; set; }

        /// <summary>
        /// Nested message in binary field 8; in JSON it travels as the Base64 "headers" string.
        /// </summary>
        public SearchProto.Set proto_set { get; set; }

        /// <summary>
        /// Binary field 9; in JSON a non-empty value switches "storageType" from 1 to 2 and is
        /// written as "storageLink".
        /// </summary>
        public string name_storages { get; set; }




        /// <summary>
        /// Reads fields until the stream ends, so the stream must hold exactly one message with no
        /// length prefix.
        /// </summary>
        public static MarkerSearchSet Deserialize(System.IO.Stream stream)
        {
          vim.MarkerSearchSet instance = new vim.MarkerSearchSet();
          Deserialize(stream, instance);
          return instance;
        }

        /// <summary>
        /// Expects the message to start with a varint byte count, as written by
        /// MarkerSearchSetFile.Serialize for each record.
        /// </summary>
        public static MarkerSearchSet DeserializeLengthDelimited(System.IO.Stream stream)
        {
          vim.MarkerSearchSet instance = new vim.MarkerSearchSet();
          DeserializeLengthDelimited(stream, instance);
          return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current position, with the length supplied by the
        /// caller instead of the stream.
        /// </summary>
        public static MarkerSearchSet DeserializeLength(System.IO.Stream stream, int length)
        {
          vim.MarkerSearchSet instance = new vim.MarkerSearchSet();
          DeserializeLength(stream, length, instance);
          return instance;
        }

        /// <summary>
        /// Treats the whole buffer as one message and reads it to its end.
        /// </summary>
        public static MarkerSearchSet Deserialize(byte[] buffer)
        {
          vim.MarkerSearchSet instance = new vim.MarkerSearchSet();
          using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
          return instance;
        }

        /// <summary>
        /// Fills an existing instance; fields missing from the buffer keep their earlier values,
        /// except share and node_role, which the reader resets first.
        /// </summary>
        public static MarkerSearchSet Deserialize(byte[] buffer, MarkerSearchSet instance)
        {
          using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
          return instance;
        }

        /// <summary>
        /// Each key byte is (field number &lt;&lt; 3) | wire type, so 10 is field 1 with wire type
        /// 2 (length-prefixed), 16 is field 2 with wire type 0 (varint), and likewise up to 74 for
        /// field 9.
        /// </summary>
        public static vim.MarkerSearchSet Deserialize(System.IO.Stream stream, vim.MarkerSearchSet instance)
        {
          // Resets the two enums so a message without fields 5 or 6 yields Personal and Unknown
          // even on a reused instance; the other fields are not reset.
          instance.share = ShareEnum.Personal;
          instance.node_role = NodeRole.Unknown;
          while (true)
          {
            // A return of -1 is the normal end of the message here, because this variant has no
            // length bound.
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              break;
            switch (keyByte)
            {
              case 10:
                instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 16:
                // The varint is cast to long and used as ticks, matching Serialize, which writes
                // DateTime.Ticks.
                instance.created = new System.DateTime((long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 24:
                instance.updated = new System.DateTime((long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 34:
                instance.parent_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 40:
                instance.share = (vim.MarkerSearchSet.ShareEnum) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 48:
                instance.node_role = (vim.MarkerSearchSet.NodeRole) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 58:
                instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              // A repeated field 8 merges into the proto_set already present instead of replacing
              // it.
              case 66:
                if (instance.proto_set == null)
                  instance.proto_set = SearchProto.Set.DeserializeLengthDelimited(stream);
                else
                  SearchProto.Set.DeserializeLengthDelimited(stream, instance.proto_set);
                continue;
              case 74:
                instance.name_storages = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              default:
                // Single-byte cases cover only fields 1 to 15 with their expected wire types;
                // ReadKey rebuilds any other key (including multi-byte keys) from this first byte
                // so SkipKey can pass over its value, which lets data with extra fields still
                // load.
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                uint field = key.Field;
                // Field number 0 cannot occur in valid protobuf, so it means the stream is
                // misaligned or corrupt.
                if (field == 0U)
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                continue;
            }
          }
          // Parses guid and parent_guid into GUID and ParentGUID; without this the Guid properties
          // keep stale values.
          instance.AfterDeserialize();
          return instance;
        }

        public static vim.MarkerSearchSet DeserializeLengthDelimited(System.IO.Stream stream, vim.MarkerSearchSet instance)
        {
          instance.share = ShareEnum.Personal;
          instance.node_role = NodeRole.Unknown;
          // The prefix is read first, so the limit is counted from the byte after it; a prefix of
          // 20 read from a fresh stream leaves Position at 1 and gives a limit of 21, and the
          // stream must support Position.
          long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
          while (stream.Position < limit)
          {
            int keyByte = stream.ReadByte();
            // Running out of data before the declared length is an error here, unlike the
            // unbounded reader.
            if (keyByte == -1)
              throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
              case 10:
                instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 16:
                instance.created = new System.DateTime((long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 24:
                instance.updated = new System.DateTime((long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 34:
                instance.parent_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 40:
                instance.share = (vim.MarkerSearchSet.ShareEnum) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 48:
                instance.node_role = (vim.MarkerSearchSet.NodeRole) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 58:
                instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 66:
                if (instance.proto_set == null)
                  instance.proto_set = SearchProto.Set.DeserializeLengthDelimited(stream);
                else
                  SearchProto.Set.DeserializeLengthDelimited(stream, instance.proto_set);
                continue;
              case 74:
                instance.name_storages = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              default:
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                uint field = key.Field;
                if (field == 0U)
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                continue;
            }
          }
          // Position ends past the limit when the last field's value ran over the declared length.
          if (stream.Position != limit)
            throw new System.InvalidOperationException("Read past max limit");
          instance.AfterDeserialize();
          return instance;
        }

        public static vim.MarkerSearchSet DeserializeLength(System.IO.Stream stream, int length, vim.MarkerSearchSet instance)
        {
          instance.share = ShareEnum.Personal;
          instance.node_role = NodeRole.Unknown;
          // The limit is counted from the current position, so the caller must have consumed any
          // prefix already.
          long limit = stream.Position + length;
          while (stream.Position < limit)
          {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
              throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
              case 10:
                instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 16:
                instance.created = new System.DateTime((long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 24:
                instance.updated = new System.DateTime((long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                continue;
              case 34:
                instance.parent_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 40:
                instance.share = (vim.MarkerSearchSet.ShareEnum) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 48:
                instance.node_role = (vim.MarkerSearchSet.NodeRole) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              case 58:
                instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              case 66:
                if (instance.proto_set == null)
                  instance.proto_set = SearchProto.Set.DeserializeLengthDelimited(stream);
                else
                  SearchProto.Set.DeserializeLengthDelimited(stream, instance.proto_set);
                continue;
              case 74:
                instance.name_storages = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              default:
                SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                uint field = key.Field;
                if (field == 0U)
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                continue;
            }
          }
          if (stream.Position != limit)
            throw new System.InvalidOperationException("Read past max limit");
          instance.AfterDeserialize();
          return instance;
        }

        /// <summary>
        /// Syncs the string ids first, then writes fields in field-number order; null strings and a
        /// null proto_set are omitted, while both timestamps and both enums are always written even
        /// at their defaults.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, vim.MarkerSearchSet instance)
        {
          instance.BeforeSerialize();
          if (instance.guid != null)
          {
            stream.WriteByte((byte) 10);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.guid));
          }
          stream.WriteByte((byte) 16);
          // DateTime.MinValue has 0 ticks, so an unset timestamp is written as a single varint
          // zero.
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.created.Ticks);
          stream.WriteByte((byte) 24);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.updated.Ticks);
          if (instance.parent_guid != null)
          {
            stream.WriteByte((byte) 34);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.parent_guid));
          }
          stream.WriteByte((byte) 40);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.share);
          stream.WriteByte((byte) 48);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.node_role);
          if (instance.name != null)
          {
            stream.WriteByte((byte) 58);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
          }
          if (instance.proto_set != null)
          {
            stream.WriteByte((byte) 66);
            // The length prefix must precede the nested bytes, so the nested set is first written
            // to a scratch stream to learn its size.
            using (var ms = new System.IO.MemoryStream())
            {
              SearchProto.Set.Serialize(ms, instance.proto_set);
              uint size = (uint) ms.Length;
              SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
              // GetBuffer can return an array longer than the data, so only size bytes are copied.
              stream.Write(ms.GetBuffer(), 0, (int) size);
            }
          }
          if (instance.name_storages != null)
          {
            stream.WriteByte((byte) 74);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name_storages));
          }
        }

        /// <summary>
        /// Returns a copy of exactly the bytes written, which Deserialize(byte[]) reads back.
        /// </summary>
        public static byte[] SerializeToBytes(MarkerSearchSet instance)
        {
          using (var ms = new System.IO.MemoryStream())
          {
            Serialize(ms, instance);
            return ms.ToArray();
          }
        }


        // app used
        public List<System.Guid> StatusPath { get; internal set; }  // for SearchSetStatus == RecursiveLink shows section of recursive path

        public ralveto.Project.Props5.Search.SetRef StatusBrokenLink { get; internal set; }   // for SearchSetStatus == BrokenLink

        /// <summary>
        /// App-side id; changing it does not touch guid until update_guid or BeforeSerialize runs.
        /// </summary>
        public System.Guid GUID { get; internal set; }

        /// <summary>
        /// Only a real change updates the timestamp and the string form, so assigning the same
        /// parent leaves updated unchanged.
        /// </summary>
        public System.Guid ParentGUID {
            get {
                return parentGUID;
            }
            set {
                if(parentGUID != value) {
                    parentGUID = value;
                    updateTime();
                    update_guid();
                }
            }
        }
        private System.Guid parentGUID;

        /// <summary>
        /// Gives the record a fresh id and refreshes both string ids at once.
        /// </summary>
        internal void AssignNewGuid() {
            GUID = System.Guid.NewGuid();
            update_guid();
        }

        public System.DateTime Created {
            get {
                return created;
            }
        }

        public System.DateTime Updated {
            get {
                return updated;
            }
        }


        /// <summary>
        /// Starts at Ok and is only changed by code in this assembly.
        /// </summary>
        public SearchSetStatus Status { get; internal set; } = SearchSetStatus.Ok;

        public NodeRole Role {
            get{
                return node_role;
            }
        }

        /// <summary>
        /// String.Equals compares ordinally and treats two nulls as equal, so only a real change to
        /// the name refreshes updated.
        /// </summary>
        public string Name {
            get{
                return name;
            }
            set {
                if(!String.Equals(name, value)) {
                    name = value;
                    updateTime();
                }
            }
        }

        /// <summary>
        /// GUIDs of the other sets this set refers to; UpdateRefs fills it from proto_set, and the
        /// database row stores it as a ';'-joined string.
        /// </summary>
        internal List<System.Guid> Refs { get; set; }


        /// <summary>
        /// If name is null, the Name setter sees no change and never calls updateTime, so updated
        /// stays DateTime.MinValue and created copies it; a non-null name stamps updated and
        /// created gets the same value.
        /// </summary>
        public MarkerSearchSet(NodeRole role, string name) {
            GUID = System.Guid.NewGuid();
            update_guid();

            node_role = role;
            Name = name;
            created = updated;
        }

        /// <summary>
        /// Leaves every field at its default for the readers, which fill it field by field.
        /// </summary>
        internal MarkerSearchSet() { }

        /// <summary>
        /// Uses UTC shifted by ralveto.Utils.LocalClockOffset seconds, so stored times follow that
        /// offset and not the raw local clock.
        /// </summary>
        internal void updateTime() {
            updated = System.DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
        }

        /// <summary>
        /// Maps Guid.Empty to null so Serialize omits the field and the JSON writer can tell a
        /// missing parent from a real one.
        /// </summary>
        public void update_guid() {
            if(GUID != System.Guid.Empty)
                guid = GUID.ToString();
            else
                guid = null;
            if(parentGUID != System.Guid.Empty)
                parent_guid = parentGUID.ToString();
            else
                parent_guid = null;
        }

        /// <summary>
        /// Null, empty or malformed strings all become Guid.Empty instead of throwing, so bad input
        /// yields a record with no id instead of a failed load.
        /// </summary>
        public void update_GUID() {
            if(String.IsNullOrEmpty(guid))
                GUID = System.Guid.Empty;
            else {
                try {
                    GUID = new System.Guid(guid);
                }
                catch {
                    GUID = System.Guid.Empty;
                }
            }
            if(String.IsNullOrEmpty(parent_guid))
                parentGUID = System.Guid.Empty;
            else {
                try {
                    parentGUID = new System.Guid(parent_guid);
                }
                catch {
                    parentGUID = System.Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Must run before any output that reads guid or parent_guid, which both Serialize and
        /// ToJson do.
        /// </summary>
        public void BeforeSerialize() {
            update_guid();
        }

        /// <summary>
        /// Called by each binary reader after its last field has been read.
        /// </summary>
        public void AfterDeserialize() {
            update_GUID();
        }


        /// <summary>
        /// Writes the id first; with onlyGUID the object holds only "uuid", otherwise every header
        /// field follows.
        /// </summary>
        public void ToJson(LitJson.JsonWriter w, bool onlyGUID = false) {
            // Refreshes the string ids so the written "uuid" and "parentUuid" match GUID and
            // ParentGUID.
            BeforeSerialize();

            w.WriteObjectStart();

            w.WritePropertyName("uuid");
            w.Write(guid);

            if(!onlyGUID) {
                // A root node gets an empty string rather than a missing key, so "parentUuid" is
                // always present in full output.
                if(parentGUID != System.Guid.Empty) {
                    w.WritePropertyName("parentUuid");
                    w.Write(parent_guid);
                }
                else {
                    w.WritePropertyName("parentUuid");
                    w.Write("");
                }

                w.WritePropertyName("created");
                SMarker.toJson(created, w);

                w.WritePropertyName("updated");
                SMarker.toJson(updated, w);

                w.WritePropertyName("nodeRole");
                w.Write((int)node_role);

                w.WritePropertyName("visibility");
                w.Write(share == ShareEnum.Everyone ? 1 : 0);

                w.WritePropertyName("title");
                w.Write(name);

                // Storage type 2 comes with a link, and type 1 comes without one; FromJson reads
                // the link only when the type is 2.
                if(!String.IsNullOrEmpty(name_storages)) {
                    w.WritePropertyName("storageType");
                    w.Write(2); //  PUBLIC_HEADERS_MARKING_STORAGE_TYPE
                    w.WritePropertyName("storageLink");
                    w.Write(name_storages);
                }
                else {
                    w.WritePropertyName("storageType");
                    w.Write(1); // PLAIN_HEADERS_MARKING_STORAGE_TYPE
                }

                // The nested set is written in its own binary form and Base64-encoded; FromJson
                // reverses both steps.
                if(proto_set != null) {
                    // encode protoset to Base64 
                    var protosetBase64 = Convert.ToBase64String(SearchProto.Set.SerializeToBytes(proto_set));
                    w.WritePropertyName("headers");
                    w.Write(protosetBase64);
                }
            }
            w.WriteObjectEnd();
        }
        /// <summary>
        /// Null entries are skipped, so the array can be shorter than the list.
        /// </summary>
        public static void ListToJson(List<MarkerSearchSet> list, LitJson.JsonWriter w, bool onlyGUID = false) {
            w.WriteArrayStart();
            foreach(var x in list) if(x != null) x.ToJson(w, onlyGUID);
            w.WriteArrayEnd();
        }
        /// <summary>
        /// Convenience form that builds a fresh writer and returns the finished JSON text.
        /// </summary>
        public static string ListToJson(List<MarkerSearchSet> list, bool onlyGUID = false) {
            var w = new LitJson.JsonWriter();
            ListToJson(list, w, onlyGUID);
            return w.ToString();
        }


        /// <summary>
        /// Each key is optional; a missing key leaves the field at its default, so an empty object
        /// gives a record with Guid.Empty ids and DateTime.MinValue times.
        /// </summary>
        public static MarkerSearchSet FromJson(LitJson.JsonData json) {
            var r = new MarkerSearchSet();
            string str;

            if(json.TryGetValue("uuid", out str)) r.guid = str;
            if(json.TryGetValue("parentUuid", out str)) r.parent_guid = str;
            // Parses the ids as soon as both strings are known, so GUID and ParentGUID are set
            // before the rest of the fields.
            r.update_GUID();

            if(json.TryGetValue("created", out str)) {
                try {
                    // A date that fails to parse is dropped by the empty catch and the timestamp
                    // stays DateTime.MinValue.
                    r.created = System.DateTime.Parse(str, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    // A value equal to SMarker.dateZero is stored as DateTime.MinValue.
                    if(r.created == SMarker.dateZero)
                        r.created = System.DateTime.MinValue;
                }
                catch { }
            }
            if(json.TryGetValue("updated", out str)) {
                try {
                    r.updated = System.DateTime.Parse(str, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    if(r.updated == SMarker.dateZero)
                        r.updated = System.DateTime.MinValue;
                }
                catch { }
            }


            int v;
            if(json.TryGetValue("nodeRole", out v))
                r.node_role = (NodeRole)v;

            // Only 1 means Everyone; 0 or any other number gives Personal.
            if(json.TryGetValue("visibility", out v))
                r.share = v == 1 ? ShareEnum.Everyone : ShareEnum.Personal;

            if(json.TryGetValue("title", out str))
                r.name = str;

            // A link under any other storage type, or with no storageType key, is ignored.
            if(json.TryGetValue("storageType", out v)) {
                if(v == 2) { // PUBLIC_HEADERS_MARKING_STORAGE_TYPE
                    if(json.TryGetValue("storageLink", out str))
                        r.name_storages = str;
                }
            }
            if(json.TryGetValue("headers", out str)) {
                try {
                    // Bad Base64 or bad nested bytes are logged and leave proto_set null while the
                    // rest of the record is kept.
                    r.proto_set = SearchProto.Set.Deserialize(Convert.FromBase64String(str));
                }
                catch(Exception x) {
                    amazon.lib.Log.Write("Error parsing MarkerSearchSet : {0}", x.Message);
                }
            }
            return r;
        }
        /// <summary>
        /// Accepts both server replies, where each element wraps a record with a result code, and
        /// bare record arrays; returns null when the input is not an array.
        /// </summary>
        public static List<MarkerSearchSet> ListFromJson(LitJson.JsonData json, out bool exist_errors) {
            exist_errors = false;
            if(!json.IsArray) return null;

            try {
                var n = json.Count;
                var l = new List<MarkerSearchSet>(n);

                for(int i = 0; i < n; ++i) {
                    LitJson.JsonData j, j_data;
                    j = json[i];

                    // {"result":0,"data":{},"msg":"msg"}
                    // {"result":sError,"msg":"msg"}

                    if(j.IsObject && j.TryGetValue("data", out j_data)) {
                        // A wrapper with result 0 adds its data, and a non-zero result only sets
                        // exist_errors; a wrapper with no "result" key is dropped without
                        // flagging, so the list can be shorter than the array.
                        int sError;
                        if(j.TryGetValue("result", out sError)) {
                            if(sError == 0) {
                                l.Add(FromJson(j_data));
                            }
                            else {
                                // handle rejected commands
                                exist_errors = true;
                            }
                        }
                    }
                    // ListToJson used for App's local storage as well
                    else
                        l.Add(FromJson(j));
                }
                // The list keeps input order among the accepted records.
                return l;
            }
            catch(Exception x) {
                // Any exception while reading an element discards the whole list and returns null,
                // while exist_errors keeps whatever it held by then.
                amazon.lib.Log.Write("Error parsing MarkerSearchSet : {0}", x.Message);
                return null;
            }
        }


        /// <summary>
        /// Builds a header-only record from a cache row; proto_set and name_storages are not part
        /// of the row, so they stay null.
        /// </summary>
        internal static MarkerSearchSet FromDbSearchSet(MarkerAPI.Cache.dbSearchSet db) {
            var r = new MarkerSearchSet() {
                guid = db.guid,
                created = db.created,
                updated = db.updated,
                parent_guid = db.parent_guid,
                share = (ShareEnum)db.share,
                node_role = (NodeRole)db.node_role,
                name = db.name,

                Refs = !String.IsNullOrEmpty(db.Refs) ? db.Refs.Split(';').Select(System.Guid.Parse).ToList() : null
            };
            // Turns the copied string ids into GUID and ParentGUID.
            r.update_GUID();
            return r;
        }
        /// <summary>
        /// Writes the same header fields that FromDbSearchSet reads, so a row round trips them.
        /// </summary>
        internal void CopyTo(MarkerAPI.Cache.dbSearchSet db) {
            db.guid = guid;
            db.created = created;
            db.updated = updated;
            db.parent_guid = parent_guid;
            db.share = (int)share;
            db.node_role = (int)node_role;
            db.name = name;
            // Two references a and b become "a;b", and FromDbSearchSet splits that string back
            // into the same two Guids.
            db.Refs = Refs != null ? String.Join(";", Refs) : null;
        }
        /// <summary>
        /// Compares only header fields; proto_set, name_storages and Refs are ignored, so two
        /// records with different search content can still compare equal.
        /// </summary>
        internal static bool headerIsEquals(MarkerSearchSet p0, MarkerSearchSet p1) {
            if(p0.GUID != p1.GUID) return false;
            if(p0.ParentGUID != p1.ParentGUID) return false;
            if(p0.Created != p1.Created) return false;
            if(p0.Updated != p1.Updated) return false;
            if(p0.node_role != p1.node_role) return false;
            if(p0.share != p1.share) return false;
            if(!String.Equals(p0.name, p1.name)) return false;
            return true;
        }

        /// <summary>
        /// Copies the header fields and shares the other record's Refs list by reference, while
        /// proto_set and name_storages stay as they were.
        /// </summary>
        internal void headerSet(MarkerSearchSet other) {
            guid = other.guid;
            parent_guid = other.parent_guid;
            // Runs after both strings are copied, so GUID and ParentGUID match the new ids.
            update_GUID();
            created = other.created;
            updated = other.updated;
            node_role = other.node_role;
            share = other.share;
            name = other.name;
            Refs = other.Refs;
        }

        /// <summary>
        /// With no proto_set it only logs and leaves Refs unchanged.
        /// </summary>
        internal void UpdateRefs() {
            if(proto_set == null) {
                amazon.lib.Log.Write("proto_set for " + guid + " is null");
                return;
            }

            // Takes each expression whose condition holds a set reference and parses that
            // reference's guid; a null expression list gives null Refs, and a malformed guid makes
            // Guid.Parse throw FormatException.
            Refs = proto_set.expression?
                .Where(x => x.condition?.set_cond?.set_ref != null)
                .Select(x => System.Guid.Parse(x.condition.set_cond.set_ref.guid))
                .ToList();
        }
    }



    /// <summary>
    /// Container message: field 1 is Ident, fields 2 and 3 are the version numbers, and each set is
    /// its own field 4 entry carrying a length prefix.
    /// </summary>
    public class MarkerSearchSetFile {
        public string Ident { get; set; }

        public int VersionMajor { get; set; }

        public int VersionMinor { get; set; }

        /// <summary>
        /// Readers add to this list, so reusing an instance appends to the sets it already holds.
        /// </summary>
        public List<MarkerSearchSet> Sets { get; set; }
        

        /// <summary>
        /// Reads to the end of the stream as one unprefixed container.
        /// </summary>
        public static MarkerSearchSetFile Deserialize(System.IO.Stream stream) {
            MarkerSearchSetFile instance = new MarkerSearchSetFile();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the container fields.
        /// </summary>
        public static MarkerSearchSetFile DeserializeLengthDelimited(System.IO.Stream stream) {
            MarkerSearchSetFile instance = new MarkerSearchSetFile();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes starting at the current position.
        /// </summary>
        public static MarkerSearchSetFile DeserializeLength(System.IO.Stream stream, int length) {
            MarkerSearchSetFile instance = new MarkerSearchSetFile();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Treats the whole buffer as one container message.
        /// </summary>
        public static MarkerSearchSetFile Deserialize(byte[] buffer) {
            MarkerSearchSetFile instance = new MarkerSearchSetFile();
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance and appends any sets found to its list.
        /// </summary>
        public static MarkerSearchSetFile Deserialize(byte[] buffer, MarkerSearchSetFile instance) {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Unlike the record reader, this one resets nothing and calls no post-read hook; each
        /// nested set runs its own AfterDeserialize.
        /// </summary>
        public static MarkerSearchSetFile Deserialize(System.IO.Stream stream, MarkerSearchSetFile instance) {
            // The list is created only when missing, so a reused instance keeps its earlier sets.
            if (instance.Sets == null)
                instance.Sets = new List<MarkerSearchSet>();
            while (true) {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte) {
                    case 10: {
                        instance.Ident = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    }
                    case 16: {
                        // The varint is cast to int, so values above int.MaxValue wrap.
                        instance.VersionMajor = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    }
                    case 24: {
                        instance.VersionMinor = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    }
                    case 34: {
                        // Each key 34 is a separate record with its own length prefix, so the
                        // number of sets equals the number of field 4 entries.
                        instance.Sets.Add(MarkerSearchSet.DeserializeLengthDelimited(stream));
                        continue;
                    }
                    default: {
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                }
            }
            return instance;
        }

        public static MarkerSearchSetFile DeserializeLengthDelimited(System.IO.Stream stream, MarkerSearchSetFile instance) {
            if (instance.Sets == null)
                instance.Sets = new List<MarkerSearchSet>();
            // As in the record reader, the limit is the prefix value plus the position just after
            // the prefix.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
            while (stream.Position < limit) {
                int keyByte = stream.ReadByte();
                // End of data inside the declared length is an error for this bounded variant.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte) {
                    case 10: {
                        instance.Ident = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    }
                    case 16: {
                        instance.VersionMajor = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    }
                    case 24: {
                        instance.VersionMinor = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    }
                    case 34: {
                        instance.Sets.Add(MarkerSearchSet.DeserializeLengthDelimited(stream));
                        continue;
                    }
                    default: {
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                }
            }
            // Position passes the limit only when the last field's value ran over the declared
            // length.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static MarkerSearchSetFile DeserializeLength(System.IO.Stream stream, int length, MarkerSearchSetFile instance) {
            if (instance.Sets == null)
                instance.Sets = new List<MarkerSearchSet>();
            // The caller supplies the byte count, so no prefix is read from the stream.
            long limit = stream.Position + length;
            while (stream.Position < limit) {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte) {
                    case 10: {
                        instance.Ident = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    }
                    case 16: {
                        instance.VersionMajor = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    }
                    case 24: {
                        instance.VersionMinor = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    }
                    case 34: {
                        instance.Sets.Add(MarkerSearchSet.DeserializeLengthDelimited(stream));
                        continue;
                    }
                    default: {
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0U)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Omits Ident when null, always writes both versions, and writes one length-prefixed field
        /// 4 per set in list order.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, MarkerSearchSetFile instance) {
            if (instance.Ident != null) {
                stream.WriteByte((byte)10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Ident));
            }
            stream.WriteByte((byte)16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
            stream.WriteByte((byte)24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
            // A null list writes no sets, which reads back as an empty list because the readers
            // create one.
            if (instance.Sets != null) {
                foreach (MarkerSearchSet i in instance.Sets) {
                    stream.WriteByte((byte)34);
                    using (var memStream = new System.IO.MemoryStream()) {
                        // Serialize runs BeforeSerialize on each set, so its string ids are
                        // refreshed first.
                        MarkerSearchSet.Serialize(memStream, i);
                        // The size must be known before the prefix, so each set is first written
                        // to its own scratch stream.
                        uint size = (uint)memStream.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
                        stream.Write(memStream.GetBuffer(), 0, (int)size);
                    }
                }
            }
        }

        /// <summary>
        /// Returns exactly the written bytes, which Deserialize(byte[]) reads back as one
        /// container.
        /// </summary>
        public static byte[] SerializeToBytes(MarkerSearchSetFile instance) {
            using (var ms = new System.IO.MemoryStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
