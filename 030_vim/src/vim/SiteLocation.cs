/*
 * Holds a site's latitude, longitude, angle and elevation as doubles and converts them to and from
 * a protobuf message. Each value is one of fields 1 to 4 with wire type 1: a key byte (9, 17, 25
 * or 33) followed by eight little-endian bytes. Serialize always writes all four values in that
 * order, so its output is always 4 × (1 + 8) = 36 bytes. EnvironmentDef nests this message as its
 * field 14 and reads it with DeserializeLengthDelimited. No reader resets any value before
 * parsing, so a value absent from the stream keeps what the instance held.
 */
using System;
using System.IO;

namespace vim {
  public class SiteLocation {
    public double Latitude { get; set; }

    public double Longitude { get; set; }

    public double Angle { get; set; }

    public double Elevation { get; set; }

    public string PlaceName;
    public static SiteLocation Deserialize(Stream stream) {
      var instance = new SiteLocation(); Deserialize(stream, instance); return instance;
    }
    
    public static SiteLocation DeserializeLengthDelimited(Stream stream){
      var instance = new SiteLocation();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
    
    public static SiteLocation DeserializeLength(Stream stream, int length)
    {
      var instance = new SiteLocation();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    public static SiteLocation Deserialize(byte[] buffer) {
      var instance = new SiteLocation();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    public static SiteLocation Deserialize(byte[] buffer, SiteLocation instance) {
      using (var ms = new MemoryStream(buffer))
      Deserialize(ms, instance);
      return instance;
    }
    /// <summary>
    /// Reads to the end of the stream, so the stream should hold only one SiteLocation's bytes.
    /// </summary>
    public static SiteLocation Deserialize(Stream stream, SiteLocation instance)  {
      // Supplies ReadDouble, which takes the next eight bytes as a little-endian IEEE double. It
      // is not disposed, so the caller's stream stays open.
      var reader = new BinaryReader(stream);
      while(true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
              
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
          // Key 9 is field 1 with wire type 1, (1 << 3) | 1. A value sent with any other wire type
          // falls to default and is skipped.
          case (9):
            instance.Latitude = reader.ReadDouble();
            continue;
          case (17):
            instance.Longitude = reader.ReadDouble();
            continue;
          case (25):
            instance.Angle = reader.ReadDouble();
            continue;
          case (33):
            instance.Elevation = reader.ReadDouble();
            continue;
        }
      }
      
      return instance;
    }
    
    public static SiteLocation DeserializeLengthDelimited(Stream stream, SiteLocation instance)  {
      var reader = new BinaryReader(stream);
      // Position is taken after the prefix is read: for the 36 bytes Serialize produces, the
      // prefix is the single byte 0x24, and the loop ends 36 bytes after it.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
      while(true)
      {
        // Each known value is exactly eight bytes, so an overshoot comes from a skipped unknown
        // field, or from a prefix too short to cover the last value.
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
          case (9):
            instance.Latitude = reader.ReadDouble();
            continue;
          case (17):
            instance.Longitude = reader.ReadDouble();
            continue;
          case (25):
            instance.Angle = reader.ReadDouble();
            continue;
          case (33):
            instance.Elevation = reader.ReadDouble();
            continue;
        }
      }
      
      return instance;
    }
    
    public static SiteLocation DeserializeLength(Stream stream, int length, SiteLocation instance)  {
      var reader = new BinaryReader(stream);
      // With a caller-given length of 0, nothing is read and the instance is returned unchanged.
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
          case (9):
            instance.Latitude = reader.ReadDouble();
            continue;
          case (17):
            instance.Longitude = reader.ReadDouble();
            continue;
          case (25):
            instance.Angle = reader.ReadDouble();
            continue;
          case (33):
            instance.Elevation = reader.ReadDouble();
            continue;
        }
      }
      
      return instance;
    }
  
    public static void Serialize(Stream stream, SiteLocation instance) {
      // Write(double) emits eight little-endian bytes, matching what the readers take with
      // ReadDouble.
      var writer = new BinaryWriter(stream);
      stream.WriteByte(9);
      writer.Write(instance.Latitude);
      stream.WriteByte(17);
      writer.Write(instance.Longitude);
      stream.WriteByte(25);
      writer.Write(instance.Angle);
      stream.WriteByte(33);
      writer.Write(instance.Elevation);
    }
    
    /// <summary>
    /// ToArray trims the output to the written length. The result has no length prefix, so it is
    /// read back with Deserialize(byte[]).
    /// </summary>
    public static byte[] SerializeToBytes(SiteLocation instance) {
        using (var ms = new MemoryStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
    }
  }
}
