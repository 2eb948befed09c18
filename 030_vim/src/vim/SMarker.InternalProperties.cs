/*
 * Reads and writes protocol-buffer wire data for marker comments, their key/value property bags
 * and their markups, using ProtocolParser for varints, strings and keys. Each reader loops over
 * keys: keys that fit in one byte are matched directly, and any other key is decoded with
 * ProtocolParser.ReadKey and then matched by field number or skipped. Nested messages are read
 * through length-prefixed calls that stop at the declared length. Readers merge into the instance
 * they are given, so lists grow and existing sub-objects are updated rather than replaced.
 * InternalProperties stores strings as UTF-8 and Guids as their 16 raw bytes under string keys,
 * and Markup reconciles two stored type fields behind one type property.
 */
namespace vim {
  using System;
  using System.Collections.Generic;
  using SilentOrbit.ProtocolBuffers;
  using IO = System.IO;
  
  public partial class SMarker {
    
    public partial class Comment {
      public string reporter { get; set; }
      
      /// <summary>
      /// Read from key 8 (field 1, varint); Deserialize resets it to CommentType.Text first, so a
      /// stream without field 1 yields Text.
      /// </summary>
      public CommentType type { get; set; }
      
      public string guid { get; set; }
      
      /// <summary>
      /// Decoded from key 32 (field 4, varint), and the number is used as a DateTime tick count.
      /// </summary>
      public DateTime created { get; set; }
      
      public string author { get; set; }
      
      public string text { get; set; }
      
      public string mime_type { get; set; }
      
      /// <summary>
      /// A field rather than a property because Deserialize passes it by ref to
      /// LinksStruct.DeserializeLengthDelimited, and C# cannot pass a property by ref.
      /// </summary>
      public LinksStruct links;
      
      public long size { get; set; }
      
      public string filename { get; set; }
      
      /// <summary>
      /// Deserialize has no key for GUID; only the string guid (key 26) is read, so GUID keeps
      /// whatever the instance already held.
      /// </summary>
      public System.Guid GUID;
      
      /// <summary>
      /// buffer_original and buffer_small come from keys 90 and 98 (fields 11 and 12,
      /// length-delimited) as raw byte arrays.
      /// </summary>
      public byte[] buffer_original { get; set; }
      
      public byte[] buffer_small { get; set; }
      
      /// <summary>
      /// data_original, data_small, data_path_original, db_id, errPermission and errTime are
      /// likewise not touched by Deserialize.
      /// </summary>
      public IO.Stream data_original;
      
      public IO.Stream data_small;
      
      public string data_path_original;
      
      public long db_id;
      
      public Marker.Field errPermission;
      
      public Marker.Field errTime;
      
      /// <summary>
      /// Reset to Field0.None at the start of Deserialize and set only from key 104 (field 13,
      /// varint).
      /// </summary>
      public Field0 differences0 { get; set; }
      
      public Diff prev_marker { get; set; }
      
      public Diff new_marker { get; set; }
      
      /// <summary>
      /// Field numbers from 16 up need a two-byte key (16 &lt;&lt; 3 = 128 does not fit in one
      /// varint byte), so id and the members after it are matched after ProtocolParser.ReadKey.
      /// </summary>
      public int id { get; set; }
      
      /// <summary>
      /// Deserialize creates this list only when it is null and otherwise appends to it, so
      /// decoding twice into one instance accumulates markups.
      /// </summary>
      public List<Markup> markups { get; set; }
      
      public string sub_markups { get; set; }
      
      public InternalProperties internal_properties { get; set; }
      
      public int sub_markups_type { get; set; }
      
      public Field1 differences1 { get; set; }
      
      public bool clash_sync { get; set; }
      
      public bool rclash_sync { get; set; }
      
      /// <summary>
      /// Reads into a new Comment until the stream ends; the message must occupy the rest of the
      /// stream.
      /// </summary>
      public static Comment Deserialize(IO.Stream stream) {
        Comment instance = new Comment();
        Deserialize(stream, instance);
        return instance;
      }
      
