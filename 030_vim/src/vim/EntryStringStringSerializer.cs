using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Text;
namespace vim
{
  /// <summary>
  /// Serializes a key-value string pair. Tag 10 is field 1 (key) and tag 18 is field 2 (value),
  /// both length-delimited.
  /// </summary>
  public static class EntryStringStringSerializer
  {
    public static EntryStringString Deserialize(Stream stream)
    {
      EntryStringString instance = new EntryStringString();
      EntryStringStringSerializer.Deserialize(stream, instance);
      return instance;
    }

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

    public static EntryStringString Deserialize(byte[] buffer)
    {
      EntryStringString instance = new EntryStringString();
      using (MemoryStream ms = new MemoryStream(buffer))
        EntryStringStringSerializer.Deserialize(ms, instance);
      return instance;
    }

    public static EntryStringString Deserialize(byte[] buffer, EntryStringString instance)
    {
      using (MemoryStream ms = new MemoryStream(buffer))
        EntryStringStringSerializer.Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Reads until end of stream. A field that is absent leaves the instance's current key or value
    /// untouched.
    /// </summary>
    public static EntryStringString Deserialize(Stream stream, EntryStringString instance)
    {
      while (true)
      {
        int num = stream.ReadByte();
        if (num != -1)
        {
          switch (num)
          {
            case 10:
              // If a key appears more than once, the last one read wins.
              instance.key = ProtocolParser.ReadString(stream);
              continue;
            case 18:
              instance.value = ProtocolParser.ReadString(stream);
              continue;
            default:
              // Unknown fields are skipped, so extra fields in the record do not stop it from
              // loading.
              Key key = ProtocolParser.ReadKey((byte) num, stream);
              uint field = key.Field;
              if ((int) field == 0)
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
      // The end position is the varint length plus the position just after the prefix.
      long num = (long) ProtocolParser.ReadUInt32(stream);
      long position = stream.Position;
      long num1 = num + position;
      while (stream.Position < num1)
      {
        int num2 = stream.ReadByte();
        if (num2 == -1)
          throw new EndOfStreamException();
        switch (num2)
        {
          case 10:
            instance.key = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.value = ProtocolParser.ReadString(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte) num2, stream);
            uint field = key.Field;
            if ((int) field == 0)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      // An overrun means a string's length ran past the declared record size.
      return stream.Position == num1 ? instance : throw new InvalidOperationException("Read past max limit");
    }

    public static EntryStringString DeserializeLength(
      Stream stream,
      int length,
      EntryStringString instance)
    {
      // The caller-supplied length bounds the read in place of a stream prefix.
      long num = stream.Position + (long) length;
      while (stream.Position < num)
      {
        int num1 = stream.ReadByte();
        if (num1 == -1)
          throw new EndOfStreamException();
        switch (num1)
        {
          case 10:
            instance.key = ProtocolParser.ReadString(stream);
            continue;
          case 18:
            instance.value = ProtocolParser.ReadString(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte) num1, stream);
            uint field = key.Field;
            if ((int) field == 0)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return stream.Position == num ? instance : throw new InvalidOperationException("Read past max limit");
    }

    /// <summary>
    /// A null key or value is omitted and reads back as null. An empty string is still written, as
    /// a zero length prefix.
    /// </summary>
    public static void Serialize(Stream stream, EntryStringString instance)
    {
      if (instance.key != null)
      {
        stream.WriteByte((byte) 10);
        // The string is written as UTF-8 bytes behind a varint byte count, not a character count.
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.key));
      }
      if (instance.value != null)
      {
        stream.WriteByte((byte) 18);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.value));
      }
    }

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
