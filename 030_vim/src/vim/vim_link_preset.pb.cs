/*
 * Reads and writes a list of ordering entries in the Protocol Buffers wire format, where each
 * entry pairs an identifier string with an integer position. The outer class parses repeated field
 * 1 by passing each length-prefixed block to Item.DeserializeLengthDelimited. It serializes by
 * encoding each Item into a scratch buffer first, so its size is known before it is written. Item
 * keeps two views of its identifier: the wire string guid and the parsed System.Guid GUID. Parsing
 * refreshes GUID after all fields are read, and serializing rebuilds guid from GUID before
 * writing, so GUID is the value that survives a round trip.
 */
#pragma warning disable CS0168, CS1591
#region Designer generated code

using pb = global::SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace vim
{
	public class LinkPresetOrder
	{
		public System.Collections.Generic.List<LinkPresetOrder.Item> Items { get; set; }

		/// <summary>
		/// Parses until the stream reports end of data, so the message must be the last thing in
		/// the stream; embedded messages are read through DeserializeLengthDelimited instead.
		/// </summary>
		public static LinkPresetOrder Deserialize(Stream stream)
		{
			var instance = new LinkPresetOrder();
			Deserialize(stream, instance);
			return instance;
		}

		public static LinkPresetOrder DeserializeLengthDelimited(Stream stream)
		{
			var instance = new LinkPresetOrder();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static LinkPresetOrder DeserializeLength(Stream stream, int length)
		{
			var instance = new LinkPresetOrder();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static LinkPresetOrder Deserialize(byte[] buffer)
		{
			var instance = new LinkPresetOrder();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills a caller-supplied instance, and because an existing Items list is kept, entries
		/// read here are appended to whatever it already holds.
		/// </summary>
		public static LinkPresetOrder Deserialize(byte[] buffer, LinkPresetOrder instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static LinkPresetOrder Deserialize(Stream stream, LinkPresetOrder instance)
		{
			// The list is created only when absent, so parsing into a reused instance merges
			// rather than replaces: two calls over the same bytes leave every entry in the list
			// twice.
			if (instance.Items == null)
				instance.Items = new List<LinkPresetOrder.Item>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// Key byte 10 is field 1 with wire type 2 (field number shifted left by three,
				// ORed with the length-delimited type 2), the repeated Item entry; a single key
				// byte is enough for field numbers below 16.
				switch (keyByte)
				{
					case 10:
						instance.Items.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					default:
						// Any other key is read in full, possibly over several bytes, and its
						// value is skipped by wire type, so data carrying fields this class does
						// not know still parses; field 0 never occurs in valid data and shows the
						// read lost its place.
						pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						pb.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static LinkPresetOrder DeserializeLengthDelimited(Stream stream, LinkPresetOrder instance)
		{
			if (instance.Items == null)
				instance.Items = new List<LinkPresetOrder.Item>();
			// The varint length prefix becomes an absolute end position: a prefix of 12 read when
			// Position then stands at 5 gives limit 17, and the loop stops exactly there, so the
			// stream must support Position.
			long limit = (long)pb.ProtocolParser.ReadUInt32(stream);
			limit += (long)stream.Position;
			while (true)
			{
				long remain = limit - stream.Position;
				// A negative remainder means a nested read went past the declared length, so the
				// prefix and the contents disagree.
				if (remain < 0L)
					throw new InvalidOperationException("Read past max limit");
				if (remain == 0L)
					break;

				int keyByte = stream.ReadByte();
				// Inside a length-bounded message, end of stream before the limit is a truncation
				// error rather than a normal stop.
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.Items.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					default:
						pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						pb.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static LinkPresetOrder DeserializeLength(Stream stream, int length, LinkPresetOrder instance)
		{
			if (instance.Items == null)
				instance.Items = new List<LinkPresetOrder.Item>();
			// Same bounded loop as DeserializeLengthDelimited, but the byte count comes from the
			// caller instead of a prefix in the stream.
			long limit = stream.Position + length;
			while (true)
			{
				long remain = limit - stream.Position;
				if (remain < 0L)
					throw new InvalidOperationException("Read past max limit");
				if (remain == 0L)
					break;

				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.Items.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					default:
						pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						pb.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static void Serialize(Stream stream, LinkPresetOrder instance)
		{
			if (instance.Items != null)
			{
				foreach (var item in instance.Items)
				{
					stream.WriteByte(10);
					// Each Item is written to a scratch buffer first because its length prefix
					// must come before its bytes and is unknown until it has been encoded.
					using (var ms = new MemoryStream())
					{
						LinkPresetOrder.Item.Serialize(ms, item);
						uint size = (uint)ms.Length;
						pb.ProtocolParser.WriteUInt32(stream, size);
						// GetBuffer exposes the internal array, which can be longer than the data
						// written, so exactly size bytes are copied.
						stream.Write(ms.GetBuffer(), 0, (int)size);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(LinkPresetOrder instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		public string ToBase64String() {
			return Convert.ToBase64String(LinkPresetOrder.SerializeToBytes(this));
		}

		/// <summary>
		/// Returns null for null or empty input and also for any failure while decoding or parsing,
		/// after logging the exception message, so the result alone does not tell missing data from
		/// corrupt data.
		/// </summary>
		public static LinkPresetOrder FromBase64String(string base64String) {			
			try {
				if (string.IsNullOrEmpty(base64String))
					return null;

				return LinkPresetOrder.Deserialize(Convert.FromBase64String(base64String));
			} catch (Exception e) {
				amazon.lib.Log.Write("Error parsing LinkPresetOrder : {0}", e.Message);
				return null;
			}
		}
	
		public class Item
		{
			/// <summary>
			/// Wire form of the identifier; after parsing it holds the raw string as read, while
			/// GUID holds its parsed value.
			/// </summary>
			public string guid { get; set; }

			public int Order { get; set; }

			public static LinkPresetOrder.Item Deserialize(Stream stream)
			{
				var instance = new LinkPresetOrder.Item();
				Deserialize(stream, instance);
				return instance;
			}

			public static LinkPresetOrder.Item DeserializeLengthDelimited(Stream stream)
			{
				var instance = new LinkPresetOrder.Item();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static LinkPresetOrder.Item DeserializeLength(Stream stream, int length)
			{
				var instance = new LinkPresetOrder.Item();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static LinkPresetOrder.Item Deserialize(byte[] buffer)
			{
				var instance = new LinkPresetOrder.Item();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static LinkPresetOrder.Item Deserialize(byte[] buffer, LinkPresetOrder.Item instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Key 10 is field 1, the identifier string, and key 16 is field 2 as a varint, Order;
			/// if a field appears more than once, the last occurrence wins.
			/// </summary>
			public static LinkPresetOrder.Item Deserialize(Stream stream, LinkPresetOrder.Item instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					switch (keyByte)
					{
						case 10:
							instance.guid = pb.ProtocolParser.ReadString(stream);
							continue;
						case 16:
							// The varint is read as 64 bits and truncated to int, which undoes the
							// sign extension done in Serialize: Order -1 is written as ten bytes
							// of all ones and reads back as -1.
							instance.Order = (int)pb.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							pb.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}

				// Runs only after every field has been read, so GUID reflects the final guid; an
				// exception earlier in the loop leaves GUID as it was.
				instance.AfterDeserialize();
				return instance;
			}

			public static LinkPresetOrder.Item DeserializeLengthDelimited(Stream stream, LinkPresetOrder.Item instance)
			{
				long limit = (long)pb.ProtocolParser.ReadUInt32(stream);
				limit += (long)stream.Position;
				while (true)
				{
					long remain = limit - stream.Position;
					if (remain < 0L)
						throw new InvalidOperationException("Read past max limit");
					if (remain == 0L)
						break;

					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();

					switch (keyByte)
					{
						case 10:
							instance.guid = pb.ProtocolParser.ReadString(stream);
							continue;
						case 16:
							instance.Order = (int)pb.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							pb.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}

				instance.AfterDeserialize();
				return instance;
			}

			public static LinkPresetOrder.Item DeserializeLength(Stream stream, int length, LinkPresetOrder.Item instance)
			{
				long limit = stream.Position + length;
				while (true)
				{
					long remain = limit - stream.Position;
					if (remain < 0L)
						throw new InvalidOperationException("Read past max limit");
					if (remain == 0L)
						break;

					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();

					switch (keyByte)
					{
						case 10:
							instance.guid = pb.ProtocolParser.ReadString(stream);
							continue;
						case 16:
							instance.Order = (int)pb.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							pb.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}

				instance.AfterDeserialize();
				return instance;
			}

			public static void Serialize(Stream stream, LinkPresetOrder.Item instance)
			{
				// Overwrites guid from GUID before writing, so a guid string assigned directly
				// without setting GUID is dropped: with GUID empty, guid becomes null and field 1
				// is left out.
				instance.BeforeSerialize();

				if (instance.guid != null)
				{
					stream.WriteByte(10);
					pb.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.guid));
				}
				// Order is always written, even when zero, while guid is skipped when null.
				stream.WriteByte(16);
				pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.Order);
			}

			public static byte[] SerializeToBytes(LinkPresetOrder.Item instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}

			/// <summary>
			/// The setter is internal, so code outside the assembly can only change it through
			/// update_GUID, which parsing calls.
			/// </summary>
			public System.Guid GUID {
				get;
				internal set;
			}

			public void update_guid()
			{
				// Guid.Empty maps to null so that the field is omitted; any other value is written
				// in the default hyphenated ToString format.
				if (GUID != System.Guid.Empty)
					guid = GUID.ToString();
				else
					guid = null;
			}

			public void update_GUID()
			{
				// Null, empty and unparseable text all give Guid.Empty, because the Guid
				// constructor's exception is swallowed, so a malformed identifier looks the same
				// as a missing one.
				if (string.IsNullOrEmpty(guid)) {
					GUID = System.Guid.Empty;
				} else {
					try {
						GUID = new System.Guid(guid);
					} catch {
						GUID = System.Guid.Empty;
					}
				}
			}

			public void BeforeSerialize()
			{
				update_guid();
			}

			public void AfterDeserialize()
			{
				update_GUID();
			}
		}		
	}
}
#endregion
