/*
 * Holds one revision record of a clash test and converts it to and from the protocol buffer wire
 * format using the SilentOrbit ProtocolParser helpers. Each Guid is exposed again as a byte[]
 * property, so the read and write code can treat it as length-delimited bytes. DateTime values
 * travel as raw tick counts. Serialize writes fields 1 to 15 with one-byte keys and fields 16 to
 * 22 with two-byte keys. The Deserialize overloads match the same keys, skip unknown fields and
 * end each read with AfterDeserialize, while the Fill methods stamp who and when for the
 * local-creation, clash-detection and sync steps.
 */
using System;
using System.Text;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Diagnostics;

namespace Evvirel.Clashes
{
	/// <summary>
	/// As a struct, an instance is copied on assignment and when passed to Serialize; only the
	/// Deserialize overloads that take a ref write into the caller's variable.
	/// </summary>
	public struct SClashesTestRevision
	{
		/// <summary>
		/// Nested message stored as field 16; the read paths pass this field by ref to
		/// SClashesTestStat.DeserializeLengthDelimited rather than assigning a new value.
		/// </summary>
		public SClashesTestStat Stat;
		/// <summary>
		/// These three ids are neither written by Serialize nor read by any Deserialize overload,
		/// so their values exist only in memory.
		/// </summary>
		public long db_id;
		public long custom_db_id;
		public long result_db_id;

		/// <summary>
		/// Backing fields for the properties below; the attribute hides them from the debugger
		/// view, so each value appears once, through its property.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		int n;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		bool rm;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string au;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		DateTime cr;

		/// <summary>
		/// These Guids hold the values in memory; Test_guid and guid below are byte[] views over
		/// them, which the wire code uses as fields 1 and 2.
		/// </summary>
		public Guid Test_GUID;
		public Guid GUID;

		public Guid Customization_GUID;
		public Guid CustomizationState_GUID;
		public Guid CustomizationSelectionState_GUID;
		public Guid CustomizationRuleState_GUID;
		public Guid Result_GUID;
		public Guid ResultState_GUID;
		public Guid Result3dState_GUID;
		public Guid ResultSelectionState_GUID;
		public Guid ResultRuleState_GUID;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		DateTime la;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string lc;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		DateTime cd;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string cb;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		DateTime sa;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string sb;



		public int Number
		{
			get
			{
				return n;
			}

			set
			{
				n = value;
			}
		}

		public bool IsRemoved
		{
			get
			{
				return rm;
			}

			set
			{
				rm = value;
			}
		}

		public string Autor
		{
			get
			{
				return au;
			}

			set
			{
				au = value;
			}
		}

		public DateTime Created
		{
			get
			{
				return cr;
			}

			set
			{
				cr = value;
			}
		}

		/// <summary>
		/// The getter converts the current Guid with Utils.toBytes and the setter replaces the Guid
		/// with Utils.fromBytes, so no separate byte[] is stored; every *_guid property below
		/// follows this pattern.
		/// </summary>
		public byte[] Test_guid
		{
			get
			{
				return Utils.toBytes(Test_GUID);
			}

			set
			{
				Test_GUID = Utils.fromBytes(value);
			}
		}

		public byte[] guid
		{
			get
			{
				return Utils.toBytes(GUID);
			}

			set
			{
				GUID = Utils.fromBytes(value);
			}
		}


		public DateTime LocalCreatedAt
		{
			get
			{
				return la;
			}

			set
			{
				la = value;
			}
		}


		public string LocalCreatedBy
		{
			get
			{
				return lc;
			}

			set
			{
				lc = value;
			}
		}


		public DateTime ClashDetectionAt
		{
			get
			{
				return cd;
			}

			set
			{
				cd = value;
			}
		}


		public string ClashDetectionBy
		{
			get
			{
				return cb;
			}

			set
			{
				cb = value;
			}
		}


		public DateTime SyncITAt
		{
			get
			{
				return sa;
			}

			set
			{
				sa = value;
			}
		}


		public string SyncITBy
		{
			get
			{
				return sb;
			}

			set
			{
				sb = value;
			}
		}

