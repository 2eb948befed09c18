/*
 * Reads and writes a Vector2 as a protocol buffer message with two 32-bit floats: field 1 into x
 * and field 2 into y. The vector is passed by ref, so values read are set on the caller's variable
 * and are also returned. The three fill methods stop at end of stream, at a varint length prefix's
 * end, or at a length the caller gives, and the other overloads create a vector or wrap a buffer
 * before calling them. Serialize always writes both components, 10 bytes in all.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
namespace vim
{
  public static class Vector2Serializer
  {
    /// <summary>
    /// Reads until the stream ends, so the stream must contain only this vector.
    /// </summary>
    public static Vector2 Deserialize(Stream stream)
    {
      Vector2 instance = new Vector2();
      Vector2Serializer.Deserialize(stream, ref instance);
      return instance;
    }

    public static Vector2 DeserializeLengthDelimited(Stream stream)
    {
      Vector2 instance = new Vector2();
      Vector2Serializer.DeserializeLengthDelimited(stream, ref instance);
      return instance;
    }

    public static Vector2 DeserializeLength(Stream stream, int length)
    {
      Vector2 instance = new Vector2();
      Vector2Serializer.DeserializeLength(stream, length, ref instance);
      return instance;
    }

    public static Vector2 Deserialize(byte[] buffer)
    {
      Vector2 instance = new Vector2();
      using (MemoryStream ms = new MemoryStream(buffer))
        Vector2Serializer.Deserialize(ms, ref instance);
      return instance;
    }

    /// <summary>
    /// A component missing from the buffer keeps the value the caller's vector already had.
    /// </summary>
    public static Vector2 Deserialize(byte[] buffer, ref Vector2 instance)
    {
      using (MemoryStream ms = new MemoryStream(buffer))
        Vector2Serializer.Deserialize(ms, ref instance);
      return instance;
    }

    /// <summary>
    /// The BinaryReader and ReadByte share one stream position, so the key byte is read first and
    /// then its float.
    /// </summary>
    public static Vector2 Deserialize(Stream stream, ref Vector2 instance)
    {
      BinaryReader binaryReader = new BinaryReader(stream);
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte != -1)
        {
          switch (keyByte)
          {
            // Key byte 13 is field 1 with wire type 5: four bytes read as a little-endian float.
            case 13:
              instance.x = binaryReader.ReadSingle();
              continue;
            case 21:
              instance.y = binaryReader.ReadSingle();
              continue;
            // Unknown fields are skipped by wire type; a later duplicate of x or y overwrites the
            // earlier one.
            default:
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              uint field = key.Field;
              // Field 0 is invalid and signals misaligned data.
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

    public static Vector2 DeserializeLengthDelimited(Stream stream, ref Vector2 instance)
    {
      BinaryReader binaryReader = new BinaryReader(stream);
      long length = ProtocolParser.ReadUInt32(stream);
      long position = stream.Position;
      // Example: a prefix of 10, the size Serialize produces, read at Position 0 gives a limit of
      // 10.
      long limit = length + position;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 13:
            instance.x = binaryReader.ReadSingle();
            continue;
          case 21:
            instance.y = binaryReader.ReadSingle();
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
      // A field that ran past the limit leaves Position beyond it and throws here.
      return stream.Position == limit ? instance : throw new InvalidOperationException("Read past max limit");
    }

    public static Vector2 DeserializeLength(Stream stream, int length, ref Vector2 instance)
    {
      BinaryReader binaryReader = new BinaryReader(stream);
      // The caller's length replaces a prefix read from the stream.
      long limit = stream.Position + length;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 13:
            instance.x = binaryReader.ReadSingle();
            continue;
          case 21:
            instance.y = binaryReader.ReadSingle();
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
    /// Writes key byte 13, four float bytes, key byte 21 and four float bytes: 10 bytes for every
    /// vector.
    /// </summary>
    public static void Serialize(Stream stream, Vector2 instance)
    {
      BinaryWriter binaryWriter = new BinaryWriter(stream);
      stream.WriteByte((byte) 13);
      binaryWriter.Write(instance.x);
      stream.WriteByte((byte) 21);
      binaryWriter.Write(instance.y);
    }

    /// <summary>
    /// ToArray yields exactly those 10 bytes.
    /// </summary>
    public static byte[] SerializeToBytes(Vector2 instance)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        Vector2Serializer.Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
