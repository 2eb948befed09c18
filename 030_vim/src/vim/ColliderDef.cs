/*
 * Holds an optional storage message, a format flag, a list of surface messages and a vertex count,
 * and converts them to and from the protocol buffer wire format through the SilentOrbit parser.
 * The Deserialize overloads that take no instance create one and forward to one of three parsing
 * loops. One loop reads until the stream ends, one first reads a varint length prefix, and one
 * takes the length from the caller. All three repeat the same field switch, so a change to one
 * field must be made in each loop and in Serialize. Nested storage and surface messages are parsed
 * by their own classes' length-delimited readers.
 */
using System.Collections.Generic;

namespace vim {

public class ColliderDef
{
    public StorageDef storage { get; set; } = null;

    /// <summary>
    /// Values travel as varints, so the explicit numbers must stay stable; UNCOMPRESSED (0) is also
    /// the value Serialize leaves out.
    /// </summary>
    public enum Format
    {
        UNCOMPRESSED = 0,
        MD3 = 1
    }

    public ColliderDef.Format format { get; set; } = ColliderDef.Format.UNCOMPRESSED;

    /// <summary>
    /// The parsers create this list only when it is null; an existing list is kept and appended to,
    /// so parsing into a reused instance adds surfaces after the old ones.
    /// </summary>
    public List<SurfaceColliderDef> surfaces { get; set; }

    /// <summary>
    /// The parsers do not reset this, so a reused instance keeps its old count when the input has
    /// no field 4.
    /// </summary>
    public int verticesCount { get; set; } = 0;

    /// <summary>
    /// Creates a fresh instance and parses the whole rest of the stream into it.
    /// </summary>
    public static ColliderDef Deserialize(System.IO.Stream stream)
    {
        var instance = new ColliderDef();
        Deserialize(stream, instance);
        return instance;
    }

    public static ColliderDef DeserializeLengthDelimited(System.IO.Stream stream)
    {
        var instance = new ColliderDef();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }

    public static ColliderDef DeserializeLength(System.IO.Stream stream, int length)
    {
        var instance = new ColliderDef();
        DeserializeLength(stream, length, instance);
        return instance;
    }

    /// <summary>
    /// Wraps the array in a MemoryStream, so the entire array is treated as one message.
    /// </summary>
    public static ColliderDef Deserialize(byte[] buffer)
    {
        var instance = new ColliderDef();
        using(var ms = new System.IO.MemoryStream(buffer)) {
            Deserialize(ms, instance);
        }
        return instance;
    }

    /// <summary>
    /// Parses into the caller's instance: an existing storage object is filled in place and the
    /// surfaces list is extended, not replaced.
    /// </summary>
    public static ColliderDef Deserialize(byte[] buffer, ColliderDef instance)
    {
        using(var ms = new System.IO.MemoryStream(buffer)) {
            Deserialize(ms, instance);
        }
        return instance;
    }

