/*
 * Reads and writes a clash record in the protocol buffers wire format, using SilentOrbit's
 * ProtocolParser for varints, strings and keys. Every parse entry point ends up in one of three
 * loops: one reads to the end of the stream, one stops at a varint length prefix, and one stops at
 * a length the caller gives. The byte-array overloads wrap the buffer in a MemoryStream and use
 * the first loop. Each loop matches the one-byte keys of fields 1 to 15 directly and decodes
 * fields 16 to 18, whose keys take two bytes, through ReadKey. Serialize writes the same fields in
 * field-number order, so its output parses back through any of the loops.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace Evvirel.Clashes{
/// <summary>
/// Properties are declared in wire field-number order, from 1 for ParentGroupGuid through 18 for
/// EvvirelId2.
/// </summary>
public class SClashWrapper
{
  public string ParentGroupGuid { get; set; }
  public string ClashName { get; set; }
  public long ClashNumber { get; set; }
  /// <summary>
  /// Sent as field 4, a varint of the enum's numeric value. Every deserialize loop presets it to
  /// ClashStatus.Clashing, so a message without field 4 still yields Clashing.
  /// </summary>
  public ClashStatus ClashingStatus { get; set; }
  public bool New { get; set; }
  public string Level { get; set; }
  public string Grid { get; set; }
  public string Room { get; set; }
  public string Area { get; set; }
  public string Zone { get; set; }
  public string Space { get; set; }
  public string ApprovedBy { get; set; }
  /// <summary>
  /// Dates travel as DateTime.Ticks in a varint. Kind is not carried, so a parsed value comes back
  /// with DateTimeKind.Unspecified.
  /// </summary>
  public DateTime ApprovedAt { get; set; }
  public DateTime FoundAt { get; set; }
  public string AuthoringToolId1 { get; set; }
  public string AuthoringToolId2 { get; set; }
  /// <summary>
  /// Fields 17 and 18 are written unconditionally, so a default of 0 is still sent.
  /// </summary>
  public ulong EvvirelId1 { get; set; }
  public ulong EvvirelId2 { get; set; }
  /// <summary>
  /// Parse SClashWrapper from stream
  /// </summary>
  public static SClashWrapper Deserialize(Stream stream)
  {
      SClashWrapper instance = new SClashWrapper();
      Deserialize(stream, instance);
      return instance;
  }
  /// <summary>
  /// Expects a varint byte-length prefix ahead of the message; see the two-argument overload.
  /// </summary>
  public static SClashWrapper DeserializeLengthDelimited(Stream stream)
  {
      SClashWrapper instance = new SClashWrapper();
      DeserializeLengthDelimited(stream, instance);
      return instance;
  }
  /// <summary>
  /// length is the message's byte count, supplied by the caller instead of read from the stream.
  /// </summary>
  public static SClashWrapper DeserializeLength(Stream stream, int length)
  {
      SClashWrapper instance = new SClashWrapper();
      DeserializeLength(stream, length, instance);
      return instance;
  }
  /// <summary>
  /// The stream form reads to the end, so every byte of the array is parsed as part of one message.
  /// </summary>
  public static SClashWrapper Deserialize(byte[] buffer)
  {
      SClashWrapper instance = new SClashWrapper();
      using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
      return instance;
  }
  /// <summary>
  /// Fills an existing instance. Fields absent from the buffer keep their current values, except
  /// ClashingStatus, which the stream overload first resets to Clashing.
  /// </summary>
  public static SClashWrapper Deserialize(byte[] buffer, SClashWrapper instance)
  {
      using(var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
      return instance;
  }
  /// <summary>
  /// Reads keys until ReadByte reports end of stream (-1), so the stream must hold nothing after
  /// this message.
  /// </summary>
  public static SClashWrapper Deserialize(Stream stream, SClashWrapper instance)
  {      
    // Set before the loop so an absent field 4 leaves Clashing; a later field 4 overwrites it.
    instance.ClashingStatus = ClashStatus.Clashing;
    while(true)
    {
      // A clean end is detected only here, between fields; running out inside a value is left to
      // ProtocolParser.
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        break;
      // Each case is a whole one-byte key, (field << 3) | wire type. For example, 10 is field 1
      // length-delimited (1<<3|2) and 24 is field 3 varint (3<<3|0).
      switch(keyByte)
      {
        case 10:
          instance.ParentGroupGuid = ProtocolParser.ReadString(stream);
          continue;
        case 18:
          instance.ClashName = ProtocolParser.ReadString(stream);
          continue;
        case 24:
          // The varint holds the long's bit pattern, so a negative ClashNumber written by
          // Serialize comes back unchanged.
          instance.ClashNumber = (long)ProtocolParser.ReadUInt64(stream);
          continue;
        case 32:
          instance.ClashingStatus = (ClashStatus)ProtocolParser.ReadUInt64(stream);
          continue;
        case 40:
          instance.New = ProtocolParser.ReadBool(stream);
          continue;
        case 50:
          instance.Level = ProtocolParser.ReadString(stream);
          continue;
        case 58:
          instance.Grid = ProtocolParser.ReadString(stream);
          continue;
        case 66:
          instance.Room = ProtocolParser.ReadString(stream);
          continue;
        case 74:
          instance.Area = ProtocolParser.ReadString(stream);
          continue;
        case 82:
          instance.Zone = ProtocolParser.ReadString(stream);
          continue;
        case 90:
          instance.Space = ProtocolParser.ReadString(stream);
          continue;
        case 98:
          instance.ApprovedBy = ProtocolParser.ReadString(stream);
          continue;
        case 104:
          // Ticks go back into a DateTime. A value above DateTime.MaxValue.Ticks, or one that
          // casts to a negative long, makes the constructor throw ArgumentOutOfRangeException.
          instance.ApprovedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
          continue;
        case 112:
          instance.FoundAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
          continue;
        case 122:
          instance.AuthoringToolId1 = ProtocolParser.ReadString(stream);
          continue;
        default:
          // Keys for fields 16 and up span two bytes, and unlisted one-byte keys also land here.
          // ReadKey takes the already-consumed first byte and finishes decoding the key.
          Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
          switch(key.Field)
          {
            // Field 17 is taken only with varint wire type; the bytes 136,1 that Serialize writes
            // decode to (17<<3)|0 = 136.
            case 17:
              if (key.WireType != Wire.Varint)
                break;

              instance.EvvirelId1 = ProtocolParser.ReadUInt64(stream);
              break;
            case 18:
              if (key.WireType != Wire.Varint)
                break;

              instance.EvvirelId2 = ProtocolParser.ReadUInt64(stream);
              break;
            case 16:
              if (key.WireType != Wire.LengthDelimited)
                break;

              instance.AuthoringToolId2 = ProtocolParser.ReadString(stream);
              break;
            // Field number 0 cannot occur in a valid key, so it means the stream is out of step
            // with the key boundaries.
            case 0:
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            default:
              // Unknown fields are skipped according to their wire type, so messages carrying
              // extra fields still parse.
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
          // A break out of the inner switch also returns to the key loop here.
          continue;
      }
    }
    
    return instance;
  }
  /// <summary>
  /// Reads a varint length prefix first, then reads fields until the stream reaches that many bytes
  /// past the prefix; the stream must support Position.
  /// </summary>
  public static SClashWrapper DeserializeLengthDelimited(Stream stream, SClashWrapper instance)
  {
    instance.ClashingStatus = ClashStatus.Clashing;
    long length = ProtocolParser.ReadUInt32(stream);
    // Turns the relative length into an absolute end position. With a prefix of 20 read and
    // Position now 1, the loop stops at 21.
    length += stream.Position;
    while(stream.Position < length)
    {
      int keyByte = stream.ReadByte();
      // Inside a declared length, end of stream means the data was cut short, so this throws
      // instead of stopping.
      if(keyByte == -1)
        throw new EndOfStreamException();
      switch(keyByte)
      {
        case 10:
          instance.ParentGroupGuid = ProtocolParser.ReadString(stream);
          continue;
        case 18:
          instance.ClashName = ProtocolParser.ReadString(stream);
          continue;
        case 24:
          instance.ClashNumber = (long)ProtocolParser.ReadUInt64(stream);
          continue;
        case 32:
          instance.ClashingStatus = (ClashStatus)ProtocolParser.ReadUInt64(stream);
          continue;
        case 40:
          instance.New = ProtocolParser.ReadBool(stream);
          continue;
        case 50:
          instance.Level = ProtocolParser.ReadString(stream);
          continue;
        case 58:
          instance.Grid = ProtocolParser.ReadString(stream);
          continue;
        case 66:
          instance.Room = ProtocolParser.ReadString(stream);
          continue;
        case 74:
          instance.Area = ProtocolParser.ReadString(stream);
          continue;
        case 82:
          instance.Zone = ProtocolParser.ReadString(stream);
          continue;
        case 90:
          instance.Space = ProtocolParser.ReadString(stream);
          continue;
        case 98:
          instance.ApprovedBy = ProtocolParser.ReadString(stream);
          continue;
        case 104:
          instance.ApprovedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
          continue;
        case 112:
          instance.FoundAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
          continue;
        case 122:
          instance.AuthoringToolId1 = ProtocolParser.ReadString(stream);
          continue;
        default:
          Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
          switch(key.Field)
          {
            case 17:
              if (key.WireType != Wire.Varint)
                break;

              instance.EvvirelId1 = ProtocolParser.ReadUInt64(stream);
              break;
            case 18:
              if (key.WireType != Wire.Varint)
                break;

              instance.EvvirelId2 = ProtocolParser.ReadUInt64(stream);
              break;
            case 16:
              if (key.WireType != Wire.LengthDelimited)
                break;

              instance.AuthoringToolId2 = ProtocolParser.ReadString(stream);
              break;
            case 0:
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            default:
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
          continue;
      }
    }
    // A last field whose value ran past the end leaves Position beyond length, and that case
    // throws.
    if (stream.Position != length)
      throw new InvalidOperationException("Read past max limit");
    return instance;
  }
  /// <summary>
  /// Same loop, bounded by a caller-given byte count instead of a prefix. Starting at Position 100
  /// with length 30, fields are read until Position reaches 130.
  /// </summary>
  public static SClashWrapper DeserializeLength(Stream stream, int length, SClashWrapper instance)
  {
      instance.ClashingStatus = ClashStatus.Clashing;
      long limit = stream.Position + length;
      while(stream.Position < limit)
      {
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        throw new EndOfStreamException();
      switch(keyByte)
      {
        case 10:
          instance.ParentGroupGuid = ProtocolParser.ReadString(stream);
          continue;
        case 18:
          instance.ClashName = ProtocolParser.ReadString(stream);
          continue;
        case 24:
          instance.ClashNumber = (long)ProtocolParser.ReadUInt64(stream);
          continue;
        case 32:
          instance.ClashingStatus = (ClashStatus)ProtocolParser.ReadUInt64(stream);
          continue;
        case 40:
          instance.New = ProtocolParser.ReadBool(stream);
          continue;
        case 50:
          instance.Level = ProtocolParser.ReadString(stream);
          continue;
        case 58:
          instance.Grid = ProtocolParser.ReadString(stream);
          continue;
        case 66:
          instance.Room = ProtocolParser.ReadString(stream);
          continue;
        case 74:
          instance.Area = ProtocolParser.ReadString(stream);
          continue;
        case 82:
          instance.Zone = ProtocolParser.ReadString(stream);
          continue;
        case 90:
          instance.Space = ProtocolParser.ReadString(stream);
          continue;
        case 98:
          instance.ApprovedBy = ProtocolParser.ReadString(stream);
          continue;
        case 104:
          instance.ApprovedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
          continue;
        case 112:
          instance.FoundAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
          continue;
        case 122:
          instance.AuthoringToolId1 = ProtocolParser.ReadString(stream);
          continue;
        default:
          Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
          switch(key.Field)
          {
            case 17:
              if (key.WireType != Wire.Varint)
                break;

              instance.EvvirelId1 = ProtocolParser.ReadUInt64(stream);
              break;
            case 18:
              if (key.WireType != Wire.Varint)
                break;

              instance.EvvirelId2 = ProtocolParser.ReadUInt64(stream);
              break;
            case 16:
              if (key.WireType != Wire.LengthDelimited)
                break;

              instance.AuthoringToolId2 = ProtocolParser.ReadString(stream);
              break;
            case 0:
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            default:
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
          continue;
      }
    }
    // Throws when the last field ended past the limit, for example at 132 in the case above.
    if (stream.Position != limit)
      throw new InvalidOperationException("Read past max limit");
    return instance;
  }
  /// <summary>
  /// Strings are written only when non-null, so null means absent. Numbers, the bool and dates are
  /// always written, zero included.
  /// </summary>
  public static void Serialize(Stream stream, SClashWrapper instance)
  {
    //Write fields in order of field id
    if (instance.ParentGroupGuid != null)
    {
      stream.WriteByte(10);
      // WriteBytes emits the varint byte count and then the UTF-8 bytes, the form that ReadString
      // reads back.
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.ParentGroupGuid);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    if (instance.ClashName != null)
    {
      stream.WriteByte(18);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.ClashName);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    stream.WriteByte(24);
    // Casting to ulong keeps the bit pattern, so a negative ClashNumber takes ten varint bytes.
    ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashNumber);
    stream.WriteByte(32);
    ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashingStatus);
    stream.WriteByte(40);
    ProtocolParser.WriteBool(stream, instance.New);
    if (instance.Level != null)
    {
      stream.WriteByte(50);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.Level);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    if (instance.Grid != null)
    {
      stream.WriteByte(58);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.Grid);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    if (instance.Room != null)
    {
      stream.WriteByte(66);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.Room);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    if (instance.Area != null)
    {
      stream.WriteByte(74);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.Area);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    if (instance.Zone != null)
    {
      stream.WriteByte(82);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.Zone);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    if (instance.Space != null)
    {
      stream.WriteByte(90);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.Space);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    if (instance.ApprovedBy != null)
    {
      stream.WriteByte(98);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.ApprovedBy);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    stream.WriteByte(104);
    // Ticks of a default DateTime are 0, so an unset date is still written, as a single zero byte.
    ProtocolParser.WriteUInt64(stream, (ulong)instance.ApprovedAt.Ticks);
    stream.WriteByte(112);
    ProtocolParser.WriteUInt64(stream, (ulong)instance.FoundAt.Ticks);
    if (instance.AuthoringToolId1 != null)
    {
      stream.WriteByte(122);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.AuthoringToolId1);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    if (instance.AuthoringToolId2 != null)
    {
        // Field 16's key, (16<<3)|2 = 130, needs two varint bytes. The first, 130, carries the low
        // seven bits 2 with the continuation bit set, and the second, 1, adds 128.
        stream.Write(new byte[]{130,1}, 0, 2);
        var bytes = System.Text.Encoding.UTF8.GetBytes(instance.AuthoringToolId2);
        ProtocolParser.WriteBytes(stream, bytes);
    }
    // Key for field 17 varint: (17<<3)|0 = 136, encoded as 136,1 (8 + 128).
    stream.Write(new byte[]{136,1}, 0, 2);
    ProtocolParser.WriteUInt64(stream, instance.EvvirelId1);
    // Key for field 18 varint: (18<<3)|0 = 144, encoded as 144,1 (16 + 128).
    stream.Write(new byte[]{144,1}, 0, 2);
    ProtocolParser.WriteUInt64(stream, instance.EvvirelId2);
  }
  /// <summary>
  /// Serializes into a fresh MemoryStream. ToArray returns only the written bytes, which the byte[]
  /// Deserialize overloads accept.
  /// </summary>
  public static byte[] SerializeToBytes(SClashWrapper instance)
  {
      using(var ms = new MemoryStream())
      {
          Serialize(ms, instance);
          return ms.ToArray();
      }
  }
}
}
