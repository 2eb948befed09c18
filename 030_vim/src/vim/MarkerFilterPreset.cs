/*
 * Stores a saved marker filter: a name, a sharing level, a list of filter rules and optional
 * sorting. It converts that filter to and from a protocol-buffer binary form and a JSON form whose
 * rules and sorting travel as Base64 protobuf strings. Each message type has three readers: one
 * reads to end of stream, one reads a varint length prefix first, and one takes the length from
 * the caller. Each unknown field is skipped rather than rejected. The Guid value and its string
 * form are kept in step by running BeforeSerialize before every write and AfterDeserialize after
 * every read.
 */
using SilentOrbit.ProtocolBuffers;
using LitJson;
using amazon.lib;
using System.Collections.Generic;
using System.IO;

namespace vim
{
	public class MarkerFilterPreset
	{
		public static readonly System.Guid AllIssuesGUID = new System.Guid("5C60F693-BEF5-E011-A485-80EE7300C695");
		public static readonly System.Guid CurrentIssuesGUID = new System.Guid("5C60F693-BEF5-E011-A485-80EE7300C696");

		/// <summary>
		/// Parsed form of the identifier; the string `guid` is the one written to the wire and to
		/// JSON, and update_guid/update_GUID copy between the two.
		/// </summary>
		public System.Guid GUID = new System.Guid();

