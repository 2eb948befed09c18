/*
 * Models a named, shareable set of attribute descriptors and converts it to and from two wire
 * forms. One is protocol-buffer bytes built with the SilentOrbit ProtocolParser helpers. The other
 * is JSON through LitJson, where the attribute list travels as base64-encoded protobuf of
 * AttribList. Identity is held twice, as a System.Guid and as its string, and BeforeSerialize and
 * AfterDeserialize keep the two in step on every protobuf write and read. The nested Attrib and
 * AttribList types reuse the outer SkipField, WriteString and WriteAttrib helpers, so all three
 * share one tag layout and one rule for skipping unknown fields.
 */
#pragma warning disable CS1591, CS0612, NS1591, NS1570
using SilentOrbit.ProtocolBuffers;
using LitJson;

namespace vim
{
    public class FavoriteAttrib
    {
        /// <summary>
        /// Text form of GUID, written as protobuf field 1 and as JSON "uuid". Serialize and ToJson
        /// rebuild it from GUID first, so a value assigned here without a following update_GUID
        /// call is overwritten on the next write.
        /// </summary>
        public string guid { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Is Personal (0) when unset, both from the enum default and from PrepareForRead when
        /// field 3 is absent.
        /// </summary>
        public ShareEnum share { get; set; }
        /// <summary>
        /// Stays null after the internal constructor until a reader or FromJson fills it; the
        /// public constructor and PrepareForRead supply an empty list.
        /// </summary>
        public System.Collections.Generic.List<Attrib> Attribs { get; set; }

        public System.Guid GUID { get; internal set; } // System.Guid can't be used in proto declarations, so the string field above carries it

        /// <summary>
        /// Gives the object a fresh identity and refreshes the string copy at once, so both forms
        /// agree before any serialization.
        /// </summary>
        internal void AssignNewGuid()
        {
            this.GUID = System.Guid.NewGuid();
            this.update_guid();
        }

        /// <summary>
        /// Starts a new favorite with a random GUID, its string form and an empty attribute list;
        /// share stays Personal.
        /// </summary>
        public FavoriteAttrib(string name)
        {
            this.GUID = System.Guid.NewGuid();
            this.update_guid();
            this.Name = name;
            this.Attribs = new System.Collections.Generic.List<Attrib>();
        }

        /// <summary>
        /// Copies content but not identity: GUID and guid keep their values. Attribs becomes the
        /// same list instance as other's, not a copy, so later edits to either list show in both.
        /// </summary>
        internal void set(FavoriteAttrib other)
        {
            this.Name   = other.Name;
            this.share  = other.share;
            this.Attribs = other.Attribs;
        }

        /// <summary>
        /// Used by the readers and FromJson; GUID starts as Guid.Empty and Attribs as null until
        /// PrepareForRead or FromJson sets them.
        /// </summary>
        internal FavoriteAttrib() { }

        /// <summary>
        /// Guid.Empty maps to a null string, which makes WriteString leave field 1 out of the
        /// protobuf output entirely.
        /// </summary>
        public void update_guid()
        {
            if (this.GUID != System.Guid.Empty)
                this.guid = this.GUID.ToString();
            else
                this.guid = null;
        }

        /// <summary>
        /// Inverse of update_guid: a null, empty or unparsable string becomes Guid.Empty instead of
        /// throwing, so a malformed id yields an object with no identity.
        /// </summary>
        public void update_GUID()
        {
            if (string.IsNullOrEmpty(this.guid))
            {
                this.GUID = System.Guid.Empty;
            }
            else
            {
                try
                {
                    this.GUID = new System.Guid(this.guid);
                }
                catch
                {
                    this.GUID = System.Guid.Empty;
                };
            }
        }

        public void BeforeSerialize()
        {
            this.update_guid();
        }

        public void AfterDeserialize()
        {
            this.update_GUID();
        }

        #region protobuf
        /// <summary>
        /// Handles a tag no reader knows. ReadKey rebuilds the full key from the already-consumed
        /// first byte, field number 0 is rejected as corrupt data, and SkipKey consumes the payload
        /// according to the key's wire type.
        /// </summary>
        internal static void SkipField(System.IO.Stream stream, int firstByte)
        {
            var key = ProtocolParser.ReadKey((byte)firstByte, stream);
            if (key.Field == 0u)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        internal static void WriteString(System.IO.Stream stream, byte tag, string value)
        {
            // Null strings are left out, so a reader leaves that property at its prior value,
            // which is null for a freshly built instance.
            if (value == null) return;
            stream.WriteByte(tag);
            // WriteBytes puts the byte count before the UTF-8 bytes, the length-delimited layout
            // that ReadString reads back.
            ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(value));
        }

        internal static void WriteAttrib(System.IO.Stream stream, byte tag, Attrib item)
        {
            stream.WriteByte(tag);
            // The nested message goes into a scratch stream first because its length has to be
            // written before it.
            using (var ms = new System.IO.MemoryStream())
            {
                Attrib.Serialize(ms, item);
                var len = (uint)ms.Length;
                ProtocolParser.WriteUInt32(stream, len);
                // GetBuffer returns the backing array, which can be longer than the data written,
                // so only len bytes are copied.
                stream.Write(ms.GetBuffer(), 0, (int)len);
            }
        }

        static void PrepareForRead(FavoriteAttrib instance)
        {
            // Resets share so a message without field 3 gives Personal even when an existing
            // instance is reused; an existing Attribs list is kept and appended to.
            instance.share = ShareEnum.Personal;
            if (instance.Attribs == null) instance.Attribs = new System.Collections.Generic.List<Attrib>();
        }

        static void ReadField(System.IO.Stream stream, int key, FavoriteAttrib instance)
        {
            // Each case is the protobuf key byte, the field number shifted left three bits ORed
            // with the wire type. 10, 18 and 34 are fields 1, 2 and 4, length-delimited; 24 is
            // field 3 as a varint.
            switch (key)
            {
                case 10:
                    instance.guid = ProtocolParser.ReadString(stream);
                    break;
                case 18:
                    instance.Name = ProtocolParser.ReadString(stream);
                    break;
                case 24:
                    // The varint is narrowed to int before the enum cast, so a value other than 0
                    // or 1 is kept as an unnamed ShareEnum value.
                    instance.share = (ShareEnum)(int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 34:
                    // Field 4 repeats: each occurrence appends one Attrib read behind its own
                    // length prefix.
                    instance.Attribs.Add(Attrib.DeserializeLengthDelimited(stream));
                    break;
                default:
                    SkipField(stream, key);
                    break;
            }
        }

        /// <summary>
        /// Bounded read: stops when the position reaches limit. It throws EndOfStreamException if
        /// the stream ends first and InvalidOperationException if the last field ran past the
        /// limit. Example: with limit 20, a 5-byte field starting at position 18 ends at 23 and
        /// fails.
        /// </summary>
        static void ReadToLimit(System.IO.Stream stream, long limit, FavoriteAttrib instance)
        {
            while (stream.Position < limit)
            {
                int key = stream.ReadByte();
                if (key == -1) throw new System.IO.EndOfStreamException();
                ReadField(stream, key, instance);
            }
            if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
        }

        public static FavoriteAttrib Deserialize(System.IO.Stream stream)
        {
            var x = new FavoriteAttrib();
            Deserialize(stream, x);
            return x;
        }

        public static FavoriteAttrib DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var x = new FavoriteAttrib();
            DeserializeLengthDelimited(stream, x);
            return x;
        }

        public static FavoriteAttrib DeserializeLength(System.IO.Stream stream, int length)
        {
            var x = new FavoriteAttrib();
            DeserializeLength(stream, length, x);
            return x;
        }

        public static FavoriteAttrib Deserialize(byte[] buffer)
        {
            return Deserialize(buffer, new FavoriteAttrib());
        }

        public static FavoriteAttrib Deserialize(byte[] buffer, FavoriteAttrib instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize((System.IO.Stream)ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads fields until the stream is exhausted, so everything left in the stream counts as
        /// one message. AfterDeserialize then parses the guid string into GUID.
        /// </summary>
        public static FavoriteAttrib Deserialize(System.IO.Stream stream, FavoriteAttrib instance)
        {
            PrepareForRead(instance);
            int key;
            while ((key = stream.ReadByte()) != -1)
                ReadField(stream, key, instance);
            instance.AfterDeserialize();
            return instance;
        }

        public static FavoriteAttrib DeserializeLengthDelimited(System.IO.Stream stream, FavoriteAttrib instance)
        {
            PrepareForRead(instance);
            // The length prefix is made absolute by adding the position reached after reading it.
            // Example: a prefix of 12 that leaves the stream at position 3 gives limit 15.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            ReadToLimit(stream, limit, instance);
            instance.AfterDeserialize();
            return instance;
        }

        public static FavoriteAttrib DeserializeLength(System.IO.Stream stream, int length, FavoriteAttrib instance)
        {
            PrepareForRead(instance);
            // The caller supplies the byte count in place of a prefix.
            ReadToLimit(stream, stream.Position + length, instance);
            instance.AfterDeserialize();
            return instance;
        }

        /// <summary>
        /// BeforeSerialize runs first so field 1 reflects GUID. Fields go out in number order.
        /// Share is always written, even when Personal; a null guid, a null Name or a null Attribs
        /// list writes nothing.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, FavoriteAttrib instance)
        {
            instance.BeforeSerialize();
            WriteString(stream, 10, instance.guid);
            WriteString(stream, 18, instance.Name);
            stream.WriteByte(24);
            // Going through int and then ulong makes the wire value the enum's number, 0 or 1 for
            // the named members.
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.share);
            if (instance.Attribs != null)
                foreach (var item in instance.Attribs)
                    WriteAttrib(stream, 34, item);
        }

        public static byte[] SerializeToBytes(FavoriteAttrib instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion

        #region json
        /// <summary>
        /// Writes uuid always. The other properties appear only when Name is non-null, so a
        /// nameless favorite becomes an object that holds just its id.
        /// </summary>
        public void ToJson(LitJson.JsonWriter w)
        {
            this.BeforeSerialize();
            w.WriteObjectStart();
            w.WritePropertyName("uuid"); w.Write(this.guid);
            if (this.Name != null)
            {
                w.WritePropertyName("title"); w.Write(this.Name);
                // Visibility is numeric: 1 for Everyone and 0 for anything else, matching what
                // FromJson accepts.
                w.WritePropertyName("visibility"); w.Write(this.share == ShareEnum.Everyone ? 1 : 0);
                var x = new AttribList { Items = this.Attribs };
                // The attributes are not JSON objects but the protobuf bytes of an AttribList
                // wrapping this list, base64-encoded. A null or empty list serializes to zero
                // bytes and so to an empty string.
                w.WritePropertyName("attributes"); w.Write(System.Convert.ToBase64String(AttribList.SerializeToBytes(x)));
            }
            w.WriteObjectEnd();
        }
        public static void ListToJson(System.Collections.Generic.List<FavoriteAttrib> list, LitJson.JsonWriter w)
        {
            // Null entries are skipped, so the array can have fewer elements than the list.
            w.WriteArrayStart();
            foreach (var x in list)
                if (x != null)
                    x.ToJson(w);
            w.WriteArrayEnd();
        }
        public static string ListToJson(System.Collections.Generic.List<FavoriteAttrib> list)
        {
            var w = new LitJson.JsonWriter();
            ListToJson(list, w);
            return w.ToString();
        }

        /// <summary>
        /// Every property is optional. Missing keys leave a null guid, GUID as Guid.Empty, a null
        /// Name, Personal share and a null Attribs. update_GUID runs right after uuid is read, so
        /// GUID matches the string.
        /// </summary>
        public static FavoriteAttrib FromJson(LitJson.JsonData json)
        {
            var x = new FavoriteAttrib();
            string s;
            if (json.TryGetValue("uuid", out s)) x.guid = s;
            x.update_GUID();
            if (json.TryGetValue("title", out s)) x.Name = s;
            int i;
            // Only exactly 1 means Everyone; 0, 2 or any other integer gives Personal.
            if (json.TryGetValue("visibility", out i)) x.share = i == 1 ? ShareEnum.Everyone : ShareEnum.Personal;
            if (json.TryGetValue("attributes", out s))
                if (!string.IsNullOrEmpty(s))
                {
                    // Bad base64 or bad protobuf is logged and swallowed, leaving Attribs null, so
                    // one damaged entry does not abort a list parse.
                    try
                    {
                        var t = AttribList.Deserialize(System.Convert.FromBase64String(s));
                        x.Attribs = t.Items;
                    }
                    catch (System.Exception e)
                    {
                        amazon.lib.Log.Write("Error parsing FavoriteAttrib.Attribs : {0}", e.Message);
                    }
                }
            return x;
        }
        public static System.Collections.Generic.List<FavoriteAttrib> ListFromJson(LitJson.JsonData json)
        {
            // Returns null for non-array input, and also, after logging, when any element throws.
            if (!json.IsArray) return null;
            try
            {
                var len = json.Count;
                var list = new System.Collections.Generic.List<FavoriteAttrib>(len);
                for (int i = 0; i < len; ++i)
                {
                    var j = json[i];
                    LitJson.JsonData d;
                    // A wrapper object with a "data" member is kept only if it also has an integer
                    // "result" equal to 0, and then its data is parsed. Any other element is
                    // parsed directly. Example: [{"result":0,"data":{…}}, {"result":3,"data":{…}}]
                    // yields one favorite.
                    if (j.IsObject && j.TryGetValue("data", out d))
                    {
                        int res;
                        if (j.TryGetValue("result", out res))
                        {
                            if (res == 0) list.Add(FromJson(d));
                        }
                    }
                    else list.Add(FromJson(j));
                }
                return list;
            }
            catch (System.Exception ex)
            {
                amazon.lib.Log.Write("Error parsing FavoriteAttribs : {0}", ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Parses raw text without the wrapper handling: every element goes straight to FromJson.
        /// Any parse or indexing failure is logged and returns null.
        /// </summary>
        public static System.Collections.Generic.List<FavoriteAttrib> ListFromJsonString(string sJsonPresets)
        {
            try
            {
                var json = LitJson.JsonMapper.ToObject(sJsonPresets);
                var len = json.Count;
                var list = new System.Collections.Generic.List<FavoriteAttrib>(len);
                for (int i = 0; i < len; ++i)
                {
                    var j = json[i];
                    list.Add(FromJson(j));
                }
                return list;
            }
            catch (System.Exception ex)
            {
                amazon.lib.Log.Write("Error parsing FavoriteAttribs : {0}", ex.Message);
                return null;
            }
        }
        #endregion

        /// <summary>
        /// One attribute descriptor inside a favorite. On the wire its four strings are fields 1 to
        /// 4 and value_type is varint field 5.
        /// </summary>
        public class Attrib
        {
            public string category_name { get; set; }
            public string category_display_name { get; set; }
            public string name { get; set; }
            public string display_name { get; set; }
            public int value_type { get; set; }

            /// <summary>
            /// Same key-byte scheme as the outer reader: 26 is field 3, length-delimited, and 40 is
            /// field 5 as a varint. Unknown keys go to the outer SkipField.
            /// </summary>
            static void ReadField(System.IO.Stream stream, int key, Attrib instance)
            {
                switch (key)
                {
                    case 10:
                        instance.category_name = ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.category_display_name = ProtocolParser.ReadString(stream);
                        break;
                    case 26:
                        instance.name = ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        instance.display_name = ProtocolParser.ReadString(stream);
                        break;
                    case 40:
                        // Truncating the 64-bit varint back to int restores negative values that
                        // Serialize wrote.
                        instance.value_type = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        SkipField(stream, key);
                        break;
                }
            }

            static void ReadToLimit(System.IO.Stream stream, long limit, Attrib instance)
            {
                while (stream.Position < limit)
                {
                    int key = stream.ReadByte();
                    if (key == -1) throw new System.IO.EndOfStreamException();
                    ReadField(stream, key, instance);
                }
                if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
            }

            public static Attrib Deserialize(System.IO.Stream stream)
            {
                var x = new Attrib();
                Deserialize(stream, x);
                return x;
            }

            public static Attrib DeserializeLengthDelimited(System.IO.Stream stream)
            {
                var x = new Attrib();
                DeserializeLengthDelimited(stream, x);
                return x;
            }

            public static Attrib DeserializeLength(System.IO.Stream stream, int length)
            {
                var x = new Attrib();
                DeserializeLength(stream, length, x);
                return x;
            }

            public static Attrib Deserialize(byte[] buffer)
            {
                return Deserialize(buffer, new Attrib());
            }

            public static Attrib Deserialize(byte[] buffer, Attrib instance)
            {
                using (var ms = new System.IO.MemoryStream(buffer))
                    Deserialize((System.IO.Stream)ms, instance);
                return instance;
            }

            /// <summary>
            /// There is no prepare or after-read step here, since Attrib holds no list and no
            /// derived field.
            /// </summary>
            public static Attrib Deserialize(System.IO.Stream stream, Attrib instance)
            {
                int key;
                while ((key = stream.ReadByte()) != -1)
                    ReadField(stream, key, instance);
                return instance;
            }

            public static Attrib DeserializeLengthDelimited(System.IO.Stream stream, Attrib instance)
            {
                long limit = ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                ReadToLimit(stream, limit, instance);
                return instance;
            }

            public static Attrib DeserializeLength(System.IO.Stream stream, int length, Attrib instance)
            {
                ReadToLimit(stream, stream.Position + length, instance);
                return instance;
            }

            public static void Serialize(System.IO.Stream stream, Attrib instance)
            {
                WriteString(stream, 10, instance.category_name);
                WriteString(stream, 18, instance.category_display_name);
                WriteString(stream, 26, instance.name);
                WriteString(stream, 34, instance.display_name);
                stream.WriteByte(40);
                // A negative value_type sign-extends in the ulong cast. For example, -1 is written
                // as the ten-byte varint of 0xFFFFFFFFFFFFFFFF and comes back as -1 through the
                // truncating cast in ReadField.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.value_type);
            }

            public static byte[] SerializeToBytes(Attrib instance)
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Copies the five fields from an AttribBase; Get builds the reverse copy, so a round
            /// trip keeps all five values.
            /// </summary>
            public void Set(ralveto.db.AttribBase attrib)
            {
                this.category_name          = attrib.category_name;
                this.category_display_name  = attrib.category_display_name;
                this.name           = attrib.name;
                this.display_name   = attrib.display_name;
                this.value_type     = attrib.value_type;
            }

            public ralveto.db.AttribBase Get()
            {
                return new ralveto.db.AttribBase
                {
                    category_name           = this.category_name,
                    category_display_name   = this.category_display_name,
                    name                    = this.name,
                    display_name            = this.display_name,
                    value_type              = this.value_type
                };
            }

            public Attrib(ralveto.db.AttribBase attrib)
            {
                this.Set(attrib);
            }

            internal Attrib() { }
        }

        /// <summary>
        /// Wrapper message whose only field is field 1, a repeated Attrib. FavoriteAttrib's JSON
        /// methods use it to pack the attribute list into one base64 string.
        /// </summary>
        public class AttribList
        {
            public System.Collections.Generic.List<Attrib> Items { get; set; }

            static void PrepareForRead(AttribList instance)
            {
                if (instance.Items == null) instance.Items = new System.Collections.Generic.List<Attrib>();
            }

            static void ReadField(System.IO.Stream stream, int key, AttribList instance)
            {
                // Tag 10 is field 1, length-delimited; each occurrence adds one element in stream
                // order.
                if (key == 10)
                    instance.Items.Add(Attrib.DeserializeLengthDelimited(stream));
                else
                    SkipField(stream, key);
            }

            static void ReadToLimit(System.IO.Stream stream, long limit, AttribList instance)
            {
                while (stream.Position < limit)
                {
                    int key = stream.ReadByte();
                    if (key == -1) throw new System.IO.EndOfStreamException();
                    ReadField(stream, key, instance);
                }
                if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
            }

            public static AttribList Deserialize(System.IO.Stream stream)
            {
                var x = new AttribList();
                Deserialize(stream, x);
                return x;
            }

            public static AttribList DeserializeLengthDelimited(System.IO.Stream stream)
            {
                var x = new AttribList();
                DeserializeLengthDelimited(stream, x);
                return x;
            }

            public static AttribList DeserializeLength(System.IO.Stream stream, int length)
            {
                var x = new AttribList();
                DeserializeLength(stream, length, x);
                return x;
            }

            public static AttribList Deserialize(byte[] buffer)
            {
                return Deserialize(buffer, new AttribList());
            }

            public static AttribList Deserialize(byte[] buffer, AttribList instance)
            {
                using (var ms = new System.IO.MemoryStream(buffer))
                    Deserialize((System.IO.Stream)ms, instance);
                return instance;
            }

            /// <summary>
            /// An empty stream yields an empty, non-null Items list because PrepareForRead runs
            /// first.
            /// </summary>
            public static AttribList Deserialize(System.IO.Stream stream, AttribList instance)
            {
                PrepareForRead(instance);
                int key;
                while ((key = stream.ReadByte()) != -1)
                    ReadField(stream, key, instance);
                return instance;
            }

            public static AttribList DeserializeLengthDelimited(System.IO.Stream stream, AttribList instance)
            {
                PrepareForRead(instance);
                long limit = ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                ReadToLimit(stream, limit, instance);
                return instance;
            }

            public static AttribList DeserializeLength(System.IO.Stream stream, int length, AttribList instance)
            {
                PrepareForRead(instance);
                ReadToLimit(stream, stream.Position + length, instance);
                return instance;
            }

            public static void Serialize(System.IO.Stream stream, AttribList instance)
            {
                // A null or empty Items writes no bytes at all.
                if (instance.Items != null)
                    foreach (var item in instance.Items)
                        WriteAttrib(stream, 10, item);
            }

            public static byte[] SerializeToBytes(AttribList instance)
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }

            public AttribList() { }
        }

        /// <summary>
        /// These numbers are what field 3 carries, and JSON visibility uses the same 0 and 1.
        /// </summary>
        public enum ShareEnum
        {
            Personal    = 0,
            Everyone    = 1
        }
    }
}
#pragma warning restore CS1591, CS0612, NS1591, NS1570