    /// <summary>
    /// Reads fields until ReadByte reports end of stream, so the stream must hold exactly this one
    /// message with nothing after it. format is reset first because Serialize omits it when
    /// UNCOMPRESSED; storage and verticesCount are not reset.
    /// </summary>
    public static ColliderDef Deserialize(System.IO.Stream stream, ColliderDef instance)
    {
        instance.format = ColliderDef.Format.UNCOMPRESSED;
        if(instance.surfaces == null)
            instance.surfaces = new List<SurfaceColliderDef>();
        while(true)
        {
            // ReadByte returns -1 only at end of stream, which is the normal exit for this
            // unbounded reader.
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
            {
                break;
            }
            switch (keyByte)
            {
                // Key byte 10 is field 1 with wire type 2 (1 << 3 | 2); an existing storage object
                // is filled in place rather than replaced.
                case 10:
                    
                    if(instance.storage == null)
                        instance.storage = vim.StorageDef.DeserializeLengthDelimited(stream);
                    else
                        vim.StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                    continue;
                case 16:
                    
                    // Key 16 is field 2 as a varint; the enum cast does no range check, so a
                    // number outside Format is kept as it is.
                    instance.format = (ColliderDef.Format) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                // Key 26 is field 3, length-delimited; each occurrence adds one surface in stream
                // order.
                case 26:
                    instance.surfaces.Add(vim.SurfaceColliderDef.DeserializeLengthDelimited(stream));
                    continue;
                // Key 32 is field 4 as a varint; in the default unchecked context the cast keeps
                // the low 32 bits.
                case 32:
                    
                    instance.verticesCount = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                default:
                    // Any other byte starts a key the switch does not match. ReadKey finishes
                    // decoding it, and SkipKey passes over its value by wire type, so unknown
                    // fields do not stop parsing. A known field number with a different wire type
                    // also lands here and is skipped.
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
    /// Reads a varint length N and parses until Position reaches the position after the prefix plus
    /// N, so the stream must report Position.
    /// </summary>
    public static ColliderDef DeserializeLengthDelimited(System.IO.Stream stream, ColliderDef instance)
    {
        instance.format = ColliderDef.Format.UNCOMPRESSED;
        if(instance.surfaces == null)
            instance.surfaces = new List<SurfaceColliderDef>();
        // limit is a long, so adding the position to the 32-bit length cannot overflow.
        long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while(stream.Position < limit)
        {
            int keyByte = stream.ReadByte();
            // Running out of stream before the limit is an error here, because the prefix promised
            // more bytes than exist.
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                case 10:
                    
                    if(instance.storage == null)
                        instance.storage = vim.StorageDef.DeserializeLengthDelimited(stream);
                    else
                        vim.StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                    continue;
                case 16:
                    
                    instance.format = (ColliderDef.Format) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 26:
                    instance.surfaces.Add(vim.SurfaceColliderDef.DeserializeLengthDelimited(stream));
                    continue;
                case 32:
                    
                    instance.verticesCount = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                default:
                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    if(key.Field == 0)
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    continue;
            }
        }
        
        // A nested read can cross the limit. If limit is 20 and a surface's one-byte prefix at
        // position 16 says 10, its bytes run to 27; the loop stops there and this throws.
        if(stream.Position != limit)
            throw new System.InvalidOperationException("Read past max limit");
        
        return instance;
    }

    /// <summary>
    /// Works like the prefixed reader, but the caller supplies the byte count instead of a prefix
    /// being read.
    /// </summary>
    public static ColliderDef DeserializeLength(System.IO.Stream stream, int length, ColliderDef instance)
    {
        instance.format = ColliderDef.Format.UNCOMPRESSED;
        if(instance.surfaces == null)
            instance.surfaces = new List<SurfaceColliderDef>();
        long limit = stream.Position + length;
        while(stream.Position < limit)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                case 10:
                    
                    if(instance.storage == null)
                        instance.storage = vim.StorageDef.DeserializeLengthDelimited(stream);
                    else
                        vim.StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                    continue;
                case 16:
                    
                    instance.format = (ColliderDef.Format) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                case 26:
                    instance.surfaces.Add(vim.SurfaceColliderDef.DeserializeLengthDelimited(stream));
                    continue;
                case 32:
                    
                    instance.verticesCount = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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
    /// Writes fields in number order. Each nested message is first serialized into a temporary
    /// MemoryStream, because its varint length must be written before its bytes.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, vim.ColliderDef instance)
    {
        var __storage = instance.storage;
        if(__storage != null)
        {
            stream.WriteByte(10);
            using(var ms = new System.IO.MemoryStream())
            {
                vim.StorageDef.Serialize(ms, __storage);
                uint storageKeyLength = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, storageKeyLength);
                // GetBuffer returns the internal buffer, which can be longer than the data, so
                // only Length bytes are copied.
                stream.Write(ms.GetBuffer(), 0, (int)storageKeyLength);
            }
        }
        // Left out at the default, since every parser resets format to UNCOMPRESSED before
        // reading.
        if(instance.format != ColliderDef.Format.UNCOMPRESSED)
        {
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
        }
        if(instance.surfaces != null)
        {
            foreach(var elem in instance.surfaces)
            {
                stream.WriteByte(26);
                using(var ms = new System.IO.MemoryStream())
                {
                    vim.SurfaceColliderDef.Serialize(ms, elem);
                    uint surfacesKeyLength = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, surfacesKeyLength);
                    stream.Write(ms.GetBuffer(), 0, (int)surfacesKeyLength);
                }
            }
        }
        // Written even when zero; 300, for example, becomes key 32 followed by the varint bytes
        // 0xAC 0x02.
        stream.WriteByte(32);
        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.verticesCount);
    }

    public static byte[] SerializeToBytes(ColliderDef instance)
    {
        using(var ms = new System.IO.MemoryStream())
        {
            Serialize(ms, instance);
            // ToArray copies only the written bytes, unlike GetBuffer.
            return ms.ToArray();
        }
    }

}
}
