/*
 * Reads and writes a tree of colored groups in the protocol-buffer wire format and compares two
 * such trees. The Deserialize overloads parse one message until the stream ends,
 * DeserializeLengthDelimited first reads a varint size prefix, and DeserializeLength takes the
 * size from the caller; all three read each nested child through DeserializeLengthDelimited.
 * Serialize writes the same tags, measuring each child in a temporary stream so its length prefix
 * can come before it. isEquals walks two trees level by level, pairing children by unique id, by
 * hash or name, or by type, and caches lookup maps on the group side as it goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim
{	
	public class ColorGroup
	{
		/// <summary>
		/// Enum numbers travel as varints in fields 4 and 7, so renumbering a member changes what
		/// stored data decodes to.
		/// </summary>
		public enum GroupType
		{
			None = 0,
			Root = 1,
			Scene = 2,
			Category = 3,
			Family = 4,
			Object = 5,
			Level = 6,
		}
		
		/// <summary>
		/// Lookup caches filled by isEquals from childs: this one keyed by each child's hash (or
		/// hashed lowercased name), the next by nonzero unique. They start null and are built only
		/// once, so childs should not change after this group has been compared.
		/// </summary>
		[ralveto.scene.Hidden]
		public Dictionary<ulong, ColorGroup> childsMap = null;
		[ralveto.scene.Hidden]
		public Dictionary<ulong, ColorGroup> childsMapUnique = null;

		/// <summary>
		/// Field 1, written only when not null.
		/// </summary>
		public string name {get;set;}

		/// <summary>
		/// Field 2, always written, even when zero.
		/// </summary>
		public uint color_argb {get;set;}

		/// <summary>
		/// Field 3, one length-delimited nested message per child, in list order.
		/// </summary>
		public List<ColorGroup> childs {get;set;}

		/// <summary>
		/// Field 4; Root is left out when serializing, so a missing field reads back as Root.
		/// </summary>
		public ColorGroup.GroupType type {get;set;}

		/// <summary>
		/// Field 5, stored as 8 fixed little-endian bytes rather than a varint, hence tag 41.
		/// </summary>
		public ulong hash {get;set;}

		/// <summary>
		/// Field 6, always written; a nonzero value is the first key isEquals pairs children by.
		/// </summary>
		public ulong unique {get;set;}

		/// <summary>
		/// Field 7; None is left out when serializing.
		/// </summary>
		public ColorGroup.GroupType proto3_type {get;set;}

		
		/// <summary>
		/// Reads fields until end of stream, so the stream must hold exactly one message and
		/// nothing after it.
		/// </summary>
		public static ColorGroup Deserialize(Stream stream)
		{
			ColorGroup instance = new ColorGroup();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static ColorGroup DeserializeLengthDelimited(Stream stream)
		{
			ColorGroup instance = new ColorGroup();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static ColorGroup DeserializeLength(Stream stream, int length)
		{
			ColorGroup instance = new ColorGroup();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static ColorGroup Deserialize(byte[] buffer)
		{
			ColorGroup instance = new ColorGroup();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

    /// <summary>
    /// Fills the given instance; children it already has are kept and parsed ones are appended.
    /// </summary>
    public static ColorGroup Deserialize(byte[] buffer, ColorGroup instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }

    public static ColorGroup Deserialize(Stream stream, ColorGroup instance)
		{
      // Used only for the fixed64 hash; it is not disposed, so the caller's stream stays open.
      var binaryreader = new BinaryReader(stream);
 
			if(instance.childs == null)
				instance.childs = new List<ColorGroup>();
      // Reset before reading because Serialize omits these fields at exactly these values; a
      // reused instance would otherwise keep its old type when the field is absent.
      instance.type = ColorGroup.GroupType.Root;
      instance.proto3_type = ColorGroup.GroupType.None;
      
			while(true)
			{
				// Each known key fits in one byte: tag = field number * 8 + wire type, e.g. 41 =
				// 5*8+1 (fixed64) and 26 = 3*8+2 (length-delimited).
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.color_argb = ProtocolParser.ReadUInt32(stream);
						continue;
					case 26:
            // The child reads its own length prefix and stops at its end, returning control here.
            instance.childs.Add(ColorGroup.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.type = (ColorGroup.GroupType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 41:
						instance.hash = binaryreader.ReadUInt64();
						continue;
					case 48:
						instance.unique = ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.proto3_type = (ColorGroup.GroupType)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Any other key is decoded in full and its payload skipped, so unknown
						// fields are ignored; field 0 is never valid in the format, so it signals
						// a corrupt stream.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			return instance;
		}

		public static ColorGroup DeserializeLengthDelimited(Stream stream, ColorGroup instance)
		{
      var binaryreader = new BinaryReader(stream);
     
			if(instance.childs == null)
				instance.childs = new List<ColorGroup>();
      instance.type = ColorGroup.GroupType.Root;
      instance.proto3_type = ColorGroup.GroupType.None;
      
			// Example: a prefix of 5 read with the stream then at position 10 gives limit 15, and
			// the loop stops once Position reaches 15. The stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Running out of data inside the declared length is an error here, unlike the
				// unbounded Deserialize, which treats end of stream as the end of the message.
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.color_argb = ProtocolParser.ReadUInt32(stream);
						continue;
					case 26:
            instance.childs.Add(ColorGroup.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.type = (ColorGroup.GroupType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 41:
						instance.hash = binaryreader.ReadUInt64();
						continue;
					case 48:
						instance.unique = ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.proto3_type = (ColorGroup.GroupType)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			// A field whose payload crosses the limit leaves Position past it; this is rejected
			// instead of letting the next message be read from the wrong offset.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		/// <summary>
		/// Same parsing as DeserializeLengthDelimited, but the caller supplies the byte count
		/// instead of a prefix.
		/// </summary>
		public static ColorGroup DeserializeLength(Stream stream, int length, ColorGroup instance)
		{
      var binaryreader = new BinaryReader(stream);
     
			if(instance.childs == null)
				instance.childs = new List<ColorGroup>();
      instance.type = ColorGroup.GroupType.Root;
      instance.proto3_type = ColorGroup.GroupType.None;

      long limit = stream.Position + length;

			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.color_argb = ProtocolParser.ReadUInt32(stream);
						continue;
					case 26:
            instance.childs.Add(ColorGroup.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.type = (ColorGroup.GroupType)ProtocolParser.ReadUInt64(stream);
						continue;
					case 41:
						instance.hash = binaryreader.ReadUInt64();
						continue;
					case 48:
						instance.unique = ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.proto3_type = (ColorGroup.GroupType)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static void Serialize(Stream stream, ColorGroup instance)
		{
      // Used only to write hash as 8 little-endian bytes; not disposed, so the caller's stream
      // stays open.
      var binaryreader = new BinaryWriter(stream);
     
			if(instance.name != null)
			{
				stream.WriteByte(10);
				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(instance.name);
				ProtocolParser.WriteBytes(stream, bytes);
			}
      
			stream.WriteByte(16);
			ProtocolParser.WriteUInt32(stream, instance.color_argb);

			if(instance.childs != null)
			{
				foreach(var element in instance.childs)
				{
					stream.WriteByte(26);
					// The child goes into its own buffer first because its length prefix must be
					// written before its bytes.
					using (var ms = new MemoryStream())
					{
						ColorGroup.Serialize(ms, element);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						ms.WriteTo(stream);
					}
				}
			}
			
			if(instance.type != ColorGroup.GroupType.Root)
			{
				stream.WriteByte(32);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
			}
			
			// Tag 41 followed by 8 raw bytes, which the readers take back with ReadUInt64.
			stream.WriteByte(41);
			binaryreader.Write(instance.hash);

			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, instance.unique);
			
			if (instance.proto3_type != ColorGroup.GroupType.None)
			{
				stream.WriteByte(56);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.proto3_type);
			}

		}

    /// <summary>
    /// Produces the message without a length prefix, the form Deserialize(byte[]) reads back.
    /// </summary>
    public static byte[] SerializeToBytes(ColorGroup instance)
    {
      using (var ms = new MemoryStream())
      {
        ColorGroup.Serialize(ms, instance);
        return ms.ToArray();
      }
    }

    /// <summary>
    /// Deep copy: children are cloned recursively and null entries stay null. Fields not assigned
    /// here keep their defaults, and the caches start null, so isEquals rebuilds them for the copy.
    /// </summary>
    public ColorGroup clone()
    {
      ColorGroup other = new ColorGroup();
      other.type = this.type;
      other.color_argb = this.color_argb;
      other.name = this.name;
      other.hash = this.hash;
      other.unique = this.unique;

      if (this.childs != null)
      {
        other.childs = new List<ColorGroup>(this.childs.Count);
        foreach (var element in this.childs)
        {
          if (element != null)
            other.childs.Add(element.clone());
          else
            other.childs.Add(null);
        }
      }
      return other;
    }

    /// <summary>
    /// Compares tree group against tree root: colors must match at each level and every child of
    /// root must find a partner in group. Names, hashes and types serve only to pair children.
    /// Builds caches on group as a side effect.
    /// </summary>
    public static bool isEquals(ColorGroup group, ColorGroup root)
    {
      // Both null is equal; a null group matches a non-null root only when root's child list is
      // null, not merely empty.
      if (group == null)
      {
        if (root == null)
        {
          return true;
        }
        else
        {
          if (root.childs == null)
            return true;

          return false;
        }

      }
      else if (root == null)
      {
        return false;
      }

      if (group.color_argb != root.color_argb)
        return false;

      // Two levels without children and with equal colors are equal; one with children against one
      // without is not.
      if (group.childs == null || group.childs.Count == 0)
      {
        if (root.childs == null || root.childs.Count == 0)
          return true;

        return false;
      }
      else if (root.childs == null || root.childs.Count == 0)
      {
        return false;
      }

      if (group.childs.Count != root.childs.Count)
        return false;

      // Example: a child with hash 0 and name "Wall" is keyed by Hash.Long("wall", 0); on
      // duplicate keys the last child wins. A child with neither hash nor name enters no hash map.
      if (group.childsMap == null)
      {
        group.childsMap = new Dictionary<ulong, ColorGroup>(group.childs.Count);
        group.childsMapUnique = new Dictionary<ulong, ColorGroup>(group.childs.Count);
        foreach (var child in group.childs)
        {
          ulong childHash = child.hash;
          if (childHash == 0 && string.IsNullOrEmpty(child.name) == false)
            childHash = Hash.Long(child.name.ToLowerInvariant(), 0);
          if (childHash != 0)
            group.childsMap[childHash] = child;
          if (child.unique != 0)
            group.childsMapUnique[child.unique] = child;
        }
      }

      foreach (var child in root.childs)
      {
        ColorGroup childTest = null;
        // Pairing order: unique id first, then hash or name hash, then type. A unique id missing
        // from the map leaves childTest null, which fails below.
        if (child.unique != 0)
        {
          group.childsMapUnique.TryGetValue(child.unique, out childTest);
        }
        else
        {
          ulong childHash = child.hash;
          if (childHash == 0 && string.IsNullOrEmpty(child.name) == false)
            childHash = Hash.Long(child.name.ToLowerInvariant(), 0);

          if (childHash == 0)
          {
            // Reached only when the root child has no unique, hash or name; takes the first group
            // child of equal type, so several such children may pair with the same one.
            foreach (var child2 in group.childs)
            {
              if (child2.type == child.type)
              {
                childTest = child2;
                break;
              }
            }
          }
          else
          {
            if (group.childsMap.TryGetValue(childHash, out childTest) == false)
              return false;
          }
        }

        if (childTest == null)
          return false;

        if (child.color_argb != childTest.color_argb)
          return false;

        // Argument order keeps the group side first, so the caches are built on the group tree at
        // every level.
        if (isEquals(childTest, child) == false)
          return false;
      }
      return true;
    }
  }
}
