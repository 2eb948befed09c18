/*
 * Converts a list of strings to and from protocol buffer bytes, with each string stored as its own
 * occurrence of field 1. Three read loops differ only in where the message ends: at the stream's
 * end, after a varint length prefix, or after a length the caller gives. The public overloads
 * create or take an instance and delegate to these loops. Serialize writes one key and string per
 * element, in list order, which the readers restore in the same order.
 */
using System.Collections.Generic;

namespace vim {
  
  
  /// <summary>The types of tags that are exposed by this document.  
  ///</summary>
  public class Tags {

    public List<string> data { get; set; }
    public static Tags Deserialize(System.IO.Stream stream) {
      var instance = new Tags();
      Deserialize(stream, instance);
      return instance;
    }

    public static Tags DeserializeLengthDelimited(System.IO.Stream stream) {
      var instance = new Tags();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static Tags DeserializeLength(System.IO.Stream stream, int length) {
      var instance = new Tags();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// Wraps the array in a MemoryStream and reads to its end, so the whole array must be one
    /// message.
    /// </summary>
    public static Tags Deserialize(byte[] buffer) {
      var instance = new Tags();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Strings decoded into an instance that already has data are appended after the existing
    /// entries.
    /// </summary>
    public static Tags Deserialize(byte[] buffer, Tags instance) {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static Tags Deserialize(System.IO.Stream stream, Tags instance) {
      // The list is created here, so it is never null after a read. A null list that Serialize
      // wrote nothing for comes back empty.
      if (instance.data == null)
        instance.data = new List<string>();
      while (true) {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte) {
          // 10 is (1 << 3) | 2, field 1 as a length-prefixed UTF-8 string. Repeated occurrences
          // keep their stream order, so ["a","b"] reads back as ["a","b"].
          case 10:
            instance.data.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
            continue;
          default:
            // Other keys are decoded in full, because they can exceed one byte, and their fields
            // are skipped.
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

    public static Tags DeserializeLengthDelimited(System.IO.Stream stream, Tags instance) {
      if (instance.data == null)
        instance.data = new List<string>();
      // The prefix counts only body bytes, so it is added to the Position reached after reading
      // it. This requires a stream that reports Position.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true) {
        if (stream.Position < limit) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte) {
            case 10:
              instance.data.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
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
          // Stopping exactly on the limit is the only normal exit. Overshooting means a field
          // length crossed the boundary.
          if (stream.Position == limit)
            break;
          throw new System.InvalidOperationException("Read past max limit");
        }
      }
      return instance;
    }

    public static Tags DeserializeLength(System.IO.Stream stream, int length, Tags instance) {
      if (instance.data == null)
        instance.data = new List<string>();
      // For example, length 12 at Position 100 makes reading stop at 112.
      long limit = stream.Position + length;
      while (true) {
        if (stream.Position < limit) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte) {
            case 10:
              instance.data.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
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

    public static void Serialize(System.IO.Stream stream, Tags instance) {
      if (instance.data != null) {
        // Each element becomes key 10 followed by its UTF-8 bytes through WriteBytes, the form the
        // readers consume with ReadString. A null element makes Encoding.UTF8.GetBytes throw.
        foreach (string i in instance.data) {
          stream.WriteByte(10);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(i));
        }
      }
    }

    /// <summary>
    /// Returns exactly the serialized bytes. An instance with no strings yields an empty array.
    /// </summary>
    public static byte[] SerializeToBytes(Tags instance) {
      using (var ms = new System.IO.MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
  
}
