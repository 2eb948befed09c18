/*
 * Models a named, shareable set that has a Guid identity, created and updated timestamps, an
 * optional VisualOperations blob and a list of SetRef references, and converts it to and from
 * protobuf, JSON for a JS client, and a database record. Two forms of identity are kept in step:
 * GUID (a Guid) and guid (its string form). update_guid fills the string before writing, and
 * update_GUID parses it after reading. Serialize and ToJson call BeforeSerialize, the protobuf
 * Deserialize paths call AfterDeserialize, and FromJson and FromDbAppearSet call update_GUID
 * directly. In JSON, the refs and visual operations travel as base64 of their protobuf bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using LitJson;
using vim;

namespace vim
{
    public partial class AppearSet
    {

        /// <summary>
        /// Stored as its int value in protobuf field 5 and in the db record. JSON "visibility" maps
        /// Everyone to 1 and every other value to 0.
        /// </summary>
        public enum ShareEnum
        {
            Personal = 0,
            Everyone = 1,
        }

        /// <summary>
        /// Protobuf message whose only known field is repeated field 1, which holds
        /// length-delimited SetRef entries.
        /// </summary>
        public class Refs
        {
            public List<SearchProto.SetRef> items { get; set; }

            public static Refs Deserialize(Stream stream)
            {
                var instance = new Refs();
                Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Expects a varint byte-count prefix in front of the message body.
            /// </summary>
            public static Refs DeserializeLengthDelimited(Stream stream)
            {
                var instance = new Refs();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// The caller supplies the body length, so no prefix is read.
            /// </summary>
            public static Refs DeserializeLength(Stream stream, int length)
            {
                var instance = new Refs();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static Refs Deserialize(byte[] buffer)
            {
                var instance = new Refs();
                using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance);
                return instance;
            }

            public static Refs Deserialize(byte[] buffer, Refs instance)
            {
                using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Reads fields until ReadByte returns -1, so the whole rest of the stream is one
            /// message. An existing items list is kept, so reading into a used instance appends to
            /// it.
            /// </summary>
            public static Refs Deserialize(Stream stream, Refs instance)
            {
                if (instance.items == null) instance.items = new List<SearchProto.SetRef>();
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) break;
                    readField(stream, keyByte, instance);
                }
                return instance;
            }

            public static Refs DeserializeLengthDelimited(Stream stream, Refs instance)
            {
                if (instance.items == null) instance.items = new List<SearchProto.SetRef>();
                // The limit is measured from after the prefix. Example: the prefix 12 is read as
                // one byte at position 5, so Position is 6 and limit is 18.
                long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
                return readUntil(stream, limit, instance);
            }

            public static Refs DeserializeLength(Stream stream, int length, Refs instance)
            {
                if (instance.items == null) instance.items = new List<SearchProto.SetRef>();
                long limit = stream.Position + length;
                return readUntil(stream, limit, instance);
            }

            private static Refs readUntil(Stream stream, long limit, Refs instance)
            {
                // Hitting end of stream before the limit throws EndOfStreamException. A field that
                // runs past the limit leaves Position beyond it and triggers the check after the
                // loop.
                while (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1) throw new EndOfStreamException();
                    readField(stream, keyByte, instance);
                }
                if (stream.Position != limit) throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            private static void readField(Stream stream, int keyByte, Refs instance)
            {
                // 10 is (1 << 3) | 2, meaning field 1 with a length-delimited wire type. Each
                // occurrence appends one SetRef.
                if (keyByte == 10)
                {
                    instance.items.Add(SearchProto.SetRef.DeserializeLengthDelimited(stream));
                    return;
                }
                // Any other key is decoded in full, since it may be a multi-byte varint, and its
                // value is skipped, so unknown fields are ignored. Field number 0 is not valid
                // protobuf.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }

            public static void Serialize(Stream stream, Refs instance)
            {
                // A null list writes nothing, as does an empty one. Reading those zero bytes back
                // gives an empty list, not null.
                if (instance.items == null) return;
                foreach (var item in instance.items)
                {
                    stream.WriteByte(10);
                    // Each SetRef goes into a temporary buffer first so its length can be written
                    // as the prefix. GetBuffer may be longer than Length, so only len bytes are
                    // copied.
                    using (var ms = new MemoryStream())
                    {
                        SearchProto.SetRef.Serialize(ms, item);
                        var len = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, len);
                        stream.Write(ms.GetBuffer(), 0, (int)len);
                    }
                }
            }

            public static byte[] SerializeToBytes(Refs instance)
            {
                using (var ms = new MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Both null counts as equal. Items are compared by index, so order matters, and a null
            /// item matches only a null item at the same index.
            /// </summary>
            public static bool IsEquals(Refs r0, Refs r1)
            {
                if (r0 == null || r1 == null) return r0 == null && r1 == null;
                // A null list and an empty list compare as different here, although they serialize
                // identically.
                if (r0.items == null || r1.items == null) return r0.items == null && r1.items == null;
                if (r0.items.Count != r1.items.Count) return false;
                for (var q = 0; q < r0.items.Count; q++)
                {
                    var i0 = r0.items[q];
                    var i1 = r1.items[q];
                    if (i0 == null && i1 == null) continue;
                    if (i0 == null || i1 == null) return false;
                    if (!SearchProto.SetRef.IsEquals(i0, i1)) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Set only by RefreshLinkFoundStatus. It is not included in the protobuf, JSON or db
        /// forms.
        /// </summary>
        public ralveto.Project.Props5.Search.LinkFoundStatusEnum LinkFoundStatus { get; internal set; }
        public Guid GUID { get; internal set; }
        public DateTime Created { get { return created; } }
        public DateTime Updated { get { return updated; } }
        /// <summary>
        /// The setter uses an ordinal compare, so only a real change calls updateTime. Assigning
        /// the same name leaves Updated as it is.
        /// </summary>
        public string Name { get { return name; } set { if (!string.Equals(name, value)) { name = value; updateTime(); } } }

        /// <summary>
        /// Example: with LocalClockOffset set to -2.5, updated becomes the current UTC time minus
        /// 2.5 seconds.
        /// </summary>
        internal void updateTime()
        {
            updated = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
        }

        /// <summary>
        /// Calls update_guid so the string guid matches the new GUID.
        /// </summary>
        internal void AssignNewGuid()
        {
            GUID = Guid.NewGuid();
            update_guid();
        }

        /// <summary>
        /// Name is assigned while name is still null. A non-null name therefore sets updated, and
        /// created copies it so both are equal. A null name leaves both at DateTime.MinValue.
        /// </summary>
        public AppearSet(string name)
        {
            GUID = Guid.NewGuid();
            update_guid();
            Name = name;
            created = updated;
        }

        /// <summary>
        /// Starts from Ok and checks the refs in order, stopping at the first non-Ok status, which
        /// becomes the result. Null entries are skipped. A null or empty list gives Ok. The return
        /// value is true only when the status differs from the previous one.
        /// </summary>
        internal bool RefreshLinkFoundStatus(vim.MarkerAPI api)
        {
            ralveto.Project.Props5.Search.LinkFoundStatusEnum old = LinkFoundStatus;
            ralveto.Project.Props5.Search.LinkFoundStatusEnum newStat = ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok;
            if (refs?.items != null)
            {
                foreach (var sr in refs.items)
                {
                    if (sr != null) newStat = api.SearchSets.GetLinkFoundStatus(new ralveto.Project.Props5.Search.SetRef(sr));
                    if (newStat != ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok) break;
                }
            }
            LinkFoundStatus = newStat;
            return newStat != old;
        }

        /// <summary>
        /// Both arguments must be non-null, because they are dereferenced directly.
        /// visual_operations and LinkFoundStatus are not compared. Names use an ordinal compare,
        /// and refs are compared item by item.
        /// </summary>
        internal static bool headerIsEquals(AppearSet p0, AppearSet p1, bool check_share = true)
        {
            if (p0.GUID != p1.GUID) return false;
            if (check_share) if (p0.share != p1.share) return false;       // for copy between users do not compare 
            if (p0.Created != p1.Created) return false;
            if (p0.Updated != p1.Updated) return false;
            if (!string.Equals(p0.name, p1.name)) return false;
            if (!AppearSet.Refs.IsEquals(p0.refs, p1.refs)) return false;
            return true;
        }

        /// <summary>
        /// Copies everything except GUID and LinkFoundStatus. visual_operations and refs are
        /// assigned by reference, so both objects then share the same instances, and changing one
        /// changes the other.
        /// </summary>
        internal void set(AppearSet other)
        {
            created = other.created;
            updated = other.updated;
            name = other.name;
            share = other.share;
            visual_operations = other.visual_operations;
            refs = other.refs;
        }

        /// <summary>
        /// Used by the deserializers and FromJson. GUID stays Guid.Empty and the times stay at
        /// MinValue until they are filled in.
        /// </summary>
        internal AppearSet() { }
    }
}

namespace vim /*Json & Db*/
{
    public partial class AppearSet
    {
        /// <summary>
        /// Guid.Empty maps to null, which makes Serialize leave out protobuf field 1.
        /// </summary>
        public void update_guid()
        {
            if (GUID != Guid.Empty) guid = GUID.ToString();
            else guid = null;
        }