      /// <summary>
      /// Gives a new Comment to the overload that first reads a length prefix and stops at that
      /// length.
      /// </summary>
      public static Comment DeserializeLengthDelimited(IO.Stream stream) {
        Comment instance = new Comment();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
      
      /// <summary>
      /// Same as the length-prefixed form, but the caller supplies the byte count instead of it
      /// being read from the stream.
      /// </summary>
      public static Comment DeserializeLength(IO.Stream stream, int length) {
        Comment instance = new Comment();
        DeserializeLength(stream, length, instance);
        return instance;
      }
      
      /// <summary>
      /// The MemoryStream ends where the array ends, so the whole buffer is taken as one message.
      /// </summary>
      public static Comment Deserialize(byte[] buffer) {
        Comment instance = new Comment();
        using (var ms = new IO.MemoryStream(buffer)) {
          Deserialize(ms, instance);
        }
        return instance;
      }
      
      /// <summary>
      /// Merges the buffer into the given instance and returns that same instance.
      /// </summary>
      public static Comment Deserialize(byte[] buffer, Comment instance) {
        using (var ms = new IO.MemoryStream(buffer)) {
          Deserialize(ms, instance);
        }
        return instance;
      }
      
      /// <summary>
      /// Loops until ReadByte returns -1; there is no length bound here, so everything left in the
      /// stream is treated as this message.
      /// </summary>
      public static Comment Deserialize(IO.Stream stream, Comment instance) 
      {
        // Defaults are restored before reading so a field absent from the stream does not keep a
        // value from an earlier decode; markups is kept and appended to instead.
        instance.type = CommentType.Text;
        instance.differences0 = Field0.None;
        if (instance.markups == null) {
          instance.markups = new List<Markup>();
        }
        instance.differences1 = Field1.None;
        while (true)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1) {
            break;
          }
          // A one-byte key equals field << 3 | wire type; for example 114 is field 14 with wire
          // type 2 and 104 is field 13 with wire type 0.
          switch (keyByte) {
            
            case 8:
              instance.type = (CommentType)(int) ProtocolParser.ReadUInt64(stream);
              continue;
            case 18:
              instance.reporter = ProtocolParser.ReadString(stream);
              continue;
            case 26:
              instance.guid = ProtocolParser.ReadString(stream);
              continue;
            case 32:
              // The varint becomes DateTime ticks; a value outside DateTime's tick range makes the
              // constructor throw.
              instance.created = new DateTime((long) ProtocolParser.ReadUInt64(stream));
              continue;
            case 42:
              instance.author = ProtocolParser.ReadString(stream);
              continue;
            case 50:
              instance.text = ProtocolParser.ReadString(stream);
              continue;
            case 58:
              instance.mime_type = ProtocolParser.ReadString(stream);
              continue;
            case 66:
              LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
              continue;
            case 72:
              instance.size = (long) ProtocolParser.ReadUInt64(stream);
              continue;
            case 82:
              instance.filename = ProtocolParser.ReadString(stream);
              continue;
            case 90:
              instance.buffer_original = ProtocolParser.ReadBytes(stream);
              continue;
            case 98:
              instance.buffer_small = ProtocolParser.ReadBytes(stream);
              continue;
            case 104:
              instance.differences0 = (Field0)(int) ProtocolParser.ReadUInt64(stream);
              continue;
            case 114:
              // A repeated field 14 merges into the existing Diff instead of replacing it; field
              // 15 below works the same way.
              if (instance.prev_marker == null) {
                instance.prev_marker = Diff.DeserializeLengthDelimited(stream);
              } else {
                Diff.DeserializeLengthDelimited(stream, instance.prev_marker);
              }
              continue;
            case 122:
              if (instance.new_marker == null) {
                instance.new_marker = Diff.DeserializeLengthDelimited(stream);
              } else {
                Diff.DeserializeLengthDelimited(stream, instance.new_marker);
              }
              continue;
            default:
              // ReadKey decodes the whole key starting from the byte already consumed, which is
              // how keys of two bytes or more are handled.
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              switch (key.Field) {
                // Field number 0 is not valid in protocol buffers, so it signals a corrupt or
                // misaligned stream.
                case 0:
                  throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                case 16:
                  if (key.WireType != Wire.Varint) {
                    break;
                  }
                  instance.id = (int) ProtocolParser.ReadUInt64(stream);
                  continue;
                case 17:
                  if (key.WireType != Wire.LengthDelimited) {
                    break;
                  }
                  // Each field 17 occurrence holds one length-delimited Markup, appended in stream
                  // order.
                  instance.markups.Add(Markup.DeserializeLengthDelimited(stream));
                  continue;
                case 18:
                  if (key.WireType != Wire.LengthDelimited) {
                    break;
                  }
                  instance.sub_markups = ProtocolParser.ReadString(stream);
                  continue;
                case 19:
                  if (key.WireType != Wire.LengthDelimited) {
                    break;
                  }
                  // As with the Diff fields, a repeated field 19 merges into the existing
                  // InternalProperties.
                  if (instance.internal_properties == null) {
                    instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
                  } else {
                    InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
                  }
                  continue;
                case 20:
                  if (key.WireType != Wire.Varint) {
                    break;
                  }
                  instance.sub_markups_type = (int) ProtocolParser.ReadUInt64(stream);
                  continue;
                case 21:
                  if (key.WireType != Wire.Varint) {
                    break;
                  }
                  instance.differences1 = (Field1)(int) ProtocolParser.ReadUInt64(stream);
                  continue;
                case 22:
                  if (key.WireType != Wire.Varint) {
                    break;
                  }
                  instance.clash_sync = ProtocolParser.ReadBool(stream);
                  continue;
                case 23:
                  if (key.WireType != Wire.Varint) {
                    break;
                  }
                  instance.rclash_sync = ProtocolParser.ReadBool(stream);
                  continue;
                default:
                  // Unknown field numbers are skipped according to their wire type, so data
                  // carrying extra fields still decodes.
                  ProtocolParser.SkipKey(stream, key);
                  break;
              }
              break;
          }
        }
        // Called only after the loop ends, so it sees the final value of every field read.
        instance.AfterDeserialize();
        return instance;
      }
    }
    
    
    /// <summary>
    /// A bag of string keys mapped to byte arrays, kept as a list in the order entries were added;
    /// lookups use the first entry whose key matches.
    /// </summary>
    public class InternalProperties {
      /// <summary>
      /// Key strings for set and tryGet; what is stored is the constant's value, which is not
      /// always the same text as its name.
      /// </summary>
      public const string BcfGuid = "BcfGuid";
      
