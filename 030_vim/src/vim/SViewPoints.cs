/*
 * Converts a list of viewpoints plus a home viewpoint id to and from protocol buffer bytes on a
 * stream. The public entry points create or take an instance and then run one of three read loops,
 * which differ only in how the message end is found: the end of the stream, a varint length
 * prefix, or a length the caller gives. Each loop dispatches on the key byte: nested SViewPoint
 * messages are appended to the list, the id string is stored, and unknown fields are skipped.
 * Serialize writes the same key bytes, so its output reads back through Deserialize.
 */
using System.Collections.Generic;

namespace vim {
  
  
  /// <summary>List of viewpoints.
  ///</summary>
  public class SViewPoints {

    /// <summary>A list of viewpoints used in this document.</summary>
    public List<vim.SViewPoint> viewpoints { get; set; }

    /// <summary>The document's homepage viewpoint</summary>
    public string homeGuid { get; set; }
    /// <summary>
    /// Treats everything up to the end of the stream as this one message, so the stream must hold
    /// nothing after it.
    /// </summary>
    public static SViewPoints Deserialize(System.IO.Stream stream) {
      var instance = new SViewPoints();
      Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Expects a varint length prefix before the body, the form Serialize uses for each nested
    /// viewpoint.
    /// </summary>
    public static SViewPoints DeserializeLengthDelimited(System.IO.Stream stream) {
      var instance = new SViewPoints();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// The caller gives the body length directly, so no prefix is read.
    /// </summary>
    public static SViewPoints DeserializeLength(System.IO.Stream stream, int length) {
      var instance = new SViewPoints();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static SViewPoints Deserialize(byte[] buffer) {
      var instance = new SViewPoints();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Fills the given instance rather than a new one: decoded viewpoints are appended after any it
    /// already holds, and homeGuid keeps its old value unless the input carries field 3.
    /// </summary>
    public static SViewPoints Deserialize(byte[] buffer, SViewPoints instance) {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static SViewPoints Deserialize(System.IO.Stream stream, SViewPoints instance) {
      // After any read, viewpoints is non-null, even when the input has no field 1. A null list
      // that Serialize skipped therefore reads back as an empty list.
      if (instance.viewpoints == null)
        instance.viewpoints = new List<vim.SViewPoint>();
      while (true) {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        switch (keyByte) {
          // 10 is (1 << 3) | 2, field 1 with the length-delimited wire type. Each occurrence is
          // one nested SViewPoint, appended in stream order.
          case 10:
            instance.viewpoints.Add(vim.SViewPoint.DeserializeLengthDelimited(stream));
            continue;
          // 26 is (3 << 3) | 2, field 3 as a length-prefixed UTF-8 string. A later occurrence
          // overwrites an earlier one.
          case 26:
            instance.homeGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          default:
            // A key can span several varint bytes, so ReadKey is given the first byte that was
            // already read. Unknown fields are skipped, which lets the reader accept input that
            // carries extra fields.
            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
            uint fieldId = key.Field;
            // Field number 0 is never valid in protocol buffers, so it means the bytes are
            // misaligned or corrupt.
            if (fieldId == 0U)
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static SViewPoints DeserializeLengthDelimited(System.IO.Stream stream, SViewPoints instance) {
      if (instance.viewpoints == null)
        instance.viewpoints = new List<vim.SViewPoint>();
      // The limit is absolute: the prefix counts body bytes after itself. For example, a prefix of
      // 40 that leaves Position at 3 gives a limit of 43. This needs a stream whose Position can
      // be read.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true) {
        if (stream.Position < limit) {
          int keyByte = stream.ReadByte();
          // Running out of data before the limit means the message was truncated.
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte) {
            case 10:
              instance.viewpoints.Add(vim.SViewPoint.DeserializeLengthDelimited(stream));
              continue;
            case 26:
              instance.homeGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
          // A Position beyond the limit means the last field crossed the boundary into data that
          // follows. Reading stops with an error instead of consuming it.
          throw new System.InvalidOperationException("Read past max limit");
        }
      }
      return instance;
    }

    public static SViewPoints DeserializeLength(System.IO.Stream stream, int length, SViewPoints instance) {
      if (instance.viewpoints == null)
        instance.viewpoints = new List<vim.SViewPoint>();
      long limit = stream.Position + length;
      while (true) {
        if (stream.Position < limit) {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new System.IO.EndOfStreamException();
          switch (keyByte) {
            case 10:
              instance.viewpoints.Add(vim.SViewPoint.DeserializeLengthDelimited(stream));
              continue;
            case 26:
              instance.homeGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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

    public static void Serialize(System.IO.Stream stream, SViewPoints instance) {
      if (instance.viewpoints != null) {
        foreach (SViewPoint i in instance.viewpoints) {
          // Each viewpoint is written as key 10, then its byte size, then its bytes. The size must
          // precede the bytes, so the element is first serialized into a temporary buffer to learn
          // its size.
          stream.WriteByte(10);
          using (var ms = new System.IO.MemoryStream()) {
            vim.SViewPoint.Serialize(ms, i);
            uint sizeOf_i = (uint) ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, sizeOf_i);
            // GetBuffer can be longer than the data written, so exactly sizeOf_i bytes are copied.
            stream.Write(ms.GetBuffer(), 0, (int) sizeOf_i);
          }
        }
      }
      {
        string s = instance.homeGuid;
        // A null id is omitted entirely. An empty string is still written, with key 26 and zero
        // length.
        if (s != null) {
          stream.WriteByte(26);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(s));
        }
      }
    }

    /// <summary>
    /// ToArray returns only the bytes written, not the buffer's spare capacity.
    /// </summary>
    public static byte[] SerializeToBytes(SViewPoints instance) {
      using (var ms = new System.IO.MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
  

}
