/*
 * Carries a connect or disconnect request in protocol-buffers form: the sender's AppConfig, router
 * id, connect and master flags, and environment. Deserialize reads to the end of the stream, the
 * length variants read up to a byte limit, and ReadField dispatches each key. The nested config is
 * written and read as a length-prefixed AppConfig.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
  public class MsgConnect
  {
    /// <summary>
    /// app config
    /// </summary>
    public AppConfig config { get; set; }
    
    /// <summary>
    /// app router id
    /// </summary>
    public int router_id { get; set; }
    
    /// <summary>
    /// true to connect, false to disconnect
    /// </summary>
    public bool connect { get; set; }
    
    /// <summary>
    /// true if the app master
    /// </summary>
    public bool master { get; set; }
    
    public string environment { get; set; }
    
    public static MsgConnect Deserialize(Stream stream) {
      var instance = new MsgConnect();
      Deserialize(stream, instance);
      return instance;
    }
    
    public static MsgConnect DeserializeLengthDelimited(Stream stream) {
      var instance = new MsgConnect();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
    
    public static MsgConnect DeserializeLength(Stream stream, int length) {
      var instance = new MsgConnect();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    
    public static MsgConnect Deserialize(byte[] buffer) {
      var instance = new MsgConnect();
      using (var ms = new MemoryStream(buffer)) {
        Deserialize((Stream)ms, instance);
      }
      return instance;
    }
    
    public static MsgConnect Deserialize(byte[] buffer, MsgConnect instance) {
      using (var ms = new MemoryStream(buffer)) {
        Deserialize((Stream)ms, instance);
      }
      return instance;
    }
    
    /// <summary>
    /// Unlike AppConfig, no defaults are set, so fields missing from the data keep whatever the
    /// instance already held.
    /// </summary>
    public static MsgConnect Deserialize(Stream stream, MsgConnect instance) {
      while (true) {
        int keyByte = stream.ReadByte();
        if (keyByte == -1) {
          break;
        }
        ReadField(stream, keyByte, instance);
      }
      return instance;
    }
    
    public static MsgConnect DeserializeLengthDelimited(Stream stream, MsgConnect instance) {
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      return ReadUntil(stream, limit, instance);
    }
    
    public static MsgConnect DeserializeLength(Stream stream, int length, MsgConnect instance) {
      long limit = stream.Position + length;
      return ReadUntil(stream, limit, instance);
    }
    
    static MsgConnect ReadUntil(Stream stream, long limit, MsgConnect instance) {
      while (true) {
        // Ending exactly on the limit finishes the message; passing it, or reaching end of stream
        // first, throws.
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
    
    static void ReadField(Stream stream, int keyByte, MsgConnect instance) {
      switch (keyByte) {
        // Key 10 is field 1, length-delimited; an existing config is filled in place, and
        // AppConfig resets its type and versions to defaults before reading.
        case 10:
          if (instance.config == null) {
            instance.config = AppConfig.DeserializeLengthDelimited(stream);
          }
          else {
            AppConfig.DeserializeLengthDelimited(stream, instance.config);
          }
          return;
        // Keys 16, 24 and 32 are varint fields 2 to 4, and 42 is field 5 as a string.
        case 16:
          instance.router_id = (int)ProtocolParser.ReadUInt64(stream);
          return;
        case 24:
          instance.connect = ProtocolParser.ReadBool(stream);
          return;
        case 32:
          instance.master = ProtocolParser.ReadBool(stream);
          return;
        case 42:
          instance.environment = ProtocolParser.ReadString(stream);
          return;
      }
      // Unknown fields are skipped by wire type; a zero field number is rejected.
      Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
      if (key.Field == 0u) {
        throw new IOException("Invalid field id: 0, something went wrong in the stream");
      }
      ProtocolParser.SkipKey(stream, key);
    }
    
    public static void Serialize(Stream stream, MsgConnect instance) {
      AppConfig cfg = instance.config;
      // The config is serialized into a scratch stream first, because its length must be written
      // before its bytes.
      if (cfg != null) {
        stream.WriteByte((byte)10);
        using (var ms = new MemoryStream()) {
          AppConfig.Serialize(ms, cfg);
          uint length = (uint)ms.Length;
          ProtocolParser.WriteUInt32(stream, length);
          // GetBuffer can be longer than the data, so only the recorded length is copied.
          stream.Write(ms.GetBuffer(), 0, (int)length);
        }
      }
      // Router id and the connect and master flags are always written; e.g. router_id 5 gives the
      // bytes 16, 5, and connect true gives 24, 1.
      stream.WriteByte((byte)16);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.router_id);
      stream.WriteByte((byte)24);
      ProtocolParser.WriteBool(stream, instance.connect);
      stream.WriteByte((byte)32);
      ProtocolParser.WriteBool(stream, instance.master);
      string env = instance.environment;
      // A null environment is left out rather than written as empty.
      if (env != null) {
        stream.WriteByte((byte)42);
        ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(env));
      }
    }
    
    /// <summary>
    /// ToArray copies only up to the stream length, so no spare buffer bytes are returned.
    /// </summary>
    public static byte[] SerializeToBytes(MsgConnect instance) {
      using (var ms = new MemoryStream()) {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
    
  }
  
}
