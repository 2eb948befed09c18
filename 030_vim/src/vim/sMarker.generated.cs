/*
 * Encodes and decodes selections of named model entities in protocol-buffer wire format, with an
 * optional Deflate step for large lists. The SelectionNameStorage constructor copies SelectionName
 * values into SelectionItem records. Above 100 items it wraps the list in a Compressed message,
 * serializes it, compresses it through ralveto.Utils, keeps the result as bytes and sets
 * compress_method to Deflate. GetSelection reverses this, decompressing when needed and copying
 * the items back to SelectionName. Every reader follows one pattern: it matches single-byte keys
 * of known fields directly, parses and skips any other key, and stops at end of stream or at a
 * length limit.
 */
using System;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using ralveto;

namespace vim
{
public partial class SMarker {
  public partial class SelectionName {
  }
  public partial class SelectionNameStorage {
    public partial class SelectionItem {
    }
    public partial class Compressed {
    }
    /// <summary>
    /// Stored as varint field 2 of SelectionNameStorage; the readers cast any integer to this enum,
    /// so values other than 0 and 1 can appear, and GetSelection returns null for them.
    /// </summary>
    public enum CompressMethod:int {
      None=0,
      Deflate=1
    }
  }
  public partial class SelectionName {
    /// <summary>
    /// Writes the same tags as SelectionItem.Serialize (fields 1 and 6 as length-delimited UTF-8,
    /// fields 2 to 5 as varints), so the bytes can be read back as a SelectionItem. Null strings
    /// are left out, while the numeric fields are written even when they are zero.
    /// </summary>
    public static void Serialize(Stream stream, SelectionName instance)
    {
      if(instance.name!=null)
      {
        // A key byte is (field << 3) | wire type, so 10 means field 1 with wire type 2
        // (length-delimited) and 16 means field 2 with wire type 0 (varint).
        stream.WriteByte(10);
        ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
      }
      stream.WriteByte(16);
      // Casting a negative int to ulong sign-extends, so -1 becomes 0xFFFFFFFFFFFFFFFF and takes
      // ten varint bytes; the reader's (int) cast truncates it back to -1.
      ProtocolParser.WriteUInt64(stream, ((ulong)instance.cad_id));
      stream.WriteByte(24);
      ProtocolParser.WriteUInt64(stream, ((ulong)instance.instance_cad_part_id));
      stream.WriteByte(32);
      ProtocolParser.WriteUInt64(stream, ((ulong)instance.entity_id));
      stream.WriteByte(40);
      ProtocolParser.WriteUInt64(stream, ((ulong)instance.sceneBindUniqueId));
      if(instance.ATID!=null)
      {
        stream.WriteByte(50);
        ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ATID));
      }
    }

    /// <summary>
    /// ToArray copies only the written length, whereas GetBuffer can include unused capacity.
    /// </summary>
    public static byte[] SerializeToBytes(SelectionName instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
  }
  public partial class SelectionNameStorage {
    /// <summary>
    /// Plain item list; the constructor sets it to null when it compresses the list, and
    /// GetSelection refills it after decompression.
    /// </summary>
    public List<SelectionNameStorage.SelectionItem> items { get; set; }

    public CompressMethod compress_method { get; set; }

    /// <summary>
    /// Deflated bytes of a serialized Compressed message; GetSelection reads them only when
    /// compress_method is Deflate.
    /// </summary>
    public byte[] compressed { get; set; }

    static public SelectionNameStorage Deserialize(Stream stream)
    {
      var instance = new SelectionNameStorage();
      Deserialize(stream, instance);
      return instance;
    }

    static public SelectionNameStorage DeserializeLengthDelimited(Stream stream)
    {
      var instance = new SelectionNameStorage();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }

    static public SelectionNameStorage DeserializeLength(Stream stream, int length)
    {
      var instance = new SelectionNameStorage();
      DeserializeLength(stream, length, instance);
      return instance;
    }

