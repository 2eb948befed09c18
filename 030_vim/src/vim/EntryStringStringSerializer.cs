/*
 * Reads and writes an EntryStringString as a protocol buffer message with two string fields: field
 * 1 into key and field 2 into value. The overloads that only take a source create a new instance
 * and pass it to the matching overload that fills a given instance. The three fill methods differ
 * only in where they stop: at end of stream, after a varint length prefix, or after a length the
 * caller gives. Serialize writes only non-null fields, and SerializeToBytes wraps it to return a
 * byte array.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Text;
namespace vim
{
  public static class EntryStringStringSerializer
  {
    /// <summary>
    /// Reads until the stream ends, so the stream must hold this one message and nothing after it.
    /// </summary>
    public static EntryStringString Deserialize(Stream stream)
    {
      EntryStringString instance = new EntryStringString();
      EntryStringStringSerializer.Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Use this form when the message sits among other data: a varint byte count comes first and
    /// bounds the read.
    /// </summary>
    public static EntryStringString DeserializeLengthDelimited(Stream stream)
    {
      EntryStringString instance = new EntryStringString();
      EntryStringStringSerializer.DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static EntryStringString DeserializeLength(Stream stream, int length)
    {
      EntryStringString instance = new EntryStringString();
      EntryStringStringSerializer.DeserializeLength(stream, length, instance);
      return instance;
    }

    /// <summary>
    /// The whole buffer is parsed as one message; any bytes after it would be read as more fields.
    /// </summary>
    public static EntryStringString Deserialize(byte[] buffer)
    {
      EntryStringString instance = new EntryStringString();
      using (MemoryStream ms = new MemoryStream(buffer))
        EntryStringStringSerializer.Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Only fields present in the buffer are assigned, so any others keep the values the given
    /// instance already had.
    /// </summary>
    public static EntryStringString Deserialize(byte[] buffer, EntryStringString instance)
    {
      using (MemoryStream ms = new MemoryStream(buffer))
        EntryStringStringSerializer.Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Each key byte picks a field; if a field appears twice, the later value overwrites the
    /// earlier one.
    /// </summary>
    public static EntryStringString Deserialize(Stream stream, EntryStringString instance)
    {
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte != -1)
        {
          switch (keyByte)
          {
            // Key byte 10 is field 1 with wire type 2, a length-prefixed UTF-8 string.
            case 10:
              instance.key = ProtocolParser.ReadString(stream);
              continue;
            case 18:
              instance.value = ProtocolParser.ReadString(stream);
              continue;
            // Any other key, including multi-byte keys for higher field numbers, is rebuilt from
            // this first byte and its data is skipped.
            default:
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              uint field = key.Field;
              // Field number 0 is not allowed in protocol buffers, so this usually means the
              // reader is out of step with the data.
              if (field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
        else
          break;
      }
      return instance;
    }

    public static EntryStringString DeserializeLengthDelimited(
      Stream stream,
      EntryStringString instance)
    {
      long length = ProtocolParser.ReadUInt32(stream);
      long position = stream.Position;
      // Example: a prefix of 12 read when Position is 40 gives a limit of 52, and the loop stops
      // when Position reaches 52.
      long limit = length + position;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.key = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.value = ProtocolParser.ReadString(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
            uint field = key.Field;
            if (field == 0)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      // Reaching the limit exactly is required; a field whose data runs past it ends the loop
      // beyond the limit and throws here.
      return stream.Position == limit ? instance : throw new InvalidOperationException("Read past max limit");
    }

    public static EntryStringString DeserializeLength(
      Stream stream,
      int length,
      EntryStringString instance)
    {
      // No length prefix is read here; the caller has already consumed it or knows the size.
      long limit = stream.Position + length;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.key = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.value = ProtocolParser.ReadString(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
            uint field = key.Field;
            if (field == 0)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return stream.Position == limit ? instance : throw new InvalidOperationException("Read past max limit");
    }

    /// <summary>
    /// A null field is left out entirely, while an empty string is written as its key byte followed
    /// by a zero length.
    /// </summary>
    public static void Serialize(Stream stream, EntryStringString instance)
    {
      if (instance.key != null)
      {
        stream.WriteByte((byte) 10);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.key));
      }
      if (instance.value != null)
      {
        stream.WriteByte((byte) 18);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.value));
      }
    }

    /// <summary>
    /// ToArray returns only the bytes written, not the MemoryStream's spare capacity.
    /// </summary>
    public static byte[] SerializeToBytes(EntryStringString instance)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        EntryStringStringSerializer.Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
