/*
 * Adds protocol buffer reading and writing to ModelPersistentData: a fixed 64-bit id (field 1), a
 * bool (field 2) and a repeated nested ModelProperty (field 3). The fill methods read key bytes in
 * a loop and stop at end of stream, at a varint length prefix's end, or at a length the caller
 * gives. Each nested property is read through ModelProperty.DeserializeLengthDelimited, and
 * Serialize mirrors this by writing a byte count before each property. The shortcut overloads
 * create an instance or wrap a buffer in a MemoryStream and then call a fill method.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
namespace vim
{
  public partial class ModelPersistentData
  {
    /// <summary>
    /// Stored on the wire as 8 raw bytes, not as a varint.
    /// </summary>
    public ulong EvvirelId { get; set; }
    public bool ModelPresentInProject { get; set; }
    /// <summary>
    /// One list entry for each field-3 record found in the data.
    /// </summary>
    public List<ModelProperty> ModelProperties { get; set; }
    /// <summary>
    /// Reads to end of stream, so this cannot be used for a message embedded in other data.
    /// </summary>
    public static ModelPersistentData Deserialize(Stream stream)
    {
      ModelPersistentData instance = new ModelPersistentData();
      ModelPersistentData.Deserialize(stream, instance);
      return instance;
    }

    public static ModelPersistentData DeserializeLengthDelimited(Stream stream)
    {
      ModelPersistentData instance = new ModelPersistentData();
      ModelPersistentData.DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    public static ModelPersistentData DeserializeLength(Stream stream, int length)
    {
      ModelPersistentData instance = new ModelPersistentData();
      ModelPersistentData.DeserializeLength(stream, length, instance);
      return instance;
    }

    public static ModelPersistentData Deserialize(byte[] buffer)
    {
      ModelPersistentData instance = new ModelPersistentData();
      using (MemoryStream ms = new MemoryStream(buffer))
        ModelPersistentData.Deserialize(ms, instance);
      return instance;
    }

    public static ModelPersistentData Deserialize(
      byte[] buffer,
      ModelPersistentData instance)
    {
      using (MemoryStream memoryStream = new MemoryStream(buffer))
        ModelPersistentData.Deserialize((Stream) memoryStream, instance);
      return instance;
    }

    /// <summary>
    /// The BinaryReader shares the stream's position with ProtocolParser, so the two read in step
    /// and their order matters.
    /// </summary>
    public static ModelPersistentData Deserialize(
      Stream stream,
      ModelPersistentData instance)
    {
      BinaryReader binaryReader = new BinaryReader(stream);
      // An existing list is kept and added to, so filling an instance that already has properties
      // appends the new ones after them.
      if (instance.ModelProperties == null)
        instance.ModelProperties = new List<ModelProperty>();
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte != -1)
        {
          switch (keyByte)
          {
            // Key byte 9 is field 1 with wire type 1: eight bytes read as a little-endian unsigned
            // 64-bit value.
            case 9:
              instance.EvvirelId = binaryReader.ReadUInt64();
              continue;
            // Key byte 16 is field 2 with wire type 0, a varint holding the bool.
            case 16:
              instance.ModelPresentInProject = ProtocolParser.ReadBool(stream);
              continue;
            // Key byte 26 is field 3 with wire type 2; each occurrence adds one property, read
            // through its own length prefix.
            case 26:
              instance.ModelProperties.Add(ModelProperty.DeserializeLengthDelimited(stream));
              continue;
            // Unknown fields are skipped by wire type, so data carrying extra fields still loads.
            default:
              Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
              uint field = key.Field;
              // Field 0 is never valid, so the reader has lost its place in the data.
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

    public static ModelPersistentData DeserializeLengthDelimited(
      Stream stream,
      ModelPersistentData instance)
    {
      BinaryReader binaryReader = new BinaryReader(stream);
      if (instance.ModelProperties == null)
        instance.ModelProperties = new List<ModelProperty>();
      long length = ProtocolParser.ReadUInt32(stream);
      long position = stream.Position;
      // Example: a prefix of 30 read at Position 5 sets the limit to 35.
      long limit = length + position;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 9:
            instance.EvvirelId = binaryReader.ReadUInt64();
            continue;
          case 16:
            instance.ModelPresentInProject = ProtocolParser.ReadBool(stream);
            continue;
          case 26:
            instance.ModelProperties.Add(ModelProperty.DeserializeLengthDelimited(stream));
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
      // Position must equal the limit; a nested property or skipped field that ran past it makes
      // this throw.
      return stream.Position == limit ? instance : throw new InvalidOperationException("Read past max limit");
    }

    public static ModelPersistentData DeserializeLength(
      Stream stream,
      int length,
      ModelPersistentData instance)
    {
      BinaryReader binaryReader = new BinaryReader(stream);
      if (instance.ModelProperties == null)
        instance.ModelProperties = new List<ModelProperty>();
      // The caller supplies the byte count; no prefix is read.
      long limit = stream.Position + length;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 9:
            instance.EvvirelId = binaryReader.ReadUInt64();
            continue;
          case 16:
            instance.ModelPresentInProject = ProtocolParser.ReadBool(stream);
            continue;
          case 26:
            instance.ModelProperties.Add(ModelProperty.DeserializeLengthDelimited(stream));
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
    /// The id and the bool are written every time, even when they hold default values; properties
    /// are written only if the list is not null.
    /// </summary>
    public static void Serialize(Stream stream, ModelPersistentData instance)
    {
      BinaryWriter binaryWriter = new BinaryWriter(stream);
      stream.WriteByte((byte) 9);
      binaryWriter.Write(instance.EvvirelId);
      stream.WriteByte((byte) 16);
      ProtocolParser.WriteBool(stream, instance.ModelPresentInProject);
      if (instance.ModelProperties != null)
      {
        foreach (ModelProperty modelProperty in instance.ModelProperties)
        {
          stream.WriteByte((byte) 26);
          // Each property is first written to a temporary stream, so its byte count is known
          // before the length prefix has to be written.
          using (MemoryStream memoryStream = new MemoryStream())
          {
            ModelProperty.Serialize((Stream) memoryStream, modelProperty);
            uint length = (uint) memoryStream.Length;
            ProtocolParser.WriteUInt32(stream, length);
            // GetBuffer can be larger than the written data, so only the first length bytes are
            // copied.
            stream.Write(memoryStream.GetBuffer(), 0, (int) length);
          }
        }
      }
    }

    /// <summary>
    /// Returns just the serialized bytes, sized to the data written.
    /// </summary>
    public static byte[] SerializeToBytes(ModelPersistentData instance)
    {
      using (MemoryStream ms = new MemoryStream())
      {
        ModelPersistentData.Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
