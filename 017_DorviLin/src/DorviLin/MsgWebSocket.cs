/*
 * Reads and writes MsgWebSocket, a protocol buffer message carrying a Code value along with a URL,
 * a log level and message, a wait time and proxy settings. The deserialize overloads first reset
 * code to Connect, the value used when the field is absent. They then read keys to the end of the
 * stream or to a byte limit in ReadUntil, passing each to ReadField. Serialize always writes the
 * three numeric fields and writes each string only when it is not null.
 */
#pragma warning disable CS1591, CS0612
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
  public class MsgWebSocket
  {
    public MsgWebSocket.Code code { get; set; }

    public string url { get; set; }

    public int log_level { get; set; }

    public ulong wait_time { get; set; }

    public string proxy_url { get; set; }

    public string proxy_login { get; set; }

    public string proxy_pwd { get; set; }

    public string log_msg { get; set; }

    public MsgWebSocket()
    {
    }

    public static MsgWebSocket Deserialize(Stream stream) => Deserialize(stream, new MsgWebSocket());

    public static MsgWebSocket DeserializeLengthDelimited(Stream stream) => DeserializeLengthDelimited(stream, new MsgWebSocket());

    public static MsgWebSocket DeserializeLength(Stream stream, int length) => DeserializeLength(stream, length, new MsgWebSocket());

    public static MsgWebSocket Deserialize(byte[] buffer) => Deserialize(buffer, new MsgWebSocket());

    public static MsgWebSocket Deserialize(byte[] buffer, MsgWebSocket instance)
    {
      using (MemoryStream input = new MemoryStream(buffer))
      {
        Deserialize((Stream)input, instance);
      }
      return instance;
    }

    public static MsgWebSocket Deserialize(Stream stream, MsgWebSocket instance)
    {
      // Only code is reset; other properties of a reused instance keep their values unless the
      // input carries them.
      instance.code = Code.Connect;
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        ReadField(stream, keyByte, instance);
      }
      return instance;
    }

    public static MsgWebSocket DeserializeLengthDelimited(Stream stream, MsgWebSocket instance)
    {
      instance.code = Code.Connect;
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      return ReadUntil(stream, limit, instance);
    }

    public static MsgWebSocket DeserializeLength(Stream stream, int length, MsgWebSocket instance)
    {
      instance.code = Code.Connect;
      return ReadUntil(stream, stream.Position + length, instance);
    }

    private static MsgWebSocket ReadUntil(Stream stream, long limit, MsgWebSocket instance)
    {
      // Needs a stream whose Position can be read. Stopping short of the limit because the stream
      // ended raises EndOfStreamException, and overshooting it raises InvalidOperationException.
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        ReadField(stream, keyByte, instance);
      }
      if (stream.Position != limit)
        throw new InvalidOperationException("Read past max limit");
      return instance;
    }

    private static void ReadField(Stream stream, int keyByte, MsgWebSocket instance)
    {
      // Keys 8, 24 and 32 use wire type 0 (varint) for fields 1, 3 and 4; the other cases use wire
      // type 2 (length-delimited) strings for fields 2 and 5 to 8.
      switch (keyByte)
      {
        case 8:
          // Any number is cast to Code without a range check, so an unknown value is kept as an
          // undefined enum member; values above the int range are truncated by the cast.
          instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
          return;
        case 18:
          instance.url = ProtocolParser.ReadString(stream);
          return;
        case 24:
          // A negative log level is written as a 64-bit sign-extended varint, and this cast
          // truncates it back: -1 goes out as 0xFFFFFFFFFFFFFFFF in ten bytes and comes back as
          // -1.
          instance.log_level = (int)ProtocolParser.ReadUInt64(stream);
          return;
        case 32:
          instance.wait_time = ProtocolParser.ReadUInt64(stream);
          return;
        case 42:
          instance.proxy_url = ProtocolParser.ReadString(stream);
          return;
        case 50:
          instance.proxy_login = ProtocolParser.ReadString(stream);
          return;
        case 58:
          instance.proxy_pwd = ProtocolParser.ReadString(stream);
          return;
        case 66:
          instance.log_msg = ProtocolParser.ReadString(stream);
          return;
      }
      Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
      if (key.Field == 0u)
        throw new IOException("Invalid field id: 0, something went wrong in the stream");
      ProtocolParser.SkipKey(stream, key);
    }

    public static void Serialize(Stream stream, MsgWebSocket instance)
    {
      // Code, log_level and wait_time are written even when zero, so the output always holds these
      // three fields; with all three zero and no strings set, it is 8, 0, 24, 0, 32, 0.
      stream.WriteByte(8);
      ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.code);
      WriteString(stream, 18, instance.url);
      stream.WriteByte(24);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.log_level);
      stream.WriteByte(32);
      ProtocolParser.WriteUInt64(stream, instance.wait_time);
      WriteString(stream, 42, instance.proxy_url);
      WriteString(stream, 50, instance.proxy_login);
      WriteString(stream, 58, instance.proxy_pwd);
      WriteString(stream, 66, instance.log_msg);
    }

    /// <summary>
    /// A null string is left out, while an empty string is written as the key and a zero length, so
    /// the two read back differently, as null versus empty.
    /// </summary>
    private static void WriteString(Stream stream, byte key, string value)
    {
      if (value == null)
        return;
      stream.WriteByte(key);
      ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(value));
    }

    public static byte[] SerializeToBytes(MsgWebSocket instance)
    {
      using (MemoryStream output = new MemoryStream())
      {
        Serialize(output, instance);
        return output.ToArray();
      }
    }

    /// <summary>
    /// Connect is 0, and the deserializers assign it before reading, so a message with no code
    /// field decodes as Connect.
    /// </summary>
    public enum Code
    {
      Connect = 0,
      Close = 1,
      Log = 2,
    }
  }
}

#pragma warning restore CS1591, CS0612
