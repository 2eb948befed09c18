/*
 * Reads and writes a protocol buffers message of sixteen doubles, m00 through m33, stored as
 * fields 1 to 16 with wire type 1 (fixed64). Fields 1 to 15 have one-byte keys that the switch
 * matches directly. Field 16 needs a two-byte key and is reached only after ProtocolParser.ReadKey
 * decodes it. The three stream readers differ only in where the message ends, and the other
 * overloads create an instance or wrap a byte array before calling them. Serialize always writes
 * all sixteen fields, including those that are zero.
 */
namespace vim
{
  public class SceneReferenceLocation
  {
    /// <summary>
    /// Field 1. Each property's field number is its first digit times 4, plus its second digit,
    /// plus 1. For example, m13 is field 8, and its key byte is 8 &lt;&lt; 3 | 1 = 65.
    /// </summary>
    public double m00 { get; set; }
    
    public double m01 { get; set; }
    
    public double m02 { get; set; }
    
    public double m03 { get; set; }
    
    public double m10 { get; set; }
    
    public double m11 { get; set; }
    
    public double m12 { get; set; }
    
    public double m13 { get; set; }
    
    public double m20 { get; set; }
    
    public double m21 { get; set; }
    
    public double m22 { get; set; }
    
    public double m23 { get; set; }
    
    public double m30 { get; set; }
    
    public double m31 { get; set; }
    
    public double m32 { get; set; }
    
    /// <summary>
    /// Field 16, the only field whose key does not fit in one byte.
    /// </summary>
    public double m33 { get; set; }
    
    /// <summary>
    /// Reads until the end of the stream, so the stream must hold only this message.
    /// </summary>
    public static SceneReferenceLocation Deserialize(System.IO.Stream stream)
    {
      var instance = new SceneReferenceLocation();
      Deserialize(stream, instance);
      return instance;
    }
    
    public static SceneReferenceLocation DeserializeLengthDelimited(System.IO.Stream stream)
    {
      var instance = new SceneReferenceLocation();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
    
    public static SceneReferenceLocation DeserializeLength(System.IO.Stream stream, int length)
    {
      var instance = new SceneReferenceLocation();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    
    public static SceneReferenceLocation Deserialize(byte[] buffer)
    {
      var instance = new SceneReferenceLocation();
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    public static SceneReferenceLocation Deserialize(byte[] buffer, SceneReferenceLocation instance)
    {
      using (var ms = new System.IO.MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    /// <summary>
    /// The BinaryReader reads from the same stream as ReadByte, so each key byte and the eight
    /// value bytes after it are consumed in turn. The reader is never disposed, which leaves the
    /// stream open for the caller.
    /// </summary>
    public static SceneReferenceLocation Deserialize(System.IO.Stream stream, SceneReferenceLocation instance)
    {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      while (true)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          break;
        
        // Each key byte is the field number shifted left by three, ORed with 1. So 9 is field 1,
        // 17 is field 2, and so on up to 121 for field 15. Field 16 would give 129, which does not
        // fit in a single varint byte.
        switch (keyByte)
        {
          case 9:
            // BinaryReader reads the eight bytes as a little-endian double, which is the byte
            // order protocol buffers uses for fixed64.
            instance.m00 = br.ReadDouble();
            continue;
          case 17:
            instance.m01 = br.ReadDouble();
            continue;
          case 25:
            instance.m02 = br.ReadDouble();
            continue;
          case 33:
            instance.m03 = br.ReadDouble();
            continue;
          case 41:
            instance.m10 = br.ReadDouble();
            continue;
          case 49:
            instance.m11 = br.ReadDouble();
            continue;
          case 57:
            instance.m12 = br.ReadDouble();
            continue;
          case 65:
            instance.m13 = br.ReadDouble();
            continue;
          case 73:
            instance.m20 = br.ReadDouble();
            continue;
          case 81:
            instance.m21 = br.ReadDouble();
            continue;
          case 89:
            instance.m22 = br.ReadDouble();
            continue;
          case 97:
            instance.m23 = br.ReadDouble();
            continue;
          case 105:
            instance.m30 = br.ReadDouble();
            continue;
          case 113:
            instance.m31 = br.ReadDouble();
            continue;
          case 121:
            instance.m32 = br.ReadDouble();
            continue;
          default:
            // For field 16 the first byte is 129, whose high bit tells ReadKey to read the next
            // byte, 1. Together they decode to 16 << 3 | 1, which is field 16 with wire type
            // Fixed64.
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
            switch (key.Field)
            {
              case 0:
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
                // Only a fixed64 value is read into m33.
                if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Fixed64)
                {
                  instance.m33 = br.ReadDouble();
                  continue;
                }
                continue;
              default:
                // Other fields are skipped according to their wire type.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                continue;
            }
        }
      }
      // Fields missing from the data keep the values the instance already had, which is 0 for a
      // new instance.
      return instance;
    }
    
    public static SceneReferenceLocation DeserializeLengthDelimited(System.IO.Stream stream, SceneReferenceLocation instance)
    {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      // The uint32 prefix is widened to long before Position is added. A prefix of 145 that leaves
      // Position at 2 gives a limit of 147.
      long limit = System.Convert.ToInt64(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream)) + stream.Position;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        // Running out of data before the limit means the message was cut short.
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        
        switch (keyByte)
        {
          case 9:
            instance.m00 = br.ReadDouble();
            continue;
          case 17:
            instance.m01 = br.ReadDouble();
            continue;
          case 25:
            instance.m02 = br.ReadDouble();
            continue;
          case 33:
            instance.m03 = br.ReadDouble();
            continue;
          case 41:
            instance.m10 = br.ReadDouble();
            continue;
          case 49:
            instance.m11 = br.ReadDouble();
            continue;
          case 57:
            instance.m12 = br.ReadDouble();
            continue;
          case 65:
            instance.m13 = br.ReadDouble();
            continue;
          case 73:
            instance.m20 = br.ReadDouble();
            continue;
          case 81:
            instance.m21 = br.ReadDouble();
            continue;
          case 89:
            instance.m22 = br.ReadDouble();
            continue;
          case 97:
            instance.m23 = br.ReadDouble();
            continue;
          case 105:
            instance.m30 = br.ReadDouble();
            continue;
          case 113:
            instance.m31 = br.ReadDouble();
            continue;
          case 121:
            instance.m32 = br.ReadDouble();
            continue;
          default:
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
            switch (key.Field)
            {
              case 0:
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
                if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Fixed64)
                {
                  instance.m33 = br.ReadDouble();
                  continue;
                }
                continue;
              default:
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                continue;
            }
        }
      }
      // This also catches a value that crosses the limit, such as a key byte at the last position
      // inside the limit followed by eight value bytes.
      if (stream.Position > limit)
        throw new System.InvalidOperationException("Read past max limit");
      return instance;
    }
    
