/*
 * Holds a web request and its response as one protobuf message, and converts it to and from the
 * protobuf wire format using the SilentOrbit ProtocolParser helpers. The three stream readers
 * share the same field switch and differ only in where they stop. Deserialize reads to the end of
 * the stream, DeserializeLengthDelimited first reads a varint length prefix, and DeserializeLength
 * is given the length by the caller. The byte[] overloads and the overloads that take no instance
 * wrap these by creating a MemoryStream or a new instance. Serialize writes each field after a
 * precomputed key, and nested MsgMultipartFormDataItem and MsgNameValue entries as length-prefixed
 * submessages, so any of the readers can read the output back.
 */
using System;

namespace DorviLin
{

/// <summary>
/// Field numbers follow declaration order up to ErrorMessage (Url is 1, ErrorMessage is 15), with
/// ErrorInfo 16, webExceptionStatus 17, Metadata 18 and Options 19; numbers up to 15 get one-byte
/// keys, and 16 to 19 get two-byte keys.
/// </summary>
public class MsgWebRequest {
  public string Url { get; set; }
  public string ContentString { get; set; }

	/// <summary>
	/// Field 3, repeated: each entry is written as its own length-delimited record, and readers
	/// append one entry per record.
	/// </summary>
	public System.Collections.Generic.List<MsgMultipartFormDataItem> ContentData { get; set; }

  public string ContentFilePath { get; set; }
  public int Timeout { get; set; }
  public string UserAgent { get; set; }

	/// <summary>
	/// Field 18, repeated; its key needs two bytes, so the readers match it in the default branch
	/// after ReadKey.
	/// </summary>
	public System.Collections.Generic.List<MsgNameValue> Metadata { get; set; }

  /// <summary>
  /// Field 19, a varint that is always serialized, even when zero.
  /// </summary>
  public long Options { get; set; }
  public int ResponseStatusCode { get; set; }
  public string ResponseType { get; set; }
  /// <summary>
  /// Field 9; it is always written as a bool, so false also appears in the output.
  /// </summary>
  public bool asResponseStream { get; set; }
  public byte[] ResponseStream { get; set; }
  public string ResponseFilePath { get; set; }
  public string Response { get; set; }

	public System.Collections.Generic.List<MsgNameValue> ResponseMetadata { get; set; }

  /// <summary>
  /// Field 14; negative values survive a round trip: Serialize casts -1 to ulong 0xFFFFFFFFFFFFFFFF
  /// (a ten-byte varint), and the reader's (int) cast truncates it back to -1.
  /// </summary>
  public int Error { get; set; }
  public string ErrorMessage { get; set; }
  public string ErrorInfo { get; set; }
  /// <summary>
  /// Field 17, a varint that is always written, with the two-byte key 136, 1.
  /// </summary>
  public int webExceptionStatus { get; set; }
  /// <summary>
  /// Parses a message that runs to the end of the stream into a new instance.
  /// </summary>
  public static MsgWebRequest Deserialize(System.IO.Stream stream)
  {
    MsgWebRequest instance = new MsgWebRequest();
    MsgWebRequest.Deserialize(stream, instance);
    return instance;
  }

  /// <summary>
  /// Expects a varint byte count before the message, which is how Serialize writes nested records.
  /// </summary>
  public static MsgWebRequest DeserializeLengthDelimited(System.IO.Stream stream)
  {
    MsgWebRequest instance = new MsgWebRequest();
    MsgWebRequest.DeserializeLengthDelimited(stream, instance);
    return instance;
  }

  /// <summary>
  /// Reads exactly length bytes from the current position, so the stream must support Position.
  /// </summary>
  public static MsgWebRequest DeserializeLength(System.IO.Stream stream, int length)
  {
    MsgWebRequest instance = new MsgWebRequest();
    MsgWebRequest.DeserializeLength(stream, length, instance);
    return instance;
  }

  /// <summary>
  /// The whole buffer is one message with no length prefix, as produced by SerializeToBytes.
  /// </summary>
  public static MsgWebRequest Deserialize(byte[] buffer)
  {
    MsgWebRequest instance = new MsgWebRequest();
    using (var ms = new System.IO.MemoryStream(buffer))
      MsgWebRequest.Deserialize(ms, instance);
    return instance;
  }

