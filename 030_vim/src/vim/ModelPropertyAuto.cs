/*
 * Adds protocol buffer reading and writing to ModelProperty: a varint id (field 1), a signed
 * number sent as a varint (field 2), a UTF-8 string (field 3) and a byte array (field 4). The fill
 * methods loop over key bytes and assign each matching property, stopping at end of stream, at a
 * varint length prefix's end, or at a length the caller gives. ModelPersistentData reads each of
 * its nested properties through DeserializeLengthDelimited and writes them with Serialize.
 * Serialize always writes the id and the number, and writes the string and blob only when they are
 * not null.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Text;
namespace vim
{
  public partial class ModelProperty
  {
    public ulong EntityAttributeDefinitionId { get; set; }
    /// <summary>
    /// Carried on the wire as the unsigned 64-bit pattern of this value.
    /// </summary>
    public long NumericValue { get; set; }
    public string StringValue { get; set; }
    public byte[] BlobValue { get; set; }
    public static ModelProperty Deserialize(Stream stream)
    {
      ModelProperty instance = new ModelProperty();
      ModelProperty.Deserialize(stream, instance);
      return instance;
    }

    public static ModelProperty DeserializeLengthDelimited(Stream stream)
    {
      ModelProperty instance = new ModelProperty();
      ModelProperty.DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static ModelProperty DeserializeLength(Stream stream, int length)
    {
      ModelProperty instance = new ModelProperty();
      ModelProperty.DeserializeLength(stream, length, instance);
      return instance;
    }

    public static ModelProperty Deserialize(byte[] buffer)
    {
      ModelProperty instance = new ModelProperty();
      using (MemoryStream ms = new MemoryStream(buffer))
        ModelProperty.Deserialize(ms, instance);
      return instance;
    }

    public static ModelProperty Deserialize(byte[] buffer, ModelProperty instance)
    {
      using (MemoryStream ms = new MemoryStream(buffer))
        ModelProperty.Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Stops only when the stream ends; a repeated field replaces the earlier value.
    /// </summary>
    public static ModelProperty Deserialize(Stream stream, ModelProperty instance)
    {
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte != -1)
        {
          switch (keyByte)
          {
            // Key byte 8 is field 1 with wire type 0, a varint.
            case 8:
              instance.EntityAttributeDefinitionId = ProtocolParser.ReadUInt64(stream);
              continue;
            case 16:
              // Casting the unsigned varint back to long restores negatives: 0xFFFFFFFFFFFFFFFF
              // becomes -1.
              instance.NumericValue = (long) ProtocolParser.ReadUInt64(stream);
              continue;
            // Key byte 26 is field 3, a length-prefixed string decoded from UTF-8.
            case 26:
              instance.StringValue = ProtocolParser.ReadString(stream);
              continue;
            // Key byte 34 is field 4, a length-prefixed run of raw bytes.
            case 34:
              instance.BlobValue = ProtocolParser.ReadBytes(stream);
              continue;
            // Other keys, including multi-byte ones, are rebuilt from this byte and their data
            // skipped by wire type.
            default:
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              uint field = key.Field;
              // Field 0 cannot occur in valid data, so reading has gone out of step.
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

    public static ModelProperty DeserializeLengthDelimited(
      Stream stream,
      ModelProperty instance)
    {
      long length = ProtocolParser.ReadUInt32(stream);
      long position = stream.Position;
      // Example: a prefix of 9 read at Position 100 gives a limit of 109.
      long limit = length + position;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 8:
            instance.EntityAttributeDefinitionId = ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.NumericValue = (long) ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            instance.StringValue = ProtocolParser.ReadString(stream);
            continue;
          case 34:
            instance.BlobValue = ProtocolParser.ReadBytes(stream);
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
      // Ending past the limit means a field overran the message's declared size.
      return stream.Position == limit ? instance : throw new InvalidOperationException("Read past max limit");
    }

    public static ModelProperty DeserializeLength(
      Stream stream,
      int length,
      ModelProperty instance)
    {
      // Uses the caller's byte count instead of reading a prefix.
      long limit = stream.Position + length;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 8:
            instance.EntityAttributeDefinitionId = ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.NumericValue = (long) ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            instance.StringValue = ProtocolParser.ReadString(stream);
            continue;
          case 34:
            instance.BlobValue = ProtocolParser.ReadBytes(stream);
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
    /// Field order is 1, 2, 3, 4; the reading loops accept any order.
    /// </summary>
    public static void Serialize(Stream stream, ModelProperty instance)
    {
      stream.WriteByte((byte) 8);
      ProtocolParser.WriteUInt64(stream, instance.EntityAttributeDefinitionId);
      stream.WriteByte((byte) 16);
      // A negative number takes the full ten varint bytes, since its high bits are set once cast
      // to ulong.
      ProtocolParser.WriteUInt64(stream, (ulong) instance.NumericValue);
      // A null string is left out, while an empty string is written with length 0.
      if (instance.StringValue != null)
      {
        stream.WriteByte((byte) 26);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.StringValue));
      }
      if (instance.BlobValue != null)
      {
        stream.WriteByte((byte) 34);
        ProtocolParser.WriteBytes(stream, instance.BlobValue);
      }
    }

    /// <summary>
    /// ToArray copies exactly the bytes written.
    /// </summary>
    public static byte[] SerializeToBytes(ModelProperty instance)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        ModelProperty.Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
