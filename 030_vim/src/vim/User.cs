/*
 * Converts a record holding one name string to and from protocol buffer bytes, where the name is
 * field 1. Reads run through one of three loops that end at the stream's end, at a varint length
 * prefix's limit, or at a length the caller gives. The public overloads create or take an instance
 * and delegate to these loops. Unknown fields are skipped, and Serialize writes the name only when
 * it is non-null.
 */
namespace vim {
  
  
  /// <summary>User defined data that is useful to communicate from an external client.  
  ///</summary>
  public class User {

    public string name { get; set; }
    public static User Deserialize(System.IO.Stream stream) {
      var instance = new User();
      Deserialize(stream, instance);
      return instance;
    }

    public static User DeserializeLengthDelimited(System.IO.Stream stream) {
      var instance = new User();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static User DeserializeLength(System.IO.Stream stream, int length) {
      var instance = new User();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// The whole array is read as one message, up to its end.
    /// </summary>
    public static User Deserialize(byte[] buffer) {
      var instance = new User();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Reading into an existing instance keeps its current name unless the input carries field 1.
    /// </summary>
    public static User Deserialize(byte[] buffer, User instance) {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// No collection needs setting up here. With no field 1 in the input, name stays as it was,
    /// which is null for a new instance.
    /// </summary>
    public static User Deserialize(System.IO.Stream stream, User instance) {
      while (true) {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte) {
          // 10 is (1 << 3) | 2, field 1 as a length-prefixed UTF-8 string. If the field repeats,
          // the last value wins.
          case 10:
            instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          default:
            // Other keys are read in full and their fields skipped, so input carrying extra fields
            // still decodes. A field number of 0 is rejected as corrupt.
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
            uint fieldId = key.Field;
            if (fieldId == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static User DeserializeLengthDelimited(System.IO.Stream stream, User instance) {
      // The limit is the prefix value plus the Position after the prefix. For example, prefix 6
      // read ending at Position 1 gives limit 7. This needs a stream that reports Position.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true) {
        if (stream.Position < limit) {
          int keyByte = stream.ReadByte();
          // Data ending before the limit means the message was cut short.
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte) {
            case 10:
              instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            default:
              SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
              uint fieldId = key.Field;
              if (fieldId == 0U)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
          }
        } else {
          // Only an exact stop on the limit ends the loop normally. Any overshoot throws, so data
          // belonging to what follows is never taken as part of this message.
          if (stream.Position == limit)
            break;
          throw new System.InvalidOperationException("Read past max limit");
        }
      }
      return instance;
    }

    public static User DeserializeLength(System.IO.Stream stream, int length, User instance) {
      // The same bounded loop as the prefixed form, with the length taken from the caller.
      long limit = stream.Position + length;
      while (true) {
        if (stream.Position < limit) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte) {
            case 10:
              instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
              continue;
            default:
              SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
              uint fieldId = key.Field;
              if (fieldId == 0U)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
              continue;
          }
        } else {
          if (stream.Position == limit)
            break;
          throw new System.InvalidOperationException("Read past max limit");
        }
      }
      return instance;
    }

    public static void Serialize(System.IO.Stream stream, User instance) {
      {
        string s = instance.name;
        // A null name writes nothing, and reads back as null. An empty name writes key 10 with
        // zero length and reads back as an empty string.
        if (s != null) {
          stream.WriteByte(10);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(s));
        }
      }
    }

    /// <summary>
    /// ToArray copies only the written bytes. A null name therefore gives an empty array.
    /// </summary>
    public static byte[] SerializeToBytes(User instance) {
      using (var ms = new System.IO.MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
  

}
