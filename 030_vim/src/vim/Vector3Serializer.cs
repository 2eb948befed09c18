/*
 * Reads and writes a Vector3 as a protocol buffer message with three 32-bit floats: fields 1, 2
 * and 3 map to x, y and z. The vector is passed by ref, so values read are set on the caller's
 * variable and the same value is returned. As with the other serializers, the fill methods stop at
 * end of stream, at the end of a varint length prefix, or at a caller-given length, and the
 * shortcut overloads create a vector or wrap a buffer before calling them. Serialize always writes
 * all three components, 15 bytes in all.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
namespace vim
{
  public static class Vector3Serializer
  {
    /// <summary>
    /// Consumes the stream to its end, so nothing may follow the vector.
    /// </summary>
    public static Vector3 Deserialize(Stream stream)
    {
      Vector3 instance = new Vector3();
      Vector3Serializer.Deserialize(stream, ref instance);
      return instance;
    }

    public static Vector3 DeserializeLengthDelimited(Stream stream)
    {
      Vector3 instance = new Vector3();
      Vector3Serializer.DeserializeLengthDelimited(stream, ref instance);
      return instance;
    }

    public static Vector3 DeserializeLength(Stream stream, int length)
    {
      Vector3 instance = new Vector3();
      Vector3Serializer.DeserializeLength(stream, length, ref instance);
      return instance;
    }

    public static Vector3 Deserialize(byte[] buffer)
    {
      Vector3 instance = new Vector3();
      using (MemoryStream ms = new MemoryStream(buffer))
        Vector3Serializer.Deserialize(ms, ref instance);
      return instance;
    }

    /// <summary>
    /// Components missing from the buffer keep the caller's existing values.
    /// </summary>
    public static Vector3 Deserialize(byte[] buffer, ref Vector3 instance)
    {
      using (MemoryStream ms = new MemoryStream(buffer))
        Vector3Serializer.Deserialize(ms, ref instance);
      return instance;
    }

    /// <summary>
    /// Key bytes come from ReadByte and floats from the BinaryReader on the same stream, in that
    /// order.
    /// </summary>
    public static Vector3 Deserialize(Stream stream, ref Vector3 instance)
    {
      BinaryReader binaryReader = new BinaryReader(stream);
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte != -1)
        {
          switch (keyByte)
          {
            // Key byte 13 is field 1 with wire type 5, a four-byte little-endian float.
            case 13:
              instance.x = binaryReader.ReadSingle();
              continue;
            case 21:
              instance.y = binaryReader.ReadSingle();
              continue;
            // Key byte 29 is field 3 with wire type 5, the z component.
            case 29:
              instance.z = binaryReader.ReadSingle();
              continue;
            // Other fields are skipped; a repeated component keeps its last value.
            default:
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              uint field = key.Field;
              // Field 0 never appears in valid data, so reading has lost its place.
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

    public static Vector3 DeserializeLengthDelimited(Stream stream, ref Vector3 instance)
    {
      BinaryReader binaryReader = new BinaryReader(stream);
      long length = ProtocolParser.ReadUInt32(stream);
      long position = stream.Position;
      // Example: a prefix of 15, as Serialize produces, read at Position 4 gives a limit of 19.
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
          case 29:
            instance.z = binaryReader.ReadSingle();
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
      // Overshooting the limit means a field crossed the declared end, so this throws.
      return stream.Position == limit ? instance : throw new InvalidOperationException("Read past max limit");
    }

    public static Vector3 DeserializeLength(Stream stream, int length, ref Vector3 instance)
    {
      BinaryReader binaryReader = new BinaryReader(stream);
      // The caller gives the byte count; no prefix is read.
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
          case 29:
            instance.z = binaryReader.ReadSingle();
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
    /// Each component is a key byte plus four float bytes, so every vector takes 15 bytes.
    /// </summary>
    public static void Serialize(Stream stream, Vector3 instance)
    {
      BinaryWriter binaryWriter = new BinaryWriter(stream);
      stream.WriteByte((byte) 13);
      binaryWriter.Write(instance.x);
      stream.WriteByte((byte) 21);
      binaryWriter.Write(instance.y);
      stream.WriteByte((byte) 29);
      binaryWriter.Write(instance.z);
    }

    /// <summary>
    /// ToArray returns exactly the 15 serialized bytes.
    /// </summary>
    public static byte[] SerializeToBytes(Vector3 instance)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        Vector3Serializer.Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