        /// <summary>
        /// A null, empty or unparseable string gives Guid.Empty instead of throwing.
        /// </summary>
        public void update_GUID()
        {
            if (string.IsNullOrEmpty(guid)) { GUID = Guid.Empty; return; }
            try { GUID = new Guid(guid); } catch { GUID = Guid.Empty; }
        }

        public void BeforeSerialize()
        {
            update_guid();
        }

        public void AfterDeserialize()
        {
            update_GUID();
        }

        //Json для js клиента - json формат отличается(другие типы)
        public void ToJson(LitJson.JsonWriter w) /*js ext*/
        {
            // Refreshes guid from GUID, so the "uuid" written below reflects GUID.
            BeforeSerialize();

            w.WriteObjectStart();

            w.WritePropertyName("uuid"); w.Write(guid);
            // When name is null, the object holds only "uuid".
            if (name != null)
            {
                w.WritePropertyName("created"); SMarker.toJson(created, w);
                w.WritePropertyName("updated"); SMarker.toJson(updated, w);

                w.WritePropertyName("title"); w.Write(name);
                w.WritePropertyName("visibility"); w.Write(share == ShareEnum.Everyone ? 1 : 0);

                if (this.visual_operations != null)
                {
                    // When file_name is set, storage is nulled during encoding so those bytes are
                    // not embedded, and it is restored afterwards.
                    var bytes = this.visual_operations.storage;
                    if (!string.IsNullOrEmpty(this.visual_operations.file_name)) this.visual_operations.storage = null;
                    
                    w.WritePropertyName("visualOperations"); w.Write(Convert.ToBase64String(SMarker.VisualOperations.SerializeToBytes(this.visual_operations)));

                    this.visual_operations.storage = bytes;
                }

                if(this.refs != null)
                {
                    // FromJson reverses this by decoding the base64 and passing the bytes to
                    // Refs.Deserialize.
                    w.WritePropertyName("refs"); w.Write(Convert.ToBase64String(AppearSet.Refs.SerializeToBytes(this.refs)));
                }
            }

            w.WriteObjectEnd();
        }