  /// <summary>
  /// Merges the buffer into an existing instance: scalar fields are overwritten and repeated fields
  /// are appended.
  /// </summary>
  public static MsgWebRequest Deserialize(byte[] buffer, MsgWebRequest instance)
  {
    using (var ms = new System.IO.MemoryStream(buffer))
      MsgWebRequest.Deserialize(ms, instance);
    return instance;
  }

  /// <summary>
  /// Reads key after key until ReadByte returns -1, so the stream must end exactly where the
  /// message ends.
  /// </summary>
  public static MsgWebRequest Deserialize(System.IO.Stream stream, MsgWebRequest instance)
  {
    // Lists are created only when null, so reading into a reused instance appends to its existing
    // entries rather than replacing them.
    if (instance.ContentData == null)
      instance.ContentData = new System.Collections.Generic.List<MsgMultipartFormDataItem>();
    if (instance.Metadata == null)
      instance.Metadata = new System.Collections.Generic.List<MsgNameValue>();
    if (instance.ResponseMetadata == null)
      instance.ResponseMetadata = new System.Collections.Generic.List<MsgNameValue>();
    while (true)
    {
      // For fields up to 15 the whole key fits in one byte, computed as field << 3 | wire type;
      // for example, Url is field 1, length-delimited (type 2): 1<<3|2 = 10.
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        break;
      switch (keyByte)
      {
        case 10:
          instance.Url = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 18:
          instance.ContentString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 26:
          // Nested item: DeserializeLengthDelimited reads the item's own length prefix and stops
          // at its end.
          instance.ContentData.Add(MsgMultipartFormDataItem.DeserializeLengthDelimited(stream));
          continue;
        case 34:
          instance.ContentFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 40:
          // The varint is read as 64 bits and truncated to int.
          instance.Timeout = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 50:
          instance.UserAgent = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 56:
          instance.ResponseStatusCode = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 66:
          instance.ResponseType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 72:
          instance.asResponseStream = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 82:
          instance.ResponseStream = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
          continue;
        case 90:
          instance.ResponseFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 98:
          instance.Response = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 106:
          instance.ResponseMetadata.Add(MsgNameValue.DeserializeLengthDelimited(stream));
          continue;
        case 112:
          instance.Error = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 122:
          instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        // Any byte not matched above: ReadKey continues the varint from this first byte to get the
        // field number and wire type.
        default:
          var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          switch (key.Field)
          {
            // Field 0 never occurs in valid protobuf, so a zero key means the reader has lost its
            // place in the stream.
            case 0:
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            // Key bytes 146, 1 decode as (146 & 0x7F) + (1 << 7) = 146, and 146 >> 3 = 18 with 146
            // & 7 = 2: field 18, length-delimited.
            case 18:
              if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.Metadata.Add(MsgNameValue.DeserializeLengthDelimited(stream));
                continue;
              }
              continue;
            // Key bytes 152, 1 decode to 24 + 128 = 152: field 19, wire type 0 (varint).
            case 19:
              if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
              {
                instance.Options = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              }
              continue;
            // Key bytes 130, 1 decode to 130: field 16, wire type 2.
            case 16:
              if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.ErrorInfo = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              }
              continue;
            // Key bytes 136, 1 decode to 136: field 17, wire type 0.
            case 17:
              if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
              {
                instance.webExceptionStatus = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              }
              continue;
          }
          // Any other field is skipped according to its wire type, which leaves the stream at the
          // next key.
          SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
      }
    }
    return instance;
  }

  /// <summary>
  /// Uses the same field loop as Deserialize, but bounded by a varint length prefix; the end is
  /// computed from stream.Position, so the stream must report its position.
  /// </summary>
  public static MsgWebRequest DeserializeLengthDelimited(System.IO.Stream stream, MsgWebRequest instance)
  {
    if (instance.ContentData == null)
      instance.ContentData = new System.Collections.Generic.List<MsgMultipartFormDataItem>();
    if (instance.Metadata == null)
      instance.Metadata = new System.Collections.Generic.List<MsgNameValue>();
    if (instance.ResponseMetadata == null)
      instance.ResponseMetadata = new System.Collections.Generic.List<MsgNameValue>();
    // Example: if the prefix is 20 and Position is 5 after reading it, limit becomes 25, and the
    // loop stops exactly at 25.
    long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
    limit += stream.Position;
    while (true)
    {
      // Landing beyond the limit means a field ran past the declared length; this is reported as
      // an error instead of silently reading into the following data.
      if (stream.Position >= limit)
      {
        if (stream.Position == limit)
          break;
        else
          throw new System.InvalidOperationException("Read past max limit");
      }
      int keyByte = stream.ReadByte();
      // Running out of data before reaching the limit is an error here, unlike in Deserialize.
      if (keyByte == -1)
        throw new System.IO.EndOfStreamException();
      switch (keyByte)
      {
        case 10:
          instance.Url = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 18:
          instance.ContentString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 26:
          instance.ContentData.Add(MsgMultipartFormDataItem.DeserializeLengthDelimited(stream));
          continue;
        case 34:
          instance.ContentFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 40:
          instance.Timeout = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 50:
          instance.UserAgent = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 56:
          instance.ResponseStatusCode = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 66:
          instance.ResponseType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 72:
          instance.asResponseStream = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 82:
          instance.ResponseStream = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
          continue;
        case 90:
          instance.ResponseFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 98:
          instance.Response = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 106:
          instance.ResponseMetadata.Add(MsgNameValue.DeserializeLengthDelimited(stream));
          continue;
        case 112:
          instance.Error = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 122:
          instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        default:
          var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          switch (key.Field)
          {
            case 0:
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            case 18:
              if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.Metadata.Add(MsgNameValue.DeserializeLengthDelimited(stream));
                continue;
              }
              continue;
            case 19:
              if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
              {
                instance.Options = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              }
              continue;
            case 16:
              if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.ErrorInfo = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              }
              continue;
            case 17:
              if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
              {
                instance.webExceptionStatus = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              }
              continue;
          }
          SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
      }
    }
    return instance;
  }

  public static MsgWebRequest DeserializeLength(System.IO.Stream stream, int length, MsgWebRequest instance)
  {
    if (instance.ContentData == null)
      instance.ContentData = new System.Collections.Generic.List<MsgMultipartFormDataItem>();
    if (instance.Metadata == null)
      instance.Metadata = new System.Collections.Generic.List<MsgNameValue>();
    if (instance.ResponseMetadata == null)
      instance.ResponseMetadata = new System.Collections.Generic.List<MsgNameValue>();
    // The caller supplies the byte count, so no prefix is read; the bounds checks below match
    // those in DeserializeLengthDelimited.
    long limit = stream.Position + length;
    while (true)
    {
      if (stream.Position >= limit)
      {
        if (stream.Position == limit)
          break;
        else
          throw new System.InvalidOperationException("Read past max limit");
      }
      int keyByte = stream.ReadByte();
      if (keyByte == -1)
        throw new System.IO.EndOfStreamException();
      switch (keyByte)
      {
        case 10:
          instance.Url = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 18:
          instance.ContentString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 26:
          instance.ContentData.Add(MsgMultipartFormDataItem.DeserializeLengthDelimited(stream));
          continue;
        case 34:
          instance.ContentFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 40:
          instance.Timeout = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 50:
          instance.UserAgent = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 56:
          instance.ResponseStatusCode = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 66:
          instance.ResponseType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 72:
          instance.asResponseStream = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
          continue;
        case 82:
          instance.ResponseStream = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
          continue;
        case 90:
          instance.ResponseFilePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 98:
          instance.Response = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        case 106:
          instance.ResponseMetadata.Add(MsgNameValue.DeserializeLengthDelimited(stream));
          continue;
        case 112:
          instance.Error = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
          continue;
        case 122:
          instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
          continue;
        default:
          var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
          switch (key.Field)
          {
            case 0:
              throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            case 18:
              if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.Metadata.Add(MsgNameValue.DeserializeLengthDelimited(stream));
                continue;
              }
              continue;
            case 19:
              if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
              {
                instance.Options = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              }
              continue;
            case 16:
              if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
              {
                instance.ErrorInfo = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                continue;
              }
              continue;
            case 17:
              if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
              {
                instance.webExceptionStatus = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                continue;
              }
              continue;
          }
          SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
          continue;
      }
    }
    return instance;
  }

  /// <summary>
  /// Writes the fields in a fixed order that is not field-number order (Metadata and Options come
  /// right after UserAgent); the readers accept keys in any order. Null strings, byte arrays and
  /// lists are left out, while the numeric and bool fields are always written.
  /// </summary>
  public static void Serialize(System.IO.Stream stream, MsgWebRequest instance)
  {
    if (instance.Url != null)
    {
      stream.WriteByte(10);
      // WriteBytes writes the UTF-8 byte count as a varint, then the bytes themselves.
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Url));
    }
    if (instance.ContentString != null)
    {
      stream.WriteByte(18);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ContentString));
    }
    if (instance.ContentData != null)
      foreach (var devInstance in instance.ContentData)
      {
        stream.WriteByte(26);
        // Each nested item is serialized into a scratch MemoryStream first, because its length has
        // to be written before its bytes.
        using (var ms = new System.IO.MemoryStream())
        {
          MsgMultipartFormDataItem.Serialize(ms, devInstance);
          uint sizeData_devInstance = (uint)ms.Length;
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, sizeData_devInstance);
          // GetBuffer can return an array longer than the data written, so only ms.Length bytes
          // are copied.
          stream.Write (ms.GetBuffer(), 0, (int)sizeData_devInstance);
        }
      }
    if (instance.ContentFilePath != null)
    {
      stream.WriteByte(34);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ContentFilePath));
    }
    // Written even when zero, so a reader gets Timeout 0 explicitly rather than by its absence.
    stream.WriteByte(40);
    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Timeout);
    if (instance.UserAgent != null)
    {
      stream.WriteByte(50);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.UserAgent));
    }
    if (instance.Metadata != null)
      foreach (var devInstance in instance.Metadata)
      {
        // Field 18 needs a two-byte key: 18<<3|2 = 146, which as a varint is (146 & 0x7F) | 0x80 =
        // 146 followed by 146 >> 7 = 1.
        stream.Write(new byte[]{146,1}, 0, 2);
        using (var ms = new System.IO.MemoryStream())
        {
          MsgNameValue.Serialize(ms, devInstance);
          uint sizeData_devInstance = (uint)ms.Length;
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, sizeData_devInstance);
          stream.Write (ms.GetBuffer(), 0, (int)sizeData_devInstance);
        }
      }
    // Field 19 varint: 19<<3 = 152, written as varint bytes 152 and 1; Options is cast to ulong,
    // so a negative value takes ten bytes.
    stream.Write(new byte[]{152,1}, 0, 2);
    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Options);
    stream.WriteByte(56);
    // ResponseStatusCode is field 7 (key 7<<3 = 56) and is written even when zero.
    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ResponseStatusCode);
    if (instance.ResponseType != null)
    {
      stream.WriteByte(66);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ResponseType));
    }
    stream.WriteByte(72);
    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.asResponseStream);
    if (instance.ResponseStream != null)
    {
      stream.WriteByte(82);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.ResponseStream);
    }
    if (instance.ResponseFilePath != null)
    {
      stream.WriteByte(90);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ResponseFilePath));
    }
    if (instance.Response != null)
    {
      stream.WriteByte(98);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Response));
    }
    if (instance.ResponseMetadata != null)
      foreach (var devInstance in instance.ResponseMetadata)
      {
        stream.WriteByte(106);
        using (var ms = new System.IO.MemoryStream())
        {
          MsgNameValue.Serialize(ms, devInstance);
          uint sizeData_devInstance = (uint)ms.Length;
          SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, sizeData_devInstance);
          stream.Write (ms.GetBuffer(), 0, (int)sizeData_devInstance);
        }
      }
    stream.WriteByte(112);
    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Error);
    if (instance.ErrorMessage != null)
    {
      stream.WriteByte(122);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ErrorMessage));
    }
    if (instance.ErrorInfo != null)
    {
      // Field 16: 16<<3|2 = 130, written as varint bytes 130 and 1.
      stream.Write(new byte[]{130,1}, 0, 2);
      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ErrorInfo));
    }
    // Field 17: 17<<3 = 136, written as varint bytes 136 and 1; this field is always written last.
    stream.Write(new byte[]{136,1}, 0, 2);
    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.webExceptionStatus);
  }

  /// <summary>
  /// Returns a trimmed copy of the serialized bytes with no length prefix, matching
  /// Deserialize(byte[]).
  /// </summary>
  public static byte[] SerializeToBytes(MsgWebRequest instance)
  {
    using (var ms = new System.IO.MemoryStream())
    {
      MsgWebRequest.Serialize(ms, instance);
      return ms.ToArray();
    }
  }

}

}