    static public SelectionNameStorage Deserialize(byte[] buffer)
    {
      var instance = new SelectionNameStorage();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    static public SelectionNameStorage Deserialize(byte[] buffer, SelectionNameStorage instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    /// <summary>
    /// Reads fields until the stream ends, so the stream must hold exactly one message. Items are
    /// appended to any list already on the instance. compress_method is reset to None first, so a
    /// message without field 2 decodes as uncompressed.
    /// </summary>
    public static SelectionNameStorage Deserialize(Stream stream, SelectionNameStorage instance)
    {
      if (instance.items == null)
        instance.items = new List<SelectionNameStorage.SelectionItem>();
      instance.compress_method = CompressMethod.None;
      while (true)
      {
        int keyByte = stream.ReadByte();
        // For a top-level message, end of stream is the normal end, unlike in the length-bounded
        // readers below.
        if (keyByte == -1)
          break;
        switch (keyByte)
        {
          // Field 1, length-delimited: each occurrence is one SelectionItem, so repeated keys
          // build the list in stream order.
          case 10:
            instance.items.Add(SelectionNameStorage.SelectionItem.DeserializeLengthDelimited(stream));
            continue;
          // Field 2 as a varint; the value is narrowed to int before the enum cast.
          case 16:
            instance.compress_method = (CompressMethod)(int)ProtocolParser.ReadUInt64(stream);
            continue;
          // Field 3, length-delimited (26 = 3 << 3 | 2); a later occurrence replaces an earlier
          // one.
          case 26:
            instance.compressed = ProtocolParser.ReadBytes(stream);
            continue;
        }

        // Any other key, including the multi-byte keys of fields above 15, is decoded in full and
        // its value skipped, so extra fields in the input do not stop the reader. Field 0 cannot
        // occur in valid data and means the reader has lost its place in the stream.
        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    public static SelectionNameStorage DeserializeLengthDelimited(Stream stream, SelectionNameStorage instance)
    {
      if (instance.items == null)
        instance.items = new List<SelectionNameStorage.SelectionItem>();
      instance.compress_method = CompressMethod.None;
      // The message starts with its byte length as a varint, and the limit is measured from just
      // after that prefix. Example: a prefix of 5 whose reading ends at position 11 gives a limit
      // of 16, and reading must stop exactly there.
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while (true)
      {
        // Landing past the limit means a field ran over the declared length; landing exactly on it
        // ends the message.
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        // Here, running out of data before the limit is an error, since the prefix promised more
        // bytes.
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.items.Add(SelectionNameStorage.SelectionItem.DeserializeLengthDelimited(stream));
            continue;
          case 16:
            instance.compress_method = (CompressMethod)(int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            instance.compressed = ProtocolParser.ReadBytes(stream);
            continue;
        }

        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    /// <summary>
    /// Works like the length-delimited reader, but the byte count comes from the caller instead of
    /// a prefix in the stream.
    /// </summary>
    public static SelectionNameStorage DeserializeLength(Stream stream, int length, SelectionNameStorage instance)
    {
      if (instance.items == null)
        instance.items = new List<SelectionNameStorage.SelectionItem>();
      instance.compress_method = CompressMethod.None;
      long limit = stream.Position + length;
      while (true)
      {
        if (stream.Position >= limit)
        {
          if (stream.Position == limit)
            break;
          else
            throw new InvalidOperationException("Read past max limit");
        }
        int keyByte = stream.ReadByte();
        if (keyByte == -1)
          throw new EndOfStreamException();
        switch (keyByte)
        {
          case 10:
            instance.items.Add(SelectionNameStorage.SelectionItem.DeserializeLengthDelimited(stream));
            continue;
          case 16:
            instance.compress_method = (CompressMethod)(int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 26:
            instance.compressed = ProtocolParser.ReadBytes(stream);
            continue;
        }

        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
        if (key.Field == 0)
          throw new IOException("Invalid field id: 0, something went wrong in the stream");
        ProtocolParser.SkipKey(stream, key);
      }
      return instance;
    }

    /// <summary>
    /// Writes the plain items, then compress_method in every case, then compressed only when it is
    /// non-null; a compressed storage therefore carries just fields 2 and 3.
    /// </summary>
    public static void Serialize(Stream stream, SelectionNameStorage instance)
    {
      if (instance.items != null)
      {
        foreach(var i in instance.items)
        {
          stream.WriteByte(10);
          // Each item is first written to a scratch stream so its size is known, because the
          // length prefix must come before the item's bytes.
          using (var msi = new MemoryStream())
          {
            SelectionNameStorage.SelectionItem.Serialize(msi, i);
            var size = (uint)msi.Length;
            ProtocolParser.WriteUInt32(stream, size);
            // GetBuffer returns the internal array, which can be longer than the data, so only
            // size bytes are copied out.
            stream.Write(msi.GetBuffer(), 0, (int)size);
          }
        }
      }
      stream.WriteByte(16);
      ProtocolParser.WriteUInt64(stream, ((ulong)instance.compress_method));
      if(instance.compressed != null)
      {
        stream.WriteByte(26);
        ProtocolParser.WriteBytes(stream, instance.compressed);
      }
    }

    public static byte[] SerializeToBytes(SelectionNameStorage instance)
    {
      using (var ms = new MemoryStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }

    public SelectionNameStorage()
    {
    }

    // convert a list of SelectionNames into SMarker.SelectionNameStorage
    // compress the list if the count exceeds a small value
    public SelectionNameStorage(List<SMarker.SelectionName> selection, bool isCompress = true)
    {
      // Copies each SelectionName field by field into a SelectionItem; selection must not be null,
      // and an empty list gives an empty, uncompressed items list.
      this.items = new List<SMarker.SelectionNameStorage.SelectionItem>(selection.Count);
      foreach (var s in selection)
      {
        this.items.Add(new SMarker.SelectionNameStorage.SelectionItem()
        {
          name = s.name,
          cad_id = s.cad_id,
          instance_cad_part_id = s.instance_cad_part_id,
          entity_id = s.entity_id,
          sceneBindUniqueId = s.sceneBindUniqueId,
          ATID = s.ATID
        });
      }
      // The threshold is strictly more than 100: 101 items are compressed, while 100 stay a plain
      // list. Without compression, compress_method keeps its default of None.
      if (isCompress && items.Count > 100)
      {
        var compressItems = new Compressed()
        {
          items = this.items
        };
        // Clearing items makes Serialize write only fields 2 and 3, so the list is not stored
        // twice.
        this.items = null;
        var ser = Compressed.SerializeToBytes(compressItems);
        // The result is read like a stream whose Length gives the compressed size, and the buffer
        // is sized to that length before the read.
        var deflated = ralveto.Utils.Compress(ser, -1);
        this.compressed = new byte[deflated.Length];
        deflated.Read(this.compressed, 0, this.compressed.Length);
        this.compress_method = CompressMethod.Deflate;
      }
    }

    // return the list of selection names
    // decompress if necessary
    public List<SMarker.SelectionName> GetSelection()
    {
      // Picks the item source by compress_method: None uses items as stored, Deflate rebuilds
      // items from compressed, and any other value returns null.
      switch (compress_method)
      {
        case SelectionNameStorage.CompressMethod.None:
          break;
        case SelectionNameStorage.CompressMethod.Deflate:
          // Without compressed bytes, the existing items list is used unchanged.
          if (this.compressed != null)
          {
            var ms = new MemoryStream(this.compressed);
            // The decompressed data is parsed as a Compressed message, whose only field is the
            // repeated item list, and the parsed list replaces items. Each later call decompresses
            // again, because compress_method stays Deflate.
            var items = SelectionNameStorage.Compressed.Deserialize(ralveto.Utils.Decompress(ms, null, null));
            this.items = items.items;
          }
          break;
        default:
          return null;
      }

      // Builds a new list on each call, so callers can change it without touching the stored
      // items; a null items list gives null rather than an empty list.
      if (this.items != null)
      {
        var res = new List<SMarker.SelectionName>(this.items.Count);
        foreach (var i in this.items)
          res.Add(new SMarker.SelectionName()
          {
            name = i.name,
            cad_id = i.cad_id,
            instance_cad_part_id = i.instance_cad_part_id,
            entity_id = i.entity_id,
            sceneBindUniqueId = i.sceneBindUniqueId,
            ATID = i.ATID
          });
        return res;
      }
      return null;
    }
  }
  public partial class SelectionNameStorage {
    public partial class SelectionItem {
      public string name { get; set; }

      public int cad_id { get; set; }

      public int instance_cad_part_id { get; set; }

      public long entity_id { get; set; }

      public long sceneBindUniqueId { get; set; }

      public string ATID { get; set; }

      static public SelectionItem Deserialize(Stream stream)
      {
        var instance = new SelectionItem();
        Deserialize(stream, instance);
        return instance;
      }

      static public SelectionItem DeserializeLengthDelimited(Stream stream)
      {
        var instance = new SelectionItem();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }

      static public SelectionItem DeserializeLength(Stream stream, int length)
      {
        var instance = new SelectionItem();
        DeserializeLength(stream, length, instance);
        return instance;
      }

      static public SelectionItem Deserialize(byte[] buffer)
      {
        var instance = new SelectionItem();
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }

      static public SelectionItem Deserialize(byte[] buffer, SelectionItem instance)
      {
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }

      /// <summary>
      /// Unlike the storage readers, the item readers reset nothing, so fields the input leaves out
      /// keep their current values on a reused instance.
      /// </summary>
      public static SelectionItem Deserialize(Stream stream, SelectionItem instance)
      {
        while (true)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            break;
          switch (keyByte)
          {
            case 10:
              instance.name = ProtocolParser.ReadString(stream);
              continue;
            case 16:
              // ReadUInt64 yields the full varint, and (int) keeps the low 32 bits, which restores
              // negative values that were written sign-extended.
              instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            case 24:
              instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            case 32:
              // (long) reinterprets all 64 bits, so values written from negative longs come back
              // unchanged.
              instance.entity_id = (long)ProtocolParser.ReadUInt64(stream);
              continue;
            case 40:
              instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
              continue;
            case 50:
              instance.ATID = ProtocolParser.ReadString(stream);
              continue;
          }

          var key = ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new IOException("Invalid field id: 0, something went wrong in the stream");
          ProtocolParser.SkipKey(stream, key);
        }
        return instance;
      }

      /// <summary>
      /// Used for each element of a repeated item field: it reads the varint size, then stops
      /// exactly at the end of that element, so the enclosing reader resumes at its next key.
      /// </summary>
      public static SelectionItem DeserializeLengthDelimited(Stream stream, SelectionItem instance)
      {
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (true)
        {
          if (stream.Position >= limit)
          {
            if (stream.Position == limit)
              break;
            else
              throw new InvalidOperationException("Read past max limit");
          }
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new EndOfStreamException();
          switch (keyByte)
          {
            case 10:
              instance.name = ProtocolParser.ReadString(stream);
              continue;
            case 16:
              instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            case 24:
              instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            case 32:
              instance.entity_id = (long)ProtocolParser.ReadUInt64(stream);
              continue;
            case 40:
              instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
              continue;
            case 50:
              instance.ATID = ProtocolParser.ReadString(stream);
              continue;
          }

          var key = ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new IOException("Invalid field id: 0, something went wrong in the stream");
          ProtocolParser.SkipKey(stream, key);
        }
        return instance;
      }

      public static SelectionItem DeserializeLength(Stream stream, int length, SelectionItem instance)
      {
        long limit = stream.Position + length;
        while (true)
        {
          if (stream.Position >= limit)
          {
            if (stream.Position == limit)
              break;
            else
              throw new InvalidOperationException("Read past max limit");
          }
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new EndOfStreamException();
          switch (keyByte)
          {
            case 10:
              instance.name = ProtocolParser.ReadString(stream);
              continue;
            case 16:
              instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            case 24:
              instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
              continue;
            case 32:
              instance.entity_id = (long)ProtocolParser.ReadUInt64(stream);
              continue;
            case 40:
              instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
              continue;
            case 50:
              instance.ATID = ProtocolParser.ReadString(stream);
              continue;
          }

          var key = ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new IOException("Invalid field id: 0, something went wrong in the stream");
          ProtocolParser.SkipKey(stream, key);
        }
        return instance;
      }

      /// <summary>
      /// Must stay in step with SelectionName.Serialize and with the readers' tag cases above;
      /// changing a tag breaks the reading of bytes written with the old tag.
      /// </summary>
      public static void Serialize(Stream stream, SelectionItem instance)
      {
        if(instance.name!=null)
        {
          stream.WriteByte(10);
          ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
        }
        stream.WriteByte(16);
        ProtocolParser.WriteUInt64(stream, ((ulong)instance.cad_id));
        stream.WriteByte(24);
        ProtocolParser.WriteUInt64(stream, ((ulong)instance.instance_cad_part_id));
        stream.WriteByte(32);
        ProtocolParser.WriteUInt64(stream, ((ulong)instance.entity_id));
        stream.WriteByte(40);
        ProtocolParser.WriteUInt64(stream, ((ulong)instance.sceneBindUniqueId));
        if(instance.ATID!=null)
        {
          stream.WriteByte(50);
          ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ATID));
        }
      }

      public static byte[] SerializeToBytes(SelectionItem instance)
      {
        using (var ms = new MemoryStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
    }
  }
  public partial class SelectionNameStorage {
    public partial class Compressed {
      /// <summary>
      /// The only field; wrapping the list in its own message lets it be serialized as one byte
      /// array before compression.
      /// </summary>
      public List<SelectionNameStorage.SelectionItem> items { get; set; }

      static public Compressed Deserialize(Stream stream)
      {
        var instance = new Compressed();
        Deserialize(stream, instance);
        return instance;
      }

      static public Compressed DeserializeLengthDelimited(Stream stream)
      {
        var instance = new Compressed();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }

      static public Compressed DeserializeLength(Stream stream, int length)
      {
        var instance = new Compressed();
        DeserializeLength(stream, length, instance);
        return instance;
      }

      static public Compressed Deserialize(byte[] buffer)
      {
        var instance = new Compressed();
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }

      static public Compressed Deserialize(byte[] buffer, Compressed instance)
      {
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }

      /// <summary>
      /// Only field 1 is recognized here; items are appended to any existing list, and every other
      /// key is skipped.
      /// </summary>
      public static Compressed Deserialize(Stream stream, Compressed instance)
      {
        if (instance.items == null)
          instance.items = new List<SelectionNameStorage.SelectionItem>();
        while (true)
        {
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            break;
          if (keyByte == 10)
          {
            instance.items.Add(SelectionNameStorage.SelectionItem.DeserializeLengthDelimited(stream));
            continue;
          }

          var key = ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new IOException("Invalid field id: 0, something went wrong in the stream");
          ProtocolParser.SkipKey(stream, key);
        }
        return instance;
      }

      public static Compressed DeserializeLengthDelimited(Stream stream, Compressed instance)
      {
        if (instance.items == null)
          instance.items = new List<SelectionNameStorage.SelectionItem>();
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while (true)
        {
          if (stream.Position >= limit)
          {
            if (stream.Position == limit)
              break;
            else
              throw new InvalidOperationException("Read past max limit");
          }
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new EndOfStreamException();
          if (keyByte == 10)
          {
            instance.items.Add(SelectionNameStorage.SelectionItem.DeserializeLengthDelimited(stream));
            continue;
          }

          var key = ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new IOException("Invalid field id: 0, something went wrong in the stream");
          ProtocolParser.SkipKey(stream, key);
        }
        return instance;
      }

      public static Compressed DeserializeLength(Stream stream, int length, Compressed instance)
      {
        if (instance.items == null)
          instance.items = new List<SelectionNameStorage.SelectionItem>();
        long limit = stream.Position + length;
        while (true)
        {
          if (stream.Position >= limit)
          {
            if (stream.Position == limit)
              break;
            else
              throw new InvalidOperationException("Read past max limit");
          }
          int keyByte = stream.ReadByte();
          if (keyByte == -1)
            throw new EndOfStreamException();
          if (keyByte == 10)
          {
            instance.items.Add(SelectionNameStorage.SelectionItem.DeserializeLengthDelimited(stream));
            continue;
          }

          var key = ProtocolParser.ReadKey((byte)keyByte, stream);
          if (key.Field == 0)
            throw new IOException("Invalid field id: 0, something went wrong in the stream");
          ProtocolParser.SkipKey(stream, key);
        }
        return instance;
      }

      /// <summary>
      /// Writes field 1 once per item with the same size-prefixed framing as
      /// SelectionNameStorage.Serialize, so the output matches that method's items section; an
      /// empty or null list writes nothing.
      /// </summary>
      public static void Serialize(Stream stream, Compressed instance)
      {
        if (instance.items != null)
        {
          foreach(var i in instance.items)
          {
            stream.WriteByte(10);
            using (var msi = new MemoryStream())
            {
              SelectionNameStorage.SelectionItem.Serialize(msi, i);
              var size = (uint)msi.Length;
              ProtocolParser.WriteUInt32(stream, size);
              stream.Write(msi.GetBuffer(), 0, (int)size);
            }
          }
        }
      }

      public static byte[] SerializeToBytes(Compressed instance)
      {
        using (var ms = new MemoryStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
    }
  }
}
}