      public const string BcfViewpointGuid = "BcfViewGuid";
      
      public const string Description = "desc";
      
      public const string Is360 = "Is360";
      
      public InternalProperties() {
      }
      
      /// <summary>
      /// Each entry is copied into a new KeyValue, so adding or removing entries on one instance
      /// leaves the other's list alone, but the value arrays are references and stay shared; a null
      /// source list leaves list null.
      /// </summary>
      public InternalProperties(InternalProperties other) {
        if (other.list != null) {
          list = new List<KeyValue>(other.list.Count);
          foreach(KeyValue entry1 in other.list)
            list.Add(new KeyValue() {key = entry1.key, value=entry1.value});
        }
      }
      
      /// <summary>
      /// Null means no entries; set turns a list emptied by removal back into null.
      /// </summary>
      public List<KeyValue> list { get; set; }
      
      public static InternalProperties Deserialize(IO.Stream stream) {
        InternalProperties instance = new InternalProperties();
        Deserialize(stream, instance);
        return instance;
      }
      
      public static InternalProperties DeserializeLengthDelimited(IO.Stream stream) {
        InternalProperties instance = new InternalProperties();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
      
      public static InternalProperties DeserializeLength(IO.Stream stream, int length) {
        InternalProperties instance = new InternalProperties();
        DeserializeLength(stream, length, instance);
        return instance;
      }
      
      public static InternalProperties Deserialize(byte[] buffer) {
        InternalProperties instance = new InternalProperties();
        using (var ms = new IO.MemoryStream(buffer)) {
          Deserialize(ms, instance);
        }
        return instance;
      }
      
      public static InternalProperties Deserialize(byte[] buffer, InternalProperties instance) {
        using (var ms = new IO.MemoryStream(buffer)) {
          Deserialize(ms, instance);
        }
        return instance;
      }
      
      /// <summary>
      /// Reads to end of stream; each key 10 (field 1, length-delimited) appends one KeyValue, so
      /// existing entries stay and duplicate keys can accumulate.
      /// </summary>
      public static InternalProperties Deserialize(IO.Stream stream, InternalProperties instance) 
      {
        if (instance.list == null) {
          instance.list = new List<InternalProperties.KeyValue>();
        }
        while (true)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1) {
            break;
          }
          switch (keyByte) {
            
            case 10:
              instance.list.Add(KeyValue.DeserializeLengthDelimited(stream));
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              switch (key.Field) {
                case 0:
                  throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              break;
          }
        }
        return instance;
      }
      
