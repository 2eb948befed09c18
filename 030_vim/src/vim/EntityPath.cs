/*
 * Holds a path of string items plus a bit mask that marks which items are authoring tool ids. It
 * converts the path to and from protocol buffer wire format through SilentOrbit's ProtocolParser.
 * CreateFromName or CreateFromAuthoringToolId starts a path, and AppendName or
 * AppendAuthoringToolId extends it. Each of these returns a new instance with a copied list, an
 * updated mask and a hash state fed with the new item. Hash reads that state once and caches the
 * result. Deserialized instances carry only the list and the mask.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;

namespace vim
{
  public class EntityPath
  {
    #region Properties

    /// <summary>
    /// Items in order. On the wire each item is field 1, written as a UTF-8 length-prefixed string.
    /// </summary>
    public List<string> path { get; set; }

    /// <summary>
    /// Bit i set means path[i] is an authoring tool id (see IsAuthoringToolIdPathItem). On the wire
    /// this is field 2 as a varint.
    /// </summary>
    public ulong auth_tool_id_flags { get; set; }
    #endregion
    #region Standard methods

    /// <summary>
    /// Reads fields until the stream ends, so the stream must hold exactly this one message and
    /// nothing after it.
    /// </summary>
    public static EntityPath Deserialize(Stream stream)
    {
      EntityPath instance = new EntityPath();
      Deserialize(stream, instance);
      return instance;
    }

    /// <summary>
    /// Read a length delimited object from stream, auto detection length field size
    /// </summary>
    public static EntityPath DeserializeLengthDelimited(Stream stream)
    {
      EntityPath instance = new EntityPath();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    /// <summary>
    /// Read a length delimited object from stream using supplided length. For fixed length fields or reading the provided length field.
    /// </summary>
    public static EntityPath DeserializeLength(Stream stream, int length)
    {
      EntityPath instance = new EntityPath();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    public static EntityPath Deserialize(byte[] buffer)
    {
      EntityPath instance = new EntityPath();
      using(var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Fills the given instance, and path items read here are appended to whatever list it already
    /// holds.
    /// </summary>
    public static EntityPath Deserialize(byte[] buffer, EntityPath instance)
    {
      using(var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Key byte 10 is field 1 with wire type 2 (length-delimited) and 16 is field 2 with wire type
    /// 0 (varint), following the protocol buffer key encoding field &lt;&lt; 3 | type. Any other
    /// key goes through ReadKey, which also decodes multi-byte keys; field 0 is rejected and other
    /// unknown fields are skipped. Reaching end of stream is the normal exit here.
    /// </summary>
    public static EntityPath Deserialize(Stream stream, EntityPath instance)
    {
      if(instance.path == null)
        instance.path = new List<string>();
      while(true)
      {
        int keyByte = stream.ReadByte();
        if(keyByte == -1)
          break;
        switch(keyByte)
        {
          case 10:
            instance.path.Add(ProtocolParser.ReadString(stream));
            continue;
          case 16:
            instance.auth_tool_id_flags = ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch(key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      return instance;
    }

    public static EntityPath DeserializeLengthDelimited(Stream stream, EntityPath instance)
    {
      if(instance.path == null)
        instance.path = new List<string>();
      // The prefix counts the bytes after itself, so adding the position reached after reading it
      // gives the absolute end offset. For example, a prefix of 7 that ends at position 3 gives an
      // end of 10. The stream must support Position.
      long length = ProtocolParser.ReadUInt32(stream);
      length += stream.Position;
      while(stream.Position < length)
      {
        int keyByte = stream.ReadByte();
        // Inside a bounded message, running out of stream before the declared end is an error,
        // unlike in the unbounded Deserialize.
        if(keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch(keyByte)
        {
          case 10:
            instance.path.Add(ProtocolParser.ReadString(stream));
            continue;
          case 16:
            instance.auth_tool_id_flags = ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch(key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      // A field whose data ran past the end leaves Position beyond it, and that case is rejected
      // here.
      if(stream.Position != length)
        throw new System.InvalidOperationException("Read past max limit");
      return instance;
    }

    public static EntityPath DeserializeLength(Stream stream, int length, EntityPath instance)
    {
      if(instance.path == null)
        instance.path = new List<string>();
      // Works like the length-delimited form, but the byte count comes from the caller instead of
      // from a prefix in the stream.
      long limit = stream.Position + length;
      while(stream.Position < limit)
      {
        int keyByte = stream.ReadByte();
        if(keyByte == -1)
          throw new System.IO.EndOfStreamException();
        switch(keyByte)
        {
          case 10:
            instance.path.Add(ProtocolParser.ReadString(stream));
            continue;
          case 16:
            instance.auth_tool_id_flags = ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch(key.Field)
            {
              case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
      if(stream.Position != limit)
        throw new System.InvalidOperationException("Read past max limit");
      return instance;
    }

    /// <summary>
    /// Items are written before the mask, and the mask is written even when it is zero. A null path
    /// writes no items and reads back as an empty list.
    /// </summary>
    public static void Serialize(Stream stream, EntityPath instance)
    {
      if(instance.path != null)
        foreach(var instanceItem in instance.path)
        {
          stream.WriteByte(10);
          ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instanceItem));
        }
      stream.WriteByte(16);
      ProtocolParser.WriteUInt64(stream, instance.auth_tool_id_flags);
    }

    public static byte[] SerializeToBytes(EntityPath instance)
    {
      using(var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

    #endregion

    // Lazy cached value
    private ulong? _hashCache;
    /// <summary>
    /// Set only by the private constructor, so instances from the public constructor or from
    /// deserialization keep the default value.
    /// </summary>
    private Hash.State64 HashState { get; }
    public ulong Hash
    {
      get
      {
        // Computed on first read and then cached; later changes to path or auth_tool_id_flags do
        // not change it.
        return _hashCache ??= HashState.Get();
      }
    }
    
    // Creation
    public EntityPath() { }
    private EntityPath(List<string> path, ulong auth_tool_id_flags, Hash.State64 hashState) { this.path = path; this.auth_tool_id_flags = auth_tool_id_flags; HashState = hashState; }
    /// <summary>
    /// Mask 1 sets bit 0, marking the single item as an authoring tool id.
    /// </summary>
    public static EntityPath CreateFromAuthoringToolId(string atid)
    {
      var state = vim.Hash.Reset(0);
      state.Update(atid);
      var list = new List<string>() { atid };
      return new EntityPath(list, 1, state);
    }
    public static EntityPath CreateFromName(string name)
    {
      var state = vim.Hash.Reset(0);
      state.Update(name);
      var list = new List<string>() { name };
      // Mask 0 means the single item is a plain name.
      return new EntityPath(list, 0, state);
    }


    /// <summary>
    /// The list is copied, so this instance keeps its own path. The mask is carried over unchanged
    /// because a name sets no bit.
    /// </summary>
    public EntityPath AppendName(string name)
    {
      var state = HashState;
      state.Update(name);
      var list = new List<string>(path) { name };
      return new EntityPath(list, auth_tool_id_flags, state);
    }
    public EntityPath AppendAuthoringToolId(string atid)
    {
      var state = HashState;
      state.Update(atid);
      var list = new List<string>(path) { atid };
      // The new item lands at index path.Count, so that bit is set. For example, two items with
      // mask 0b01 become three items with mask 0b101.
      var flags = auth_tool_id_flags | (1UL << path.Count);
      return new EntityPath(list, flags, state);
    }

    public bool IsAuthoringToolIdPathItem(int i)
    {
      // Tests bit i of the mask. For example, mask 0b101 gives true for 0 and 2 and false for 1.
      return ((auth_tool_id_flags & (1UL << i)) != 0);
    }
  }
}
