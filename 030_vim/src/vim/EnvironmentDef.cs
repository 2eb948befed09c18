/*
 * Holds a scene environment's settings and converts them to and from a protobuf message with
 * fields 1 to 14, each keyed by a single byte. The settings are a lighting type, integer date,
 * time and place values, a rotation, texture indexes, sketch options and an optional SiteLocation.
 * Serialize writes every field except siteLocation even when it is zero, writes one varint per
 * skybox entry, and nests sketchBackColor and siteLocation as length-prefixed sub-messages built
 * in a temporary MemoryStream. The three readers share one switch and differ only in where they
 * stop: at end of stream, after a varint length prefix, or after a length the caller gives. Before
 * parsing, each reader resets type and watermarkTexture_index and makes sure the skybox list
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vim {

  public class EnvironmentDef {
    public LightingType type { get; set; } = LightingType.NONE;
    /// <summary>
    /// Readers cast the varint to this enum without a range check, so an unknown number passes
    /// through as a raw value. EnvMap and NoShadows share value 2 with LIGHT_MAP, so ToString on 2
    /// may return any of the three names.
    /// </summary>
    public enum LightingType {
      NONE = 0,
      AMBIENT_MAP = 1,
      LIGHT_MAP = 2,
      // the viewer's names of another generation: baked light maps, no realtime shadows (aliases)
      EnvMap = LIGHT_MAP, NoShadows = LIGHT_MAP,
    }

    /// <summary>
    /// Fields 2 to 8, each a plain varint. The readers never reset them, so when an instance is
    /// reused, any of these fields missing from the stream keeps its old value.
    /// </summary>
    public int month { get; set; }
    public int day { get; set; }
    public int hour { get; set; }
    public int minutes { get; set; }
    public int latitude { get; set; }
    public int longitude { get; set; }

    public int rotation { get; set; }

    /// <summary>
    /// Field 9 is written unpacked, as one key byte 72 and one varint per entry, so three textures
    /// give three key-value pairs.
    /// </summary>
    public List<int> skyBoxTextures_index { get; set; }

    public bool sketchMode { get; set; }

    /// <summary>
    /// Declared as a field rather than a property because the readers pass it by ref to
    /// Color.DeserializeLengthDelimited, and C# cannot pass a property by ref.
    /// </summary>
    public Color sketchBackColor;

    public bool sketchThickLine { get; set; }
    /// <summary>
    /// Readers set this to -1 before parsing, so -1 after a read means field 13 was absent.
    /// </summary>
    public int watermarkTexture_index { get; set; }
    public SiteLocation siteLocation { get; set; }

    public static EnvironmentDef Deserialize(Stream stream) {
      var instance = new EnvironmentDef(); Deserialize(stream, instance); return instance;
    }
    
    public static EnvironmentDef DeserializeLengthDelimited(Stream stream){
      var instance = new EnvironmentDef();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
    
    public static EnvironmentDef DeserializeLength(Stream stream, int length)
    {
      var instance = new EnvironmentDef();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    public static EnvironmentDef Deserialize(byte[] buffer) {
      var instance = new EnvironmentDef();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    public static EnvironmentDef Deserialize(byte[] buffer, EnvironmentDef instance) {
      using (var ms = new MemoryStream(buffer))
      Deserialize(ms, instance);
      return instance;
    }
    public static EnvironmentDef Deserialize(Stream stream, EnvironmentDef instance)  {
      // Only type, the skybox list and watermarkTexture_index get defaults here. An existing list
      // is kept, so entries already in it stay ahead of the ones read now.
      instance.type = LightingType.NONE;
      if(instance.skyBoxTextures_index == null)
        instance.skyBoxTextures_index = new List<int>();
      instance.watermarkTexture_index = -1;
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
          case (8):
            instance.type = (LightingType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (16):
            instance.month = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (24):
            instance.day = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (32):
            instance.hour = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (40):
            instance.minutes = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (48):
            instance.latitude = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (56):
            instance.longitude = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (64):
            instance.rotation = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (72):
            // Each key 72 appends one entry. A packed list, key 74 (field 9 with wire type 2),
            // matches no case and is skipped by the default branch.
            instance.skyBoxTextures_index.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          case (80):
            instance.sketchMode = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          case (90):
            // The Color reader reads its own varint length prefix and writes directly into this
            // field through the ref.
            vim.Color.DeserializeLengthDelimited(stream, ref instance.sketchBackColor);
            continue;
          case (96):
            instance.sketchThickLine = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          case (104):
            // A stored -1 arrives as a ten-byte varint, and the cast to int brings it back to -1.
            instance.watermarkTexture_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (114):
            // An existing SiteLocation is filled in place, so any of its fields missing from the
            // nested message keep their values; when there is none, a new one is created.
            if(instance.siteLocation == null)
              instance.siteLocation = SiteLocation.DeserializeLengthDelimited(stream);
            else
              SiteLocation.DeserializeLengthDelimited(stream, instance.siteLocation);
            continue;
        }
      }
      
      return instance;
    }
    
    public static EnvironmentDef DeserializeLengthDelimited(Stream stream, EnvironmentDef instance)  {
      instance.type = LightingType.NONE;
      if(instance.skyBoxTextures_index == null)
        instance.skyBoxTextures_index = new List<int>();
      instance.watermarkTexture_index = -1;
      // The prefix is read before Position is taken: a one-byte prefix 0x20 read at offset 0 gives
      // limit 1 + 32 = 33.
      long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
      while(true)
      {
        // Stopping exactly on the limit ends this message so an enclosing reader can go on;
        // overshooting means a nested value was longer than the prefix allowed.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new InvalidOperationException("Read past max limit");
        }
        
        int keyByte = stream.ReadByte();
        // Hitting the end here means the stream ended short of the length the prefix promised.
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
          case (8):
            instance.type = (LightingType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (16):
            instance.month = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (24):
            instance.day = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (32):
            instance.hour = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (40):
            instance.minutes = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (48):
            instance.latitude = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (56):
            instance.longitude = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (64):
            instance.rotation = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (72):
            instance.skyBoxTextures_index.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          case (80):
            instance.sketchMode = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          case (90):
            vim.Color.DeserializeLengthDelimited(stream, ref instance.sketchBackColor);
            continue;
          case (96):
            instance.sketchThickLine = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          case (104):
            instance.watermarkTexture_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (114):
            if(instance.siteLocation == null)
              instance.siteLocation = SiteLocation.DeserializeLengthDelimited(stream);
            else
              SiteLocation.DeserializeLengthDelimited(stream, instance.siteLocation);
            continue;
        }
      }
      
      return instance;
    }
    
    public static EnvironmentDef DeserializeLength(Stream stream, int length, EnvironmentDef instance)  {
      instance.type = LightingType.NONE;
      if(instance.skyBoxTextures_index == null)
        instance.skyBoxTextures_index = new List<int>();
      instance.watermarkTexture_index = -1;
      // The limit is fixed before the loop: with Position 100 and length 0 the loop exits at once,
      // leaving only the reset defaults.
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
          case (8):
            instance.type = (LightingType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (16):
            instance.month = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (24):
            instance.day = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (32):
            instance.hour = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (40):
            instance.minutes = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (48):
            instance.latitude = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (56):
            instance.longitude = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (64):
            instance.rotation = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (72):
            instance.skyBoxTextures_index.Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
            continue;
          case (80):
            instance.sketchMode = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          case (90):
            vim.Color.DeserializeLengthDelimited(stream, ref instance.sketchBackColor);
            continue;
          case (96):
            instance.sketchThickLine = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
            continue;
          case (104):
            instance.watermarkTexture_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
            continue;
          case (114):
            if(instance.siteLocation == null)
              instance.siteLocation = SiteLocation.DeserializeLengthDelimited(stream);
            else
              SiteLocation.DeserializeLengthDelimited(stream, instance.siteLocation);
            continue;
        }
      }
      
      return instance;
    }
  
    /// <summary>
    /// Writes fields in number order with one-byte keys, which is possible because every field
    /// number here is at most 15: (15 &lt;&lt; 3) | 7 = 127. Fields 1 to 8 and 10 to 13 are always
    /// written, so even a default instance produces a non-empty message.
    /// </summary>
    public static void Serialize(Stream stream, EnvironmentDef instance) {
      stream.WriteByte(8);
      // The enum cast gives its number, so LIGHT_MAP and its two aliases all write 2.
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
      stream.WriteByte(16);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.month);
      stream.WriteByte(24);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.day);
      stream.WriteByte(32);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.hour);
      stream.WriteByte(40);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.minutes);
      stream.WriteByte(48);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.latitude);
      stream.WriteByte(56);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.longitude);
      stream.WriteByte(64);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.rotation);

      // A null list writes nothing, the same as an empty one; after reading, the list is empty
      // rather than null.
      if(instance.skyBoxTextures_index != null)
        foreach (var i in instance.skyBoxTextures_index) {
          stream.WriteByte(72);
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)i);
        }
      stream.WriteByte(80);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.sketchMode);
      stream.WriteByte(90);
      // The Color body goes into a temporary stream first because its byte count has to be written
      // as a varint before it.
      uint SizesketchBackColor;
      using (var ms = new MemoryStream())
      {
        vim.Color.Serialize(ms, instance.sketchBackColor);
        SizesketchBackColor = (uint) ms.Length;
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, SizesketchBackColor);
        // GetBuffer returns the MemoryStream's internal array, which can be longer than the data,
        // so only the first SizesketchBackColor bytes are copied.
        stream.Write(ms.GetBuffer(), 0, (int)SizesketchBackColor);
      }
      stream.WriteByte(96);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.sketchThickLine);
      stream.WriteByte(104);
      // The default -1 sign-extends to 0xFFFFFFFFFFFFFFFF and takes ten bytes on the wire.
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.watermarkTexture_index);
// Field 14 is left out when siteLocation is null; readers then leave siteLocation as it was, which
// is null on a fresh instance.
if(instance.siteLocation != null) {
        stream.WriteByte(114);
        var msiteLocation = instance.siteLocation;
        if(msiteLocation != null)
          using (var ms = new MemoryStream()) {
            SiteLocation.Serialize(ms, msiteLocation);
            uint size = (uint) ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
            stream.Write(ms.GetBuffer(), 0, (int)size);
          }
      }
    }
    
    /// <summary>
    /// The result has no outer length prefix, so it pairs with Deserialize(byte[]) rather than the
    /// length-delimited readers.
    /// </summary>
    public static byte[] SerializeToBytes(EnvironmentDef instance) {
        using (var ms = new MemoryStream()) {
          Serialize(ms, instance);
          return ms.ToArray();
        }
    }
  }
}