        public static void ListToJson(List<AppearSet> list, LitJson.JsonWriter w) /*js ext*/
        {
            w.WriteArrayStart();
            // Null entries are skipped, so the array can be shorter than the list.
            foreach (var shSet in list)  if (shSet != null) shSet.ToJson(w);
            w.WriteArrayEnd();
        }

        public static string ListToJson(List<AppearSet> list)
        {
            var w = new LitJson.JsonWriter();
            ListToJson(list, w);
            return w.ToString();
        }

        /// <summary>
        /// Missing fields keep their defaults. A date that fails to parse is ignored silently. A
        /// bad visualOperations or refs blob is logged and left null.
        /// </summary>
        public static AppearSet FromJson(LitJson.JsonData json) /*JS ext*/
        {
            var searchSet = new AppearSet();
            string sValue;

            //UUID
            if (json.TryGetValue("uuid", out sValue)) searchSet.guid = sValue;
            searchSet.update_GUID();

            if (json.TryGetValue("created", out sValue))
            {
                try
                {
                    searchSet.created = DateTime.Parse(sValue, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    // A date equal to SMarker.dateZero is stored as DateTime.MinValue.
                    if (searchSet.created == SMarker.dateZero) searchSet.created = DateTime.MinValue; //02-11-2020 Если дата равна null в json
                }
                catch { }
            }

            if (json.TryGetValue("updated", out sValue))
            {
                try
                {
                    searchSet.updated = DateTime.Parse(sValue, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    if (searchSet.updated == SMarker.dateZero) searchSet.updated = DateTime.MinValue;
                }
                catch { }
            }

            if (json.TryGetValue("title", out sValue)) searchSet.name = sValue;
            int iValue;
            // Only 1 gives Everyone. Any other integer gives Personal.
            if (json.TryGetValue("visibility", out iValue)) searchSet.share = (ShareEnum)(iValue == 1 ? 1 : 0);

            if (json.TryGetValue("visualOperations", out sValue) && !string.IsNullOrEmpty(sValue))
            {
                try {
                    searchSet.visual_operations = SMarker.VisualOperations.Deserialize(Convert.FromBase64String(sValue));
                } catch (Exception ex) { amazon.lib.Log.Write("Error parsing AppearSet.visual_operations : {0}", ex.Message); }
            }

            if (json.TryGetValue("refs", out sValue) && !string.IsNullOrEmpty(sValue))
            {
                try
                {
                    searchSet.refs = Refs.Deserialize(Convert.FromBase64String(sValue));
                }
                catch (Exception ex) { amazon.lib.Log.Write("Error parsing AppearSet.refs : {0}", ex.Message); }
            }
            return searchSet;
        }


        /// <summary>
        /// Returns null for input that is not an array. Each element is either a plain set or a
        /// wrapper with "data" and "result". A wrapper with result 0 is parsed. A nonzero result
        /// sets exist_errors and is skipped. A wrapper without "result" is skipped silently.
        /// </summary>
        public static List<AppearSet> ListFromJson(LitJson.JsonData json, out bool exist_errors)
        {
            exist_errors = false;
            if (!json.IsArray) return null;

            try
            {
                var count = json.Count;
                var res = new List<AppearSet>(count);
                for (var q = 0; q < count; q++)
                {
                    var el = json[q];
                    
                    LitJson.JsonData el_data;
                    if (el.IsObject && el.TryGetValue("data", out el_data))
                    {
                        int iErr;
                        if (el.TryGetValue("result", out iErr))
                        {
                            if (iErr == 0)
                            {
                                res.Add(FromJson(el_data));
                            }
                            else
                            {
                                exist_errors = true;
                            }
                        }
                    }
                    else res.Add(FromJson(el));
                }
                return res;
            }
            catch (Exception ex)
            {
                // Any exception discards the items parsed so far. exist_errors may already have
                // been set to true.
                amazon.lib.Log.Write("Error parsing AppearSets : {0}", ex.Message);
                return null;
            }

        }

        /// <summary>
        /// Does not check that the parsed value is an array. Any parse or access exception is
        /// logged and makes the method return null.
        /// </summary>
        public static List<AppearSet> ListFromJsonString(string sJsonPresets)
        {
            try
            {
                var json = LitJson.JsonMapper.ToObject(sJsonPresets);
                var count = json.Count;
                var res = new List<AppearSet>(count);
                for (var q = 0; q < count; q++)
                {
                    var el = json[q];
                    res.Add(FromJson(el));
                }

                return res;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Error parsing AppearSets : {0}", ex.Message);
                return null;
            }
        }



        /// <summary>
        /// Reads only the header fields and refs, leaving visual_operations null. GUID is rebuilt
        /// from the stored string by update_GUID.
        /// </summary>
        internal static AppearSet FromDbAppearSet(MarkerAPI.Cache.dbAppearSet db)
        {
            var r = new AppearSet()
            {
                guid = db.guid,
                created = db.created,
                updated = db.updated,

                share = (AppearSet.ShareEnum)db.share,
                name = db.name,
                refs = db.refs != null ? AppearSet.Refs.Deserialize(db.refs) : null
            };

            r.update_GUID();
            return r;
        }

        /// <summary>
        /// Writes the guid string as it is, without calling update_guid, so the caller must keep it
        /// in step with GUID. visual_operations is not copied, matching FromDbAppearSet.
        /// </summary>
        internal void CopyTo(MarkerAPI.Cache.dbAppearSet db)
        {
            db.guid = guid;
            db.created = created;
            db.updated = updated;

            db.share = (int)share;
            db.name = name;
            db.refs = refs != null ? AppearSet.Refs.SerializeToBytes(refs) : null;
        }

        internal MarkerAPI.Cache.dbAppearSetBodyLog dbBodyLog; //хранилище для загрузки и отображения данных из dbAppearSetBodyLog

    }

}

namespace vim /*Proto*/
{
    public partial class AppearSet
    {
        /// <summary>
        /// These map to protobuf fields 1 to 7 in order: guid, created, updated, name, share,
        /// visual_operations, refs.
        /// </summary>
        public string guid { get; set; }
        public DateTime created { get; set; }
        public DateTime updated { get; set; }
        public string name { get; set; }
        public ShareEnum share { get; set; }
        public SMarker.VisualOperations visual_operations { get; set; }
        public Refs refs { get; set; }

