/*
 * Holds one naming-format entry, made of an integer Key, optional Text and an optional property
 * search condition, and converts it to and from protocol-buffer bytes. The condition is kept as an
 * object in Condition. condition_storage turns that object into bytes on every get and rebuilds it
 * from bytes on every set, and the readers and writers only go through these bytes. The three
 * readers share one field switch and differ only in where they stop: at end of stream, at a varint
 * length prefix, or at a length the caller gives. Serialize always writes Key, and writes the
 * other two fields only when they are non-null.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
    public struct SClashesNameFormatItem
    {
        /// <summary>
        /// Field 1, a varint. Serialize casts it to ulong, so a negative Key takes the full
        /// ten-byte varint form.
        /// </summary>
        public int Key { get; set; }
        /// <summary>
        /// Values of Key the name format editor writes (SClashesTestGrouping.NameFormatKeys holds all of them).
        /// </summary>
        public static class TypeEnum
        {
            public const int Caption = (int)SClashesTestGrouping.NameFormatKeys.Unknown;
            public const int ElementA = (int)SClashesTestGrouping.NameFormatKeys.ElementA;
            public const int ElementB = (int)SClashesTestGrouping.NameFormatKeys.ElementB;
        }
        /// <summary>
        /// Field 2. It is left out of the output when null, but an empty string is still written as
        /// a zero-length field, so null and "" stay distinct across a round trip.
        /// </summary>
        public string Text { get; set; }

        private ralveto.Project.Props5.Search.PropertyCondition _Condition;
        public ralveto.Project.Props5.Search.PropertyCondition Condition
        {
            get { return _Condition; }
            set
            {
                _Condition = value;
            }
        }
        /// <summary>
        /// Wire form of Condition. A get builds the bytes afresh through create() and
        /// SerializeToBytes, so reading it twice does the work twice. A set parses the bytes and
        /// replaces Condition with a new object.
        /// </summary>
        public byte[] condition_storage
        {
            get
            {
                // Null maps to null bytes, and Serialize takes null bytes as leaving field 3 out.
                if (Condition == null)
                    return null;
                else
                {
                    // The cast throws InvalidCastException if create() returns any other type.
                    var proto = (vim.SearchProto.PropertyCondition)Condition.create();
                    return vim.SearchProto.PropertyCondition.SerializeToBytes(proto);
                }
            }
            set
            {
                // Null bytes clear Condition instead of parsing.
                if (value == null)
                {
                    Condition = null;
                }
                else
                {
                    Condition = new ralveto.Project.Props5.Search.PropertyCondition(vim.SearchProto.PropertyCondition.Deserialize(value));
                }
            }
        }
		
		/// <summary>
		/// Reads until ReadByte returns -1, so the stream must hold this message alone. A message
		/// embedded among others needs the length-delimited reader.
		/// </summary>
		public static SClashesNameFormatItem Deserialize(Stream stream)
		{
			var instance = new SClashesNameFormatItem();
			Deserialize(stream, ref instance);
			return instance;
		}
		
		public static SClashesNameFormatItem DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SClashesNameFormatItem();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		
		public static SClashesNameFormatItem DeserializeLength(Stream stream, int length)
		{
			var instance = new SClashesNameFormatItem();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		
		public static SClashesNameFormatItem Deserialize(byte[] buffer)
		{
			var instance = new SClashesNameFormatItem();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		/// <summary>
		/// Merge form: fields missing from buffer keep the values already in instance. The filled
		/// value is written back through ref and also returned.
		/// </summary>
		public static SClashesNameFormatItem Deserialize(byte[] buffer, ref SClashesNameFormatItem instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		
		public static SClashesNameFormatItem Deserialize(Stream stream, ref SClashesNameFormatItem instance)
		{
			// Each one-byte key picks a field. If a field occurs twice, the later value overwrites
			// the earlier one.
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// A key byte is (field << 3) | wire type. 8 is field 1 as a varint, while 18
					// and 26 are fields 2 and 3, both length-delimited.
					case 8:
						instance.Key = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.Text = ProtocolParser.ReadString(stream);
						continue;
					// Assigning through the setter parses the condition bytes now, at read time.
					case 26:
						instance.condition_storage = ProtocolParser.ReadBytes(stream);
						continue;
					// Any other key, including multi-byte keys for fields above 15, is parsed in
					// full and its value skipped, so unknown fields are dropped. Field number 0
					// never occurs in valid data.
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
		
			return instance;
		}
		
		public static SClashesNameFormatItem DeserializeLengthDelimited(Stream stream, ref SClashesNameFormatItem instance)
		{
			// The limit is the prefix value plus the position reached after reading the prefix. At
			// position 10, a one-byte prefix of 5 gives a limit of 16. The stream must support
			// Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes before the limit means the prefix claimed more than the
				// stream holds.
				if (keyByte == -1) 
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.Key = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.Text = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.condition_storage = ProtocolParser.ReadBytes(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
		
			// A value that straddles the limit leaves Position past it, and that is rejected
			// instead of reading on into the next message.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static SClashesNameFormatItem DeserializeLength(Stream stream, int length, ref SClashesNameFormatItem instance)
		{
			// Same as the length-delimited reader, but the caller supplies the body length, so no
			// prefix is read.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1) 
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.Key = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.Text = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.condition_storage = ProtocolParser.ReadBytes(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
		
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, SClashesNameFormatItem instance)
		{
			// Key is written even when zero, so every output starts with byte 8.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Key);
		
			if(instance.Text != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Text));
			}
			
			// Read once into a local, because each get serializes Condition again.
			var condition_storage = instance.condition_storage;
			if(condition_storage != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteBytes(stream, condition_storage);
			}
		}

		/// <summary>
		/// No length prefix is written, so the result pairs with Deserialize(byte[]) and not with
		/// DeserializeLengthDelimited.
		/// </summary>
		public static byte[] SerializeToBytes(SClashesNameFormatItem instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
