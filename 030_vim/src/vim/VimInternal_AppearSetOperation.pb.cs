/*
 * Converts an AppearSetOperation between objects and protocol-buffer bytes. The three Deserialize
 * bodies share one key switch and differ only in where reading stops: at the end of the stream,
 * after a varint length prefix, or after a caller-given length. Serialize writes the fields back
 * in ascending field order. Nested AppearSet and AppearSetOrder.Item values are read through their
 * own length-delimited readers, and each is written into a temporary MemoryStream so its byte
 * length can go first. Every reading path first sets code to GetAll and creates any null list, so
 * the switch can append without null checks.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace vim
{
	public class AppearSetOperation
	{
		public static AppearSetOperation Deserialize(System.IO.Stream stream)
		{
			AppearSetOperation instance = new AppearSetOperation();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static AppearSetOperation DeserializeLengthDelimited(System.IO.Stream stream)
		{
			AppearSetOperation instance = new AppearSetOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static AppearSetOperation DeserializeLength(System.IO.Stream stream, int length)
		{
			AppearSetOperation instance = new AppearSetOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static AppearSetOperation Deserialize(byte[] buffer)
		{
			AppearSetOperation instance = new AppearSetOperation();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static AppearSetOperation Deserialize(byte[] buffer, AppearSetOperation instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads keys until ReadByte returns -1, so it consumes the whole remaining stream. Lists
		/// on a passed-in instance are not cleared, so repeated fields append to what is already
		/// there. Scalar fields other than code keep their old values when they are absent from the
		/// input.
		/// </summary>
		public static AppearSetOperation Deserialize(System.IO.Stream stream, AppearSetOperation instance)
		{
			// Resetting code first makes an input without field 2 yield GetAll (0), the protobuf
			// default, instead of a value left from an earlier read.
			instance.code = AppearSetOperation.Code.GetAll;
			if(instance.in_sets == null)
				instance.in_sets = new List<AppearSet>();
			if(instance.in_orders == null)
				instance.in_orders = new List<AppearSetOrder.Item>();
			if(instance.out_sets == null)
				instance.out_sets = new List<AppearSet>();
			if(instance.out_orders == null)
				instance.out_orders = new List<AppearSetOrder.Item>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// Each single-byte key is (field number << 3) | wire type: 8 and 16 are varint
				// fields 1 and 2, 26 through 66 are length-delimited fields 3 to 8, and 72 and 80
				// are varint fields 9 and 10.
				switch(keyByte)
				{
					case 8:
						// The varint is read as an unsigned 64-bit value and cast back, so a
						// negative id written by Serialize (for example -1 as 0xFFFFFFFFFFFFFFFF)
						// comes back unchanged.
						instance.db_request_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.code = (AppearSetOperation.Code)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						// This is a repeated field, so each occurrence adds one element and
						// element order follows the order of keys in the input.
						instance.in_sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.in_home_guid = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.out_sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 58:
						instance.out_orders.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 66:
						instance.out_home_guid = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.exist_out_home_guid = ProtocolParser.ReadBool(stream);
						continue;
					case 80:
						instance.exist_errors = ProtocolParser.ReadBool(stream);
						continue;
					default:
					    // Any other key, including a multi-byte key for an unknown field, is
					    // decoded in full and its value skipped, so unknown fields are tolerated.
					    // A field number of 0 cannot occur in valid input and stops the read.
					    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Reads a varint byte count first and stops exactly at Position plus that count, so the
		/// stream must support Position and any data after the message is left unread.
		/// </summary>
		public static AppearSetOperation DeserializeLengthDelimited(System.IO.Stream stream, AppearSetOperation instance)
		{
			instance.code = AppearSetOperation.Code.GetAll;
			if(instance.in_sets == null)
				instance.in_sets = new List<AppearSet>();
			if(instance.in_orders == null)
				instance.in_orders = new List<AppearSetOrder.Item>();
			if(instance.out_sets == null)
				instance.out_sets = new List<AppearSet>();
			if(instance.out_orders == null)
				instance.out_orders = new List<AppearSetOrder.Item>();
			long length = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position == limit)
					break;
				
				// A nested read or skip that ran beyond the declared length means the prefix and
				// content disagree, so the read fails rather than running into the next message.
				if(stream.Position > limit)
					throw new System.InvalidOperationException("Read past max limit");
				//Read the next field header
				int keyByte = stream.ReadByte();
				// Unlike the unbounded Deserialize, reaching end of stream before the limit is an
				// error because the prefix promised more bytes.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte){
					case 8:
						instance.db_request_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.code = (AppearSetOperation.Code)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.in_sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.in_home_guid = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.out_sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 58:
						instance.out_orders.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 66:
						instance.out_home_guid = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.exist_out_home_guid = ProtocolParser.ReadBool(stream);
						continue;
					case 80:
						instance.exist_errors = ProtocolParser.ReadBool(stream);
						continue;
					default:
					    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Works like the length-delimited reader except that the caller supplies the byte count.
		/// For example, length 0 returns at once with only code reset and the lists created.
		/// </summary>
		public static AppearSetOperation DeserializeLength(System.IO.Stream stream, int length, AppearSetOperation instance)
		{
			instance.code = AppearSetOperation.Code.GetAll;
			if(instance.in_sets == null)
				instance.in_sets = new List<AppearSet>();
			if(instance.in_orders == null)
				instance.in_orders = new List<AppearSetOrder.Item>();
			if(instance.out_sets == null)
				instance.out_sets = new List<AppearSet>();
			if(instance.out_orders == null)
				instance.out_orders = new List<AppearSetOrder.Item>();
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position == limit)
					break;
				
				if(stream.Position > limit)
					throw new System.InvalidOperationException("Read past max limit");
				//Read the next field header
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte){
					case 8:
						instance.db_request_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.code = (AppearSetOperation.Code)ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.in_sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.in_home_guid = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.out_sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 58:
						instance.out_orders.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 66:
						instance.out_home_guid = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.exist_out_home_guid = ProtocolParser.ReadBool(stream);
						continue;
					case 80:
						instance.exist_errors = ProtocolParser.ReadBool(stream);
						continue;
					default:
					    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Fields 1, 2, 9 and 10 are written on every call, even when zero or false. Strings are
		/// written only when not null, and lists are written one element at a time, so an empty
		/// list produces no bytes.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, AppearSetOperation instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.db_request_id);
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			if(instance.in_sets != null)
			{
				foreach(var kvp in instance.in_sets)
				{
					// Each element is serialized into its own MemoryStream so its byte length is
					// known before writing. The varint length goes first, then only the first size
					// bytes of GetBuffer, since that buffer can be longer than the data.
					stream.WriteByte(26);
					using (var msKvp = new MemoryStream())
					{
						AppearSet.Serialize(msKvp, kvp);
						uint size = (uint)msKvp.Length;
						ProtocolParser.WriteUInt32(stream, size);
						stream.Write(msKvp.GetBuffer(), 0, (int)size);
					}
				}
			}
			if(instance.in_orders != null)
			{
				foreach(var kvp in instance.in_orders)
				{
					stream.WriteByte(34);
					using (var msKvp = new MemoryStream())
					{
						AppearSetOrder.Item.Serialize(msKvp, kvp);
						uint size = (uint)msKvp.Length;
						ProtocolParser.WriteUInt32(stream, size);
						stream.Write(msKvp.GetBuffer(), 0, (int)size);
					}
				}
			}
			if(instance.in_home_guid != null)
			{
				stream.WriteByte(42);
				// The string is written as UTF-8 bytes behind a length prefix. An empty string
				// still writes key 42 and a zero length, which reads back as an empty string
				// rather than null.
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.in_home_guid));
			}
			if(instance.out_sets != null)
			{
				foreach(var kvp in instance.out_sets)
				{
					stream.WriteByte(50);
					using (var msKvp = new MemoryStream())
					{
						AppearSet.Serialize(msKvp, kvp);
						uint size = (uint)msKvp.Length;
						ProtocolParser.WriteUInt32(stream, size);
						stream.Write(msKvp.GetBuffer(), 0, (int)size);
					}
				}
			}
			if(instance.out_orders != null)
			{
				foreach(var kvp in instance.out_orders)
				{
					stream.WriteByte(58);
					using (var msKvp = new MemoryStream())
					{
						AppearSetOrder.Item.Serialize(msKvp, kvp);
						uint size = (uint)msKvp.Length;
						ProtocolParser.WriteUInt32(stream, size);
						stream.Write(msKvp.GetBuffer(), 0, (int)size);
					}
				}
			}
			if(instance.out_home_guid != null)
			{
				stream.WriteByte(66);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.out_home_guid));
			}
			stream.WriteByte(72);
			ProtocolParser.WriteBool(stream, instance.exist_out_home_guid);
			stream.WriteByte(80);
			ProtocolParser.WriteBool(stream, instance.exist_errors);
		}
		/// <summary>
		/// ToArray copies only the written bytes, so the returned array has exactly the serialized
		/// length.
		/// </summary>
		public static byte[] SerializeToBytes(AppearSetOperation instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
		/// <summary>
		/// Values travel as varints. A number read from the stream that matches no member is still
		/// stored in code, because the enum cast does not check it.
		/// </summary>
		public enum Code
		{
			GetAll = 0,
			Add = 1,
			Edit = 2,
			Visibility = 3,
			Delete = 4,
			Reorder = 5,
			Home = 6,
			// Remote codes the notifier (031) forwards
			REQUEST = 10,
			REPLACE_DATA = 11,
			MERGE_DATA = 12,
			ACCEPTED = 13,
			REMOVE_HOME = 14,
			ERROR = 15,
		}
		
		/// <summary>
		/// sync_complete, projectReference and projectUUID have no field number and are neither
		/// written by Serialize nor read by any Deserialize path, so they do not survive a round
		/// trip.
		/// </summary>
		public bool sync_complete;

        public ralveto.ProjectReference projectReference;
        public string projectUUID;


        public long db_request_id { get; set; }

		public AppearSetOperation.Code code { get; set; }

		public List<AppearSet> in_sets { get; set; }

		public List<AppearSetOrder.Item> in_orders { get; set; }

		public string in_home_guid { get; set; }

		public List<AppearSet> out_sets { get; set; }

		public List<AppearSetOrder.Item> out_orders { get; set; }

		public string out_home_guid { get; set; }

		public bool exist_out_home_guid { get; set; }

		public bool exist_errors { get; set; }

	}
	
}
#pragma warning restore 0612, 1591
