/*
 * Holds one blob's descriptor and converts it to and from a protobuf message, with key bytes 10,
 * 16, 25 and 32 carrying fields 1 to 4. Those fields are a length-prefixed UTF-8 string, a varint
 * enum, eight little-endian bytes and a varint. Three readers share one parsing loop and differ
 * only in where they stop: Deserialize stops at the end of the stream, DeserializeLengthDelimited
 * reads a varint byte count first, and DeserializeLength takes the count from the caller. The
 * byte-array overloads and the overloads without an instance only wrap these three. Serialize
 * skips a null path and a zero format or content_type, and the readers reset those fields to their
 * defaults before parsing, so an omitted field reads back as its default.
 */
using System;
using System.IO;

namespace vim {
  public class BlobDef {
    public string path { get; set; }

    /// <summary>
    /// Defaults to UNCOMPRESSED, which Serialize omits and each reader restores before parsing, so
    /// a message with no field 2 reads back as uncompressed.
    /// </summary>
    public Format format { get; set; } = Format.UNCOMPRESSED;
    /// <summary>
    /// Readers cast the raw varint to this enum with no range check, so an unknown number such as 5
    /// is kept as (Format)5 rather than rejected.
    /// </summary>
    public enum Format {
      UNCOMPRESSED = 0,
      CLOUD_COMPRESS = 1,
    }

    public ulong hash { get; set; }

    /// <summary>
    /// What the blob holds, as bits (field 4; 028 groups a scene's blobs by them: 4 geometry, 8 wire
    /// geometry, 16 external objects, 2048 3D solids, 4096 bitmaps, others materials).
    /// </summary>
    public int content_type { get; set; }

    public float CompressedRatio { get; set; }

    public static BlobDef Deserialize(Stream stream) {
      var instance = new BlobDef(); Deserialize(stream, instance); return instance;
    }
    
    public static BlobDef DeserializeLengthDelimited(Stream stream){
      var instance = new BlobDef();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
    
    public static BlobDef DeserializeLength(Stream stream, int length)
    {
      var instance = new BlobDef();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    /// <summary>
    /// Treats the whole buffer as one message with no length prefix; the MemoryStream ends where
    /// the buffer ends, and that ends the read loop.
    /// </summary>
    public static BlobDef Deserialize(byte[] buffer) {
      var instance = new BlobDef();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    /// <summary>
    /// Fills the caller's instance; path is not reset first, so a buffer without field 1 leaves the
    /// earlier path in place.
    /// </summary>
    public static BlobDef Deserialize(byte[] buffer, BlobDef instance) {
      using (var ms = new MemoryStream(buffer))
      Deserialize(ms, instance);
      return instance;
    }
    public static BlobDef Deserialize(Stream stream, BlobDef instance)  {
      // Used only for the eight-byte hash. It is not disposed, since disposing a BinaryReader
      // closes the stream it wraps by default.
      var reader = new BinaryReader(stream);
      instance.format = Format.UNCOMPRESSED;
      instance.hash = 0UL;
      instance.content_type = 0;
      while(true)
      {
        // End of stream is the only stop in this overload, so the stream must hold exactly one
        // message; fields from a following message would be merged into this instance.
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
              
        // Each case matches a whole one-byte key, (field << 3) | wire type: 10 is field 1 wire 2,
        // 16 is field 2 wire 0, 25 is field 3 wire 1, 32 is field 4 wire 0. A known field sent
        // with another wire type falls to default and is skipped.
        switch(keyByte){
          default:
          {
            // ReadKey decodes the key starting from the byte already read, and SkipKey passes over
            // its value by wire type, so unknown fields are ignored. Field number 0 is never valid
            // in protobuf and points to a misaligned stream.
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            var field = key.Field;
            if (field == 0)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
          }
          case (10):
            instance.path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case (16):
            instance.format = (Format)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (25):
            instance.hash = reader.ReadUInt64();
            continue;
          case (32):
            // The varint is narrowed to int, so a negative content_type survives a round trip: -1
            // is written as 0xFFFFFFFFFFFFFFFF and truncates back to -1.
            instance.content_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }
      }
      
      return instance;
    }
    
    public static BlobDef DeserializeLengthDelimited(Stream stream, BlobDef instance)  {
      var reader = new BinaryReader(stream);
      instance.format = Format.UNCOMPRESSED;
      instance.hash = 0UL;
      instance.content_type = 0;
      // C# evaluates left to right, so Position is taken after the varint prefix is read: a prefix
      // byte 0x05 read at offset 10 gives limit 11 + 5 = 16.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
      while(true)
      {
        // Stopping exactly on the limit ends the message; overshooting means the last field's
        // value ran past the declared length.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new InvalidOperationException("Read past max limit");
        }
        
        int keyByte = stream.ReadByte();
        // Running out of data before the limit means the prefix promised more bytes than the
        // stream holds.
        if (keyByte == -1)
          throw new EndOfStreamException();
              
        switch(keyByte){
          default:
          {
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            var field = key.Field;
            if (field == 0)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
          }
          case (10):
            instance.path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case (16):
            instance.format = (Format)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (25):
            instance.hash = reader.ReadUInt64();
            continue;
          case (32):
            instance.content_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }
      }
      
      return instance;
    }
    
    public static BlobDef DeserializeLength(Stream stream, int length, BlobDef instance)  {
      var reader = new BinaryReader(stream);
      instance.format = Format.UNCOMPRESSED;
      instance.hash = 0UL;
      instance.content_type = 0;
      // The caller gives the length, so no prefix is read: at Position 40 with length 12 the loop
      // stops at 52.
      long limit = stream.Position + length;
      while(true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new InvalidOperationException("Read past max limit");
        }
        
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
              
        switch(keyByte){
          default:
          {
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            var field = key.Field;
            if (field == 0)
              throw new IOException("Invalid field id: 0, something went wrong in the stream");
            
            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            continue;
          }
          case (10):
            instance.path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
            continue;
          case (16):
            instance.format = (Format)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (25):
            instance.hash = reader.ReadUInt64();
            continue;
          case (32):
            instance.content_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
        }
      }
      
      return instance;
    }
  
    public static void Serialize(Stream stream, BlobDef instance) {
      var writer = new BinaryWriter(stream);
      var npath = instance.path;
      if(npath != null) {
        stream.WriteByte(10);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(npath));
      }
      if(instance.format != (Format)0) {
        stream.WriteByte(16);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
      }
      // Written even when 0, so a serialized BlobDef always carries field 3 as nine bytes: the key
      // and eight hash bytes.
      stream.WriteByte(25);
      writer.Write(instance.hash);
      if(instance.content_type != 0) {
        stream.WriteByte(32);
        // Casting a negative int to ulong sign-extends it, giving a ten-byte varint that the
        // readers narrow back to the same int.
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.content_type);
      }
    }
    
    public static byte[] SerializeToBytes(BlobDef instance) {
        using (var ms = new MemoryStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
    }
  }
}