      /// <summary>
      /// The uint32 prefix is read before Position is sampled; for example, a prefix of 5 with
      /// Position 20 after it gives limit 25, and the loop stops once Position reaches 25. The
      /// stream must support Position.
      /// </summary>
      public static InternalProperties DeserializeLengthDelimited(IO.Stream stream, InternalProperties instance) {
        if (instance.list == null) {
          instance.list = new List<InternalProperties.KeyValue>();
        }
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          // End of stream before the limit means the prefix declared more bytes than exist.
          if (keyByte == -1) {
            throw new global::System.IO.EndOfStreamException();
          }
          switch (keyByte) {
            
            case 10:
              instance.list.Add(KeyValue.DeserializeLengthDelimited(stream));
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              switch (key.Field) {
                case 0:
                  throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              break;
          }
        }
        // Position can only differ here if the last field read ran past the declared length.
        if (stream.Position != limit) {
          throw new global::System.InvalidOperationException("Read past max limit");
        }
        return instance;
      }
      
      /// <summary>
      /// No prefix is read: the limit is the current Position plus the caller's length.
      /// </summary>
      public static InternalProperties DeserializeLength(IO.Stream stream, int length, InternalProperties instance) {
        if (instance.list == null) {
          instance.list = new List<InternalProperties.KeyValue>();
        }
        long limit = stream.Position + length;
        while (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1) {
            throw new global::System.IO.EndOfStreamException();
          }
          switch (keyByte) {
            
            case 10:
              instance.list.Add(KeyValue.DeserializeLengthDelimited(stream));
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              switch (key.Field) {
                case 0:
                  throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              break;
          }
        }
        if (stream.Position != limit) {
          throw new global::System.InvalidOperationException("Read past max limit");
        }
        return instance;
      }
      
      /// <summary>
      /// Each entry is written as key 10, then its byte length, then its bytes; the entry is
      /// serialized to a temporary MemoryStream first because its length must come before its
      /// content. A null or empty list writes nothing.
      /// </summary>
      public static void Serialize(IO.Stream stream, InternalProperties instance) {
        if (instance.list != null) {
          foreach(KeyValue entry in instance.list)
          {
            stream.WriteByte(10);
            using (var ms = new global::System.IO.MemoryStream()) {
              KeyValue.Serialize(ms, entry);
              uint size = (uint) ms.Length;
              ProtocolParser.WriteUInt32(stream, size);
              // GetBuffer returns the internal array, which can be longer than the written data,
              // so only size bytes are copied.
              stream.Write(ms.GetBuffer(), 0, (int) size);
            }
          }
        }
      }
      
