/*
 * Reads and writes a MsgArg as protocol buffer wire data, holding up to seven optional fields,
 * each with its own key byte. Every deserialize overload ends in ReadField, either looping to the
 * end of the stream or, through ReadUntil, up to a byte limit taken from a varint prefix or a
 * given length. Serialize writes each non-null property in field order, buffering nested messages
 * through WriteNested so that their byte length can be written before them. Nothing stops several
 * fields from being set and written together.
 */
#pragma warning disable CS1591, CS0612
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
  public class MsgArg
  {
    public MsgArgInt asInt { get; set; }

    public string asString { get; set; }

    public MsgArgBool asBool { get; set; }

    public MsgArgFloat asFloat { get; set; }

    public MsgArgUInt64 asUInt64 { get; set; }

    public MsgStrings asStrings { get; set; }

    public byte[] asBinary { get; set; }

    public MsgArg()
    {
    }

    /// <summary>
    /// Overloads without an instance start from a fresh MsgArg. Overloads that take an instance
    /// merge into it, so any field absent from the input keeps its old value.
    /// </summary>
    public static MsgArg Deserialize(Stream stream) => Deserialize(stream, new MsgArg());

    public static MsgArg DeserializeLengthDelimited(Stream stream) => DeserializeLengthDelimited(stream, new MsgArg());

    public static MsgArg DeserializeLength(Stream stream, int length) => DeserializeLength(stream, length, new MsgArg());

    public static MsgArg Deserialize(byte[] buffer) => Deserialize(buffer, new MsgArg());

    public static MsgArg Deserialize(byte[] buffer, MsgArg instance)
    {
      using (MemoryStream input = new MemoryStream(buffer))
      {
        Deserialize((Stream)input, instance);
      }
      return instance;
    }

    public static MsgArg Deserialize(Stream stream, MsgArg instance)
    {
      // Reads until ReadByte returns -1, so the whole rest of the stream is taken as one message;
      // use the length-limited overloads when more data follows it.
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        ReadField(stream, keyByte, instance);
      }
      return instance;
    }

    public static MsgArg DeserializeLengthDelimited(Stream stream, MsgArg instance)
    {
      // The length varint is read first, so adding Position afterwards gives the end offset: at
      // position 0, a one-byte prefix of 5 leaves Position at 1 and sets the limit to 6.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      return ReadUntil(stream, limit, instance);
    }

    public static MsgArg DeserializeLength(Stream stream, int length, MsgArg instance)
    {
      return ReadUntil(stream, stream.Position + length, instance);
    }

    private static MsgArg ReadUntil(Stream stream, long limit, MsgArg instance)
    {
      // Needs a stream whose Position can be read. If the stream ends before the limit,
      // EndOfStreamException is thrown; if a field runs beyond the limit, Position ends past it
      // and the check below throws.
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

    private static void ReadField(Stream stream, int keyByte, MsgArg instance)
    {
      // Key bytes are protocol buffer keys, the field number times 8 plus the wire type: 10 is
      // field 1 with wire type 2 (length-delimited), and so on up to 58 for field 7. These
      // single-byte matches only cover field numbers below 16.
      switch (keyByte)
      {
        case 10:
          // A repeated nested field merges into the existing object instead of replacing it, while
          // the string and byte fields below are simply overwritten by their last occurrence.
          if (instance.asInt == null)
            instance.asInt = MsgArgInt.DeserializeLengthDelimited(stream);
          else
            MsgArgInt.DeserializeLengthDelimited(stream, instance.asInt);
          return;
        case 18:
          instance.asString = ProtocolParser.ReadString(stream);
          return;
        case 26:
          if (instance.asBool == null)
            instance.asBool = MsgArgBool.DeserializeLengthDelimited(stream);
          else
            MsgArgBool.DeserializeLengthDelimited(stream, instance.asBool);
          return;
        case 34:
          if (instance.asFloat == null)
            instance.asFloat = MsgArgFloat.DeserializeLengthDelimited(stream);
          else
            MsgArgFloat.DeserializeLengthDelimited(stream, instance.asFloat);
          return;
        case 42:
          if (instance.asUInt64 == null)
            instance.asUInt64 = MsgArgUInt64.DeserializeLengthDelimited(stream);
          else
            MsgArgUInt64.DeserializeLengthDelimited(stream, instance.asUInt64);
          return;
        case 50:
          if (instance.asStrings == null)
            instance.asStrings = MsgStrings.DeserializeLengthDelimited(stream);
          else
            MsgStrings.DeserializeLengthDelimited(stream, instance.asStrings);
          return;
        case 58:
          instance.asBinary = ProtocolParser.ReadBytes(stream);
          return;
      }
      // Unknown keys, including multi-byte keys whose first byte is passed here, are parsed in
      // full and their values skipped, so later fields stay aligned. Field 0 never occurs in valid
      // data and signals a corrupt stream.
      Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
      if (key.Field == 0u)
        throw new IOException("Invalid field id: 0, something went wrong in the stream");
      ProtocolParser.SkipKey(stream, key);
    }

    public static void Serialize(Stream stream, MsgArg instance)
    {
      MsgArgInt intValue = instance.asInt;
      if (intValue != null)
        WriteNested(stream, 10, buffer => MsgArgInt.Serialize(buffer, intValue));

      string stringValue = instance.asString;
      if (stringValue != null)
      {
        // Strings are written as key 18, then a varint byte count, then the UTF-8 bytes, so the
        // count is of bytes rather than characters.
        stream.WriteByte(18);
        ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(stringValue));
      }

      MsgArgBool boolValue = instance.asBool;
      if (boolValue != null)
        WriteNested(stream, 26, buffer => MsgArgBool.Serialize(buffer, boolValue));

      MsgArgFloat floatValue = instance.asFloat;
      if (floatValue != null)
        WriteNested(stream, 34, buffer => MsgArgFloat.Serialize(buffer, floatValue));

      MsgArgUInt64 uint64Value = instance.asUInt64;
      if (uint64Value != null)
        WriteNested(stream, 42, buffer => MsgArgUInt64.Serialize(buffer, uint64Value));

      MsgStrings stringsValue = instance.asStrings;
      if (stringsValue != null)
        WriteNested(stream, 50, buffer => MsgStrings.Serialize(buffer, stringsValue));

      byte[] binaryValue = instance.asBinary;
      if (binaryValue != null)
      {
        stream.WriteByte(58);
        ProtocolParser.WriteBytes(stream, binaryValue);
      }
    }

    /// <summary>
    /// The nested message is first written to a scratch MemoryStream because its length prefix must
    /// come before it. For a 3-byte body under key 10, the output is 10, 3, then the 3 bytes.
    /// GetBuffer returns the internal array, which may be longer than the data, so only the first
    /// length bytes are copied.
    /// </summary>
    private static void WriteNested(Stream stream, byte key, Action<MemoryStream> write)
    {
      stream.WriteByte(key);
      using (MemoryStream buffer = new MemoryStream())
      {
        write(buffer);
        uint length = (uint)buffer.Length;
        ProtocolParser.WriteUInt32(stream, length);
        stream.Write(buffer.GetBuffer(), 0, (int)length);
      }
    }

    /// <summary>
    /// Returns a new array holding exactly the serialized bytes; an instance with every property
    /// null gives an empty array.
    /// </summary>
    public static byte[] SerializeToBytes(MsgArg instance)
    {
      using (MemoryStream output = new MemoryStream())
      {
        Serialize(output, instance);
        return output.ToArray();
      }
    }
  }
}

#pragma warning restore CS1591, CS0612
