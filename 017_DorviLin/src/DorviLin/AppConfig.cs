/*
 * Holds a peer application's type, version and client id, and converts it to and from the
 * protocol-buffers wire format. Each Deserialize variant first resets the defaults, then passes
 * key bytes to ReadField until the stream ends or a byte limit is reached. Serialize writes the
 * fields back in field order.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
  public class AppConfig
  {
    
    public AppConfig() {
    }
    
    public AppConfig(string cad_custom_id) : this() {
      this.custom_id = AppCadMasterClient.GetCheckClientRegistryName(cad_custom_id);
    }
    
    /// <summary>
    /// AppType
    /// </summary>
    public AppType type { get; set; }
    
    /// <summary>
    /// major version
    /// </summary>
    public int major_version { get; set; }
    
    /// <summary>
    /// minor version
    /// </summary>
    public int minor_version { get; set; }
    
    /// <summary>
    /// client unique id, i.e. Autodesk, Bentley, etc
    /// </summary>
    public string custom_id { get; set; }
    
    public static AppConfig Deserialize(Stream stream) {
      var instance = new AppConfig();
      Deserialize(stream, instance);
      return instance;
    }
    
    public static AppConfig DeserializeLengthDelimited(Stream stream) {
      var instance = new AppConfig();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
    
    public static AppConfig DeserializeLength(Stream stream, int length) {
      var instance = new AppConfig();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    
    public static AppConfig Deserialize(byte[] buffer) {
      var instance = new AppConfig();
      using (var ms = new MemoryStream(buffer)) {
        Deserialize((Stream)ms, instance);
      }
      return instance;
    }
    
    public static AppConfig Deserialize(byte[] buffer, AppConfig instance) {
      using (var ms = new MemoryStream(buffer)) {
        Deserialize((Stream)ms, instance);
      }
      return instance;
    }
    
    public static AppConfig Deserialize(Stream stream, AppConfig instance) {
      // Defaults are applied before reading, so fields missing from the data come out as Unknown
      // and 1.0, even when an existing instance is being filled.
      SetDefaults(instance);
      while (true) {
        int keyByte = stream.ReadByte();
        if (keyByte == -1) {
          break;
        }
        ReadField(stream, keyByte, instance);
      }
      return instance;
    }
    
    public static AppConfig DeserializeLengthDelimited(Stream stream, AppConfig instance) {
      SetDefaults(instance);
      // The limit is the length prefix plus the position after the prefix; e.g. a prefix of 6 that
      // leaves the stream at position 11 stops reading at 17.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      return ReadUntil(stream, limit, instance);
    }
    
    public static AppConfig DeserializeLength(Stream stream, int length, AppConfig instance) {
      SetDefaults(instance);
      long limit = stream.Position + length;
      return ReadUntil(stream, limit, instance);
    }
    
    /// <summary>
    /// custom_id is not reset, so filling an existing instance keeps its old id unless the data
    /// carries one.
    /// </summary>
    static void SetDefaults(AppConfig instance) {
      instance.type = AppType.Unknown;
      instance.major_version = 1;
      instance.minor_version = 0;
    }
    
    static AppConfig ReadUntil(Stream stream, long limit, AppConfig instance) {
      while (true) {
        // Stopping exactly on the limit ends the message; landing past it means a field overran
        // the declared length.
        if (stream.Position >= limit) {
          if (stream.Position == limit) {
            break;
          }
          throw new InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1) {
          throw new EndOfStreamException();
        }
        ReadField(stream, keyByte, instance);
      }
      return instance;
    }
    
    static void ReadField(Stream stream, int keyByte, AppConfig instance) {
      switch (keyByte) {
        // Key bytes are protobuf tags, field number times eight plus wire type: 8, 16 and 24 are
        // varint fields 1 to 3, and 34 is field 4 as a length-delimited string.
        case 8:
          instance.type = (AppType)(int)ProtocolParser.ReadUInt64(stream);
          return;
        case 16:
          instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
          return;
        case 24:
          instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
          return;
        case 34:
          instance.custom_id = ProtocolParser.ReadString(stream);
          return;
      }
      // Any other key is parsed as a full key and its value is skipped, so unknown fields are
      // tolerated; field number 0 is rejected as corrupt data.
      Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
      if (key.Field == 0u) {
        throw new IOException("Invalid field id: 0, something went wrong in the stream");
      }
      ProtocolParser.SkipKey(stream, key);
    }
    
    public static void Serialize(Stream stream, AppConfig instance) {
      // Type and both versions are always written; e.g. major_version 2 gives the bytes 16, 2.
      stream.WriteByte((byte)8);
      ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.type);
      stream.WriteByte((byte)16);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.major_version);
      stream.WriteByte((byte)24);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.minor_version);
      string customId = instance.custom_id;
      // A null id is left out, which a reader sees as the field being absent.
      if (customId != null) {
        stream.WriteByte((byte)34);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(customId));
      }
    }
    
    public static byte[] SerializeToBytes(AppConfig instance) {
      using (var ms = new MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
    
  }
  
}
