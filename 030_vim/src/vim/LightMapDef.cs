/*
 * Holds a texture index plus offset and scale vectors, and reads and writes them as a protocol
 * buffer message with field 1 as a varint and fields 2 and 3 length-delimited. The overloads
 * without an instance create one and forward to one of three loops: to end of stream, to a varint
 * length prefix, or to a length the caller gives. Unlike ColliderDef, nothing is reset before
 * parsing, so fields absent from the input keep the instance's current values. Serialize always
 * writes all three fields, including zero and default values.
 */
namespace vim {

public class LightMapDef
{
    public int texture_index { get; set; } = 0;

    /// <summary>
    /// offset and scale are fields rather than properties so they can be passed by ref to
    /// Vector2.DeserializeLengthDelimited, which decodes straight into them.
    /// </summary>
    public Vector2 offset = default(Vector2);
    public Vector2 scale = default(Vector2);
    public static LightMapDef Deserialize(System.IO.Stream stream)
    {
        var instance = new LightMapDef();
        Deserialize(stream, instance);
        return instance;
    }

    public static LightMapDef DeserializeLengthDelimited(System.IO.Stream stream)
    {
        var instance = new LightMapDef();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static LightMapDef DeserializeLength(System.IO.Stream stream, int length)
    {
        var instance = new LightMapDef();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    /// <summary>
    /// Wraps the array in a MemoryStream, so the whole array is read as one message.
    /// </summary>
    public static LightMapDef Deserialize(byte[] buffer)
    {
        var instance = new LightMapDef();
        using(var ms = new System.IO.MemoryStream(buffer)) {
            Deserialize(ms, instance);
        }
        return instance;
    }

    /// <summary>
    /// Fills the given instance; any field the buffer lacks keeps its previous value.
    /// </summary>
    public static LightMapDef Deserialize(byte[] buffer, LightMapDef instance)
    {
        using(var ms = new System.IO.MemoryStream(buffer)) {
            Deserialize(ms, instance);
        }
        return instance;
    }

    /// <summary>
    /// Reads until ReadByte returns -1, so the whole rest of the stream is taken as this one
    /// message.
    /// </summary>
    public static LightMapDef Deserialize(System.IO.Stream stream, LightMapDef instance)
    {
        while(true)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
            {
                break;
            }
            switch (keyByte)
            {
                // Key 8 is field 1 with wire type 0 (1 << 3 | 0); the cast to int keeps the low 32
                // bits.
                case 8:
                    
                    instance.texture_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                // Key 18 is field 2 and key 26 is field 3, both length-delimited and decoded into
                // their fields by ref.
                case 18:
                    vim.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                    continue;
                case 26:
                    vim.Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
                    continue;
                // ReadKey completes keys longer than the single byte matched above. Field 0 is not
                // valid in the format, so the reader throws rather than skipping; any other field
                // is skipped by its wire type.
                default:
                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if(key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
            }
        }
        
        return instance;
    }

    /// <summary>
    /// Reads a varint byte count, then parses up to the position after it plus that count. It
    /// throws if the stream ends before the limit, and also if a nested read passes the limit.
    /// </summary>
    public static LightMapDef DeserializeLengthDelimited(System.IO.Stream stream, LightMapDef instance)
    {
        long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while(stream.Position < limit)
        {
            // An end of stream inside the promised length is an error, not a normal exit.
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                case 8:
                    
                    instance.texture_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 18:
                    vim.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                    continue;
                case 26:
                    vim.Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
                    continue;
                default:
                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if(key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
            }
        }
        
        // For example, a prefix of 12 whose single byte sits at position 3 leaves Position at 4,
        // so limit is 16; a nested vector that runs to 18 throws here.
        if(stream.Position != limit)
            throw new System.InvalidOperationException("Read past max limit");
        
        return instance;
    }

    /// <summary>
    /// Works like the prefixed reader, but the byte count comes from the caller.
    /// </summary>
    public static LightMapDef DeserializeLength(System.IO.Stream stream, int length, LightMapDef instance)
    {
        long limit = stream.Position + length;
        while(stream.Position < limit)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                case 8:
                    
                    instance.texture_index = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 18:
                    vim.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
                    continue;
                case 26:
                    vim.Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
                    continue;
                default:
                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if(key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
            }
        }
        
        if(stream.Position != limit)
            throw new System.InvalidOperationException("Read past max limit");
        
        return instance;
    }

    /// <summary>
    /// texture_index is cast to ulong, so a negative index becomes a 10-byte varint; the reader's
    /// int cast turns it back into the same value. A value of 7 is written as 0x08 0x07.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, vim.LightMapDef instance)
    {
        stream.WriteByte(8);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.texture_index);
        
        stream.WriteByte(18);
        // Each vector is written to a temporary stream first, so its length can be written ahead
        // of it.
        using(var ms = new System.IO.MemoryStream())
        {
            vim.Vector2.Serialize(ms, instance.offset);
            uint offsetKeyLength = (uint)ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, offsetKeyLength);
            stream.Write(ms.GetBuffer(), 0, (int)offsetKeyLength);
        }
        stream.WriteByte(26);
        using(var ms = new System.IO.MemoryStream())
        {
            vim.Vector2.Serialize(ms, instance.scale);
            uint scaleKeyLength = (uint)ms.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, scaleKeyLength);
            stream.Write(ms.GetBuffer(), 0, (int)scaleKeyLength);
        }
    }

    public static byte[] SerializeToBytes(LightMapDef instance)
    {
        using(var ms = new System.IO.MemoryStream())
        {
            // Returns a new array holding exactly the written bytes.
            Serialize(ms, instance);
            return ms.ToArray();
        }
    }

}
}