    public static SceneReferenceLocation DeserializeLength(System.IO.Stream stream, int length, SceneReferenceLocation instance)
    {
      System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
      // The caller's length replaces the prefix. A message written by Serialize needs a length of
      // 145.
      long limit = stream.Position + length;
      while (stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new System.IO.EndOfStreamException();
        
        switch (keyByte)
        {
          case 9:
            instance.m00 = br.ReadDouble();
            continue;
          case 17:
            instance.m01 = br.ReadDouble();
            continue;
          case 25:
            instance.m02 = br.ReadDouble();
            continue;
          case 33:
            instance.m03 = br.ReadDouble();
            continue;
          case 41:
            instance.m10 = br.ReadDouble();
            continue;
          case 49:
            instance.m11 = br.ReadDouble();
            continue;
          case 57:
            instance.m12 = br.ReadDouble();
            continue;
          case 65:
            instance.m13 = br.ReadDouble();
            continue;
          case 73:
            instance.m20 = br.ReadDouble();
            continue;
          case 81:
            instance.m21 = br.ReadDouble();
            continue;
          case 89:
            instance.m22 = br.ReadDouble();
            continue;
          case 97:
            instance.m23 = br.ReadDouble();
            continue;
          case 105:
            instance.m30 = br.ReadDouble();
            continue;
          case 113:
            instance.m31 = br.ReadDouble();
            continue;
          case 121:
            instance.m32 = br.ReadDouble();
            continue;
          default:
            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
            switch (key.Field)
            {
              case 0:
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              case 16:
                if (key.WireType == SilentOrbit.ProtocolBuffers.Wire.Fixed64)
                {
                  instance.m33 = br.ReadDouble();
                  continue;
                }
                continue;
              default:
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                continue;
            }
        }
      }
      if (stream.Position > limit)
        throw new System.InvalidOperationException("Read past max limit");
      return instance;
    }
    
    public static void Serialize(System.IO.Stream stream, SceneReferenceLocation instance)
    {
      // Each double is written as eight little-endian bytes on the same stream, straight after its
      // key byte.
      System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
      // Every field is written whatever its value. Fields 1 to 15 take 1 + 8 bytes each, or 135 in
      // total, and field 16 takes 2 + 8, so the message is always 145 bytes.
      stream.WriteByte(9);
      bw.Write(instance.m00);
      stream.WriteByte(17);
      bw.Write(instance.m01);
      stream.WriteByte(25);
      bw.Write(instance.m02);
      stream.WriteByte(33);
      bw.Write(instance.m03);
      stream.WriteByte(41);
      bw.Write(instance.m10);
      stream.WriteByte(49);
      bw.Write(instance.m11);
      stream.WriteByte(57);
      bw.Write(instance.m12);
      stream.WriteByte(65);
      bw.Write(instance.m13);
      stream.WriteByte(73);
      bw.Write(instance.m20);
      stream.WriteByte(81);
      bw.Write(instance.m21);
      stream.WriteByte(89);
      bw.Write(instance.m22);
      stream.WriteByte(97);
      bw.Write(instance.m23);
      stream.WriteByte(105);
      bw.Write(instance.m30);
      stream.WriteByte(113);
      bw.Write(instance.m31);
      stream.WriteByte(121);
      bw.Write(instance.m32);
      // 129 and 1 form the varint key for field 16 with wire type 1. 129 carries the low seven
      // bits, 1, plus a continuation bit, and the second byte adds 1 × 128, giving 129 = 16 << 3 |
      // 1.
      stream.Write(new byte[]
      {
        (byte) 129,
        (byte) 1
      }, 0, 2);
      bw.Write(instance.m33);
    }
    
    /// <summary>
    /// Because Serialize writes a fixed layout, the array is 145 bytes for any instance.
    /// </summary>
    public static byte[] SerializeToBytes(SceneReferenceLocation instance)
    {
      using (var ms = new System.IO.MemoryStream())
      {
        SceneReferenceLocation.Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
}
