/*
 * Encodes and decodes an automation rule, the outermost message among these types. A rule holds a
 * title string, a repeated list of conditions and one action. The conditions and the action are
 * nested length-delimited messages, so decoding a rule drives the condition and action decoders,
 * which in turn decode search-set references and create-issue data. Each entry point passes a
 * struct by ref to one of three loops that stop at end of stream, at a varint length prefix or at
 * a length the caller gives. Serialize writes the title, the conditions and the action in field
 * order.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
namespace Evvirel.Clashes
{
	public struct SAdvancedAutomationRule
	{
		/// <summary>
		/// Title is backed by a private field hidden from the debugger.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string title;
		public string Title { get { return title; } set { title = value; } }

		/// <summary>
		/// A public field. A new struct holds null here until a Deserialize call sets an empty
		/// list. Decoding appends, so reusing a rule adds to the earlier conditions.
		/// </summary>
		public List<SAdvancedAutomationCondition> Conditions;
		/// <summary>
		/// A field rather than a property so it can be passed by ref to
		/// SAdvancedAutomationAction.DeserializeLengthDelimited; C# does not allow passing
		/// properties by ref. A default action has a null CreateIssue.
		/// </summary>
		public SAdvancedAutomationAction Action;
		public static SAdvancedAutomationRule Deserialize(Stream stream)
		{
			var instance = new SAdvancedAutomationRule();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SAdvancedAutomationRule DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SAdvancedAutomationRule();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SAdvancedAutomationRule DeserializeLength(Stream stream, int length)
		{
			var instance = new SAdvancedAutomationRule();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		public static SAdvancedAutomationRule Deserialize(byte[] buffer)
		{
			var instance = new SAdvancedAutomationRule();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SAdvancedAutomationRule Deserialize(byte[] buffer, ref SAdvancedAutomationRule instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads until end of stream, so the stream must end where the rule ends.
		/// </summary>
		public static SAdvancedAutomationRule Deserialize(Stream stream, ref SAdvancedAutomationRule instance)
		{
			if (instance.Conditions == null)
				instance.Conditions = new List<SAdvancedAutomationCondition>();
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch(keyByte)
				{
					// Key 10 is field 1, the title string. If the key appears twice, the last
					// value is kept.
					case 10:
					{instance.Title = ProtocolParser.ReadString(stream);
					break;}
					// Key 18 is field 2. Each occurrence decodes one condition from its own length
					// prefix and appends it.
					case 18:
					{instance.Conditions.Add(SAdvancedAutomationCondition.DeserializeLengthDelimited(stream));
					break;}
					// Key 26 is field 3. The action is decoded into the existing field in place,
					// so a second occurrence merges into the first and reuses its CreateIssue
					// object when one is set.
					case 26:
					{SAdvancedAutomationAction.DeserializeLengthDelimited(stream, ref instance.Action);
					break;}
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
					}
				}
			}
			return instance;
		}

		public static SAdvancedAutomationRule DeserializeLengthDelimited(Stream stream, ref SAdvancedAutomationRule instance)
		{
			if (instance.Conditions == null)
				instance.Conditions = new List<SAdvancedAutomationCondition>();
			// The limit is the length prefix plus the position after it; nested reads must end
			// exactly there.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Reaching end of stream before the limit throws instead of returning a partial
				// rule.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch(keyByte)
				{
					case 10:
					{instance.Title = ProtocolParser.ReadString(stream);
					break;}
					case 18:
					{instance.Conditions.Add(SAdvancedAutomationCondition.DeserializeLengthDelimited(stream));
					break;}
					case 26:
					{SAdvancedAutomationAction.DeserializeLengthDelimited(stream, ref instance.Action);
					break;}
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
					}
				}
			}
			return instance;
		}

		public static SAdvancedAutomationRule DeserializeLength(Stream stream, int length, ref SAdvancedAutomationRule instance)
		{
			if (instance.Conditions == null)
				instance.Conditions = new List<SAdvancedAutomationCondition>();
			// Uses a length the caller gives in place of a prefix.
			long limit = stream.Position + length;
			while(true)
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
				switch(keyByte)
				{
					case 10:
					{instance.Title = ProtocolParser.ReadString(stream);
					break;}
					case 18:
					{instance.Conditions.Add(SAdvancedAutomationCondition.DeserializeLengthDelimited(stream));
					break;}
					case 26:
					{SAdvancedAutomationAction.DeserializeLengthDelimited(stream, ref instance.Action);
					break;}
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
					}
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SAdvancedAutomationRule instance)
		{
			// A null title is left out entirely, so decoding leaves Title null.
			if(instance.Title != null)
			{
				stream.WriteByte((byte)10);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Title));
			}
			if(instance.Conditions != null)
			{
				foreach(var instanceElement in instance.Conditions)
				{
					// Each condition is buffered to learn its length, then written as key 18, the
					// length varint and the bytes.
					stream.WriteByte((byte)18);
					using (var msConditions = new MemoryStream())
					{
						SAdvancedAutomationCondition.Serialize(msConditions, instanceElement);
						uint lengthConditions = (uint)msConditions.Length;
						ProtocolParser.WriteUInt32(stream, lengthConditions);
						stream.Write(msConditions.GetBuffer(), 0, (int)lengthConditions);
					}
				}
			}
			// The action is written unconditionally. A default action with a null CreateIssue
			// serializes to nothing, so the rule ends with the two bytes 26 and 0, and decoding
			// gives back an action whose CreateIssue is null.
			stream.WriteByte((byte)26);
			using (var msAction = new MemoryStream())
			{
				SAdvancedAutomationAction.Serialize(msAction, instance.Action);
				uint lengthAction = (uint)msAction.Length;
				ProtocolParser.WriteUInt32(stream, lengthAction);
				stream.Write(msAction.GetBuffer(), 0, (int)lengthAction);
			}
		}

		/// <summary>
		/// ToArray copies only the written bytes into a new array.
		/// </summary>
		public static byte[] SerializeToBytes(SAdvancedAutomationRule instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
