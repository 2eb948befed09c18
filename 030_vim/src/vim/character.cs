/*
 * Holds a camera's pose and projection settings and reads and writes them in the protocol buffer
 * wire format. Fields 1 to 6 are the position, forward and up vectors, field of view, a
 * view-to-world scale, and a perspective or orthogonal type. Fields 7 to 9 are a second set of
 * position, forward and up vectors named Bind, with positionBind using Vector3d's serializer and
 * the others Vector3Serializer. Each deserialize entry point ends in one of three loops that stop
 * at stream end, at a varint length prefix, or at a given length, and Serialize writes the fields
 * back in field order.
 */
namespace vim
{
    using System;

    public class CameraTransform
    {
        /// <summary>
        /// The vectors are public fields so the deserializers can pass them by ref. Position,
        /// Forward and Up wrap the first three for callers that need properties.
        /// </summary>
        public Vector3 position;

        public Vector3 forward;

        public Vector3 up;

        public System.Single fov {get;set;}

        /// <summary>
        /// Always written as four little-endian bytes under key 45 (field 5).
        /// </summary>
        public System.Single viewToWorldScale {get;set;}

    /// <summary>
    /// Sent as a varint in field 6. Perspective (0) is the default both when reading and when
    /// Serialize decides whether to write it.
    /// </summary>
    public enum CameraType
        {
Perspective = 0, Orthogonal = 1
        }

        public CameraType type {get;set;}

    /// <summary>
    /// Typed Vector3d and read through Vector3d's own deserializer, unlike forwardBind and upBind.
    /// </summary>
    public Vector3d positionBind;

    public Vector3 forwardBind;

    public Vector3 upBind;

        public CameraTransform()
        {
        }

        /// <summary>
        /// Copies all nine stored values field by field. other must be non-null, since its members
        /// are read directly.
        /// </summary>
        public CameraTransform (CameraTransform other)
        {
            this.forward = other.forward;
            this.up = other.up;
            this.fov = other.fov;
            this.viewToWorldScale = other.viewToWorldScale;
            this.type = other.type;
            this.position = other.position;
            this.forwardBind = other.forwardBind;
            this.upBind = other.upBind;
            this.positionBind = other.positionBind;
        }

        /// <summary>
        /// Reads until the stream ends, so nothing may follow this message in the stream.
        /// </summary>
        public static CameraTransform Deserialize(System.IO.Stream stream)
        {
            var instance = new CameraTransform();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message and stops exactly after it.
        /// </summary>
        public static CameraTransform DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new CameraTransform();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static CameraTransform DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new CameraTransform();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static CameraTransform Deserialize(byte[] buffer)
        {
            var instance = new CameraTransform();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fields absent from the buffer keep the values the given instance already had.
        /// </summary>
        public static CameraTransform Deserialize(byte[] buffer, CameraTransform instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Only type is reset, to Perspective, before reading. The vectors, fov and
        /// viewToWorldScale keep what the instance held if their fields are absent.
        /// </summary>
        public static CameraTransform Deserialize(System.IO.Stream stream, CameraTransform instance)
        {
			var br = new System.IO.BinaryReader(stream);
			instance.type = CameraType.Perspective;
			while(true)
			{
				var rb = stream.ReadByte();
				if(rb == -1)
					break;
				// Keys 10, 18, 26, 58, 66 and 74 are fields 1, 2, 3, 7, 8 and 9 with wire type 2,
				// each a length-prefixed vector. Keys 37 and 45 are fields 4 and 5 with wire type
				// 5, four little-endian bytes read as floats. Key 48 is field 6 as a varint.
				switch (rb)
				{
					case 10:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
					continue;
					case 18:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
					continue;
					case 26:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
					continue;
					case 37:
						instance.fov = br.ReadSingle();
					continue;
					case 45:
						instance.viewToWorldScale = br.ReadSingle();
					continue;
					case 48:
						instance.type = (vim.CameraTransform.CameraType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
					case 58:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.positionBind);
					continue;
					case 66:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forwardBind);
					continue;
					case 74:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.upBind);
					continue;
					default:
						// Any other key is decoded fully and its value skipped by wire type. Field
						// 0 is rejected as a sign of misaligned data.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rb, stream);
						uint field = key.Field;
						if(field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			return instance;
		}

        public static CameraTransform DeserializeLengthDelimited(System.IO.Stream stream, CameraTransform instance)
        {
			var br = new System.IO.BinaryReader(stream);
			instance.type = CameraType.Perspective;
			// The prefix plus the current position gives the absolute end offset. Example: a
			// prefix of 40 read when Position is then 100 gives limit 140.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				// Reaching the limit exactly ends the message. Passing it means a field overran
				// the declared length.
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int rb = stream.ReadByte();
				// The stream ending before the limit is an error, since the prefix promised more
				// bytes.
				if(rb == -1)
					throw new System.IO.EndOfStreamException();

				switch (rb)
				{
					case 10:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
					continue;
					case 18:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
					continue;
					case 26:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
					continue;
					case 37:
						instance.fov = br.ReadSingle();
					continue;
					case 45:
						instance.viewToWorldScale = br.ReadSingle();
					continue;
					case 48:
						instance.type = (vim.CameraTransform.CameraType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
					case 58:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.positionBind);
					continue;
					case 66:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forwardBind);
					continue;
					case 74:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.upBind);
					continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rb, stream);
						uint field = key.Field;
						if(field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			return instance;
		}

        public static CameraTransform DeserializeLength(System.IO.Stream stream, int length, CameraTransform instance)
        {
			var br = new System.IO.BinaryReader(stream);
			instance.type = CameraType.Perspective;
			// The caller's length counts from the current position.
			long limit = stream.Position + length;
			while(true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int rb = stream.ReadByte();
				if(rb == -1)
					throw new System.IO.EndOfStreamException();

				switch (rb)
				{
					case 10:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position);
					continue;
					case 18:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
					continue;
					case 26:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
					continue;
					case 37:
						instance.fov = br.ReadSingle();
					continue;
					case 45:
						instance.viewToWorldScale = br.ReadSingle();
					continue;
					case 48:
						instance.type = (vim.CameraTransform.CameraType) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
					case 58:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.positionBind);
					continue;
					case 66:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forwardBind);
					continue;
					case 74:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.upBind);
					continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)rb, stream);
						uint field = key.Field;
						if(field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			return instance;
		}



