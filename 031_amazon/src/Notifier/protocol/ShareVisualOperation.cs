/*
 * Defines a visual operation record with integer op and color values and an optional nested
 * ShareSelection. It is encoded as protocol buffers, with op and color as varint fields 1 and 2
 * and the selection as length-delimited field 3. Reading the selection hands the stream to
 * ShareSelection.DeserializeLengthDelimited, which reads the nested length prefix and stops at its
 * end before control returns to this loop. Serialize writes op and color unconditionally, and
 * writes the selection only when it is non-null, encoding it into a temporary stream first so its
 * length can come before it.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{

	public partial class ShareVisualOperation
	{

        public int op { get; set; }
        public int color { get; set; }
        /// <summary>
        /// Null means no selection; Serialize then omits field 3, and data without field 3 leaves
        /// the property null.
        /// </summary>
        public ShareSelection selection { get; set; }
	}

}

// Serializer
namespace Notifier.protocol
{
	public partial class ShareVisualOperation
	{
		public static ShareVisualOperation Deserialize(global::System.IO.Stream stream)
		{
			var instance = new ShareVisualOperation();
			Deserialize(stream, instance);
			return instance;
		}

		public static ShareVisualOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			var instance = new ShareVisualOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ShareVisualOperation DeserializeLength(global::System.IO.Stream stream, int length)
		{
			var instance = new ShareVisualOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ShareVisualOperation Deserialize(byte[] buffer)
		{
			var instance = new ShareVisualOperation();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// If the given instance already holds a selection, incoming field 3 data is merged into
		/// that object rather than replacing it.
		/// </summary>
		public static ShareVisualOperation Deserialize(byte[] buffer, ShareVisualOperation instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ShareVisualOperation Deserialize(global::System.IO.Stream stream, ShareVisualOperation instance)
		{
			while (true)
			{
				// A clean end of stream between fields ends the message; everything left in the
				// stream is taken as this one message.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Key 8 is field 1, varint; reading 64 bits and casting to int restores
					// negative values written by Serialize.
					case 8:
						instance.op = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.color = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						// A selection already present is updated in place. ShareSelection's loop
						// only overwrites the fields that appear, so format or hash missing from
						// this occurrence keep their earlier values.
						if(instance.selection == null)
							instance.selection = ShareSelection.DeserializeLengthDelimited(stream);
						else
							ShareSelection.DeserializeLengthDelimited(stream, instance.selection);
						continue;
					default:
						// Unknown keys, and known field numbers with another wire type, are
						// decoded from this first byte and skipped; field 0 marks a misaligned
						// stream.
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static ShareVisualOperation DeserializeLengthDelimited(global::System.IO.Stream stream, ShareVisualOperation instance)
		{
			// The varint prefix counts the bytes after it, so limit is the position after the
			// prefix plus its value.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.op = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.color = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						if(instance.selection == null)
							instance.selection = ShareSelection.DeserializeLengthDelimited(stream);
						else
							ShareSelection.DeserializeLengthDelimited(stream, instance.selection);
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// Ending past limit means the last field, possibly the nested selection, overran the
			// declared length.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");

			return instance;
		}

		public static ShareVisualOperation DeserializeLength(global::System.IO.Stream stream, int length, ShareVisualOperation instance)
		{
			// The caller gives the length directly, and no prefix is read.
			long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.op = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.color = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						if(instance.selection == null)
							instance.selection = ShareSelection.DeserializeLengthDelimited(stream);
						else
							ShareSelection.DeserializeLengthDelimited(stream, instance.selection);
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

		public static void Serialize(global::System.IO.Stream stream, ShareVisualOperation instance)
		{
			// Op and color are always written, even when zero; 0x8 and 0x10 are the keys for
			// fields 1 and 2 with varint wire type.
			stream.WriteByte(0x8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.op);
			stream.WriteByte(0x10);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
			if (instance.selection != null)
			{
				stream.WriteByte(0x1a);
				// The selection is encoded into a temporary stream so its byte count can be
				// written as the length prefix before it. Only length bytes of GetBuffer's array
				// are copied, since that array can be longer than the data.
				using (var ms = new global::System.IO.MemoryStream())
				{
					ShareSelection.Serialize(ms, instance.selection);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
		}

		/// <summary>
		/// Returns a fresh array holding exactly the serialized bytes, via ToArray.
		/// </summary>
		public static byte[] SerializeToBytes(ShareVisualOperation instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
