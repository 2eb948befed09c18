/*
 * Reads and writes a Prop message in protocol buffer wire format: five optional text fields, an
 * optional nested SGrid and a repeated list of SGridPair values. The three readers share one field
 * switch and differ only in where they stop: at end of stream, at a length prefix read first, or
 * at a length the caller passes. Serialize buffers each nested message to learn its length before
 * writing it. ToIntern swaps the stored strings for interned ones after a load.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using vim;

namespace vim 
{
    public partial class SMarker 
    {
		/// <summary>
        /// Message Prop
		/// </summary>
		public class Prop 
		{
			/// <summary>
			/// Level through Space are optional. Serialize skips any that is null, and a read
			/// leaves a field untouched when its key is absent, so the last occurrence of a
			/// repeated key wins.
			/// </summary>
			public string Level { get; set; }
			public string Room { get; set; }
			public string Zone { get; set; }
			public string Area { get; set; }
			public string Space { get; set; }
			/// <summary>
			/// Nested message under key byte 50. When it already exists, a read merges into that
			/// object instead of replacing it.
			/// </summary>
			public SGrid ClosestGrid { get; set; }
			/// <summary>
			/// A public field rather than a property. The readers create it when null and then only
			/// append, so reading into an instance that already holds entries keeps them.
			/// </summary>
			public List<SGridPair> GridIntersectionsInProximity;
			/// <summary>
			/// Consumes the stream up to its end, so it suits a stream holding exactly one Prop and
			/// nothing after it.
			/// </summary>
			public static Prop Deserialize(Stream stream)
			{
				var instance = new Prop();
				Deserialize(stream, instance);
				return instance;
			}
			
			/// <summary>
			/// Expects a varint byte count before the message and leaves the stream just after it,
			/// so several messages can follow one another in one stream.
			/// </summary>
			public static Prop DeserializeLengthDelimited(Stream stream)
			{
				var instance = new Prop();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static Prop DeserializeLength(Stream stream, int length)
			{
				var instance = new Prop();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			
			public static Prop Deserialize(byte[] buffer)
			{
				var instance = new Prop();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			public static Prop Deserialize(byte[] buffer, Prop instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			public static Prop Deserialize(Stream stream, Prop instance)
			{
				if(instance.GridIntersectionsInProximity == null)
					instance.GridIntersectionsInProximity = new List<SGridPair>();
				while (true)
				{
					// Each key byte is (field number << 3) | wire type: 10 is field 1 with wire
					// type 2 (length-delimited), and steps of 8 give fields 2 to 7 up to 58. Keys
					// for fields below 16 fit in one varint byte, which is why one byte is
					// matched. Here -1 is the normal end of the message.
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
							instance.Level = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.Room = ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.Zone = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.Area = ProtocolParser.ReadString(stream);
							continue;
						case 42:
							instance.Space = ProtocolParser.ReadString(stream);
							continue;
						case 50:
							if (instance.ClosestGrid == null)
								instance.ClosestGrid = SGrid.DeserializeLengthDelimited(stream);
							else
								SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
							continue;
						case 58:
							instance.GridIntersectionsInProximity.Add(SGridPair.DeserializeLengthDelimited(stream));
							continue;
						// Any other key is read in full, since it may span more bytes than the one
						// already taken, and then its value is skipped, so unknown fields are
						// ignored. Field number 0 is never valid and stops the read.
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}
			
			public static Prop DeserializeLengthDelimited(Stream stream, Prop instance)
			{
				if(instance.GridIntersectionsInProximity == null)
					instance.GridIntersectionsInProximity = new List<SGridPair>();
				// The prefix gives the message length; adding the current position turns it into
				// an absolute end offset. For example, at position 100 a one-byte prefix of 12
				// leaves Position at 101, so limit is 113.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				 while (true)
				{
					// Stopping exactly at limit ends normally. Landing past it means a field's
					// value ran over the declared length, and that throws.
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					// Unlike the unbounded reader, end of stream before limit is an error, because
					// the prefix promised more bytes.
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.Level = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.Room = ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.Zone = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.Area = ProtocolParser.ReadString(stream);
							continue;
						case 42:
							instance.Space = ProtocolParser.ReadString(stream);
							continue;
						case 50:
							if (instance.ClosestGrid == null)
								instance.ClosestGrid = SGrid.DeserializeLengthDelimited(stream);
							else
								SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
							continue;
						case 58:
							instance.GridIntersectionsInProximity.Add(SGridPair.DeserializeLengthDelimited(stream));
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}
			
			public static Prop DeserializeLength(Stream stream, int length, Prop instance)
			{
				if(instance.GridIntersectionsInProximity == null)
					instance.GridIntersectionsInProximity = new List<SGridPair>();
				long limit = stream.Position + length;
				 while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							instance.Level = ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.Room = ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.Zone = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.Area = ProtocolParser.ReadString(stream);
							continue;
						case 42:
							instance.Space = ProtocolParser.ReadString(stream);
							continue;
						case 50:
							if (instance.ClosestGrid == null)
								instance.ClosestGrid = SGrid.DeserializeLengthDelimited(stream);
							else
								SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
							continue;
						case 58:
							instance.GridIntersectionsInProximity.Add(SGridPair.DeserializeLengthDelimited(stream));
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}
			
			/// <summary>
			/// Writes fields in field-number order, each with its key byte first. Null strings and
			/// a null ClosestGrid are omitted, and strings go out as length-prefixed UTF-8.
			/// </summary>
			public static void Serialize(Stream stream, Prop instance)
			{
				if (instance.Level != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Level));
				}
				if (instance.Room != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Room));
				}
				if (instance.Zone != null)
				{
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Zone));
				}
				if (instance.Area != null)
				{
					stream.WriteByte(34);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Area));
				}
				if (instance.Space != null)
				{
					stream.WriteByte(42);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Space));
				}
				if (instance.ClosestGrid != null)
				{
					stream.WriteByte(50);
					// The nested message is serialized into a scratch stream first because its
					// length must precede it. GetBuffer can hold more capacity than was written,
					// so the copy is limited to Length. For example, an SGrid of 7 bytes goes out
					// as 50, 7, then those 7 bytes.
					using (var msSubObjectCounter = new MemoryStream())
					{
						SGrid.Serialize(msSubObjectCounter, instance.ClosestGrid);
						uint protoPartCount = (uint)msSubObjectCounter.Length;
						ProtocolParser.WriteUInt32(stream, protoPartCount);
						stream.Write(msSubObjectCounter.GetBuffer(), 0, (int)protoPartCount);
					}
				}
				if (instance.GridIntersectionsInProximity != null)
				{
					// Each entry of the repeated field gets its own key byte 58 and length prefix,
					// so an empty list writes nothing.
					foreach (var gridPairs in instance.GridIntersectionsInProximity)
					{
						stream.WriteByte(58);
						using (var msSubObjectCounter = new MemoryStream())
						{
							SGridPair.Serialize(msSubObjectCounter, gridPairs);
							uint protoPartCount = (uint)msSubObjectCounter.Length;
							ProtocolParser.WriteUInt32(stream, protoPartCount);
							stream.Write(msSubObjectCounter.GetBuffer(), 0, (int)protoPartCount);
						}
					}
				}
			}
			
			public static byte[] SerializeToBytes(SMarker.Prop instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();

				}
			}
			
			/// <summary>
			/// Replaces each string with what Marker.api.Intern returns for it. It then recurses
			/// into the grid pair of ClosestGrid when ClosestGrid is set, and into each list entry.
			/// </summary>
			public void ToIntern()
			{
				Level = Marker.api.Intern(Level);
				Room = Marker.api.Intern(Room);
				Zone = Marker.api.Intern(Zone);
				Area = Marker.api.Intern(Area);
				Space = Marker.api.Intern(Space);
				ClosestGrid?.GridPair.ToIntern();
			    if (GridIntersectionsInProximity != null)
			    {
			        foreach (var gridPairs in GridIntersectionsInProximity)
			        {
			            gridPairs.ToIntern();
			        }
			    }
			}
		}

    }
}
