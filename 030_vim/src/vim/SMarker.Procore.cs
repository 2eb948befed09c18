/*
 * Reads and writes several SMarker nested message types in the protocol buffer wire format, using
 * SilentOrbit.ProtocolBuffers.ProtocolParser for varints, strings and skipping fields. Most types
 * share one set of entry points: the byte-array overloads and the overloads without an instance
 * create or wrap a MemoryStream and pass it to a stream reader, and SerializeToBytes wraps
 * Serialize. A stream reader either runs to end of stream or stops at an exact byte limit. Readers
 * match whole single-byte keys such as 10 (field 1, wire type 2) and pass every other key to
 * ReadKey and SkipKey, so unknown fields are skipped. CDELinks and VisualOperationsStorage hold
 * repeated nested messages, each written with a length prefix and read back through the item
 * type's DeserializeLengthDelimited.
 */
namespace vim {

  public partial class SMarker {

    public partial class PhaseSelect {
      /// <summary>
      /// Writes the fields in the order 1, 3, 4, where each key byte is (field &lt;&lt; 3) | wire
      /// type: 8 is field 1 as a varint, 24 is field 3 as a varint and 34 is field 4 as
      /// length-delimited. sceneState and filter are always written, even when zero, so this
      /// message is never empty. Both are cast to ulong first, so a negative value of a signed
      /// underlying type takes ten varint bytes.
      /// </summary>
      public static void Serialize(System.IO.Stream stream, SMarker.PhaseSelect instance) {
        stream.WriteByte((byte)8);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.sceneState));
        stream.WriteByte((byte)24);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.filter));
        // A null activeName writes nothing, but an empty string still writes key 34 and a zero
        // length, so a reader can tell the two apart.
        if (instance.activeName != null) {
          stream.WriteByte((byte)34);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.activeName));
        }
      }
      /// <summary>
      /// The MemoryStream grows as needed, and ToArray returns exactly the bytes written. A null
      /// instance makes Serialize throw a NullReferenceException when it reads the first field.
      /// </summary>
      public static byte[] SerializeToBytes(SMarker.PhaseSelect instance) {
        using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }

      /// <summary>
      /// Copies the three fields into a new instance. activeName shares the same string reference,
      /// and since .NET strings are immutable, neither copy can change the other's name.
      /// </summary>
      public SMarker.PhaseSelect clone() {
          var clone = new SMarker.PhaseSelect();
          clone.sceneState = sceneState;
          clone.activeName = activeName;
          clone.filter = filter;
          return clone;
      }

      /// <summary>
      /// Two nulls count as equal and one null as unequal. The fields are then compared in turn,
      /// and the first difference returns false. string.Equals is ordinal and treats two null names
      /// as equal.
      /// </summary>
      public static bool IsEquals(SMarker.PhaseSelect s0, SMarker.PhaseSelect s1) {
        if(s0 == null) {
          if(s1 == null) return true;
          return false;
        }
        if(s1 == null) return false;
        if(s0.sceneState != s1.sceneState) return false;
        if(!string.Equals(s0.activeName, s1.activeName)) return false;
        if(s0.filter != s1.filter) return false;
        return true;
      }

    }

    /// <summary>
    /// Holds nine properties that map in order to fields 1 to 9. The seven strings and the last one
    /// are length-delimited, and RFIDraft (field 7) is a varint bool.
    /// </summary>
    public class Procore {
      public string id { get; set; }
      public string link { get; set; }
      public string status { get; set; }
      public string RFILink { get; set; }
      public string type { get; set; }
      public string RFINumber { get; set; }
      public bool RFIDraft { get; set; }
      public string RFISubject { get; set; }
      public string officialReply { get; set; }
      /// <summary>
      /// Reads until the stream returns end of data, so the stream must hold this one message and
      /// nothing after it. Otherwise later bytes are parsed as more fields.
      /// </summary>
      public static SMarker.Procore Deserialize(System.IO.Stream stream) {
        var instance = new SMarker.Procore();
        Deserialize(stream, instance);
        return instance;
      }
      /// <summary>
      /// Expects a varint byte count before the message body, as written for nested or concatenated
      /// messages.
      /// </summary>
      public static SMarker.Procore DeserializeLengthDelimited(System.IO.Stream stream) {
        SMarker.Procore instance = new SMarker.Procore();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
      /// <summary>
      /// The caller supplies the body length and the stream must sit at the body's first byte.
      /// Reading stops exactly length bytes later.
      /// </summary>
      public static SMarker.Procore DeserializeLength(System.IO.Stream stream, int length) {
        SMarker.Procore instance = new SMarker.Procore();
        DeserializeLength(stream, length, instance);
        return instance;
      }
      /// <summary>
      /// Wraps the buffer in a MemoryStream, so the whole array is taken as one message that runs
      /// to its end.
      /// </summary>
      public static SMarker.Procore Deserialize(byte[] buffer) {
        SMarker.Procore instance = new SMarker.Procore();
        using (var ms = new System.IO.MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      /// <summary>
      /// Fills the given instance rather than a new one. Fields missing from the buffer keep their
      /// current values, and fields present overwrite them.
      /// </summary>
      public static SMarker.Procore Deserialize(byte[] buffer, SMarker.Procore instance) {
        using (var ms = new System.IO.MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      /// <summary>
      /// Each pass reads one key byte and then that field's value. Only fields found in the stream
      /// are assigned, which gives the merge behaviour of the instance overloads. A key that
      /// repeats overwrites the earlier value, so the last one wins.
      /// </summary>
      public static SMarker.Procore Deserialize(System.IO.Stream stream, SMarker.Procore instance) {
        while (true) {
          int keyByte = stream.ReadByte();
          // End of stream between fields ends the message normally. Running out of data in the
          // middle of a value is left to the ProtocolParser reader.
          if (keyByte == -1) {
            break;
          }
          switch (keyByte) {
            // 10 is (1 << 3) | 2: field 1 with a length-delimited value. ReadString reads a varint
            // length and then that many UTF-8 bytes.
            case 10:
              instance.id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 18:
              instance.link = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 26:
              instance.status = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 34:
              instance.RFILink = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 42:
              instance.type = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 50:
              instance.RFINumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            // 56 is (7 << 3) | 0: field 7 as a varint. ReadBool turns it into a bool.
            case 56:
              instance.RFIDraft = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 66:
              instance.RFISubject = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 74:
              instance.officialReply = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            // Handles every key that is not one of the exact bytes above. This covers unknown
            // fields, known field numbers sent with an unexpected wire type, and keys longer than
            // one byte. ReadKey takes the byte already read and continues the varint if needed.
            default: {
              var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              // A field number of 0 cannot occur in valid protocol buffer data, so the reader
              // stops instead of trying to skip a value it cannot size.
              if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

              // SkipKey uses the key's wire type to step over the value, so newer senders can add
              // fields without breaking this reader.
              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            }
          }
        }
        return instance;
      }
      public static SMarker.Procore DeserializeLengthDelimited(System.IO.Stream stream, SMarker.Procore instance) {
        // The prefix is read as a 32-bit varint and cast to int for DeserializeLength, which turns
        // it into an absolute end position.
        long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        return DeserializeLength(stream, (int)length, instance);
      }
      public static SMarker.Procore DeserializeLength(System.IO.Stream stream, int length, SMarker.Procore instance) {
        // Needs a stream that reports Position. For example, with Position 10 and length 5 the
        // limit is 15. The loop ends when Position reaches 15 exactly, and it throws if a field's
        // value carries the stream on to 17.
        long limit = stream.Position + length;
        while (true) {
          if (stream.Position >= limit) {
            if (stream.Position == limit)
              break;
            else
              throw new System.InvalidOperationException("Read past max limit");
          }
          // Unlike the unbounded reader, running out of data before the limit is an error, because
          // the length prefix promised more bytes.
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte) {
            case 10:
              instance.id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 18:
              instance.link = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 26:
              instance.status = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 34:
              instance.RFILink = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 42:
              instance.type = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 50:
              instance.RFINumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 56:
              instance.RFIDraft = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 66:
              instance.RFISubject = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            case 74:
              instance.officialReply = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            default: {
              var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            }
          }
        }
        return instance;
      }
      /// <summary>
      /// Writes fields 1 to 9 in number order. A null string writes nothing, while an empty string
      /// writes its key and a zero length. For example, an id of "A1" becomes the bytes 10, 2, 'A',
      /// '1'.
      /// </summary>
      public static void Serialize(System.IO.Stream stream, SMarker.Procore instance) {
        if (instance.id != null) {
          stream.WriteByte((byte)10);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.id));
        }
        if (instance.link != null) {
          stream.WriteByte((byte)18);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.link));
        }
        if (instance.status != null) {
          stream.WriteByte((byte)26);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.status));
        }
        if (instance.RFILink != null) {
          stream.WriteByte((byte)34);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.RFILink));
        }
        if (instance.type != null) {
          stream.WriteByte((byte)42);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.type));
        }
        if (instance.RFINumber != null) {
          stream.WriteByte((byte)50);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.RFINumber));
        }
        // RFIDraft has no null state, so it is always written, even when false. That takes the two
        // bytes 56 and 0, and it means a Procore always serializes to at least two bytes.
        stream.WriteByte((byte)56);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.RFIDraft);
        if (instance.RFISubject != null) {
          stream.WriteByte((byte)66);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.RFISubject));
        }
        if (instance.officialReply != null) {
          stream.WriteByte((byte)74);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.officialReply));
        }
      }
      /// <summary>
      /// Returns exactly the written bytes. With all strings null and RFIDraft false the result is
      /// the two bytes 56, 0.
      /// </summary>
      public static byte[] SerializeToBytes(SMarker.Procore instance) {
        using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
    }
    /// <summary>
    /// Holds a visibility flag (field 1 varint), a float scale (field 2, fixed 32-bit) and an int
    /// index (field 3 varint), all always written.
    /// </summary>
    public class Pin {
      public bool visibility { get; set; }
      public float scale { get; set; }
      public int index { get; set; }
      public static SMarker.Pin Deserialize(System.IO.Stream stream) {
        var instance = new SMarker.Pin();
        Deserialize(stream, instance);
        return instance;
      }
      public static SMarker.Pin DeserializeLengthDelimited(System.IO.Stream stream) {
        SMarker.Pin instance = new SMarker.Pin();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
      public static SMarker.Pin DeserializeLength(System.IO.Stream stream, int length) {
        SMarker.Pin instance = new SMarker.Pin();
        DeserializeLength(stream, length, instance);
        return instance;
      }
      public static SMarker.Pin Deserialize(byte[] buffer) {
        SMarker.Pin instance = new SMarker.Pin();
        using (var ms = new System.IO.MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      public static SMarker.Pin Deserialize(byte[] buffer, SMarker.Pin instance) {
        using (var ms = new System.IO.MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      public static SMarker.Pin Deserialize(System.IO.Stream stream, SMarker.Pin instance) {
        // The BinaryReader reads from the same stream as ReadByte and ProtocolParser, and it is
        // used only for the 4-byte little-endian float in ReadSingle.
        System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
        while (true) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1) {
            break;
          }
          switch (keyByte) {
            case 8:
              instance.visibility = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            // 21 is (2 << 3) | 5: field 2 with the fixed 32-bit wire type. Exactly four raw bytes
            // follow, with no varint.
            case 21:
              instance.scale = br.ReadSingle();
              continue;
            case 24:
              // The value is read as a 64-bit varint and cast to int, which keeps the low 32 bits.
              // So a negative index written as the ten-byte form of 0xFFFFFFFFFFFFFFFF reads back
              // as -1.
              instance.index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            default: {
              var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            }
          }
        }
        return instance;
      }
      public static SMarker.Pin DeserializeLengthDelimited(System.IO.Stream stream, SMarker.Pin instance) {
        long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        return DeserializeLength(stream, (int)length, instance);
      }
      public static SMarker.Pin DeserializeLength(System.IO.Stream stream, int length, SMarker.Pin instance) {
        System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
        // Same exact-limit rule as the other DeserializeLength readers. The float's four bytes
        // count toward the limit like any other value.
        long limit = stream.Position + length;
        while (true) {
          if (stream.Position >= limit) {
            if (stream.Position == limit)
              break;
            else
              throw new System.InvalidOperationException("Read past max limit");
          }
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte) {
            case 8:
              instance.visibility = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
              continue;
            case 21:
              instance.scale = br.ReadSingle();
              continue;
            case 24:
              instance.index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
              continue;
            default: {
              var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            }
          }
        }
        return instance;
      }
      public static void Serialize(System.IO.Stream stream, SMarker.Pin instance) {
        // The BinaryWriter writes the float as four little-endian bytes straight after key 21,
        // matching br.ReadSingle on the reading side.
        System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
        // All three fields are written every time. For example, visibility true, scale 1.0 and
        // index 3 give 8 1, 21 00 00 80 3F, 24 3, which is nine bytes.
        stream.WriteByte((byte)8);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.visibility);
        stream.WriteByte((byte)21);
        bw.Write(instance.scale);
        stream.WriteByte((byte)24);
        // A negative index becomes a sign-extended ulong and a ten-byte varint. The int cast in
        // the readers brings it back to the same value.
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.index));
      }
      public static byte[] SerializeToBytes(SMarker.Pin instance) {
        using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }

      /// <summary>
      /// Copies the three value fields. The clone shares no state with the source.
      /// </summary>
      public SMarker.Pin clone() {
          var clone = new SMarker.Pin();
          clone.visibility = visibility;
          clone.scale = scale;
          clone.index = index;
          return clone;
      }

      /// <summary>
      /// Nulls are handled as in PhaseSelect.IsEquals. scale uses float !=, so a NaN scale makes
      /// two pins unequal even to themselves, and 0.0 equals -0.0.
      /// </summary>
      public static bool IsEquals(SMarker.Pin s0, SMarker.Pin s1) {
        if(s0 == null) {
          if(s1 == null) return true;
          return false;
        }
        if(s1 == null) return false;
        if(s0.visibility != s1.visibility) return false;
        if(s0.scale != s1.scale) return false;
        if(s0.index != s1.index) return false;
        return true;
      }

    }
    /// <summary>
    /// Wraps a repeated field 1 of CDELink messages. Readers create items when it is null, so it is
    /// never null after any deserialize call.
    /// </summary>
    public class CDELinks {
      public System.Collections.Generic.List<SMarker.CDELink> items { get; set; }
      public static SMarker.CDELinks Deserialize(System.IO.Stream stream) {
        var instance = new SMarker.CDELinks();
        Deserialize(stream, instance);
        return instance;
      }
      public static SMarker.CDELinks DeserializeLengthDelimited(System.IO.Stream stream) {
        SMarker.CDELinks instance = new SMarker.CDELinks();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
      public static SMarker.CDELinks DeserializeLength(System.IO.Stream stream, int length) {
        SMarker.CDELinks instance = new SMarker.CDELinks();
        DeserializeLength(stream, length, instance);
        return instance;
      }
      public static SMarker.CDELinks Deserialize(byte[] buffer) {
        SMarker.CDELinks instance = new SMarker.CDELinks();
        using (var ms = new System.IO.MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      public static SMarker.CDELinks Deserialize(byte[] buffer, SMarker.CDELinks instance) {
        using (var ms = new System.IO.MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      /// <summary>
      /// items is created before the loop, so an empty stream gives an empty list and not null. An
      /// existing list is kept and appended to, not cleared.
      /// </summary>
      public static SMarker.CDELinks Deserialize(System.IO.Stream stream, SMarker.CDELinks instance) {
        if (instance.items == null)
          instance.items = new System.Collections.Generic.List<SMarker.CDELink>();
        while (true) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1) {
            break;
          }
          switch (keyByte) {
            case 10:
              // Each field-1 entry is a length-prefixed CDELink body. Entries are appended in
              // stream order, and repeated entries are all kept.
              instance.items.Add(SMarker.CDELink.DeserializeLengthDelimited(stream));
              continue;
            default: {
              var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            }
          }
        }
        return instance;
      }
      /// <summary>
      /// Creates the list here too, so a zero-length body still leaves items non-null.
      /// </summary>
      public static SMarker.CDELinks DeserializeLengthDelimited(System.IO.Stream stream, SMarker.CDELinks instance) {
        if (instance.items == null)
          instance.items = new System.Collections.Generic.List<SMarker.CDELink>();
        long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        return DeserializeLength(stream, (int)length, instance);
      }
      /// <summary>
      /// Each nested CDELink reads its own length prefix and stops at its own limit, which must
      /// fall within this outer limit.
      /// </summary>
      public static SMarker.CDELinks DeserializeLength(System.IO.Stream stream, int length, SMarker.CDELinks instance) {
        if (instance.items == null)
          instance.items = new System.Collections.Generic.List<SMarker.CDELink>();
        long limit = stream.Position + length;
        while (true) {
          if (stream.Position >= limit) {
            if (stream.Position == limit)
              break;
            else
              throw new System.InvalidOperationException("Read past max limit");
          }
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte) {
            case 10:
              instance.items.Add(SMarker.CDELink.DeserializeLengthDelimited(stream));
              continue;
            default: {
              var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            }
          }
        }
        return instance;
      }
      /// <summary>
      /// Writes each item as key 10, a varint byte count and then the item's bytes. A null or empty
      /// list writes nothing, and it reads back as an empty list.
      /// </summary>
      public static void Serialize(System.IO.Stream stream, SMarker.CDELinks instance) {
        if (instance.items != null) {
          foreach (var itemsItem in instance.items) {
            stream.WriteByte((byte)10);
            // Each item is serialized into its own MemoryStream first, because its length must be
            // written before its bytes.
            using (var msSubItems = new System.IO.MemoryStream()) {
              SMarker.CDELink.Serialize(msSubItems, itemsItem);
              uint sizeSubItems = (uint)msSubItems.Length;
              SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, sizeSubItems);
              // GetBuffer returns the stream's internal array, which may be longer than the data.
              // The count of sizeSubItems limits the write to the bytes actually produced and
              // avoids the copy that ToArray makes.
              stream.Write(msSubItems.GetBuffer(), 0, (int)sizeSubItems);
            }
          }
        }
      }
      public static byte[] SerializeToBytes(SMarker.CDELinks instance) {
        using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
    }
    /// <summary>
    /// Same layout as CDELinks, but the repeated field 1 holds SearchProto.VisualOperation
    /// messages.
    /// </summary>
    public class VisualOperationsStorage {
      public System.Collections.Generic.List<SearchProto.VisualOperation> items { get; set; }
      public static SMarker.VisualOperationsStorage Deserialize(System.IO.Stream stream) {
        var instance = new SMarker.VisualOperationsStorage();
        Deserialize(stream, instance);
        return instance;
      }
      public static SMarker.VisualOperationsStorage DeserializeLengthDelimited(System.IO.Stream stream) {
        SMarker.VisualOperationsStorage instance = new SMarker.VisualOperationsStorage();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
      public static SMarker.VisualOperationsStorage DeserializeLength(System.IO.Stream stream, int length) {
        SMarker.VisualOperationsStorage instance = new SMarker.VisualOperationsStorage();
        DeserializeLength(stream, length, instance);
        return instance;
      }
      public static SMarker.VisualOperationsStorage Deserialize(byte[] buffer) {
        SMarker.VisualOperationsStorage instance = new SMarker.VisualOperationsStorage();
        using (var ms = new System.IO.MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      public static SMarker.VisualOperationsStorage Deserialize(byte[] buffer, SMarker.VisualOperationsStorage instance) {
        using (var ms = new System.IO.MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      /// <summary>
      /// Makes sure items exists, then appends each field-1 VisualOperation until end of stream.
      /// Any other key is skipped.
      /// </summary>
      public static SMarker.VisualOperationsStorage Deserialize(System.IO.Stream stream, SMarker.VisualOperationsStorage instance) {
        if (instance.items == null)
          instance.items = new System.Collections.Generic.List<SearchProto.VisualOperation>();
        while (true) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1) {
            break;
          }
          switch (keyByte) {
            case 10:
              instance.items.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
              continue;
            default: {
              var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            }
          }
        }
        return instance;
      }
      /// <summary>
      /// Creates the list before reading the length, so even a zero-length body leaves items
      /// non-null.
      /// </summary>
      public static SMarker.VisualOperationsStorage DeserializeLengthDelimited(System.IO.Stream stream, SMarker.VisualOperationsStorage instance) {
        if (instance.items == null)
          instance.items = new System.Collections.Generic.List<SearchProto.VisualOperation>();
        long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        return DeserializeLength(stream, (int)length, instance);
      }
      /// <summary>
      /// Reads nested operations until Position reaches the limit exactly. It throws if a nested
      /// read passes the limit or the stream ends first.
      /// </summary>
      public static SMarker.VisualOperationsStorage DeserializeLength(System.IO.Stream stream, int length, SMarker.VisualOperationsStorage instance) {
        if (instance.items == null)
          instance.items = new System.Collections.Generic.List<SearchProto.VisualOperation>();
        long limit = stream.Position + length;
        while (true) {
          if (stream.Position >= limit) {
            if (stream.Position == limit)
              break;
            else
              throw new System.InvalidOperationException("Read past max limit");
          }
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte) {
            case 10:
              instance.items.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
              continue;
            default: {
              var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
              if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
            }
          }
        }
        return instance;
      }
      /// <summary>
      /// Each operation is serialized into a temporary stream to learn its size. Then key 10, the
      /// size as a varint and the bytes are written, with only the first sizeSubItems bytes of
      /// GetBuffer copied.
      /// </summary>
      public static void Serialize(System.IO.Stream stream, SMarker.VisualOperationsStorage instance) {
        if (instance.items != null) {
          foreach (var itemsItem in instance.items) {
            stream.WriteByte((byte)10);
            using (var msSubItems = new System.IO.MemoryStream()) {
              SearchProto.VisualOperation.Serialize(msSubItems, itemsItem);
              uint sizeSubItems = (uint)msSubItems.Length;
              SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, sizeSubItems);
              stream.Write(msSubItems.GetBuffer(), 0, (int)sizeSubItems);
            }
          }
        }
      }
      public static byte[] SerializeToBytes(SMarker.VisualOperationsStorage instance) {
        using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
    }
    public partial class VisualOperations {
      /// <summary>
      /// storage_format, storage_hash, storage and file_name are plain properties. Their field
      /// numbers are set by the Deserialize(stream, instance) overload that the entry points below
      /// call.
      /// </summary>
      public int storage_format { get; set; }
      public ulong storage_hash { get; set; }
      public byte[] storage { get; set; }
      public string file_name { get; set; }
      /// <summary>
      /// Each entry point below creates an instance or wraps a buffer and then calls the
      /// two-argument Deserialize or the DeserializeLength readers.
      /// </summary>
      public static SMarker.VisualOperations Deserialize(System.IO.Stream stream) {
        var instance = new SMarker.VisualOperations();
        Deserialize(stream, instance);
        return instance;
      }
      public static SMarker.VisualOperations DeserializeLengthDelimited(System.IO.Stream stream) {
        SMarker.VisualOperations instance = new SMarker.VisualOperations();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
      public static SMarker.VisualOperations DeserializeLength(System.IO.Stream stream, int length) {
        SMarker.VisualOperations instance = new SMarker.VisualOperations();
        DeserializeLength(stream, length, instance);
        return instance;
      }
      public static SMarker.VisualOperations Deserialize(byte[] buffer) {
        SMarker.VisualOperations instance = new SMarker.VisualOperations();
        using (var ms = new System.IO.MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      /// <summary>
      /// Fills the caller's instance from the buffer and returns that same instance, so fields not
      /// in the buffer keep their values.
      /// </summary>
      public static SMarker.VisualOperations Deserialize(byte[] buffer, SMarker.VisualOperations instance) {
        using (var ms = new System.IO.MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
    }

  }

} // end namespace vim
