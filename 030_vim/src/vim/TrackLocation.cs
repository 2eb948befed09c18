/*
 * Converts a track record, with a file name, an ItemLocation list, a durationMS value and a
 * firstFrame string, to and from protocol buffers bytes, following the same key-byte scheme as the
 * other location records. Serialize emits fields 1 to 4 in order. The three Deserialize workers
 * share one field switch and differ only in their stopping rule. IsLocalEquals checks the scalar
 * fields before walking the item lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace vim
{
	public class TrackLocation
	{
		/// <summary>
		/// Sums only the items list through ItemLocation.FilesSize.
		/// </summary>
		public long FilesSize { get { return ItemLocation.FilesSize(items); } }

		/// <summary>
		/// The file name is compared case-insensitively and firstFrame ordinally; once those and
		/// durationMS match, two null item lists count as equal, and non-null lists must match
		/// pairwise in order.
		/// </summary>
		public static bool IsLocalEquals(TrackLocation items0, TrackLocation items1)
		{
			if (items0 == null && items1 != null) return false;
			else if (items0 != null && items1 == null) return false;
			else if (items0 == null && items1 == null) return true;
			else if (string.Equals(items0.file_name, items1.file_name, StringComparison.InvariantCultureIgnoreCase) == false) return false;
			else if ((items0.durationMS == items1.durationMS) == false) return false;
			else if (string.Equals(items0.firstFrame, items1.firstFrame) == false) return false;
			else if (items0.items == null && items1.items != null) return false;
			else if (items0.items != null && items1.items == null) return false;
			else if (items0.items == null && items1.items == null) return true;
			else if ((items0.items.Count == items1.items.Count) == false) return false;
			else
			{
				var count = items0.items.Count;
				for (int i = 0; i < count; ++i)
					if (ItemLocation.IsLocalEquals(items0.items[i], items1.items[i]) == false) return false;

				return true;
			}
		}

		public string file_name { get; set; }
		public List<ItemLocation> items { get; set; }
		public int durationMS { get; set; }
		public string firstFrame { get; set; }
		
		/// <summary>
		/// Each overload makes a new instance, or wraps the byte array in a MemoryStream, and hands
		/// off to the worker of the same kind.
		/// </summary>
		public static TrackLocation Deserialize(System.IO.Stream stream){ TrackLocation instance = new TrackLocation(); Deserialize(stream, instance); return instance; }
		public static TrackLocation DeserializeLengthDelimited(System.IO.Stream stream){ TrackLocation instance = new TrackLocation(); DeserializeLengthDelimited(stream, instance); return instance;}
		public static TrackLocation DeserializeLength(System.IO.Stream stream, int length){ TrackLocation instance = new TrackLocation(); DeserializeLength(stream, length, instance); return instance;}
		public static TrackLocation Deserialize(byte[] buffer){ TrackLocation instance = new TrackLocation(); using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance;}
		public static TrackLocation Deserialize(byte[] buffer, TrackLocation instance){using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance;}
		/// <summary>
		/// Top-level read to end of stream; with a supplied instance, parsed items are appended to
		/// any it already holds.
		/// </summary>
		public static TrackLocation Deserialize(System.IO.Stream stream, TrackLocation instance)
		{
			// Guarantees the list exists before field 2 appends to it.
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						instance.file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					// 24 = field 3 as a varint; the int cast takes the low 32 bits, matching the
					// sign-extended write in Serialize.
					case 24:
						instance.durationMS = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					// 34 = field 4, a length-delimited string.
					case 34:
						instance.firstFrame = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						// Fields not listed above are skipped by wire type rather than rejected; a
						// decoded field number of 0 aborts the read.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		public static TrackLocation DeserializeLengthDelimited(System.IO.Stream stream, TrackLocation instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			// Length prefix, then absolute end: a prefix of 12 read ending at position 3 gives
			// limit 15.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 24:
						instance.durationMS = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.firstFrame = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			
			// Catches a nested read that overshot the declared length.
			if(stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Uses a caller-supplied byte count instead of a prefix; otherwise identical to
		/// DeserializeLengthDelimited, including both error checks.
		/// </summary>
		public static TrackLocation DeserializeLength(System.IO.Stream stream, int length, TrackLocation instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 24:
						instance.durationMS = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.firstFrame = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
		/// file_name and firstFrame are written only when non-null; durationMS is always written,
		/// so a zero duration still costs two bytes.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, TrackLocation instance)
		{
			if (instance.file_name != null)
			{
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.file_name));
			}
			if (instance.items != null)
			    foreach (var itemmessage in instance.items)
			    {
			        // One field-2 entry per item, each with its own length prefix.
			        stream.WriteByte(18);
			        // Serialize to a scratch stream first so the length is known before the body
			        // is copied out.
			        using (var ms = new System.IO.MemoryStream())
			        {
			            ItemLocation.Serialize(ms, itemmessage);
			            uint msgLength = (uint)ms.Length;
			            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msgLength);
			            // Copies msgLength bytes from the internal buffer, which can be larger
			            // than the data.
			            stream.Write(ms.GetBuffer(), 0, (int)msgLength);
			        }
			    }
			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.durationMS);
			if (instance.firstFrame != null)
			{
				stream.WriteByte(34);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.firstFrame));
			}
		}
		/// <summary>
		/// Used when a standalone byte array is needed; ToArray returns just the written bytes.
		/// </summary>
		public static byte[] SerializeToBytes(TrackLocation instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
