/*
 * Reads and writes a protocol-buffers message whose only known field, number 1, holds repeated
 * embedded ShareVisualOperation messages. Every reader runs the same loop, which differs only in
 * where it stops: at the end of the stream, at a varint length prefix, or at a length the caller
 * gives. Each reader appends to the instance's existing list, so reusing an instance accumulates
 * items. Serialize writes each item with its own length prefix, and SerializeToBytes runs it
 * against a memory stream.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace Notifier.protocol
{
	public class ShareVisualOperations
	{
		/// <summary>
		/// Serialize treats null as empty; the readers create the list when it is null but never
		/// clear it.
		/// </summary>
		public List<ShareVisualOperation> items { get; set; }

		public static ShareVisualOperations Deserialize(Stream stream)
		{
			var instance = new ShareVisualOperations();
			Deserialize(stream, instance);
			return instance;
		}

		public static ShareVisualOperations DeserializeLengthDelimited(Stream stream)
		{
			var instance = new ShareVisualOperations();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ShareVisualOperations DeserializeLength(Stream stream, int length)
		{
			var instance = new ShareVisualOperations();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ShareVisualOperations Deserialize(byte[] buffer)
		{
			var instance = new ShareVisualOperations();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ShareVisualOperations Deserialize(byte[] buffer, ShareVisualOperations instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until ReadByte returns -1, so the stream must hold exactly this message and
		/// nothing after it.
		/// </summary>
		public static ShareVisualOperations Deserialize(Stream stream, ShareVisualOperations instance)
		{
			if(instance.items == null)
				instance.items = new List<ShareVisualOperation>();
			while(true)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				switch(keyByte)
				{
					// Key byte 10 is field 1 with wire type 2 (1 << 3 | 2), the length-delimited
					// form in which each item is written.
					case 10:
						instance.items.Add(ShareVisualOperation.DeserializeLengthDelimited(stream));
						continue;
					default:
						// Any other key is read in full as a varint and its value is skipped, so
						// unknown fields are ignored; a field number of 0 never occurs in valid
						// data and aborts the read.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
							
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static ShareVisualOperations DeserializeLengthDelimited(Stream stream, ShareVisualOperations instance)
		{
			if(instance.items == null)
				instance.items = new List<ShareVisualOperation>();
			// The varint counts the bytes after the prefix, so adding Position after reading it
			// gives the absolute end; the stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
			while(true)
			{
				// Stopping exactly on the limit ends the message; going past it means an item or a
				// skipped field ran beyond the declared length.
				if(stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.items.Add(ShareVisualOperation.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
							
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static ShareVisualOperations DeserializeLength(Stream stream, int length, ShareVisualOperations instance)
		{
			if(instance.items == null)
				instance.items = new List<ShareVisualOperation>();
			// Runs the same loop as the length-delimited reader, but the byte count comes from the
			// caller instead of the stream.
			long limit = stream.Position + length;
			while(true)
			{
				if(stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.items.Add(ShareVisualOperation.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
							
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, ShareVisualOperations instance)
		{
			if(instance.items != null)
			{
				foreach(var item in instance.items)
				{
					// Each item is buffered first because its length must be written before its
					// bytes; for a 3-byte item the output is 0A 03 followed by those 3 bytes.
					stream.WriteByte(10);
					using (var msItems = new MemoryStream())
					{
						ShareVisualOperation.Serialize(msItems, item);
						uint length = (uint)msItems.Length;
						ProtocolParser.WriteUInt32(stream, length);
						// GetBuffer returns the internal array, which can be longer than the data,
						// so only length bytes are copied.
						stream.Write(msItems.GetBuffer(), 0, (int)length);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(ShareVisualOperations instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				// An instance whose list is null or empty yields an empty array.
				return ms.ToArray();
			}
		}
	}
}
