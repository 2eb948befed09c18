/*
 * Carries a repeated list of SMarkerOperation messages as field 1 in protocol buffer wire format.
 * Each entry is nested: Serialize encodes it into a scratch MemoryStream to learn its size, then
 * writes key 10, the length and the bytes. The Deserialize loops read each entry back with
 * SMarkerOperation.DeserializeLengthDelimited and append it. The loops differ only in where the
 * outer message ends: end of stream, a varint length prefix, or a byte count the caller gives.
 */
using System.Collections.Generic;


namespace vim {
	public class SMarkerOperations {
		public List<SMarkerOperation> operations { get; set; } // tag=1
		#region Implement IProtoBuffer
		public static SMarkerOperations Deserialize(System.IO.Stream stream)
		{
			var instance = new SMarkerOperations();
			Deserialize(stream, instance);
			return instance;
		}

		public static SMarkerOperations DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SMarkerOperations();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SMarkerOperations DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SMarkerOperations();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SMarkerOperations Deserialize(byte[] buffer)
		{
			var instance = new SMarkerOperations();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerOperations Deserialize(byte[] buffer, SMarkerOperations instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerOperations Deserialize(System.IO.Stream stream, SMarkerOperations instance)
		{
			// The list is created only when missing, so deserializing into an existing instance
			// appends to its entries instead of replacing them; afterwards operations is never
			// null.
			if (instance.operations == null)
				instance.operations = new List<SMarkerOperation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Each key 10 is one list element, added in stream order; the nested call
					// reads the element's own length prefix and stops at its end.
					case 10:
						instance.operations.Add(SMarkerOperation.DeserializeLengthDelimited(stream));
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static SMarkerOperations DeserializeLengthDelimited(System.IO.Stream stream, SMarkerOperations instance)
		{
			if (instance.operations == null)
				instance.operations = new List<SMarkerOperation>();
			// The outer varint prefix plus the current Position marks where the list message ends.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// The nested reads must leave Position exactly on the limit; going past it throws.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.operations.Add(SMarkerOperation.DeserializeLengthDelimited(stream));
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static SMarkerOperations DeserializeLength(System.IO.Stream stream, int length, SMarkerOperations instance)
		{
			if (instance.operations == null)
				instance.operations = new List<SMarkerOperation>();
			// The caller gives the byte count; reading otherwise matches
			// DeserializeLengthDelimited.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.operations.Add(SMarkerOperation.DeserializeLengthDelimited(stream));
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static void Serialize(System.IO.Stream stream, SMarkerOperations instance)
		{
			// A null list and an empty list both write nothing, and both read back as an empty
			// list.
			if (instance.operations != null)
			{
				foreach (SMarkerOperation i in instance.operations)
				{
					stream.WriteByte(10);
					// Each element needs its own scratch stream, because its length has to be
					// known and written before its bytes.
					using (var ms = new System.IO.MemoryStream())
					{
						SMarkerOperation.Serialize(ms, i);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						// GetBuffer returns the internal array, which can be longer than the data,
						// so only length bytes are copied; for a 5-byte element the output is 10,
						// 5, then those 5 bytes.
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			
		}

		public static byte[] SerializeToBytes(SMarkerOperations instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
}