		/// <summary>
		/// Serialize calls this first, on its by-value copy; the body is empty, so anything added
		/// here would change only that copy.
		/// </summary>
		public void BeforeSerialize()
		{
		}

		/// <summary>
		/// Stamps the current UTC time and the value of vim.UserInfo.CurrentUserEMail; calling this
		/// on a copy, such as a value taken from a list, leaves the original unchanged.
		/// </summary>
		public void FillLocalCreated()
		{
			LocalCreatedAt = DateTime.UtcNow;
			LocalCreatedBy = vim.UserInfo.CurrentUserEMail;
		}

		/// <summary>
		/// Unlike the other Fill methods, the time comes from the caller, so it keeps whatever
		/// DateTimeKind the caller passed; only its ticks are serialized.
		/// </summary>
		public void FillClashDetect(DateTime dateTime)
		{
			ClashDetectionAt = dateTime;
			ClashDetectionBy = vim.UserInfo.CurrentUserEMail;
		}

		/// <summary>
		/// Same pattern as FillLocalCreated, for the sync step.
		/// </summary>
		public void FillSyncIT()
		{
			SyncITAt = DateTime.UtcNow;
			SyncITBy = vim.UserInfo.CurrentUserEMail;
		}

		public byte[] Customization_guid
		{
			get
			{
				return Utils.toBytes(Customization_GUID);
			}

			set
			{
				Customization_GUID = Utils.fromBytes(value);
			}
		}


		public byte[] CustomizationState_guid
		{
			get
			{
				return Utils.toBytes(CustomizationState_GUID);
			}

			set
			{
				CustomizationState_GUID = Utils.fromBytes(value);
			}
		}


		public byte[] CustomizationSelectionState_guid
		{
			get
			{
				return Utils.toBytes(CustomizationSelectionState_GUID);
			}

			set
			{
				CustomizationSelectionState_GUID = Utils.fromBytes(value);
			}
		}


		public byte[] CustomizationRuleState_guid
		{
			get
			{
				return Utils.toBytes(CustomizationRuleState_GUID);
			}

			set
			{
				CustomizationRuleState_GUID = Utils.fromBytes(value);
			}
		}


		public byte[] Result_guid
		{
			get
			{
				return Utils.toBytes(Result_GUID);
			}

			set
			{
				Result_GUID = Utils.fromBytes(value);
			}
		}


		public byte[] ResultState_guid
		{
			get
			{
				return Utils.toBytes(ResultState_GUID);
			}

			set
			{
				ResultState_GUID = Utils.fromBytes(value);
			}
		}


		public byte[] Result3dState_guid
		{
			get
			{
				return Utils.toBytes(Result3dState_GUID);
			}

			set
			{
				Result3dState_GUID = Utils.fromBytes(value);
			}
		}


		public byte[] ResultSelectionState_guid
		{
			get
			{
				return Utils.toBytes(ResultSelectionState_GUID);
			}

			set
			{
				ResultSelectionState_GUID = Utils.fromBytes(value);
			}
		}


		public byte[] ResultRuleState_guid
		{
			get
			{
				return Utils.toBytes(ResultRuleState_GUID);
			}

			set
			{
				ResultRuleState_GUID = Utils.fromBytes(value);
			}
		}

		/// <summary>
		/// Serialize writes only ticks, and the reads build each DateTime from ticks alone, which
		/// gives Kind Unspecified; this rebuilds cr, la, cd and sa with the same ticks and Kind
		/// Utc.
		/// </summary>
		public void AfterDeserialize()
		{
			cr = new DateTime(cr.Ticks, DateTimeKind.Utc);
			la = new DateTime(la.Ticks, DateTimeKind.Utc);
			cd = new DateTime(cd.Ticks, DateTimeKind.Utc);
			sa = new DateTime(sa.Ticks, DateTimeKind.Utc);
		}


