/*
 * Holds a list of ObjItem entries and can turn it into a dictionary keyed by each entry's key. On
 * the wire the list is protocol buffers field 1, repeated, and each entry is a length-delimited
 * nested message. New gives an instance with an empty list, while the plain constructor leaves
 * items null. Every Deserialize path creates the list when it is null and then appends entries.
 * Serialize writes one keyed, length-prefixed record per entry.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{

	public partial class ObjItemList
	{
        public System.Collections.Generic.List<ObjItem> items { get; set; }
        /// <summary>
        /// Returns null when items is null. Otherwise each item's obj is stored under its key, and
        /// Dictionary.Add throws ArgumentException when two items share a key, so a list with
        /// duplicate keys cannot be converted.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, Obj> toDictionary()
        {
        	if (items == null)
        		return null;
        	
        	// Sized to the item count so the dictionary does not grow while it is filled.
        	System.Collections.Generic.Dictionary<int, Obj> dict = new System.Collections.Generic.Dictionary<int, Obj>(items.Count);
        	foreach(ObjItem item in items)
        		dict.Add(item.key, item.obj);
        	return dict;
        }
	}

}

namespace Notifier.protocol
{

	public partial class ObjItemList
	{

		public static ObjItemList New()
		{
			ObjItemList result = new ObjItemList();
			result.items = new global::System.Collections.Generic.List<ObjItem>();
			return result;
		}
	}

}

// Serializer
namespace Notifier.protocol
{
	public partial class ObjItemList
	{
		public static ObjItemList Deserialize(global::System.IO.Stream stream)
		{
			var instance = new ObjItemList();
			Deserialize(stream, instance);
			return instance;
		}

		public static ObjItemList DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			var instance = new ObjItemList();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ObjItemList DeserializeLength(global::System.IO.Stream stream, int length)
		{
			var instance = new ObjItemList();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ObjItemList Deserialize(byte[] buffer)
		{
			var instance = new ObjItemList();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Deserializing into an instance that already has items appends to them; existing entries
		/// are not cleared.
		/// </summary>
		public static ObjItemList Deserialize(byte[] buffer, ObjItemList instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ObjItemList Deserialize(global::System.IO.Stream stream, ObjItemList instance)
		{
			// Creating the list here means a message with no entries still comes back with an
			// empty list, not null.
			if(instance.items == null)
				instance.items = new global::System.Collections.Generic.List<ObjItem>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Key 10 is field 1, wire type 2; each occurrence adds one more element, in
					// stream order.
					case 10:
						instance.items.Add(ObjItem.DeserializeLengthDelimited(stream));
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						// Field 0 is invalid in protocol buffers and means the stream is
						// misaligned; any other unknown key is skipped whole.
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static ObjItemList DeserializeLengthDelimited(global::System.IO.Stream stream, ObjItemList instance)
		{
			if(instance.items == null)
				instance.items = new global::System.Collections.Generic.List<ObjItem>();
			// The limit is the varint prefix plus the position just after it. For example, a
			// one-byte prefix of 12 read at position 3 leaves Position at 4 and gives limit 16.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.items.Add(ObjItem.DeserializeLengthDelimited(stream));
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// Reaching past limit means an element overran the declared length.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");

			return instance;
		}

		public static ObjItemList DeserializeLength(global::System.IO.Stream stream, int length, ObjItemList instance)
		{
			if(instance.items == null)
				instance.items = new global::System.Collections.Generic.List<ObjItem>();
			// The caller gives the length here, so no prefix is read.
			long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.items.Add(ObjItem.DeserializeLengthDelimited(stream));
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");

			return instance;
		}

		public static void Serialize(global::System.IO.Stream stream, ObjItemList instance)
		{
			// A null or empty list writes nothing, so both read back as an empty list.
			if(instance.items != null)
            {
                foreach (var elem in instance.items)
                {
					stream.WriteByte(0x0a);
					// Each element is encoded into a fresh temporary stream so its length can be
					// written before its bytes. Only length bytes of GetBuffer's possibly larger
					// array are copied.
					using (var ms = new global::System.IO.MemoryStream())
					{
						ObjItem.Serialize(ms, elem);
						uint length = (uint)ms.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(ObjItemList instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
