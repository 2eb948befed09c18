/*
 * Holds a project base point, a survey point, an origin transform and a flag for applying that
 * transform, and converts them to and from protocol buffer bytes. Three reading loops share one
 * key switch: one reads to the end of the stream, one to a varint length prefix and one to a
 * length the caller gives. The nested messages are read through the length-delimited readers of
 * their own types. For writing, each nested message goes into a temporary buffer first so its size
 * can be written before it. project_base_point is written on every call, while survey_point and
 * origin_transform are written only when non-null.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class ModelBasePoints
	{
		/// <summary>
		/// In model-only coordinates, model may be shifted for better precision
		/// </summary>
		public Vector3d project_base_point;

		/// <summary>
		/// In true-north coordinates. E/W and N/S axes aligned with the project north
		/// </summary>
		public SProjectLocation survey_point { get; set; }
		/// <summary>
		/// Contains shared locations of model coordinate systems with numerous shifts and offsets
		/// </summary>
		public Transform_d origin_transform { get; set; }
		/// <summary>
		/// Written on every Serialize call, so false is stored explicitly rather than left out.
		/// </summary>
		public bool apply_origin_transform { get; set; }

		#region Standard Binary Protocol Buffer Serialization

		/// <summary>
		/// Parses the whole stream into a fresh instance, so the nested reference fields start as
		/// null before any key is read.
		/// </summary>
		public static ModelBasePoints Deserialize(Stream stream)
		{
			var instance = new ModelBasePoints();
			Deserialize(stream, instance);
			return instance;
		}

		public static ModelBasePoints DeserializeLengthDelimited(Stream stream)
		{
			ModelBasePoints instance = new ModelBasePoints();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ModelBasePoints DeserializeLength(Stream stream, int length)
		{
			ModelBasePoints instance = new ModelBasePoints();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ModelBasePoints Deserialize(byte[] buffer)
		{
			ModelBasePoints instance = new ModelBasePoints();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ModelBasePoints Deserialize(byte[] buffer, ModelBasePoints instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// No field is reset before reading, so when merging into an existing instance, each field
		/// whose key is absent keeps its previous value.
		/// </summary>
		public static ModelBasePoints Deserialize(Stream stream, ModelBasePoints instance)
		{
			while(true)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				
				// Keys 10, 18 and 26 are fields 1 to 3 with the length-delimited wire type; 32 is
				// field 4 as a varint.
				switch(keyByte)
				{
					case 10:
						// project_base_point is declared as a field, not a property, because it is
						// passed by ref here; C# rejects ref on a property, so turning it into one
						// would break these three calls.
						Vector3d.DeserializeLengthDelimited(stream, ref instance.project_base_point);
						continue;
					case 18:
						// A missing survey point is created from the data; an existing one goes to
						// the overload that reads into it, so a second key 18 fills the same
						// object rather than a new one.
						if(instance.survey_point == null)
							instance.survey_point = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
						else
							SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.survey_point);
						continue;
					case 26:
						if(instance.origin_transform == null)
							instance.origin_transform = Transform_d.DeserializeLengthDelimited(stream);
						else
							Transform_d.DeserializeLengthDelimited(stream, instance.origin_transform);
						continue;
					case 32:
						instance.apply_origin_transform = ProtocolParser.ReadBool(stream);
						continue;
					default:
						// Multi-byte keys and unknown fields are decoded and their payloads
						// skipped, so data with extra fields still parses.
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

		public static ModelBasePoints DeserializeLengthDelimited(Stream stream, ModelBasePoints instance)
		{
			// limit starts as the message length and becomes an absolute stream position once the
			// current Position is added.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.project_base_point);
						continue;
					case 18:
						if(instance.survey_point == null)
							instance.survey_point = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
						else
							SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.survey_point);
						continue;
					case 26:
						if(instance.origin_transform == null)
							instance.origin_transform = Transform_d.DeserializeLengthDelimited(stream);
						else
							Transform_d.DeserializeLengthDelimited(stream, instance.origin_transform);
						continue;
					case 32:
						instance.apply_origin_transform = ProtocolParser.ReadBool(stream);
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
			// Catches a nested reader or skip that consumed bytes past the end of this message.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			

			return instance;
		}

		public static ModelBasePoints DeserializeLength(Stream stream, int length, ModelBasePoints instance)
		{
			// Position plus length is the end point: with Position 40 and length 25, the loop
			// stops at 65.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.project_base_point);
						continue;
					case 18:
						if(instance.survey_point == null)
							instance.survey_point = SProjectLocationSerializer.DeserializeLengthDelimited(stream);
						else
							SProjectLocationSerializer.DeserializeLengthDelimited(stream, instance.survey_point);
						continue;
					case 26:
						if(instance.origin_transform == null)
							instance.origin_transform = Transform_d.DeserializeLengthDelimited(stream);
						else
							Transform_d.DeserializeLengthDelimited(stream, instance.origin_transform);
						continue;
					case 32:
						instance.apply_origin_transform = ProtocolParser.ReadBool(stream);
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
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			

			return instance;
		}

		public static void Serialize(Stream stream, ModelBasePoints instance)
		{
			// The base point has no null check, so its key and body are written every time.
			stream.WriteByte(10);
			// Writing the body into its own MemoryStream first lets the length prefix go out
			// before it. GetBuffer can return more bytes than were written, so only size bytes are
			// copied.
			using (var ms = new MemoryStream())
			{
				Vector3d.Serialize(ms, instance.project_base_point);
				uint size = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, size);
				stream.Write(ms.GetBuffer(), 0, (int)size);
			}
			// Null nested values are left out, and readers then see them as absent, leaving them
			// null or at a merged instance's old value.
			if(instance.survey_point != null)
			{
				stream.WriteByte(18);
				using (var ms = new MemoryStream())
				{
					SProjectLocationSerializer.Serialize(ms, instance.survey_point);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
		
			if(instance.origin_transform != null)
			{
				stream.WriteByte(26);
				using (var ms = new MemoryStream())
				{
					Transform_d.Serialize(ms, instance.origin_transform);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
		
			// Field 4 is a varint and is written even when false.
			stream.WriteByte(32);
			ProtocolParser.WriteBool(stream, instance.apply_origin_transform);
		}

		public static byte[] SerializeToBytes(ModelBasePoints instance)
		{
			using(var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();				
			}
		}

		#endregion

	}

}
