/*
 * Reads and writes an eleven-field group record in the protocol buffers wire format through
 * SilentOrbit's ProtocolParser. The parse entry points share three loops: one reads to the end of
 * the stream, one stops at a varint length prefix, and one stops at a length the caller gives. The
 * byte-array overloads feed a MemoryStream to the first loop. Every field key fits in one byte, so
 * each loop matches keys directly and hands any other key to ReadKey to be skipped. Serialize
 * writes the fields in field-number order, in the form those loops read.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace Evvirel.Clashes{
/// <summary>
/// Properties are declared in wire field-number order, from TestName as 1 through Deadline as 11.
/// Strings are length-delimited and the numbers are varints.
/// </summary>
public class SGroupWrapper
{
  public string TestName { get; set; }
  public string Guid { get; set; }
  public string GroupName { get; set; }
  public long Number { get; set; }
  /// <summary>
  /// Status, IssueStatus and Priority are ints sent as varints. Serialize sign-extends them to
  /// ulong, so -1 is written as the ten-byte varint of 2^64 - 1. The (int) cast on read keeps the
  /// low 32 bits, returning -1.
  /// </summary>
  public int Status { get; set; }
  public long IssueId { get; set; }
  public int IssueStatus { get; set; }
  public string Stamp { get; set; }
  public int Priority { get; set; }
  public string Assignee { get; set; }
  public string Deadline { get; set; }
  /// <summary>
  /// Parse SGroupWrapper from stream
  /// </summary>
  public static SGroupWrapper Deserialize(Stream stream)
  {
      SGroupWrapper instance = new SGroupWrapper();
      Deserialize(stream, instance);
      return instance;
  }
  public static SGroupWrapper DeserializeLengthDelimited(Stream stream)
  {
      SGroupWrapper instance = new SGroupWrapper();
      DeserializeLengthDelimited(stream, instance);
      return instance;
  }
  public static SGroupWrapper DeserializeLength(Stream stream, int length)
  {
      SGroupWrapper instance = new SGroupWrapper();
      DeserializeLength(stream, length, instance);
      return instance;
  }
  public static SGroupWrapper Deserialize(byte[] buffer)
  {
      SGroupWrapper instance = new SGroupWrapper();
      using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
      return instance;
  }
  /// <summary>
  /// Merges into an existing instance: fields absent from the buffer keep their values, and no
  /// property is reset before reading.
  /// </summary>
  public static SGroupWrapper Deserialize(byte[] buffer, SGroupWrapper instance)
  {
      using(var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
      return instance;
  }
  /// <summary>
  /// Reads one-byte keys until ReadByte returns -1, treating the rest of the stream as this
  /// message.
  /// </summary>
  public static SGroupWrapper Deserialize(Stream stream, SGroupWrapper instance)
  {      
    while(true)
    {
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        break;
      // Cases are whole keys, (field << 3) | wire type. For example, 26 is field 3
      // length-delimited (3<<3|2) and 72 is field 9 varint (9<<3|0).
      switch(keyByte)
      {
        case 10:
          instance.TestName = ProtocolParser.ReadString(stream);
          continue;
        case 18:
          instance.Guid = ProtocolParser.ReadString(stream);
          continue;
        case 26:
          instance.GroupName = ProtocolParser.ReadString(stream);
          continue;
        case 32:
          instance.Number = (long)ProtocolParser.ReadUInt64(stream);
          continue;
        case 40:
          instance.Status = (int)ProtocolParser.ReadUInt64(stream);
          continue;
        case 48:
          instance.IssueId = (long)ProtocolParser.ReadUInt64(stream);
          continue;
        case 56:
          instance.IssueStatus = (int)ProtocolParser.ReadUInt64(stream);
          continue;
        case 66:
          instance.Stamp = ProtocolParser.ReadString(stream);
          continue;
        case 72:
          instance.Priority = (int)ProtocolParser.ReadUInt64(stream);
          continue;
        case 82:
          instance.Assignee = ProtocolParser.ReadString(stream);
          continue;
        case 90:
          instance.Deadline = ProtocolParser.ReadString(stream);
          continue;
        default:
          // Any other key, including a multi-byte one, is decoded in full here. The message
          // defines no field above 11, so only field 0 is treated as an error.
          Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
          switch(key.Field)
          {
            case 0:
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            default:
              // Skips the value by its wire type, so unknown fields, or known numbers sent with
              // another wire type, do not derail the loop.
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
      }
    }
    
    return instance;
  }
  public static SGroupWrapper DeserializeLengthDelimited(Stream stream, SGroupWrapper instance)
  {
    // The varint length prefix is made absolute. A prefix of 12 read at Position 0 leaves Position
    // at 1, so the loop ends at 13.
    long length = ProtocolParser.ReadUInt32(stream);
    length += stream.Position;
    while(stream.Position < length)
    {
      int keyByte = stream.ReadByte();
      // Running out of data before the declared end throws instead of ending quietly.
      if(keyByte == -1)
        throw new EndOfStreamException();
      switch(keyByte)
      {
        case 10:
          instance.TestName = ProtocolParser.ReadString(stream);
          continue;
        case 18:
          instance.Guid = ProtocolParser.ReadString(stream);
          continue;
        case 26:
          instance.GroupName = ProtocolParser.ReadString(stream);
          continue;
        case 32:
          instance.Number = (long)ProtocolParser.ReadUInt64(stream);
          continue;
        case 40:
          instance.Status = (int)ProtocolParser.ReadUInt64(stream);
          continue;
        case 48:
          instance.IssueId = (long)ProtocolParser.ReadUInt64(stream);
          continue;
        case 56:
          instance.IssueStatus = (int)ProtocolParser.ReadUInt64(stream);
          continue;
        case 66:
          instance.Stamp = ProtocolParser.ReadString(stream);
          continue;
        case 72:
          instance.Priority = (int)ProtocolParser.ReadUInt64(stream);
          continue;
        case 82:
          instance.Assignee = ProtocolParser.ReadString(stream);
          continue;
        case 90:
          instance.Deadline = ProtocolParser.ReadString(stream);
          continue;
        default:
          Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
          switch(key.Field)
          {
            case 0:
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            default:
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
      }
    }
    // A last field that overran the end leaves Position past length, and that case throws.
    if (stream.Position != length)
      throw new InvalidOperationException("Read past max limit");
    return instance;
  }
  public static SGroupWrapper DeserializeLength(Stream stream, int length, SGroupWrapper instance)
  {
      // limit is absolute: Position 40 plus length 25 stops the loop at 65.
      long limit = stream.Position + length;
      while(stream.Position < limit)
      {
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        throw new EndOfStreamException();
      switch(keyByte)
      {
        case 10:
          instance.TestName = ProtocolParser.ReadString(stream);
          continue;
        case 18:
          instance.Guid = ProtocolParser.ReadString(stream);
          continue;
        case 26:
          instance.GroupName = ProtocolParser.ReadString(stream);
          continue;
        case 32:
          instance.Number = (long)ProtocolParser.ReadUInt64(stream);
          continue;
        case 40:
          instance.Status = (int)ProtocolParser.ReadUInt64(stream);
          continue;
        case 48:
          instance.IssueId = (long)ProtocolParser.ReadUInt64(stream);
          continue;
        case 56:
          instance.IssueStatus = (int)ProtocolParser.ReadUInt64(stream);
          continue;
        case 66:
          instance.Stamp = ProtocolParser.ReadString(stream);
          continue;
        case 72:
          instance.Priority = (int)ProtocolParser.ReadUInt64(stream);
          continue;
        case 82:
          instance.Assignee = ProtocolParser.ReadString(stream);
          continue;
        case 90:
          instance.Deadline = ProtocolParser.ReadString(stream);
          continue;
        default:
          Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
          switch(key.Field)
          {
            case 0:
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            default:
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
      }
    }
    // Throws when the final value ended beyond limit, for example at 67 in the case above.
    if (stream.Position != limit)
      throw new InvalidOperationException("Read past max limit");
    return instance;
  }
  /// <summary>
  /// Strings are written only when non-null. Number, Status, IssueId, IssueStatus and Priority are
  /// always written, so a zero still costs its key byte plus one zero byte.
  /// </summary>
  public static void Serialize(Stream stream, SGroupWrapper instance)
  {
    //Write fields in order of field id
    if (instance.TestName != null)
    {
      stream.WriteByte(10);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.TestName);
      // WriteBytes emits the UTF-8 byte count as a varint before the bytes, matching ReadString on
      // the read side.
      ProtocolParser.WriteBytes(stream, bytes);
    }
    if (instance.Guid != null)
    {
      stream.WriteByte(18);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.Guid);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    if (instance.GroupName != null)
    {
      stream.WriteByte(26);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.GroupName);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    stream.WriteByte(32);
    ProtocolParser.WriteUInt64(stream, (ulong)instance.Number);
    stream.WriteByte(40);
    ProtocolParser.WriteUInt64(stream, (ulong)instance.Status);
    stream.WriteByte(48);
    ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueId);
    stream.WriteByte(56);
    ProtocolParser.WriteUInt64(stream, (ulong)instance.IssueStatus);
    if (instance.Stamp != null)
    {
      stream.WriteByte(66);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.Stamp);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    stream.WriteByte(72);
    ProtocolParser.WriteUInt64(stream, (ulong)instance.Priority);
    if (instance.Assignee != null)
    {
      stream.WriteByte(82);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.Assignee);
      ProtocolParser.WriteBytes(stream, bytes);
    }
    if (instance.Deadline != null)
    {
      stream.WriteByte(90);
      var bytes = System.Text.Encoding.UTF8.GetBytes(instance.Deadline);
      ProtocolParser.WriteBytes(stream, bytes);
    }
  }
  /// <summary>
  /// Serializes into a MemoryStream and returns ToArray, which holds only the bytes written.
  /// </summary>
  public static byte[] SerializeToBytes(SGroupWrapper instance)
  {
      using(var ms = new MemoryStream())
      {
          Serialize(ms, instance);
          return ms.ToArray();
      }
  }
}
}