		/// <summary>
		/// Raw identifier text as read from the wire or JSON; it may hold text that is not a valid
		/// Guid, in which case GUID becomes Guid.Empty.
		/// </summary>
		public string guid { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// Personal is the zero value, so it is also what an instance holds when a message carries
		/// no Share field.
		/// </summary>
		public ShareEnum Share { get; set; } = ShareEnum.Personal;

		/// <summary>
		/// The deserializers and constructors set this to a list, but a caller can still assign
		/// null, which is why notNullRules exists and why Serialize and the copy constructor test
		/// for null.
		/// </summary>
		public List<Rule> Rules { get; set; }

		/// <summary>
		/// The rules, an empty list when there are none.
		/// </summary>
		public List<Rule> notNullRules() => Rules ?? new List<Rule>();

		public SortingPreset Sorting { get; set; }

		/// <summary>
		/// Each member is a distinct power of two, so several can be OR-ed into one value, for
		/// example Name | Rules == 5.
		/// </summary>
		[global::System.Flags()]
		public enum Field
		{
			None = 0,
			Name = 1,
			Share = 2,
			Rules = 4,
			Sorting = 8
		}

		public enum ShareEnum
		{
			Personal = 0,
			Everyone = 1
		}

		/// <summary>
		/// Reads fields until the stream reports end of data, so the stream must hold exactly one
		/// message and nothing after it.
		/// </summary>
		public static MarkerFilterPreset Deserialize(Stream stream)
		{
			MarkerFilterPreset instance = new MarkerFilterPreset();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Reads a varint byte count first and stops at that boundary, which lets several messages
		/// sit one after another in a stream.
		/// </summary>
		public static MarkerFilterPreset DeserializeLengthDelimited(Stream stream)
		{
			MarkerFilterPreset instance = new MarkerFilterPreset();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Like DeserializeLengthDelimited, but the caller supplies the byte count instead of it
		/// being read from the stream.
		/// </summary>
		public static MarkerFilterPreset DeserializeLength(Stream stream, int length)
		{
			MarkerFilterPreset instance = new MarkerFilterPreset();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MarkerFilterPreset Deserialize(byte[] buffer)
		{
			MarkerFilterPreset instance = new MarkerFilterPreset();
			using(MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MarkerFilterPreset Deserialize(byte[] buffer, MarkerFilterPreset instance)
		{
			using(MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills an existing instance. Scalar fields are overwritten, Rules are appended to
		/// whatever the list already holds, and Sorting is merged into an existing object, so
		/// reusing an instance merges rather than replaces.
		/// </summary>
		public static MarkerFilterPreset Deserialize(Stream stream, MarkerFilterPreset instance)
		{
			// Share is reset because a message may omit field 3; without the reset a reused
			// instance would keep its old sharing level.
			instance.Share = ShareEnum.Personal;
			if(instance.Rules == null)
				instance.Rules = new List<Rule>();
			while(true)
			{
				// Each known field key fits in one byte: the byte is (field number << 3) | wire
				// type.
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				switch(keyByte)
				{
					// 10 = (1 << 3) | 2, i.e. field 1 with wire type 2, a length-prefixed UTF-8
					// string.
					case 10:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						// 24 = (3 << 3) | 0, a varint; the number is cast straight to ShareEnum
						// without range checking.
						instance.Share = (ShareEnum) ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						// 34 is field 4, length-prefixed; each occurrence carries one Rule, so
						// repeated keys build up the list in stream order.
						instance.Rules.Add(Rule.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						// A second field-5 entry merges into the sorting already read instead of
						// replacing it.
						if(instance.Sorting == null)
							instance.Sorting = SortingPreset.DeserializeLengthDelimited(stream);
						else
							SortingPreset.DeserializeLengthDelimited(stream, instance.Sorting);
						continue;
					default:
						// Any other first byte is handed to ReadKey, which may read further varint
						// bytes for larger field numbers before SkipKey consumes the value
						// according to its wire type.
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch(key.Field)
						{
							// Field number 0 is not valid in protocol buffers, so reaching it
							// means the stream is out of step.
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			// Parses the string `guid` into GUID, which is the only step that fills GUID on read.
			instance.AfterDeserialize();
			return instance;
		}

		public static MarkerFilterPreset DeserializeLengthDelimited(Stream stream, MarkerFilterPreset instance)
		{
			instance.Share = ShareEnum.Personal;
			if(instance.Rules == null)
				instance.Rules = new List<Rule>();
			// The limit is an absolute position: a prefix of 5 read when Position becomes 10 gives
			// limit 15, and reading stops once Position reaches 15.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				// Landing exactly on the limit ends the message; passing it means a field's value
				// ran over the declared length, which throws.
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Inside a bounded message, running out of data before the limit is an error,
				// unlike the unbounded reader, which treats end of stream as the end of the
				// message.
				if(keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.Share = (ShareEnum) ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Rules.Add(Rule.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						if(instance.Sorting == null)
							instance.Sorting = SortingPreset.DeserializeLengthDelimited(stream);
						else
							SortingPreset.DeserializeLengthDelimited(stream, instance.Sorting);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			instance.AfterDeserialize();
			return instance;
		}

		public static MarkerFilterPreset DeserializeLength(Stream stream, int length, MarkerFilterPreset instance)
		{
			instance.Share = ShareEnum.Personal;
			if(instance.Rules == null)
				instance.Rules = new List<Rule>();
			// The stream must support Position, since the boundary is measured against it.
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
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.Share = (ShareEnum) ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Rules.Add(Rule.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						if(instance.Sorting == null)
							instance.Sorting = SortingPreset.DeserializeLengthDelimited(stream);
						else
							SortingPreset.DeserializeLengthDelimited(stream, instance.Sorting);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			instance.AfterDeserialize();
			return instance;
		}

		public static void Serialize(Stream stream, MarkerFilterPreset instance)
		{
			// Copies GUID into `guid` first, so serializing can change the instance's `guid`
			// string.
			instance.BeforeSerialize();

			if(instance.guid != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.guid));
			}

			if(instance.Name != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Name));
			}

			// Share is written even when it is Personal, so the output holds field 3 in every
			// case.
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong) instance.Share);
			if(instance.Rules != null)
			{
				foreach(var rule in instance.Rules)
				{
					stream.WriteByte(34);
					// Each rule is first written to a scratch stream because the length prefix
					// must precede the rule's bytes and is only known afterwards.
					using(var ms0 = new MemoryStream())
					{
						Rule.Serialize(ms0, rule);
						uint n0 = (uint) ms0.Length;
						ProtocolParser.WriteUInt32(stream, n0);
						// GetBuffer returns the internal array, which may be larger than the data,
						// so only n0 bytes are copied.
						stream.Write(ms0.GetBuffer(), 0, (int) n0);
					}
				}
			}

			var t1 = instance.Sorting;
			if(t1 != null)
			{
				stream.WriteByte(42);
				using(var ms1 = new MemoryStream())
				{
					SortingPreset.Serialize(ms1, t1);
					uint n1 = (uint) ms1.Length;
					ProtocolParser.WriteUInt32(stream, n1);
					stream.Write(ms1.GetBuffer(), 0, (int)n1);
				}
			}
		}

		/// <summary>
		/// Returns the bytes without any outer length prefix, matching what Deserialize(byte[])
		/// expects.
		/// </summary>
		public static byte[] SerializeToBytes(MarkerFilterPreset instance)
		{
			using(MemoryStream ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		public void update_guid()
		{
			// When GUID is empty the string is left as it was, so a `guid` that failed to parse
			// survives a later write unchanged.
			if(GUID != System.Guid.Empty)
				guid = GUID.ToString();
		}

		public void update_GUID()
		{
			// Null or empty text maps to Guid.Empty without trying to parse it.
			if(string.IsNullOrEmpty(guid))
			{
				GUID = System.Guid.Empty;
				return;
			}

			try
			{
				// The Guid constructor throws on malformed text; the catch turns every such
				// failure into Guid.Empty.
				GUID = new System.Guid(guid);
			}
			catch
			{
				GUID = System.Guid.Empty;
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

		/// <summary>
		/// Compares two rule lists without regard to order. After the counts match, each rule in
		/// the first list is paired with the first rule in the second list that has the same
		/// RuleType.
		/// </summary>
		public static bool IsEquals(List<Rule> rules0, List<Rule> rules1)
		{
			if(rules0 == rules1) return true;
			if((rules0 == null) || (rules1 == null)) return false;
			if(rules0.Count != rules1.Count) return false;
			foreach(Rule rule0 in rules0)
			{
				// When no rule in the second list has that RuleType, Find returns null and
				// Rule.IsEquals then returns false.
				var rule1 = rules1.Find(r => rule0.RuleType == r.RuleType);
				if(!Rule.IsEquals(rule0, rule1))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Two non-null presets match when both sort options agree on Type and IsAscending and
		/// UnreadFirst is the same; two nulls also match.
		/// </summary>
		public static bool IsEquals(SortingPreset sorting0, SortingPreset sorting1)
		{
			if(sorting0 == sorting1) return true;
			if((sorting0 == null) || (sorting1 == null)) return false;
			if(sorting0.Primary.Type != sorting1.Primary.Type) return false;
			if(sorting0.Primary.IsAscending != sorting1.Primary.IsAscending) return false;
			if(sorting0.Secondary.Type != sorting1.Secondary.Type) return false;
			if(sorting0.Secondary.IsAscending != sorting1.Secondary.IsAscending) return false;
			if(sorting0.UnreadFirst != sorting1.UnreadFirst) return false;
			return true;
		}

		/// <summary>
		/// Updates both forms of the identifier, so the new value is in `guid` before the next
		/// serialization.
		/// </summary>
		public void AssignNewGuid()
		{
			GUID = System.Guid.NewGuid();
			update_guid();
		}

		/// <summary>
		/// Makes a deep copy: each Rule is cloned, and Sorting is copied through New, so editing
		/// the copy leaves the source untouched. A null source Rules becomes an empty list.
		/// </summary>
		public MarkerFilterPreset(MarkerFilterPreset other)
		{
			GUID = other.GUID;
			guid = other.guid;
			Name = other.Name;
			Share = other.Share;
			if(other.Rules != null)
			{
				Rules = new List<Rule>(other.Rules.Count);
				foreach(Rule otherRule in other.Rules)
				{
					Rules.Add(new Rule(otherRule));
				}
			}
			else
			{
				Rules = new List<Rule>();
			}
			Sorting = SortingPreset.New(other.Sorting);
		}

		/// <summary>
		/// Builds a new preset with a fresh identifier in both GUID and `guid`.
		/// </summary>
		public MarkerFilterPreset(string Name, ShareEnum Share, List<Rule> Rules, SortingPreset Sorting = null)
		{
			GUID = System.Guid.NewGuid();
			update_guid();
			this.Name = Name;
			this.Share = Share;
			// Copies the list itself, but the Rule objects are shared with the caller; a null
			// Rules argument makes the List constructor throw ArgumentNullException.
			this.Rules = new List<Rule>(Rules);
			this.Sorting = Sorting;
		}

		/// <summary>
		/// Leaves every member at its default (Rules null, Sorting null) for the deserializers and
		/// FromJson to fill.
		/// </summary>
		internal MarkerFilterPreset()
		{
		}

		#region ToJson

		/// <summary>
		/// Writes one JSON object. Rules are wrapped in a MarkerFilterPresetRules message,
		/// serialized to protobuf bytes and stored as Base64 text under "filters"; sorting is
		/// stored the same way under "sorting".
		/// </summary>
		public void ToJson(JsonWriter w)
		{
			BeforeSerialize();

			w.WriteObjectStart();
			w.WritePropertyName("uuid");
			w.Write(guid);

			// With no Name, the object holds only "uuid", and title, visibility, filters and
			// sorting are all left out.
			if(Name != null)
			{
				w.WritePropertyName("title");
				w.Write(Name);
				w.WritePropertyName("visibility");
				// Visibility is written as 1 for Everyone and 0 for any other ShareEnum value.
				w.Write(((Share == ShareEnum.Everyone) ? 1 : 0));
				var preset = new MarkerFilterPresetRules() { Rules = Rules };
				w.WritePropertyName("filters");
				w.Write(System.Convert.ToBase64String(MarkerFilterPresetRules.SerializeToBytes(preset)));

				if(Sorting != null)
				{
					w.WritePropertyName("sorting");
					w.Write(System.Convert.ToBase64String(SortingPreset.SerializeToBytes(Sorting)));
				}
			}
			w.WriteObjectEnd();
		}

		static public void ListToJson(List<MarkerFilterPreset> list, JsonWriter w)
		{
			w.WriteArrayStart();
			// Null entries in the list are skipped, so the array can be shorter than the list.
			foreach(var preset in list)
				preset?.ToJson(w);
			w.WriteArrayEnd();
		}

		/// <summary>
		/// Builds the whole array in a fresh writer and returns its text.
		/// </summary>
		static public string ListToJson(List<MarkerFilterPreset> list)
		{
			var w = new JsonWriter();
			ListToJson(list, w);
			return w.ToString();
		}
		#endregion

		#region FromJson

		/// <summary>
		/// Reverses ToJson. Each JSON key is optional; "filters" or "sorting" text that fails to
		/// decode is logged and ignored, so one bad field does not stop the preset from loading.
		/// </summary>
		public static MarkerFilterPreset FromJson(JsonData json)
		{
			var preset = new MarkerFilterPreset();

			if(json.TryGetValue("uuid", out string guid))
				preset.guid = guid;

			// Called even when "uuid" is missing, which leaves GUID as Guid.Empty.
			preset.update_GUID();

			if(json.TryGetValue("title", out string name))
				preset.Name = name;

			// Only 1 maps to Everyone; 0 or any other number gives Personal.
			if(json.TryGetValue("visibility", out int share))
				preset.Share = ((share == 1) ? ShareEnum.Everyone : ShareEnum.Personal);

			if(json.TryGetValue("filters", out string filters) && !string.IsNullOrEmpty(filters))
			{
				try
				{
					// The Base64 text is decoded into a MarkerFilterPresetRules message, whose
					// Rules list is taken over directly.
					var serializeRules = MarkerFilterPresetRules.Deserialize(System.Convert.FromBase64String(filters));
					preset.Rules = serializeRules.Rules;
				}
				catch(System.Exception e)
				{
					Log.Write("Error parsing MarkerFilterPreset.Rules : {0}", e.Message);
				}
			}
			// Covers a missing, empty or unreadable "filters" value, so Rules is never null after
			// FromJson.
			if(preset.Rules == null)
			{
				preset.Rules = new List<Rule>();
			}

			if(json.TryGetValue("sorting", out string sorting) && !string.IsNullOrEmpty(sorting))
			{
				try
				{
					// On failure Sorting stays null, the same result as when "sorting" is absent.
					preset.Sorting = SortingPreset.Deserialize(System.Convert.FromBase64String(sorting));
				}
				catch(System.Exception e)
				{
					Log.Write("Error parsing MarkerFilterPreset.Sorting : {0}", e.Message);
				}
			}

			return preset;
		}

		/// <summary>
		/// Accepts an array whose items are either plain preset objects or wrapper objects carrying
		/// "result" and "data". Returns null when the input is not an array, or when any item
		/// throws, rather than a partial list.
		/// </summary>
		public static List<MarkerFilterPreset> ListFromJson(JsonData json)
		{
			// Catch JSON array [...]
			if(!json.IsArray)
				return null;

			try
			{
				int count = json.Count;
				var list = new List<MarkerFilterPreset>(count);
				for(int i = 0; i < count; ++i)
				{
					var jsonPreset = json[i];

					// Catch JSON object { "result", "data" }
					if(jsonPreset.IsObject && jsonPreset.TryGetValue("data", out var data))
					{
						// A wrapper with no "result" key is dropped, like one whose result is
						// non-zero.
						if(jsonPreset.TryGetValue("result", out int result))
						{
							// Skip failed datas
							if(result == 0)
								list.Add(FromJson(data));
						}
					}
					else
						list.Add(FromJson(jsonPreset));
				}
				return list;
			}
			catch(System.Exception e)
			{
				Log.Write("Error parsing MarkerFilterPresets : {0}", e.Message);
				return null;
			}
		}
		#endregion

		/// <summary>
		/// One filter condition: a numeric rule kind, a numeric filter set and a list of string
		/// items, with the same three-reader and writer pattern as the outer class.
		/// </summary>
		public class Rule
		{
			public int RuleType { get; set; }

			public int FilterSet { get; set; }

			public List<string> Items { get; set; }

			public static Rule Deserialize(Stream stream)
			{
				Rule instance = new Rule();
				Deserialize(stream, instance);
				return instance;
			}

			public static Rule DeserializeLengthDelimited(Stream stream)
			{
				Rule instance = new Rule();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Rule DeserializeLength(Stream stream, int length)
			{
				Rule instance = new Rule();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Rule Deserialize(byte[] buffer)
			{
				Rule instance = new Rule();
				using(MemoryStream ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Rule Deserialize(byte[] buffer, Rule instance)
			{
				using(MemoryStream ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Items are appended, but RuleType and FilterSet are overwritten only when their
			/// fields appear, so a reused instance keeps any it does not find.
			/// </summary>
			public static Rule Deserialize(Stream stream, Rule instance)
			{
				if(instance.Items == null)
					instance.Items = new List<string>();
				while(true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						break;
					switch(keyByte)
					{
						case 8:
							// 8 = (1 << 3) | 0, a varint narrowed to int by the cast.
							instance.RuleType = (int) ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.FilterSet = (int) ProtocolParser.ReadUInt64(stream);
							continue;
						case 26:
							// 26 = (3 << 3) | 2; each occurrence adds one string to Items.
							instance.Items.Add(ProtocolParser.ReadString(stream));
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch(key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}

				return instance;
			}

			public static Rule DeserializeLengthDelimited(Stream stream, Rule instance)
			{
				if(instance.Items == null)
					instance.Items = new List<string>();
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 8:
							instance.RuleType = (int) ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.FilterSet = (int) ProtocolParser.ReadUInt64(stream);
							continue;
						case 26:
							instance.Items.Add(ProtocolParser.ReadString(stream));
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch(key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}

				return instance;
			}

			public static Rule DeserializeLength(Stream stream, int length, Rule instance)
			{
				if(instance.Items == null)
					instance.Items = new List<string>();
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
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 8:
							instance.RuleType = (int) ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.FilterSet = (int) ProtocolParser.ReadUInt64(stream);
							continue;
						case 26:
							instance.Items.Add(ProtocolParser.ReadString(stream));
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch(key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}

				return instance;
			}

			/// <summary>
			/// RuleType and FilterSet are written unconditionally, and each item is written as its
			/// own field-3 entry.
			/// </summary>
			public static void Serialize(Stream stream, Rule instance)
			{
				stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong) instance.RuleType);
				stream.WriteByte(16);
				ProtocolParser.WriteUInt64(stream, (ulong) instance.FilterSet);
				if(instance.Items != null)
				{
					foreach(var item in instance.Items)
					{
						stream.WriteByte(26);
						ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(item));
					}
				}
			}

			public static byte[] SerializeToBytes(Rule instance)
			{
				using(MemoryStream ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}

			/// <summary>
			/// Shared scratch set reused by isEquals; it is cleared at the start of each call
			/// instead of being allocated each time.
			/// </summary>
			static HashSet<string> map0 = new HashSet<string>();
			/// <summary>
			/// Order-insensitive comparison of item lists: after the counts match, the first list's
			/// items go into the set and every item of the second must be found there, so ["a","b"]
			/// and ["b","a"] compare equal.
			/// </summary>
			static bool isEquals(List<string> l0, List<string> l1)
			{
				if(l0 == l1) return true;
				if((l0 == null) || (l1 == null)) return false;
				if(l0.Count != l1.Count) return false;
				map0.Clear();
				foreach(var f in l0)
					if(!map0.Contains(f))
						map0.Add(f);
				foreach(var f in l1)
					if(!map0.Contains(f))
						return false;
				return true;
			}

			/// <summary>
			/// Rules match on the same RuleType and FilterSet plus items compared without regard to
			/// order.
			/// </summary>
			public static bool IsEquals(Rule rule0, Rule rule1)
			{
				if(rule0 == rule1) return true;
				if((rule0 == null) || (rule1 == null)) return false;
				if(rule0.RuleType != rule1.RuleType) return false;
				if(rule0.FilterSet != rule1.FilterSet) return false;
				return isEquals(rule0.Items, rule1.Items);
			}

			/// <summary>
			/// Copies Items into a new list, so the clone's list can be edited on its own;
			/// other.Items must be non-null here.
			/// </summary>
			public Rule(Rule other)
			{
				this.RuleType = other.RuleType;
				this.FilterSet = other.FilterSet;
				this.Items = new List<string>(other.Items.Count);
				foreach(var item in other.Items)
					this.Items.Add(item);
			}

			public Rule()
			{
			}
		}

		/// <summary>
		/// Sort settings: a primary and a secondary sort option plus an unread-first flag.
		/// </summary>
		public class SortingPreset
		{
			/// <summary>
			/// Public fields rather than properties, because the readers pass them by ref, which C#
			/// does not allow for properties.
			/// </summary>
			public Option Primary;

			public Option Secondary;

			public bool UnreadFirst { get; set; }

			public static SortingPreset Deserialize(Stream stream)
			{
				SortingPreset instance = new SortingPreset();
				Deserialize(stream, instance);
				return instance;
			}

			public static SortingPreset DeserializeLengthDelimited(Stream stream)
			{
				SortingPreset instance = new SortingPreset();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SortingPreset DeserializeLength(Stream stream, int length)
			{
				SortingPreset instance = new SortingPreset();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static SortingPreset Deserialize(byte[] buffer)
			{
				SortingPreset instance = new SortingPreset();
				using(MemoryStream ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SortingPreset Deserialize(byte[] buffer, SortingPreset instance)
			{
				using(MemoryStream ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Each option field is read into the existing struct by ref, so a value missing from
			/// the nested message keeps what the field held before.
			/// </summary>
			public static SortingPreset Deserialize(Stream stream, SortingPreset instance)
			{
				while(true)
				{
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						break;
					switch(keyByte)
					{
						case 10:
							// Field 1, length-prefixed: the nested Option message is parsed in
							// place into Primary.
							Option.DeserializeLengthDelimited(stream, ref instance.Primary);
							continue;
						case 18:
							Option.DeserializeLengthDelimited(stream, ref instance.Secondary);
							continue;
						case 24:
							instance.UnreadFirst = ProtocolParser.ReadBool(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch(key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}

				return instance;
			}

			public static SortingPreset DeserializeLengthDelimited(Stream stream, SortingPreset instance)
			{
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 10:
							Option.DeserializeLengthDelimited(stream, ref instance.Primary);
							continue;
						case 18:
							Option.DeserializeLengthDelimited(stream, ref instance.Secondary);
							continue;
						case 24:
							instance.UnreadFirst = ProtocolParser.ReadBool(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch(key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}

				return instance;
			}

			public static SortingPreset DeserializeLength(Stream stream, int length, SortingPreset instance)
			{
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
					int keyByte = stream.ReadByte();
					if(keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 10:
							Option.DeserializeLengthDelimited(stream, ref instance.Primary);
							continue;
						case 18:
							Option.DeserializeLengthDelimited(stream, ref instance.Secondary);
							continue;
						case 24:
							instance.UnreadFirst = ProtocolParser.ReadBool(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
							switch(key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}

				return instance;
			}

			/// <summary>
			/// Both options and the flag are written every time, each option as a length-prefixed
			/// nested message built in a scratch stream first.
			/// </summary>
			public static void Serialize(Stream stream, SortingPreset instance)
			{
				stream.WriteByte(10);
				using(var ms0 = new MemoryStream())
				{
					Option.Serialize(ms0, instance.Primary);
					uint n0 = (uint) ms0.Length;
					ProtocolParser.WriteUInt32(stream, n0);
					stream.Write(ms0.GetBuffer(), 0, (int) n0);
				}
				stream.WriteByte(18);
				using(var ms1 = new MemoryStream())
				{
					Option.Serialize(ms1, instance.Secondary);
					uint n1 = (uint) ms1.Length;
					ProtocolParser.WriteUInt32(stream, n1);
					stream.Write(ms1.GetBuffer(), 0, (int) n1);
				}
				stream.WriteByte(24);
				ProtocolParser.WriteBool(stream, instance.UnreadFirst);
			}

			public static byte[] SerializeToBytes(SortingPreset instance)
			{
				using(MemoryStream ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}

			/// <summary>
			/// Null-tolerant copy used by the outer copy constructor: null gives null, anything
			/// else a new instance.
			/// </summary>
			public static SortingPreset New(SortingPreset other)
			{
				if(other == null) return null;
				return new SortingPreset(other);
			}
			/// <summary>
			/// Option is a struct, so assigning Primary and Secondary copies their values and the
			/// new preset shares no state with the old one.
			/// </summary>
			public SortingPreset(SortingPreset other)
			{
				Primary = other.Primary;
				Secondary = other.Secondary;
				UnreadFirst = other.UnreadFirst;
			}

			public SortingPreset()
			{
			}

			/// <summary>
			/// A single sort key: a numeric sort type and a direction.
			/// </summary>
			public struct Option
			{
				public int Type { get; set; }

				public bool IsAscending { get; set; }

				public static Option Deserialize(Stream stream)
				{
					Option instance = new Option();
					Deserialize(stream, ref instance);
					return instance;
				}

				public static Option DeserializeLengthDelimited(Stream stream)
				{
					Option instance = new Option();
					DeserializeLengthDelimited(stream, ref instance);
					return instance;
				}

				public static Option DeserializeLength(Stream stream, int length)
				{
					Option instance = new Option();
					DeserializeLength(stream, length, ref instance);
					return instance;
				}

				public static Option Deserialize(byte[] buffer)
				{
					Option instance = new Option();
					using(MemoryStream ms = new MemoryStream(buffer))
						Deserialize(ms, ref instance);
					return instance;
				}

				/// <summary>
				/// Fills the caller's struct by ref and also returns the filled value.
				/// </summary>
				public static Option Deserialize(byte[] buffer, ref Option instance)
				{
					using(MemoryStream ms = new MemoryStream(buffer))
						Deserialize(ms, ref instance);
					return instance;
				}

				/// <summary>
				/// Unbounded reader: stops at end of stream, and fields that do not appear keep
				/// whatever the ref struct held before.
				/// </summary>
				public static Option Deserialize(Stream stream, ref Option instance)
				{
					while(true)
					{
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
							break;
						switch(keyByte)
						{
							case 8:
								instance.Type = (int) ProtocolParser.ReadUInt64(stream);
								continue;
							case 16:
								instance.IsAscending = ProtocolParser.ReadBool(stream);
								continue;
							default:
								Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
								switch(key.Field)
								{
									case 0:
										throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
					}

					return instance;
				}

				/// <summary>
				/// Used for both Primary and Secondary: reads a varint length, then fields up to
				/// that boundary, throwing if a value runs past it.
				/// </summary>
				public static Option DeserializeLengthDelimited(Stream stream, ref Option instance)
				{
					long limit = ProtocolParser.ReadUInt32(stream);
					limit += stream.Position;
					while(true)
					{
						if(stream.Position >= limit)
						{
							if(stream.Position == limit)
								break;
							else
								throw new System.InvalidOperationException("Read past max limit");
						}
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
							throw new System.IO.EndOfStreamException();
						switch(keyByte)
						{
							case 8:
								instance.Type = (int) ProtocolParser.ReadUInt64(stream);
								continue;
							case 16:
								instance.IsAscending = ProtocolParser.ReadBool(stream);
								continue;
							default:
								Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
								switch(key.Field)
								{
									case 0:
										throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
					}

					return instance;
				}

				public static Option DeserializeLength(Stream stream, int length, ref Option instance)
				{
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
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
							throw new System.IO.EndOfStreamException();
						switch(keyByte)
						{
							case 8:
								instance.Type = (int) ProtocolParser.ReadUInt64(stream);
								continue;
							case 16:
								instance.IsAscending = ProtocolParser.ReadBool(stream);
								continue;
							default:
								Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
								switch(key.Field)
								{
									case 0:
										throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
					}

					return instance;
				}

				/// <summary>
				/// Type is written as a varint under key 8 and IsAscending as a bool under key 16,
				/// both every time.
				/// </summary>
				public static void Serialize(Stream stream, Option instance)
				{
					stream.WriteByte(8);
					ProtocolParser.WriteUInt64(stream, (ulong) instance.Type);
					stream.WriteByte(16);
					ProtocolParser.WriteBool(stream, instance.IsAscending);
				}

				public static byte[] SerializeToBytes(Option instance)
				{
					using(MemoryStream ms = new MemoryStream())
					{
						Serialize(ms, instance);
						return ms.ToArray();
					}
				}
			}
		}
	}
}