		/// <summary>
		/// Starts from a default struct (empty Guids, null strings, zero dates) and reads until the
		/// stream ends, so the rest of the stream must hold just this message.
		/// </summary>
		public static Clashes.SClashesTestRevision Deserialize(Stream stream)
		{
			SClashesTestRevision instance = new SClashesTestRevision();
			Deserialize(stream, ref instance);
			return instance;
		}
		
		/// <summary>
		/// Expects a varint length before the message bytes, so several messages can follow one
		/// another in a single stream.
		/// </summary>
		public static Clashes.SClashesTestRevision DeserializeLengthDelimited(Stream stream)
		{
			SClashesTestRevision instance = new SClashesTestRevision();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		
		/// <summary>
		/// Reads exactly length bytes from the current position; the stream must support Position.
		/// </summary>
		public static Clashes.SClashesTestRevision DeserializeLength(Stream stream, int length)
		{
			SClashesTestRevision instance = new SClashesTestRevision();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		
		public static Clashes.SClashesTestRevision Deserialize(byte[] buffer)
		{
			SClashesTestRevision instance = new SClashesTestRevision();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		
		/// <summary>
		/// Merges into an existing instance: fields present in buffer overwrite, fields absent keep
		/// their values, and the result is written back through ref and also returned as a copy.
		/// </summary>
		public static Clashes.SClashesTestRevision Deserialize(byte[] buffer, ref Clashes.SClashesTestRevision instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		
		/// <summary>
		/// End of stream is the only normal exit, so any trailing bytes after this message would be
		/// parsed as more fields.
		/// </summary>
		public static Clashes.SClashesTestRevision Deserialize(Stream stream, ref Clashes.SClashesTestRevision instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// A protobuf key is (field << 3) | wire type, so for fields 1 to 15 it fits in one
				// byte and can be matched directly. For example, 10 is field 1 with wire type 2
				// (length-delimited), 24 is field 3 with wire type 0 (varint), and 122 is field 15
				// with wire type 2.
				switch (keyByte)
				{
					case 10:
						instance.Test_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 18:
						instance.guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 24:
						// Number is written as (ulong) of the int, so -1 goes out as
						// 0xFFFFFFFFFFFFFFFF and this cast restores -1 in an unchecked context.
						instance.Number = (Int32)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.IsRemoved = ProtocolParser.ReadBool(stream);
						continue;
					case 42:
						instance.Autor = ProtocolParser.ReadString(stream);
						continue;
					case 48:
						// Read as Kind Unspecified here; AfterDeserialize later tags it UTC
						// without changing the ticks.
						instance.Created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 58:
						instance.Customization_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 66:
						instance.CustomizationState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 74:
						instance.CustomizationSelectionState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 82:
						instance.CustomizationRuleState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 90:
						instance.Result_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 98:
						instance.ResultState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 106:
						instance.Result3dState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 114:
						instance.ResultSelectionState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 122:
						instance.ResultRuleState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					default:
					{
						// A byte not matched above begins a multi-byte or unknown key; ReadKey
						// combines it with the following bytes to get the field number and wire
						// type, which is how fields 16 to 22 arrive.
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								// After the unknown field is skipped by its wire type, the two
								// breaks leave both switches and the loop reads the next key, so
								// extra fields do not stop the read.
								ProtocolParser.SkipKey(stream, key);
								break;
							// Field number 0 is never valid in protobuf, so it signals a corrupt
							// or misaligned stream.
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							// Inner case numbers are field numbers, not key bytes: field 18 here
							// is LocalCreatedBy, while key byte 18 above is field 2. Each case
							// checks the wire type before reading a value.
							case 16:
								if(key.WireType != Wire.LengthDelimited)
									break;
								Clashes.SClashesTestStat.DeserializeLengthDelimited(stream, ref instance.Stat);
								continue;
							case 17:
								if(key.WireType != Wire.Varint)
									break;
								instance.LocalCreatedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 18:
								if(key.WireType != Wire.LengthDelimited)
									break;
								instance.LocalCreatedBy = ProtocolParser.ReadString(stream);
								continue;
							case 19:
								if(key.WireType != Wire.Varint)
									break;
								instance.ClashDetectionAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 20:
								if(key.WireType != Wire.LengthDelimited)
									break;
								instance.ClashDetectionBy = ProtocolParser.ReadString(stream);
								continue;
							case 21:
								if(key.WireType != Wire.Varint)
									break;
								instance.SyncITAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 22:
								if(key.WireType != Wire.LengthDelimited)
									break;
								instance.SyncITBy = ProtocolParser.ReadString(stream);
								continue;
						}
						break;
					}
				}
			}
			
		// Runs once, after the loop, so the UTC tagging applies to the final values of all fields
		// read.
		instance.AfterDeserialize();
			return instance;
		}
		
		public static Clashes.SClashesTestRevision DeserializeLengthDelimited(Stream stream, ref Clashes.SClashesTestRevision instance)
		{
			// The prefix is read as a uint32 varint and cast to int; DeserializeLength then bounds
			// the read by it.
			long length = ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)length, ref instance);
		}
		
