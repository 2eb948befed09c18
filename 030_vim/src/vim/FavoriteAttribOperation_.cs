/*
 * Reads and writes FavoriteAttribOperation in the protocol buffer wire format through
 * SilentOrbit's ProtocolParser. The convenience overloads either create an instance or wrap a byte
 * array, then hand off to one of three readers. The three readers share one field switch and
 * differ only in where they stop: at end of stream, after a varint length prefix, or after a
 * length the caller gives. Serialize is the reverse of the readers, and SerializeToBytes wraps it
 * to return a byte array.
 */
using System;
using System.IO;

using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class FavoriteAttribOperation
	{
		public static FavoriteAttribOperation Deserialize(Stream stream)
		{
			FavoriteAttribOperation instance = new FavoriteAttribOperation();
			Deserialize(stream, instance);
			return instance;
		}

		public static FavoriteAttribOperation DeserializeLengthDelimited(Stream stream)
		{
			FavoriteAttribOperation instance = new FavoriteAttribOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static FavoriteAttribOperation DeserializeLength(Stream stream, int length)
		{
			FavoriteAttribOperation instance = new FavoriteAttribOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static FavoriteAttribOperation Deserialize(byte[] buffer)
		{
			FavoriteAttribOperation instance = new FavoriteAttribOperation();
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills an instance the caller supplies, so lists that instance already holds get new
		/// elements appended rather than being replaced.
		/// </summary>
		public static FavoriteAttribOperation Deserialize(byte[] buffer, FavoriteAttribOperation instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Reads fields until ReadByte returns -1, so the stream must hold this message alone; any
		/// bytes after it would be parsed as more fields.
		/// </summary>
		public static FavoriteAttribOperation Deserialize(Stream stream, FavoriteAttribOperation instance)
		{
			// Only code is reset, so a message without field 2 reads as GetAll; db_request_id has
			// no such reset and keeps whatever the instance held.
			instance.code = vim.FavoriteAttribOperation.Code.GetAll;
			// A list is created only when it is null; an existing list is not cleared, so reading
			// into a reused instance appends to its old elements.
			if(instance.in_favorites == null)
				instance.in_favorites = new List<FavoriteAttrib>();
			if(instance.in_orders == null)
				instance.in_orders = new List<FavoriteAttribOrder.Item>();
			if(instance.out_favorites == null)
				instance.out_favorites = new List<FavoriteAttrib>();
			if(instance.out_orders == null)
				instance.out_orders = new List<FavoriteAttribOrder.Item>();
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				// Each case is a one-byte key made of the field number times 8 plus the wire type.
				// 8 is field 1 and 16 is field 2, both varints. 26, 34, 42 and 50 are fields 3 to
				// 6 with wire type 2, which is length-delimited; for example 26 = 3*8 + 2.
				switch(keyByte)
				{
					case 8:
						// The value is read as an unsigned varint and then cast, so a negative id
						// that Serialize wrote as its ulong bit pattern comes back unchanged.
						instance.db_request_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						// The cast is unchecked, so a number outside the enum, such as 7, is
						// stored as an undefined Code value instead of being rejected.
						instance.code = (vim.FavoriteAttribOperation.Code)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.in_favorites.Add(FavoriteAttrib.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.out_favorites.Add(FavoriteAttrib.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.out_orders.Add(FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					// Any key not matched above is decoded in full and its payload skipped, so
					// unknown fields are tolerated. This includes fields above 15, whose keys take
					// more than one byte. Field 0 is never valid, so seeing it means the stream is
					// out of step.
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");

            				ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}

			
			return instance;
		}

		/// <summary>
		/// The stream must support Position, because the length prefix is turned into an absolute
		/// end position.
		/// </summary>
		public static FavoriteAttribOperation DeserializeLengthDelimited(Stream stream, FavoriteAttribOperation instance)
		{
			instance.code = vim.FavoriteAttribOperation.Code.GetAll;
			if(instance.in_favorites == null)
				instance.in_favorites = new List<FavoriteAttrib>();
			if(instance.in_orders == null)
				instance.in_orders = new List<FavoriteAttribOrder.Item>();
			if(instance.out_favorites == null)
				instance.out_favorites = new List<FavoriteAttrib>();
			if(instance.out_orders == null)
				instance.out_orders = new List<FavoriteAttribOrder.Item>();
			long limit = ProtocolParser.ReadUInt32(stream);
			// For example, a prefix of 20 that leaves Position at 101 gives a limit of 121, and
			// parsing stops once Position reaches it.
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Here, running out of bytes before the limit is an error, unlike the unbounded
				// reader, where -1 simply ends the message.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte)
				{
					case 8:
						instance.db_request_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.code = (vim.FavoriteAttribOperation.Code)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.in_favorites.Add(FavoriteAttrib.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.out_favorites.Add(FavoriteAttrib.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.out_orders.Add(FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");

            				ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}

			// A nested field whose length runs past the limit leaves Position beyond it, and that
			// is reported rather than silently accepted.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}

		public static FavoriteAttribOperation DeserializeLength(Stream stream, int length, FavoriteAttribOperation instance)
		{
			instance.code = vim.FavoriteAttribOperation.Code.GetAll;
			if(instance.in_favorites == null)
				instance.in_favorites = new List<FavoriteAttrib>();
			if(instance.in_orders == null)
				instance.in_orders = new List<FavoriteAttribOrder.Item>();
			if(instance.out_favorites == null)
				instance.out_favorites = new List<FavoriteAttrib>();
			if(instance.out_orders == null)
				instance.out_orders = new List<FavoriteAttribOrder.Item>();
			// Same bounded loop as above, but the byte count comes from the caller and no prefix
			// is read from the stream.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte)
				{
					case 8:
						instance.db_request_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.code = (vim.FavoriteAttribOperation.Code)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.in_favorites.Add(FavoriteAttrib.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.out_favorites.Add(FavoriteAttrib.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.out_orders.Add(FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");

            				ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}

			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");


			return instance;
		}
		/// <summary>
		/// Writes fields in ascending field number. The request id and code are written even when
		/// they are zero, while null lists are skipped and empty lists produce no bytes.
		/// </summary>
		public static void Serialize(Stream stream, FavoriteAttribOperation instance)
		{

			stream.WriteByte(8);
			// A negative id is cast to its two's-complement ulong, which encodes as a ten-byte
			// varint.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.db_request_id);
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			if(instance.in_favorites != null)
			{
				foreach(var element in instance.in_favorites)
				{
					stream.WriteByte(26);
					// Each element is first written to a scratch stream, because its length prefix
					// must come before the payload and is not known until the element is encoded.
					using (MemoryStream msField = new MemoryStream())
					{
						FavoriteAttrib.Serialize(msField, element);
						uint msLen = (uint)msField.Length;
						ProtocolParser.WriteUInt32(stream, msLen);
						// GetBuffer returns the internal array, which can be longer than the data,
						// so only the first msLen bytes are copied.
						stream.Write(msField.GetBuffer(), 0, (int)msLen);
					}
				}
			}
			if(instance.in_orders != null)
			{
				foreach(var element in instance.in_orders)
				{
					stream.WriteByte(34);
					using (MemoryStream msField = new MemoryStream())
					{
						FavoriteAttribOrder.Item.Serialize(msField, element);
						uint msLen = (uint)msField.Length;
						ProtocolParser.WriteUInt32(stream, msLen);
						stream.Write(msField.GetBuffer(), 0, (int)msLen);
					}
				}
			}
			if(instance.out_favorites != null)
			{
				foreach(var element in instance.out_favorites)
				{
					stream.WriteByte(42);
					using (MemoryStream msField = new MemoryStream())
					{
						FavoriteAttrib.Serialize(msField, element);
						uint msLen = (uint)msField.Length;
						ProtocolParser.WriteUInt32(stream, msLen);
						stream.Write(msField.GetBuffer(), 0, (int)msLen);
					}
				}
			}
			if(instance.out_orders != null)
			{
				foreach(var element in instance.out_orders)
				{
					stream.WriteByte(50);
					using (MemoryStream msField = new MemoryStream())
					{
						FavoriteAttribOrder.Item.Serialize(msField, element);
						uint msLen = (uint)msField.Length;
						ProtocolParser.WriteUInt32(stream, msLen);
						stream.Write(msField.GetBuffer(), 0, (int)msLen);
					}
				}
			}

		}

		/// <summary>
		/// ToArray copies only the written bytes, so the result is the bare message with no length
		/// prefix; it pairs with Deserialize(byte[]).
		/// </summary>
		public static byte[] SerializeToBytes(FavoriteAttribOperation instance)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