        public static AppearSet Deserialize(Stream stream)
        {
            var instance = new AppearSet();
            Deserialize(stream, instance);
            return instance;
        }

        public static AppearSet DeserializeLengthDelimited(Stream stream)
        {
            var instance = new AppearSet();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static AppearSet DeserializeLength(Stream stream, int length)
        {
            var instance = new AppearSet();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static AppearSet Deserialize(byte[] buffer)
        {
            var instance = new AppearSet();
            using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance);
            return instance;
        }

        public static AppearSet Deserialize(byte[] buffer, AppearSet instance)
        {
            using (var ms = new MemoryStream(buffer)) Deserialize(ms, instance);
            return instance;
        }

        public static AppearSet Deserialize(Stream stream, AppearSet instance)
        {
            // share is reset so that a missing field 5 means Personal. The other properties are
            // not reset, so fields absent from the stream keep the instance's earlier values.
            instance.share = ShareEnum.Personal;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1) break;
                readField(stream, keyByte, instance);
            }
            // Rebuilds GUID from the guid string that was read.
            instance.AfterDeserialize();
            return instance;
        }

        public static AppearSet DeserializeLengthDelimited(Stream stream, AppearSet instance)
        {
            instance.share = ShareEnum.Personal;
            // The limit is the varint length plus the position after it, as in Refs.
            long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
            return readUntil(stream, limit, instance);
        }

