/*
 * Wraps a plain list of ItemLocation entries and converts it to and from protocol buffers bytes,
 * storing each entry as a repeated field 1. CreateEmpty builds a list of default entries, and
 * FilesSize and IsLocalEquals delegate per-entry work to ItemLocation. The Deserialize workers
 * read entries until end of stream, a varint length prefix, or a caller-given length.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace vim
{
	public class VimedsLocation
	{
		/// <summary>
		/// Fills the list with count default-constructed entries and presets capacity to count; 0
		/// gives an empty list, and a negative count makes the List constructor throw
		/// ArgumentOutOfRangeException.
		/// </summary>
		public static VimedsLocation CreateEmpty(int count)
		{
			var v = new VimedsLocation();
			v.list = new List<ItemLocation>(count);
			for (int i = 0; i < count; ++i)
			{
				v.list.Add(new ItemLocation());
			}
			return v;
		}

		/// <summary>
		/// Delegates the total to ItemLocation.FilesSize over list.
		/// </summary>
		public long FilesSize { get { return ItemLocation.FilesSize(list); } }

		/// <summary>
		/// Two null wrappers, or two null lists, are equal; otherwise counts must match and entries
		/// compare pairwise by position, so [a, b] and [b, a] differ.
		/// </summary>
		public static bool IsLocalEquals(VimedsLocation items0, VimedsLocation items1)
		{
			if (items0 == null && items1 != null) return false;
			else if (items0 != null && items1 == null) return false;
			else if (items0 == null && items1 == null) return true;
			else if (items0.list == null && items1.list != null) return false;
			else if (items0.list != null && items1.list == null) return false;
			else if (items0.list == null && items1.list == null) return true;
			else if ((items0.list.Count == items1.list.Count) == false) return false;
			else
			{
				var count = items0.list.Count;
				for (int i = 0; i < count; ++i)
					if (ItemLocation.IsLocalEquals(items0.list[i], items1.list[i]) == false) return false;

				return true;
			}
		}

		public List<ItemLocation> list { get; set; }
		
		public static VimedsLocation Deserialize(System.IO.Stream stream){ VimedsLocation instance = new VimedsLocation(); Deserialize(stream, instance); return instance; }
		public static VimedsLocation DeserializeLengthDelimited(System.IO.Stream stream){ VimedsLocation instance = new VimedsLocation(); DeserializeLengthDelimited(stream, instance); return instance;}
		public static VimedsLocation DeserializeLength(System.IO.Stream stream, int length){ VimedsLocation instance = new VimedsLocation(); DeserializeLength(stream, length, instance); return instance;}
		public static VimedsLocation Deserialize(byte[] buffer){ VimedsLocation instance = new VimedsLocation(); using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance;}
		public static VimedsLocation Deserialize(byte[] buffer, VimedsLocation instance){using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance;}
		/// <summary>
		/// Reads until end of stream; passing an existing instance appends the parsed entries to
		/// its list instead of replacing it.
		/// </summary>
		public static VimedsLocation Deserialize(System.IO.Stream stream, VimedsLocation instance)
		{
			if(instance.list == null)
				instance.list = new List<ItemLocation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// 10 = field 1, length-delimited: one nested entry, read with its own length
					// prefix.
					case 10:
						instance.list.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					default:
						// Other keys are completed from this first byte, checked for field 0, and
						// skipped.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		public static VimedsLocation DeserializeLengthDelimited(System.IO.Stream stream, VimedsLocation instance)
		{
			if(instance.list == null)
				instance.list = new List<ItemLocation>();
			// The end position is the prefix value added to the position just after the prefix.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// If data ends before the declared length, that is an error, unlike in the
				// top-level read.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.list.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			
			// Position past limit means an entry's bytes overran the declared length.
			if(stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Same loop, with the byte count supplied by the caller.
		/// </summary>
		public static VimedsLocation DeserializeLength(System.IO.Stream stream, int length, VimedsLocation instance)
		{
			if(instance.list == null)
				instance.list = new List<ItemLocation>();
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.list.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			
			if(stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Writes nothing for a null or empty list, which Deserialize reads back as an empty list.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, VimedsLocation instance)
		{
			if (instance.list != null)
			    foreach (var itemmessage in instance.list)
			    {
			        stream.WriteByte(10);
			        // Each entry is encoded to a scratch stream so its length prefix can be
			        // written before it.
			        using (var ms = new System.IO.MemoryStream())
			        {
			            ItemLocation.Serialize(ms, itemmessage);
			            uint msgLength = (uint)ms.Length;
			            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msgLength);
			            stream.Write(ms.GetBuffer(), 0, (int)msgLength);
			        }
			    }
		}
		/// <summary>
		/// Returns a trimmed copy of the encoded bytes.
		/// </summary>
		public static byte[] SerializeToBytes(VimedsLocation instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
