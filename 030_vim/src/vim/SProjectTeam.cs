/*
 * Encodes project team data in Protocol Buffers wire format with the SilentOrbit ProtocolParser
 * helpers: a user record of fourteen scalar and string fields, a team holding a repeated list of
 * those users, and a tag record holding two repeated string lists. Each class offers the same
 * three read loops, one running to end of stream, one reading a varint length prefix first and one
 * taking the length as an argument, plus wrappers that make a new instance or wrap a byte array.
 * The team nests users as length-delimited submessages: Serialize buffers each user to learn its
 * byte count, and the read loops hand every key 10 to SProjectTeamUser.DeserializeLengthDelimited,
 * which reads that count back. Reading into an existing instance merges: absent fields keep their
 * values and list entries are appended.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;


namespace vim
{
	/// <summary>
	/// Fields 1 to 14 follow declaration order, with ints and bools as varints and strings as UTF-8
	/// length-delimited values.
	/// </summary>
	public class SProjectTeamUser
	{
		
		public int id { get; set; }
		
		public string firstname { get; set; }
		
		public string lastname { get; set; }
		
		public string email { get; set; }
		
		public bool invited { get; set; }
		
		public int accesslevel { get; set; }
		
		public string avatar { get; set; }
		
		public int member_id { get; set; }
		
		public bool suspended { get; set; }
		
		public string company { get; set; }
		
		public string department { get; set; }
		
		public string location { get; set; }
		
		public int status { get; set; }
		
		public int suspendedReason { get; set; }
		
		
		/// <summary>
		/// The wrappers create a fresh instance, so each string starts null and each int and bool
		/// starts at zero or false until a key sets it.
		/// </summary>
		public static SProjectTeamUser Deserialize(Stream stream)
		{
SProjectTeamUser instance = new SProjectTeamUser();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SProjectTeamUser DeserializeLengthDelimited(Stream stream)
		{
			SProjectTeamUser instance = new SProjectTeamUser();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static SProjectTeamUser DeserializeLength(Stream stream, int length)
		{
			SProjectTeamUser instance = new SProjectTeamUser();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SProjectTeamUser Deserialize(byte[] buffer)
		{
			SProjectTeamUser instance = new SProjectTeamUser();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Fills the caller's instance rather than a new one, so it keeps any property the buffer
		/// does not mention.
		/// </summary>
		public static SProjectTeamUser Deserialize(byte[] buffer, SProjectTeamUser instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Reads keys until ReadByte returns -1; a clean end of stream is the only way out, so this
		/// overload suits a buffer holding exactly one message.
		/// </summary>
		public static SProjectTeamUser Deserialize(Stream stream, SProjectTeamUser instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				// Keys are (field << 3) | wire type: varint fields use wire type 0 (8 = field 1,
				// 112 = 14 << 3 | 0) and strings use wire type 2 (18 = 2 << 3 | 2, 98 = 12 << 3 |
				// 2).
				switch (keyByte)
				{
					
					
					
					case 8:
						
						// The varint is read as 64 bits and truncated to int, which restores
						// negatives written by Serialize: -1 goes out as ulong
						// 18446744073709551615 and its low 32 bits read back as -1.
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					
					case 18:
						
						instance.firstname = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 26:
						
						instance.lastname = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 34:
						
						instance.email = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 40:
						
						instance.invited = ProtocolParser.ReadBool(stream);
						break;
						
						
					
					case 48:
						
						instance.accesslevel = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					
					case 58:
						
						instance.avatar = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 64:
						
						instance.member_id = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					
					case 72:
						
						instance.suspended = ProtocolParser.ReadBool(stream);
						break;
						
						
					
					case 82:
						
						instance.company = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 90:
						
						instance.department = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 98:
						
						instance.location = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 104:
						
						instance.status = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					
					case 112:
						
						instance.suspendedReason = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					default:
						// Unlisted keys, multi-byte ones included, are decoded and their payload
						// skipped by wire type, so fields this class does not know are passed
						// over; field 0 cannot be valid and aborts the read.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Reads a varint byte count, then fields until Position reaches start plus that count;
		/// this is the form nested users take inside SProjectTeam, and it needs a stream with
		/// Position.
		/// </summary>
		public static SProjectTeamUser DeserializeLengthDelimited(Stream stream, SProjectTeamUser instance)
		{
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes before the counted end is an error here, unlike the
				// open-ended Deserialize loop.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					
					
					
					case 8:
						
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					
					case 18:
						
						instance.firstname = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 26:
						
						instance.lastname = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 34:
						
						instance.email = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 40:
						
						instance.invited = ProtocolParser.ReadBool(stream);
						break;
						
						
					
					case 48:
						
						instance.accesslevel = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					
					case 58:
						
						instance.avatar = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 64:
						
						instance.member_id = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					
					case 72:
						
						instance.suspended = ProtocolParser.ReadBool(stream);
						break;
						
						
					
					case 82:
						
						instance.company = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 90:
						
						instance.department = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 98:
						
						instance.location = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 104:
						
						instance.status = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					
					case 112:
						
						instance.suspendedReason = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			// Position past the end means the last field overran the count, e.g. a string whose
			// own length reached beyond it.
			if (stream.Position != length)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		/// <summary>
		/// Same as the length-delimited form, but the byte count comes from the caller and no
		/// prefix is read; length 0 reads nothing and returns instance unchanged.
		/// </summary>
		public static SProjectTeamUser DeserializeLength(Stream stream, int length, SProjectTeamUser instance)
		{
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					
					
					
					case 8:
						
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					
					case 18:
						
						instance.firstname = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 26:
						
						instance.lastname = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 34:
						
						instance.email = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 40:
						
						instance.invited = ProtocolParser.ReadBool(stream);
						break;
						
						
					
					case 48:
						
						instance.accesslevel = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					
					case 58:
						
						instance.avatar = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 64:
						
						instance.member_id = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					
					case 72:
						
						instance.suspended = ProtocolParser.ReadBool(stream);
						break;
						
						
					
					case 82:
						
						instance.company = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 90:
						
						instance.department = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 98:
						
						instance.location = ProtocolParser.ReadString(stream);
						break;
						
						
					
					case 104:
						
						instance.status = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					
					case 112:
						
						instance.suspendedReason = (int)ProtocolParser.ReadUInt64(stream);
						break;
						
						
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		/// <summary>
		/// Writes fields in number order with no overall length prefix; callers that nest a user
		/// must prefix the count, as SProjectTeam.Serialize does.
		/// </summary>
		public static void Serialize(Stream stream, SProjectTeamUser instance)
		{
			
				
			
			// Ints and bools are written even at zero or false, so they always round-trip; e.g. id
			// 0 writes byte 8 then byte 0.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
				
			// Null strings are left out entirely, so after a round trip into a fresh instance they
			// stay null, while an empty string is written with length 0.
			if (instance.firstname != null)
			{
				
				
				stream.WriteByte(18);
				// The string goes out as UTF-8 bytes, so its written length counts bytes, not
				// chars.
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.firstname));
			}
				
			if (instance.lastname != null)
			{
				
				
				stream.WriteByte(26);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.lastname));
			}
				
			if (instance.email != null)
			{
				
				
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.email));
			}
				
			
				
			
			stream.WriteByte(40);
			ProtocolParser.WriteBool(stream, instance.invited);
				
			
				
			
			stream.WriteByte(48);
			// A negative access level is cast to ulong with sign extension and takes ten varint
			// bytes; the (int) cast on read restores it.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.accesslevel);
				
			if (instance.avatar != null)
			{
				
				
				stream.WriteByte(58);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.avatar));
			}
				
			
				
			
			stream.WriteByte(64);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.member_id);
				
			
				
			
			stream.WriteByte(72);
			ProtocolParser.WriteBool(stream, instance.suspended);
				
			if (instance.company != null)
			{
				
				
				stream.WriteByte(82);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.company));
			}
				
			if (instance.department != null)
			{
				
				
				stream.WriteByte(90);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.department));
			}
				
			if (instance.location != null)
			{
				
				
				stream.WriteByte(98);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.location));
			}
				
			
				
			
			stream.WriteByte(104);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.status);
				
			
				
			
			stream.WriteByte(112);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.suspendedReason);
			
		}
		
		/// <summary>
		/// ToArray returns exactly the written bytes, in the form Deserialize(byte[]) reads back.
		/// </summary>
		public static byte[] SerializeToBytes(SProjectTeamUser instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// A team is a single repeated field 1 whose entries are length-delimited user messages.
	/// </summary>
	public class SProjectTeam
	{
		
		/// <summary>
		/// Null until read or set; each read loop creates it when null and appends, so reading
		/// twice into one instance accumulates users.
		/// </summary>
		public List<SProjectTeamUser> users { get; set; }
		
		
		public static SProjectTeam Deserialize(Stream stream)
		{
SProjectTeam instance = new SProjectTeam();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SProjectTeam DeserializeLengthDelimited(Stream stream)
		{
			SProjectTeam instance = new SProjectTeam();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static SProjectTeam DeserializeLength(Stream stream, int length)
		{
			SProjectTeam instance = new SProjectTeam();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SProjectTeam Deserialize(byte[] buffer)
		{
			SProjectTeam instance = new SProjectTeam();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SProjectTeam Deserialize(byte[] buffer, SProjectTeam instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SProjectTeam Deserialize(Stream stream, SProjectTeam instance)
		{
			// The list is ensured before the loop so that a message with no users yields an empty
			// list, not null.
			if(instance.users == null)
				instance.users = new List<SProjectTeamUser>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					
					
					
					case 10:
						
						// Key 10 is field 1 with wire type 2; the nested call reads the user's own
						// length prefix and stops at its end, leaving the stream at the next team
						// key.
						instance.users.Add(SProjectTeamUser.DeserializeLengthDelimited(stream));
						// continue goes straight to reading the next key, which within this while
						// loop has the same effect as break.
						continue;
						
						
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		
		public static SProjectTeam DeserializeLengthDelimited(Stream stream, SProjectTeam instance)
		{
			if(instance.users == null)
				instance.users = new List<SProjectTeamUser>();
			// The team's count encloses every nested user along with their prefixes; a user ending
			// past it trips the Position check below.
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					
					
					
					case 10:
						
						instance.users.Add(SProjectTeamUser.DeserializeLengthDelimited(stream));
						continue;
						
						
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != length)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static SProjectTeam DeserializeLength(Stream stream, int length, SProjectTeam instance)
		{
			if(instance.users == null)
				instance.users = new List<SProjectTeamUser>();
			// length is relative to the current Position, e.g. Position 5 and length 40 stop at
			// 45.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					
					
					
					case 10:
						
						instance.users.Add(SProjectTeamUser.DeserializeLengthDelimited(stream));
						continue;
						
						
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static void Serialize(Stream stream, SProjectTeam instance)
		{
			// A null users list writes nothing at all, which reads back as an empty list, not
			// null.
			if(instance.users != null)
            {
				foreach(var users_item in instance.users)
				{
					
					
					stream.WriteByte(10);
					// Each user goes to a scratch stream first because its byte count must be
					// written before its bytes.
					using (var ms = new MemoryStream())
					{
						SProjectTeamUser.Serialize(ms, users_item);
						// GetBuffer returns the stream's internal array, which may be longer than
						// the data, so only ms.Length bytes are written from it; e.g. a 37-byte
						// user writes prefix 37 then bytes 0 to 36.
						var data = ms.GetBuffer();
						var length = (uint)ms.Length;
						
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(data, 0, (int)length);
					}
				}
			}
		}
		
		public static byte[] SerializeToBytes(SProjectTeam instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Two repeated string fields: tags as field 1 (key 10) and added_tags as field 2 (key 18),
	/// each entry written as its own key and UTF-8 string.
	/// </summary>
	public class SProjectTag
	{
		
		public List<string> tags { get; set; }
		
		public List<string> added_tags { get; set; }
		
		
		public static SProjectTag Deserialize(Stream stream)
		{
SProjectTag instance = new SProjectTag();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SProjectTag DeserializeLengthDelimited(Stream stream)
		{
			SProjectTag instance = new SProjectTag();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static SProjectTag DeserializeLength(Stream stream, int length)
		{
			SProjectTag instance = new SProjectTag();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SProjectTag Deserialize(byte[] buffer)
		{
			SProjectTag instance = new SProjectTag();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SProjectTag Deserialize(byte[] buffer, SProjectTag instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SProjectTag Deserialize(Stream stream, SProjectTag instance)
		{
			// Both lists are created before reading so that a message lacking either field still
			// yields an empty list.
			if(instance.tags == null)
				instance.tags = new List<string>();
			if(instance.added_tags == null)
				instance.added_tags = new List<string>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					
					
					
					case 10:
						
						// Repeated strings arrive one key per entry, in the order written, so list
						// order survives the round trip.
						instance.tags.Add(ProtocolParser.ReadString(stream));
						break;
						
						
					
					case 18:
						
						instance.added_tags.Add(ProtocolParser.ReadString(stream));
						break;
						
						
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Same loop bounded by a leading varint byte count; the lists are set up before that count
		/// is read.
		/// </summary>
		public static SProjectTag DeserializeLengthDelimited(Stream stream, SProjectTag instance)
		{
			if(instance.tags == null)
				instance.tags = new List<string>();
			if(instance.added_tags == null)
				instance.added_tags = new List<string>();
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					
					
					
					case 10:
						
						instance.tags.Add(ProtocolParser.ReadString(stream));
						break;
						
						
					
					case 18:
						
						instance.added_tags.Add(ProtocolParser.ReadString(stream));
						break;
						
						
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != length)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		/// <summary>
		/// Reads fields only up to the given byte count from the current Position; the same
		/// appending into existing lists applies.
		/// </summary>
		public static SProjectTag DeserializeLength(Stream stream, int length, SProjectTag instance)
		{
			if(instance.tags == null)
				instance.tags = new List<string>();
			if(instance.added_tags == null)
				instance.added_tags = new List<string>();
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					
					
					
					case 10:
						
						instance.tags.Add(ProtocolParser.ReadString(stream));
						break;
						
						
					
					case 18:
						
						instance.added_tags.Add(ProtocolParser.ReadString(stream));
						break;
						
						
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		/// <summary>
		/// Writes every tags entry before any added_tags entry; readers match by key, so the
		/// grouping is not needed for reading, and a null list contributes no bytes.
		/// </summary>
		public static void Serialize(Stream stream, SProjectTag instance)
		{
			if(instance.tags != null)
            {
				foreach(string tags_item in instance.tags)
				{
					
					
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(tags_item));
				}
			}
			if(instance.added_tags != null)
            {
				foreach(string added_tags_item in instance.added_tags)
				{
					
					
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(added_tags_item));
				}
			}
		}
		
		public static byte[] SerializeToBytes(SProjectTag instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