		public static Clashes.SClashesTestRevision DeserializeLength(Stream stream, int length, ref Clashes.SClashesTestRevision instance)
		{
			// For example, at Position 100 with length 40, fields are read while Position is below
			// 140.
			long endPosition = stream.Position + length;
			while (stream.Position < endPosition)
			{
				int keyByte = stream.ReadByte();
				// Inside a length-bounded message, running out of bytes before endPosition is an
				// error, not a normal end.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Test_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 18:
						instance.guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 24:
						instance.Number = (Int32)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.IsRemoved = ProtocolParser.ReadBool(stream);
						continue;
					case 42:
						instance.Autor = ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.Created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 58:
						instance.Customization_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 66:
						instance.CustomizationState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 74:
						instance.CustomizationSelectionState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 82:
						instance.CustomizationRuleState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 90:
						instance.Result_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 98:
						instance.ResultState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 106:
						instance.Result3dState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 114:
						instance.ResultSelectionState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 122:
						instance.ResultRuleState_guid = ProtocolParser.ReadBytes(stream);
						continue;
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if(key.WireType != Wire.LengthDelimited)
									break;
								Clashes.SClashesTestStat.DeserializeLengthDelimited(stream, ref instance.Stat);
								continue;
							case 17:
								if(key.WireType != Wire.Varint)
									break;
								instance.LocalCreatedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 18:
								if(key.WireType != Wire.LengthDelimited)
									break;
								instance.LocalCreatedBy = ProtocolParser.ReadString(stream);
								continue;
							case 19:
								if(key.WireType != Wire.Varint)
									break;
								instance.ClashDetectionAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 20:
								if(key.WireType != Wire.LengthDelimited)
									break;
								instance.ClashDetectionBy = ProtocolParser.ReadString(stream);
								continue;
							case 21:
								if(key.WireType != Wire.Varint)
									break;
								instance.SyncITAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 22:
								if(key.WireType != Wire.LengthDelimited)
									break;
								instance.SyncITBy = ProtocolParser.ReadString(stream);
								continue;
						}
						break;
					}
				}
			}
			
			// If the last value ran past the bound, say ending at 143 with endPosition 140, the
			// prefix and contents disagree and the read fails.
			if (stream.Position != endPosition)
				throw new InvalidOperationException("Read past max limit");

	instance.AfterDeserialize();
			return instance;
		}

		/// <summary>
		/// Writes fields in ascending number. Number, IsRemoved, Stat and the four timestamps are
		/// always written; byte and string fields are written only when their value is non-null.
		/// </summary>
		public static void Serialize(Stream stream, SClashesTestRevision instance)
		{
	instance.BeforeSerialize();
			
			if(instance.Test_guid != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, instance.Test_guid);
			}
			
			if(instance.guid != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, instance.guid);
			}
			
			// There is no presence check here, so zero and false are written too; key 24 is field
			// 3 varint and key 32 is field 4 varint.
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Number);
			
			stream.WriteByte(32);
			ProtocolParser.WriteBool(stream, instance.IsRemoved);
			
			// Strings go out as UTF-8 bytes with a length prefix, which ReadString reads back.
			if(instance.Autor != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Autor));
			}
			
			// Only Ticks is stored, so the DateTimeKind is dropped; a Local value keeps its local
			// tick count.
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Created.Ticks);
			
			if(instance.Customization_guid != null)
			{
				stream.WriteByte(58);
				ProtocolParser.WriteBytes(stream, instance.Customization_guid);
			}
			
			if(instance.CustomizationState_guid != null)
			{
				stream.WriteByte(66);
				ProtocolParser.WriteBytes(stream, instance.CustomizationState_guid);
			}
			
			if(instance.CustomizationSelectionState_guid != null)
			{
				stream.WriteByte(74);
				ProtocolParser.WriteBytes(stream, instance.CustomizationSelectionState_guid);
			}
			
			if(instance.CustomizationRuleState_guid != null)
			{
				stream.WriteByte(82);
				ProtocolParser.WriteBytes(stream, instance.CustomizationRuleState_guid);
			}
			
			if(instance.Result_guid != null)
			{
				stream.WriteByte(90);
				ProtocolParser.WriteBytes(stream, instance.Result_guid);
			}
			
			if(instance.ResultState_guid != null)
			{
				stream.WriteByte(98);
				ProtocolParser.WriteBytes(stream, instance.ResultState_guid);
			}
			
			if(instance.Result3dState_guid != null)
			{
				stream.WriteByte(106);
				ProtocolParser.WriteBytes(stream, instance.Result3dState_guid);
			}
			
			if(instance.ResultSelectionState_guid != null)
			{
				stream.WriteByte(114);
				ProtocolParser.WriteBytes(stream, instance.ResultSelectionState_guid);
			}
			
			if(instance.ResultRuleState_guid != null)
			{
				stream.WriteByte(122);
				ProtocolParser.WriteBytes(stream, instance.ResultRuleState_guid);
			}
			
			// Field 16 needs a two-byte key: (16 << 3) | 2 = 130, which as a varint is 0x82 0x01,
			// written here as 130, 1.
			stream.Write(new byte[]{130, 1}, 0, 2); //Stat field 16
			// The nested message is serialized into a temporary buffer first because its length
			// must come before its bytes.
			using (var msStat = new MemoryStream())
			{
				Clashes.SClashesTestStat.Serialize(msStat, instance.Stat);
				var data = msStat.ToArray();
				
				var __i = (uint)data.Length;
				ProtocolParser.WriteUInt32(stream, __i);
				stream.Write(data, 0, data.Length);
			}
			
			// (17 << 3) | 0 = 136 gives the bytes 136, 1; fields 18 to 22 follow the same rule,
			// alternating varint ticks and length-delimited UTF-8 strings.
			stream.Write(new byte[]{136, 1}, 0, 2); //LocalCreatedAt field 17
			ProtocolParser.WriteUInt64(stream, (ulong)instance.LocalCreatedAt.Ticks);
			
			if(instance.LocalCreatedBy != null)
			{
				stream.Write(new byte[]{146, 1}, 0, 2); //LocalCreatedBy field 18
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.LocalCreatedBy));
			}
			
			stream.Write(new byte[]{152, 1}, 0, 2); //ClashDetectionAt field 19
			ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashDetectionAt.Ticks);
			
			if(instance.ClashDetectionBy != null)
			{
				stream.Write(new byte[]{162, 1}, 0, 2); //ClashDetectionBy field 20
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ClashDetectionBy));
			}
			
			stream.Write(new byte[]{168, 1}, 0, 2); //SyncITAt field 21
			ProtocolParser.WriteUInt64(stream, (ulong)instance.SyncITAt.Ticks);
			
			if(instance.SyncITBy != null)
			{
				stream.Write(new byte[]{178, 1}, 0, 2); //SyncITBy field 22
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.SyncITBy));
			}
		}
		
		/// <summary>
		/// Serializes into a new MemoryStream and returns its contents without a length prefix, so
		/// the bytes match Deserialize(byte[]), not DeserializeLengthDelimited.
		/// </summary>
		public static byte[] SerializeToBytes(Clashes.SClashesTestRevision instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