        public static AppearSet DeserializeLength(Stream stream, int length, AppearSet instance)
        {
            instance.share = ShareEnum.Personal;
            long limit = stream.Position + length;
            return readUntil(stream, limit, instance);
        }

        private static AppearSet readUntil(Stream stream, long limit, AppearSet instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1) throw new EndOfStreamException();
                readField(stream, keyByte, instance);
            }
            // Throws when a field ran past the limit. AfterDeserialize runs only if the bounds
            // check passes.
            if (stream.Position != limit) throw new InvalidOperationException("Read past max limit");
            instance.AfterDeserialize();
            return instance;
        }

        private static void readField(Stream stream, int keyByte, AppearSet instance)
        {
            // Each key byte is (field << 3) | wire type. 10, 34, 50 and 58 are length-delimited
            // fields 1, 4, 6 and 7. 16, 24 and 40 are varint fields 2, 3 and 5.
            switch (keyByte)
            {
                case 10:
                    instance.guid = ProtocolParser.ReadString(stream);
                    break;
                case 16:
                    // Stored as raw Ticks. new DateTime(long) gives DateTimeKind.Unspecified, so
                    // any Kind the value had is lost.
                    instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                    break;
                case 24:
                    instance.updated = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                    break;
                case 34:
                    instance.name = ProtocolParser.ReadString(stream);
                    break;
                case 40:
                    // No range check is made, so an integer other than 0 or 1 becomes an enum
                    // value with no name.
                    instance.share = (ShareEnum)(int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 50:
                    // A repeated field 6 is merged into the existing object instead of replacing
                    // it.
                    if (instance.visual_operations == null) instance.visual_operations = SMarker.VisualOperations.DeserializeLengthDelimited(stream);
                    else SMarker.VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
                    break;
                case 58:
                    // A repeated field 7 is merged as well, so its SetRef items are appended to
                    // the existing list.
                    if (instance.refs == null) instance.refs = Refs.DeserializeLengthDelimited(stream);
                    else Refs.DeserializeLengthDelimited(stream, instance.refs);
                    break;
                default:
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(Stream stream, AppearSet instance)
        {
            // Overwrites guid from GUID. If GUID is Guid.Empty, field 1 is left out.
            instance.BeforeSerialize();

            if (instance.guid != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.guid));
            }

            // Both timestamps are always written, even at MinValue, where Ticks is 0.
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);

            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.updated.Ticks);

            if (instance.name != null)
            {
                stream.WriteByte(34);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }

            // share is always written, including the default Personal.
            stream.WriteByte(40);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.share);

            if (instance.visual_operations != null)
            {
                stream.WriteByte(50);
                // The nested message is buffered to get its length prefix. Only len bytes of
                // GetBuffer are copied.
                using (var ms = new MemoryStream())
                {
                    SMarker.VisualOperations.Serialize(ms, instance.visual_operations);
                    var len = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, len);
                    stream.Write(ms.GetBuffer(), 0, (int)len);
                }
            }

            if (instance.refs != null)
            {
                stream.WriteByte(58);
                using (var ms = new MemoryStream())
                {
                    Refs.Serialize(ms, instance.refs);
                    var len = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, len);
                    stream.Write(ms.GetBuffer(), 0, (int)len);
                }
            }
        }

        /// <summary>
        /// ToArray returns only the bytes that were written.
        /// </summary>
        public static byte[] SerializeToBytes(AppearSet instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
