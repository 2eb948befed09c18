/*
 * Holds viewport metadata and converts it to and from the protocol buffer wire format, using
 * hand-written readers and writers built on SilentOrbit's ProtocolParser. The three readers handle
 * fields the same way and differ only in where a message ends. Deserialize reads to the end of the
 * stream, DeserializeLengthDelimited first reads a varint length prefix, and DeserializeLength
 * takes the length from the caller. Each convenience overload creates a fresh instance and
 * delegates to one of these. Serialize writes the fields in field-number order and sizes each
 * nested message in a scratch MemoryStream before writing its length prefix. Reading into an
 * existing instance fills in what the message carries: nested objects are read into the objects
 * already present, and links are appended.
 */
using System;
using System.IO;
namespace vim
{
	/// <summary>
	/// Metadata about a Revit Viewport for 2D scene setting
	/// </summary>
	public class SViewPort4
	{
		/// <summary>
		/// These are public fields rather than properties because the readers pass them by ref to
		/// Vector3Serializer, and C# does not allow properties to be passed by ref. This is wire
		/// field 3, key byte 26; boxMax is field 4, key byte 34.
		/// </summary>
		public Vector3 boxMin;
		public Vector3 boxMax;
		/// <summary>
		/// Wire field 5, sent as a varint with key byte 40.
		/// </summary>
		public SViewPort4.ViewportRotation rotation { get; set; }
		/// <summary>
		/// Wire field 6, a nested length-delimited message with key byte 50.
		/// </summary>
		public BoundingBoxXYZ cropBox { get; set; }
		public string viewGuid { get; set; }
		/// <summary>
		/// Wire field 8, sent as a raw four-byte float with key byte 69 (8*8+5, wire type 5) and no
		/// length prefix.
		/// </summary>
		public float cropBoxScale { get; set; }
		/// <summary>
		/// i.e. 001
		/// </summary>
		public string Id { get; set; }
		/// <summary>
		/// e.g. F26
		/// </summary>
		public string detailNumber { get; set; }
		/// <summary>
		/// Repeated wire field 11. Each entry is its own length-delimited record with key byte 90,
		/// so the order is kept and a reused instance gets new entries appended.
		/// </summary>
		public System.Collections.Generic.List<SheetLink4> links { get; set; }
		public ViewRange viewRange { get; set; }
		public FarClipping farClipping { get; set; }
		public string ActivePhaseName { get; set; }
		/// <summary>
		/// Sent as a varint. A negative value is widened to 64 bits on write, so -1 becomes a
		/// ten-byte varint, and the (int) cast on read turns it back into -1.
		/// </summary>
		public int ActivePhaseFilter { get; set; }
		/// <summary>
		/// Wire field 16, the first field whose key needs two varint bytes.
		/// </summary>
		public UserViewRange userViewRange { get; set; }
		/// <summary>
		/// Wire field 17, a varint with a two-byte key.
		/// </summary>
		public SViewPort4.CreationType creationType { get; set; }
		/// <summary>
		/// Values read from the stream are cast without a range check, so a number outside 0–2 is
		/// kept as an unnamed enum value.
		/// </summary>
		public enum ViewportRotation
		{
			None = 0,
			Clockwise = 1,
			Counterclockwise = 2,
		}
		public enum CreationType
		{
			Unknown = 0,
			Export = 1,
			Manual = 2,
		}
		/// <summary>
		/// Reads until the stream ends, so the stream must hold exactly this one message and
		/// nothing after it.
		/// </summary>
		public static SViewPort4 Deserialize(System.IO.Stream stream)
		{
			var instance = new SViewPort4(); Deserialize(stream, instance); return instance;
		}
		/// <summary>
		/// Expects a varint byte count before the message body.
		/// </summary>
		public static SViewPort4 DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SViewPort4(); DeserializeLengthDelimited(stream, instance); return instance;
		}
		public static SViewPort4 DeserializeLength(Stream stream, int length)
		{
			var instance = new SViewPort4(); DeserializeLength(stream, length, instance); return instance;
		}
		/// <summary>
		/// Treats the whole array as a single message.
		/// </summary>
		public static SViewPort4 Deserialize(byte[] buffer)
		{
			var instance = new SViewPort4(); using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance;
		}
		/// <summary>
		/// Fills the given instance instead of allocating a new one.
		/// </summary>
		public static SViewPort4 Deserialize(byte[] buffer, SViewPort4 instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance;
		}
		public static SViewPort4 Deserialize(System.IO.Stream stream, SViewPort4 instance)
		{
			// The BinaryReader is used only for the fixed 32-bit float of field 8; ReadSingle
			// consumes four little-endian bytes.
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			// The two enum fields are reset so that a message without field 5 or 17 does not keep
			// values from an earlier read. Other scalar and string fields keep their previous
			// values when they are absent.
			instance.rotation = SViewPort4.ViewportRotation.None;
			// An existing list is kept, so reading into a reused instance adds to its links
			// instead of replacing them.
			if(instance.links == null) instance.links = new System.Collections.Generic.List<SheetLink4>();
			instance.creationType = SViewPort4.CreationType.Unknown;
			while (true)
			{
				// Every key for fields 1–15 fits in one varint byte (field*8 + wire type), so it
				// can be matched directly. For example, field 3 with wire type 2 gives 3*8+2 = 26.
				int keyByte = stream.ReadByte();
				// Here the end of the stream is the normal way a message ends, not an error.
				if (keyByte == -1)
				{
					break;
				}

				switch (keyByte)
				{
					case 26:
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMin);
						break;
					case 34:
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMax);
						break;
					// 40 is field 5 with the varint wire type (5*8+0).
					case 40:
						instance.rotation = (SViewPort4.ViewportRotation) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					// The nested message is created the first time it appears; later occurrences,
					// or a reused instance, read into the existing object.
					case 50:
						if(instance.cropBox == null)
							instance.cropBox = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
						else
							BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
						continue;
					case 58:
						instance.viewGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// Fixed four-byte value with no length prefix, read directly through the
					// BinaryReader.
					case 69:
						instance.cropBoxScale = br.ReadSingle();
						break;
					case 74:
						instance.Id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 82:
						instance.detailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// Each occurrence adds one SheetLink4 entry.
					case 90:
						instance.links.Add(SheetLink4.DeserializeLengthDelimited(stream));
						continue;
					case 98:
						if(instance.viewRange == null)
							instance.viewRange = ViewRange.DeserializeLengthDelimited(stream);
						else
							ViewRange.DeserializeLengthDelimited(stream, instance.viewRange);
						continue;
					case 106:
						if(instance.farClipping == null)
							instance.farClipping = FarClipping.DeserializeLengthDelimited(stream);
						else
							FarClipping.DeserializeLengthDelimited(stream, instance.farClipping);
						continue;
					case 114:
						instance.ActivePhaseName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 120:
						instance.ActivePhaseFilter = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					// Keys for fields 16 and above take two varint bytes, so the first byte is
					// passed to ReadKey to finish decoding. For example, field 16 length-delimited
					// is 16*8+2 = 130, which is written as the bytes 130, 1.
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field)
						{
							// Field number 0 is never valid in protocol buffers, so a zero here
							// means the stream is out of step.
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							// Accepted only with the wire type that Serialize writes for this
							// field.
							case 16:
								if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if(instance.userViewRange == null)
										instance.userViewRange = UserViewRange.DeserializeLengthDelimited(stream);
									else
										UserViewRange.DeserializeLengthDelimited(stream, instance.userViewRange);
									continue;
								}
								break;
							case 17:
								if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									instance.creationType = (SViewPort4.CreationType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								break;
							// Unknown fields are skipped according to their wire type, so messages
							// with extra fields still parse.
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
				}
			}

			return instance;
		}
		/// <summary>
		/// Handles fields the same way as Deserialize, but stops at the boundary given by a leading
		/// varint byte count. It reads stream.Position, so the stream must be able to report its
		/// position.
		/// </summary>
		public static SViewPort4 DeserializeLengthDelimited(Stream stream, SViewPort4 instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			instance.rotation = SViewPort4.ViewportRotation.None;
			if(instance.links == null) instance.links = new System.Collections.Generic.List<SheetLink4>();
			instance.creationType = SViewPort4.CreationType.Unknown;
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			// Turns the length into an absolute end offset. For example, a prefix of 40 read when
			// the stream is then at position 10 gives a limit of 50.
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Running out of data before the declared length is reached is an error here,
				// unlike in the unbounded reader.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{

					case 26:
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMin);
						break;
					case 34:
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMax);
						break;
					case 40:
						instance.rotation = (SViewPort4.ViewportRotation) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 50:
						if(instance.cropBox == null)
							instance.cropBox = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
						else
							BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
						continue;
					case 58:
						instance.viewGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 69:
						instance.cropBoxScale = br.ReadSingle();
						break;
					case 74:
						instance.Id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 82:
						instance.detailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 90:
						instance.links.Add(SheetLink4.DeserializeLengthDelimited(stream));
						continue;
					case 98:
						if(instance.viewRange == null)
							instance.viewRange = ViewRange.DeserializeLengthDelimited(stream);
						else
							ViewRange.DeserializeLengthDelimited(stream, instance.viewRange);
						continue;
					case 106:
						if(instance.farClipping == null)
							instance.farClipping = FarClipping.DeserializeLengthDelimited(stream);
						else
							FarClipping.DeserializeLengthDelimited(stream, instance.farClipping);
						continue;
					case 114:
						instance.ActivePhaseName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 120:
						instance.ActivePhaseFilter = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if(instance.userViewRange == null)
										instance.userViewRange = UserViewRange.DeserializeLengthDelimited(stream);
									else
										UserViewRange.DeserializeLengthDelimited(stream, instance.userViewRange);
									continue;
								}
								break;
							case 17:
								if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									instance.creationType = (SViewPort4.CreationType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								break;
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
				}
			}
		
			// Position ends up past the limit only when the last field read extends beyond the
			// declared length, and that case throws.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
		
			return instance;
		}
		/// <summary>
		/// For callers that already know the message length and have consumed any prefix
		/// themselves.
		/// </summary>
		public static SViewPort4 DeserializeLength(Stream stream, int length, SViewPort4 instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			instance.rotation = SViewPort4.ViewportRotation.None;
			if(instance.links == null) instance.links = new System.Collections.Generic.List<SheetLink4>();
			instance.creationType = SViewPort4.CreationType.Unknown;
			// No prefix is read; the end offset comes straight from the caller's length.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{

					case 26:
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMin);
						break;
					case 34:
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMax);
						break;
					case 40:
						instance.rotation = (SViewPort4.ViewportRotation) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 50:
						if(instance.cropBox == null)
							instance.cropBox = BoundingBoxXYZ.DeserializeLengthDelimited(stream);
						else
							BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
						continue;
					case 58:
						instance.viewGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 69:
						instance.cropBoxScale = br.ReadSingle();
						break;
					case 74:
						instance.Id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 82:
						instance.detailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 90:
						instance.links.Add(SheetLink4.DeserializeLengthDelimited(stream));
						continue;
					case 98:
						if(instance.viewRange == null)
							instance.viewRange = ViewRange.DeserializeLengthDelimited(stream);
						else
							ViewRange.DeserializeLengthDelimited(stream, instance.viewRange);
						continue;
					case 106:
						if(instance.farClipping == null)
							instance.farClipping = FarClipping.DeserializeLengthDelimited(stream);
						else
							FarClipping.DeserializeLengthDelimited(stream, instance.farClipping);
						continue;
					case 114:
						instance.ActivePhaseName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 120:
						instance.ActivePhaseFilter = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if(instance.userViewRange == null)
										instance.userViewRange = UserViewRange.DeserializeLengthDelimited(stream);
									else
										UserViewRange.DeserializeLengthDelimited(stream, instance.userViewRange);
									continue;
								}
								break;
							case 17:
								if(key.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									instance.creationType = (SViewPort4.CreationType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								break;
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								break;
						}
						break;
				}
			}
		
			// Same boundary check as the length-prefixed reader.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
		
			return instance;
		}
		/// <summary>
		/// Writes the fields in ascending field number. boxMin, boxMax, rotation, cropBoxScale,
		/// ActivePhaseFilter and creationType are always written, even at default values, while
		/// reference-typed fields are written only when non-null.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SViewPort4 instance)
		{
			// The BinaryWriter is needed only for the raw float of field 8.
			System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
			stream.WriteByte(26);
			uint objectSize;
			// The nested message is serialized to a scratch stream first, because its byte length
			// has to be written before its content.
			using (var ms = new MemoryStream())
			{
				Vector3Serializer.Serialize(ms, instance.boxMin);
				objectSize = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objectSize);
				// GetBuffer can return an array larger than the data, so only objectSize bytes are
				// copied.
				stream.Write(ms.GetBuffer(), 0, (int)objectSize);
			}

			stream.WriteByte(34);
			using (var ms = new MemoryStream())
			{
				Vector3Serializer.Serialize(ms, instance.boxMax);
				objectSize = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objectSize);
				stream.Write(ms.GetBuffer(), 0, (int)objectSize);
			}

			stream.WriteByte(40);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream,(ulong) instance.rotation);
			if(instance.cropBox != null)
			{
				stream.WriteByte(50);
				using (var ms = new MemoryStream())
				{
					BoundingBoxXYZ.Serialize(ms, instance.cropBox);
					objectSize = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objectSize);
					stream.Write(ms.GetBuffer(), 0, (int)objectSize);
				}
			}

			if(instance.viewGuid != null)
			{
				stream.WriteByte(58);
				// UTF-8 bytes behind a length prefix, which is the form ReadString consumes.
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.viewGuid));
			}

			stream.WriteByte(69);
			// Four bytes with no length prefix, matching the fixed32 wire type in key byte 69.
			bw.Write(instance.cropBoxScale);
			if(instance.Id != null)
			{
				stream.WriteByte(74);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Id));
			}

			if(instance.detailNumber != null)
			{
				stream.WriteByte(82);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.detailNumber));
			}

			if(instance.links != null)
			{
				// Each link becomes its own record with key byte 90; an empty list writes nothing.
				foreach(var inst in instance.links)
				{
					stream.WriteByte(90);
					using (var ms = new MemoryStream())
					{
						SheetLink4.Serialize(ms, inst);
						objectSize = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objectSize);
						stream.Write(ms.GetBuffer(), 0, (int)objectSize);
					}

				}
			}

			if(instance.viewRange != null)
			{
				stream.WriteByte(98);
				using (var ms = new MemoryStream())
				{
					ViewRange.Serialize(ms, instance.viewRange);
					objectSize = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objectSize);
					stream.Write(ms.GetBuffer(), 0, (int)objectSize);
				}
			}

			if(instance.farClipping != null)
			{
				stream.WriteByte(106);
				using (var ms = new MemoryStream())
				{
					FarClipping.Serialize(ms, instance.farClipping);
					objectSize = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objectSize);
					stream.Write(ms.GetBuffer(), 0, (int)objectSize);
				}
			}

			if(instance.ActivePhaseName != null)
			{
				stream.WriteByte(114);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ActivePhaseName));
			}

			stream.WriteByte(120);
			// The int is cast to ulong, so a negative filter is written sign-extended as a
			// ten-byte varint.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.ActivePhaseFilter);
			if(instance.userViewRange != null)
			{
				// Two-byte key for field 16: 130 is 16*8+2, encoded as the varint bytes 130, 1.
				stream.Write(new byte[]{130, 1}, 0, 2);
				using (var ms = new MemoryStream())
				{
					UserViewRange.Serialize(ms, instance.userViewRange);
					objectSize = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objectSize);
					stream.Write(ms.GetBuffer(), 0, (int)objectSize);
				}
			}

			// Two-byte key for field 17 with the varint wire type: 17*8+0 = 136, encoded as 136,
			// 1.
			stream.Write(new byte[]{136, 1}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream,(ulong) instance.creationType);
		}
		/// <summary>
		/// ToArray returns exactly the written bytes, unlike GetBuffer.
		/// </summary>
		public static byte[] SerializeToBytes(SViewPort4 instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