      /// <summary>
      /// ToArray returns a new array exactly as long as the written data.
      /// </summary>
      public static byte[] SerializeToBytes(InternalProperties instance) {
        using (var ms = new global::System.IO.MemoryStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
      
      /// <summary>
      /// A null string removes the key; any other string is stored as its UTF-8 bytes.
      /// </summary>
      public bool @set(string key, string value)
      {
        byte[] bytes = null;
        if (value != null)
          bytes = System.Text.Encoding.UTF8.GetBytes(value);
        return @set(key, bytes);
      }
      
      /// <summary>
      /// Stores the Guid's 16 bytes from ToByteArray; tryGet with a Guid out parameter turns them
      /// back into a Guid.
      /// </summary>
      public bool @set(string key, System.Guid value)
      {
        byte[] bytes = value.ToByteArray();
        return @set(key, bytes);
      }
      
      /// <summary>
      /// Returns true only when the list changes: an add, a replace with different bytes, or a
      /// removal. A null or empty key, identical bytes, or removing a missing key all return false.
      /// </summary>
      public bool @set(string key, byte[] value)
      {
        if (string.IsNullOrEmpty(key))
          return false;

        if (value != null)
        {
          if (list == null)
            list = new List<InternalProperties.KeyValue>();
          // Only the first entry with this key is looked at or replaced.
          KeyValue entry = list.Find(x => x.key == key);
          if (entry != null) 
          {
            // Byte-by-byte comparison, so storing equal content reports no change even when it is
            // a different array.
            if (IsEquals(value, entry.value))
              return false;
            entry.value = value;
          } else 
          {
            list.Add(new KeyValue(){key = key, value = value});
          }
          return true;
        }
        else
        {
          // A null value deletes the first entry with this key.
          if (list != null) 
          {
            int i = list.FindIndex(x => x.key == key);
            if (i >= 0) 
            {
              list.RemoveAt(i);
              // An emptied list becomes null so isEmpty reports true and Serialize writes no
              // entries.
              if (list.Count == 0)
                list = null;
              return true;
            }
          }
          return false;
        }
      }

      /// <summary>
      /// Decodes the stored bytes as UTF-8; if decoding throws, as it does for a null stored value,
      /// the method returns false with value null.
      /// </summary>
      public bool tryGet(string key, out string value)
      {
        value = null;
        byte[] bvalue;
        if (tryGet(key, out bvalue))
        {
          try
          {
            value = System.Text.Encoding.UTF8.GetString(bvalue);
            return true;
          }
          catch {}
        }
        return false;
      }

      /// <summary>
      /// new Guid(byte[]) needs exactly 16 bytes; any other length throws, which is caught and
      /// reported as false with Guid.Empty.
      /// </summary>
      public bool tryGet(string key, out System.Guid value)
      {
        value = System.Guid.Empty;
        byte[] bvalue;
        if (tryGet(key, out bvalue))
        {
          try
          {
            value = new System.Guid(bvalue);
            return true;
          }
          catch {}
        }
        return false;
      }

      /// <summary>
      /// Returns the stored array itself, so changes to it change the entry; a null or empty key or
      /// a null list returns false.
      /// </summary>
      public bool tryGet(string key, out byte[] value)
      {
        value = null;
        if (list == null || string.IsNullOrEmpty(key))
          return false;
        KeyValue entry = list.Find(x => x.key == key);
        if (entry == null)
          return false;
        value = entry.value;
        return true;
      }

      /// <summary>
      /// True only when list is null; a list left empty by Deserialize counts as not empty.
      /// </summary>
      public bool isEmpty() {
        return list == null;
      }

      /// <summary>
      /// Both arrays must be non-null; lengths are compared first, then each byte in order.
      /// </summary>
      public static bool IsEquals(byte[] a0, byte[] a1) {
        if (a0.Length != a1.Length)
          return false;
        for(int i=0; i<a0.Length; i++) {
          if (a0[i] != a1[i])
            return false;
        }
        return true;
      }

      /// <summary>
      /// Null instances, null lists and empty lists all count as equal to each other. Otherwise
      /// counts must match and each key in p0 must find, by first match in p1, an entry with equal
      /// bytes; entry order does not matter.
      /// </summary>
      public static bool isEquals(InternalProperties p0, InternalProperties p1)
      {
        if ((p0 == null || p0.list == null || p0.list.Count == 0) && (p1 == null || p1.list == null || p1.list.Count == 0))
          return true;
        if ((p0 == null || p0.list == null || p0.list.Count == 0) || (p1 == null || p1.list == null || p1.list.Count == 0))
          return false;
        if (p0.list.Count != p1.list.Count)
          return false;
        foreach(KeyValue entry0 in p0.list)
        {
          KeyValue entry1 = p1.list.Find(x=>x.key==entry0.key);
          if (entry1 == null)
            return false;
          if (!IsEquals(entry0.value, entry1.value))
            return false;
        }
        return true;
      }

      /// <summary>
      /// One entry: key is field 1 (key byte 10) as a string and value is field 2 (key byte 18) as
      /// raw bytes.
      /// </summary>
      public class KeyValue {
        public string key { get; set; }
        
        public byte[] value { get; set; }
        
        public static KeyValue Deserialize(IO.Stream stream) {
          KeyValue instance = new KeyValue();
          Deserialize(stream, instance);
          return instance;
        }
        
        public static KeyValue DeserializeLengthDelimited(IO.Stream stream) {
          KeyValue instance = new KeyValue();
          DeserializeLengthDelimited(stream, instance);
          return instance;
        }
        
        public static KeyValue DeserializeLength(IO.Stream stream, int length) {
          KeyValue instance = new KeyValue();
          DeserializeLength(stream, length, instance);
          return instance;
        }
        
        public static KeyValue Deserialize(byte[] buffer) {
          KeyValue instance = new KeyValue();
          using (var ms = new IO.MemoryStream(buffer)) {
            Deserialize(ms, instance);
          }
          return instance;
        }
        
        public static KeyValue Deserialize(byte[] buffer, KeyValue instance) {
          using (var ms = new IO.MemoryStream(buffer)) {
            Deserialize(ms, instance);
          }
          return instance;
        }
        
        /// <summary>
        /// Reads to end of stream; if a field occurs twice the later value overwrites the earlier,
        /// and a field absent from the stream leaves the member unchanged.
        /// </summary>
        public static KeyValue Deserialize(IO.Stream stream, KeyValue instance) 
        {
          while (true)
          {
            int keyByte = stream.ReadByte();
            if (keyByte == -1) {
              break;
            }
            switch (keyByte) {
              
              case 10:
                instance.key = ProtocolParser.ReadString(stream);
                continue;
              case 18:
                instance.value = ProtocolParser.ReadBytes(stream);
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                switch (key.Field) {
                  case 0:
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                ProtocolParser.SkipKey(stream, key);
                break;
            }
          }
          return instance;
        }
        
        /// <summary>
        /// Bounded by a uint32 length prefix in the same way as
        /// InternalProperties.DeserializeLengthDelimited, and it throws on early end of stream or
        /// on overrunning the limit.
        /// </summary>
        public static KeyValue DeserializeLengthDelimited(IO.Stream stream, KeyValue instance) {
          long limit = ProtocolParser.ReadUInt32(stream);
          limit += stream.Position;
          while (stream.Position < limit)
          {
            int keyByte = stream.ReadByte();
            if (keyByte == -1) {
              throw new global::System.IO.EndOfStreamException();
            }
            switch (keyByte) {
              
              case 10:
                instance.key = ProtocolParser.ReadString(stream);
                continue;
              case 18:
                instance.value = ProtocolParser.ReadBytes(stream);
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                switch (key.Field) {
                  case 0:
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                ProtocolParser.SkipKey(stream, key);
                break;
            }
          }
          if (stream.Position != limit) {
            throw new global::System.InvalidOperationException("Read past max limit");
          }
          return instance;
        }
        
        /// <summary>
        /// The caller gives the length; no prefix is read before the limit is computed.
        /// </summary>
        public static KeyValue DeserializeLength(IO.Stream stream, int length, KeyValue instance) {
          long limit = stream.Position + length;
          while (stream.Position < limit)
          {
            int keyByte = stream.ReadByte();
            if (keyByte == -1) {
              throw new global::System.IO.EndOfStreamException();
            }
            switch (keyByte) {
              
              case 10:
                instance.key = ProtocolParser.ReadString(stream);
                continue;
              case 18:
                instance.value = ProtocolParser.ReadBytes(stream);
                continue;
              default:
                Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
                switch (key.Field) {
                  case 0:
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                ProtocolParser.SkipKey(stream, key);
                break;
            }
          }
          if (stream.Position != limit) {
            throw new global::System.InvalidOperationException("Read past max limit");
          }
          return instance;
        }
        
        /// <summary>
        /// A null key or value is left out rather than written as empty; the key goes out as its
        /// UTF-8 bytes behind a length prefix.
        /// </summary>
        public static void Serialize(IO.Stream stream, KeyValue instance) {
          if (instance.key != null) {
            stream.WriteByte(10);
            ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.key));
          }
          if (instance.value != null) {
            stream.WriteByte(18);
            ProtocolParser.WriteBytes(stream, instance.value);
          }
        }
        
        public static byte[] SerializeToBytes(KeyValue instance) {
          using (var ms = new global::System.IO.MemoryStream()) {
            Serialize(ms, instance);
            return ms.ToArray();
          }
        }
      }
      
    }

    
    public partial class Markup {
      /// <summary>
      /// Reads until Position reaches the start plus length; type416 is reset to None first, points
      /// is appended to, and when a sub-object field repeats it is merged into the existing object.
      /// </summary>
      public static Markup DeserializeLength(IO.Stream stream, int length, Markup instance) {
        instance.type416 = MarkupType.None;
        if (instance.points == null) {
          instance.points = new List<Vector2>();
        }
        long limit = stream.Position + length;
        while (stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1) {
            throw new global::System.IO.EndOfStreamException();
          }
          switch (keyByte) {
            
            case 8:
              instance.type416 = (MarkupType)(int) ProtocolParser.ReadUInt64(stream);
              continue;
            case 18:
              if (instance.rect == null) {
                instance.rect = MarkupRect.DeserializeLengthDelimited(stream);
              } else {
                MarkupRect.DeserializeLengthDelimited(stream, instance.rect);
              }
              continue;
            case 26:
              if (instance.fill == null) {
                instance.fill = MarkupFill.DeserializeLengthDelimited(stream);
              } else {
                MarkupFill.DeserializeLengthDelimited(stream, instance.fill);
              }
              continue;
            case 34:
              if (instance.stroke == null) {
                instance.stroke = MarkupStroke.DeserializeLengthDelimited(stream);
              } else {
                MarkupStroke.DeserializeLengthDelimited(stream, instance.stroke);
              }
              continue;
            case 42:
              if (instance.text_data == null) {
                instance.text_data = MarkupText.DeserializeLengthDelimited(stream);
              } else {
                MarkupText.DeserializeLengthDelimited(stream, instance.text_data);
              }
              continue;
            case 50:
              if (instance.arrow == null) {
                instance.arrow = MarkupArrow.DeserializeLengthDelimited(stream);
              } else {
                MarkupArrow.DeserializeLengthDelimited(stream, instance.arrow);
              }
              continue;
            case 58:
              // Each key 58 (field 7) appends one Vector2, so points keep their stream order.
              instance.points.Add(Vector2.DeserializeLengthDelimited(stream));
              continue;
            // Key 64 is field 8 and key 72 is field 9, both varints.
            case 64:
              instance.calloutBorder = ProtocolParser.ReadBool(stream);
              continue;
            case 72:
              instance.type417 = (int) ProtocolParser.ReadUInt64(stream);
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              switch (key.Field) {
                case 0:
                  throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              break;
          }
        }
        if (stream.Position != limit) {
          throw new global::System.InvalidOperationException("Read past max limit");
        }
        return instance;
      }
      
      /// <summary>
      /// type416, calloutBorder and type417 are always written, even when they hold defaults; the
      /// sub-objects and points are written only when non-null.
      /// </summary>
      public static void Serialize(IO.Stream stream, Markup instance) {
        {
          stream.WriteByte(8);
          ProtocolParser.WriteUInt64(stream, (ulong) instance.type416);
        }
        {
          MarkupRect instanceValue = instance.rect;
          if (instanceValue != null) {
            stream.WriteByte(18);
            // The nested message goes to a temporary stream first so its byte length can be
            // written ahead of it; the blocks below follow the same pattern.
            using (var ms = new global::System.IO.MemoryStream()) {
              MarkupRect.Serialize(ms, instanceValue);
              uint size = (uint) ms.Length;
              ProtocolParser.WriteUInt32(stream, size);
              stream.Write(ms.GetBuffer(), 0, (int) size);
            }
          }
        }
        {
          MarkupFill instanceValue = instance.fill;
          if (instanceValue != null) {
            stream.WriteByte(26);
            using (var ms = new global::System.IO.MemoryStream()) {
              MarkupFill.Serialize(ms, instanceValue);
              uint size = (uint) ms.Length;
              ProtocolParser.WriteUInt32(stream, size);
              stream.Write(ms.GetBuffer(), 0, (int) size);
            }
          }
        }
        {
          MarkupStroke instanceValue = instance.stroke;
          if (instanceValue != null) {
            stream.WriteByte(34);
            using (var ms = new global::System.IO.MemoryStream()) {
              MarkupStroke.Serialize(ms, instanceValue);
              uint size = (uint) ms.Length;
              ProtocolParser.WriteUInt32(stream, size);
              stream.Write(ms.GetBuffer(), 0, (int) size);
            }
          }
        }
        {
          MarkupText instanceValue = instance.text_data;
          if (instanceValue != null) {
            stream.WriteByte(42);
            using (var ms = new global::System.IO.MemoryStream()) {
              MarkupText.Serialize(ms, instanceValue);
              uint size = (uint) ms.Length;
              ProtocolParser.WriteUInt32(stream, size);
              stream.Write(ms.GetBuffer(), 0, (int) size);
            }
          }
        }
        {
          MarkupArrow instanceValue = instance.arrow;
          if (instanceValue != null) {
            stream.WriteByte(50);
            using (var ms = new global::System.IO.MemoryStream()) {
              MarkupArrow.Serialize(ms, instanceValue);
              uint size = (uint) ms.Length;
              ProtocolParser.WriteUInt32(stream, size);
              stream.Write(ms.GetBuffer(), 0, (int) size);
            }
          }
        }
        {
          // Each point becomes its own field 7 entry, which the reader appends back in the same
          // order.
          if (instance.points != null) {
            foreach(Vector2 instanceValue in instance.points)
            {
              stream.WriteByte(58);
              using (var ms = new global::System.IO.MemoryStream()) {
                Vector2.Serialize(ms, instanceValue);
                uint size = (uint) ms.Length;
                ProtocolParser.WriteUInt32(stream, size);
                stream.Write(ms.GetBuffer(), 0, (int) size);
              }
            }
          }
        }
        {
          stream.WriteByte(64);
          ProtocolParser.WriteBool(stream, instance.calloutBorder);
        }
        {
          stream.WriteByte(72);
          // A negative type417 becomes a large unsigned value, for example -1 becomes 2^64 - 1 and
          // is written as a ten-byte varint, which the reader's (int) cast turns back into -1.
          ProtocolParser.WriteUInt64(stream, (ulong) instance.type417);
        }
      }
      
      public static byte[] SerializeToBytes(Markup instance) {
        using (var ms = new global::System.IO.MemoryStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }

      /// <summary>
      /// Prefers type417 when it lies between 1 and 8 inclusive; otherwise returns type416.
      /// </summary>
      public MarkupType type {
        get {
          if (type417 > 0 && type417 <= 8)
            return (MarkupType)type417;
          else
            return type416;
        }
        // type417 always receives the value, and type416 only when the value is below 8. Setting 3
        // stores 3 in both; setting 8 stores 8 in type417 and None in type416, and the getter
        // returns 8; setting 12 leaves type416 None and the getter returns None because 12 is
        // above 8.
        set {
          type417 = (int)value;
          if ((int)value < 8)
            type416 = value;
          else
            type416 = MarkupType.None;
        }
      }
    }
  }
  
}
