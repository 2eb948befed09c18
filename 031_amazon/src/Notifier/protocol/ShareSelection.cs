/*
 * Defines a selection record with an integer format, a 64-bit hash and an optional byte array. It
 * also has a smartSelectionCondition field that the serializer here never reads or writes. Format
 * and hash map to protocol buffers fields 1 and 2 as varints, and storage maps to field 3 as
 * length-delimited bytes. The Deserialize variants share three read loops that stop at end of
 * stream, at a varint length prefix, or at a caller-given length. Serialize always writes format
 * and hash, and writes storage only when it is non-null.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{

	public partial class ShareSelection
	{

        public int format { get; set; }
        public long hash { get; set; }
        public byte[] storage { get; set; }

        /// <summary>
        /// Not part of the wire format: Deserialize leaves it unchanged and Serialize omits it, so
        /// it carries over only through Set or direct assignment.
        /// </summary>
        public vim.SearchProto.SmartSelectionCondition smartSelectionCondition;

		/// <summary>
		/// Copies every member from other, which must not be null; storage is an array, so both
		/// objects then share the same array.
		/// </summary>
		public void Set(ShareSelection other)
        {
            this.format = other.format;
            this.hash = other.hash;
            this.storage = other.storage;
            
            this.smartSelectionCondition = other.smartSelectionCondition;
        }

		/// <summary>
		/// Names the values 0 and 1, but format is a plain int and nothing here checks that it
		/// holds one of them.
		/// </summary>
		public enum Format
		{

			Uncompressed = 0,
			Compressed = 1
		}
	}

}

// Serializer
namespace Notifier.protocol
{
	public partial class ShareSelection
	{
		public static ShareSelection Deserialize(global::System.IO.Stream stream)
		{
			var instance = new ShareSelection();
			Deserialize(stream, instance);
			return instance;
		}

		public static ShareSelection DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			var instance = new ShareSelection();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ShareSelection DeserializeLength(global::System.IO.Stream stream, int length)
		{
			var instance = new ShareSelection();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ShareSelection Deserialize(byte[] buffer)
		{
			var instance = new ShareSelection();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ShareSelection Deserialize(byte[] buffer, ShareSelection instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ShareSelection Deserialize(global::System.IO.Stream stream, ShareSelection instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Key 8 is field 1 with varint wire type; the value is read as 64 bits and
					// cast down, so a negative format written by Serialize comes back as the same
					// int.
					case 8:
						instance.format = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						// Key 16 is field 2, varint; the cast to long recovers negative hashes,
						// e.g. -1 written as 0xFFFFFFFFFFFFFFFF reads back as -1.
						instance.hash = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						// Key 26 is field 3, length-delimited; a repeated occurrence replaces the
						// earlier array.
						instance.storage = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						// Field number 0 is invalid and means the stream is misaligned; other keys
						// are skipped whole.
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static ShareSelection DeserializeLengthDelimited(global::System.IO.Stream stream, ShareSelection instance)
		{
			// The end position is the varint prefix added to the position just after it, and
			// fields are read until Position reaches it.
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
						instance.format = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.hash = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.storage = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// Passing the limit means the last field overran the declared length.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");

			return instance;
		}

		public static ShareSelection DeserializeLength(global::System.IO.Stream stream, int length, ShareSelection instance)
		{
			long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.format = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.hash = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.storage = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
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

		public static void Serialize(global::System.IO.Stream stream, ShareSelection instance)
		{
			// Format and hash are written even when zero, so the output is always at least four
			// bytes: two keys and two one-byte varints.
			stream.WriteByte(0x8);
			// Casting a negative int to ulong sign-extends it: -1 becomes 0xFFFFFFFFFFFFFFFF,
			// which is written as a ten-byte varint.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
			stream.WriteByte(0x10);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.hash);
			// A null storage writes nothing and reads back as null; an empty array is written with
			// length 0.
			if (instance.storage != null)
			{
				stream.WriteByte(0x1a);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.storage);
			}
		}

		public static byte[] SerializeToBytes(ShareSelection instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