		/// <summary>
		/// Every vector and float field is always written. type is left out when Perspective, which
		/// the deserializers restore as the default. Each vector is first written to a temporary
		/// MemoryStream so its byte length can go before it.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, CameraTransform instance)
		{
			var bw = new System.IO.BinaryWriter(stream);
			stream.WriteByte(10);
			using (var ms = new System.IO.MemoryStream())
			{
				vim.Vector3Serializer.Serialize(ms, instance.position);
				uint position_size = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, position_size);
				// GetBuffer can be longer than the data written, so only position_size bytes are
				// copied.
				stream.Write(ms.GetBuffer(), 0, (int)position_size);
			}
			stream.WriteByte(18);
			using (var ms = new System.IO.MemoryStream())
			{
				vim.Vector3Serializer.Serialize(ms, instance.forward);
				uint forward_size = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, forward_size);
				stream.Write(ms.GetBuffer(), 0, (int)forward_size);
			}
			stream.WriteByte(26);
			using (var ms = new System.IO.MemoryStream())
			{
				vim.Vector3Serializer.Serialize(ms, instance.up);
				uint up_size = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, up_size);
				stream.Write(ms.GetBuffer(), 0, (int)up_size);
			}
			stream.WriteByte(37);
			// BinaryWriter writes the float as four little-endian bytes, matching wire type 5 of
			// key 37.
			bw.Write(instance.fov);
			stream.WriteByte(45);
			bw.Write(instance.viewToWorldScale);
			if(instance.type != CameraType.Perspective)
			{
				stream.WriteByte(48);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
			}
			stream.WriteByte(58);
			using (var ms = new System.IO.MemoryStream())
			{
				// positionBind goes through Vector3d's serializer, matching how key 58 is read
				// back.
				vim.Vector3d.Serialize(ms, instance.positionBind);
				uint positionBind_size = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, positionBind_size);
				stream.Write(ms.GetBuffer(), 0, (int)positionBind_size);
			}
			stream.WriteByte(66);
			using (var ms = new System.IO.MemoryStream())
			{
				vim.Vector3Serializer.Serialize(ms, instance.forwardBind);
				uint forwardBind_size = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, forwardBind_size);
				stream.Write(ms.GetBuffer(), 0, (int)forwardBind_size);
			}
			stream.WriteByte(74);
			using (var ms = new System.IO.MemoryStream())
			{
				vim.Vector3Serializer.Serialize(ms, instance.upBind);
				uint upBind_size = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, upBind_size);
				stream.Write(ms.GetBuffer(), 0, (int)upBind_size);
			}
		}

		/// <summary>
		/// Returns a new array holding exactly the serialized bytes.
		/// </summary>
		public static byte[] SerializeToBytes(vim.CameraTransform instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		/// <summary>
		/// These properties read and write the same fields the serializers use by ref.
		/// </summary>
		public Vector3 Position { get {return this.position; } set { this.position = value; } }
		public Vector3 Forward { get {return this.forward; } set { this.forward = value; } }
		public Vector3 Up { get {return this.up; } set { this.up = value; } }
    }

}
