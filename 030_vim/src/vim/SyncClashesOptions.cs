// New in the build: written from its callers (vim.SceneDescContent; 009 ClashesWindow, the SyncClashesOptions
// window, AppShareGUIMaster.saveMarkers).
using System;
using System.Collections.Generic;
using System.Linq;

namespace vim
{
	/// <summary>
	/// Options of syncing clash tests with issues, stored with the scene description.
	/// </summary>
	public class SyncClashesOptions
	{
		/// <summary>Navisworks clash status, in NavisworksClashStatus order; None (no mapping) after the last.</summary>
		public enum StatusNEnum { New, Active, Approved, Resolved, Reviewed, NUM, None = NUM }
		/// <summary>Issue status (High/VeryHigh: the older names of Solved/InProgress); None ignores.</summary>
		public enum StatusREnum { Open, InProgress, Solved, Closed, None, Num, Ignore = None, VeryHigh = InProgress, High = Solved }

		public bool MatchTestsByGUIDorName { get; set; }
		public bool ClashBoxHeightAsLevel { get; set; }
		public bool option_enable { get; set; } = true;
		public bool first_time_use { get; set; }
		/// <summary>The full matrices are edited (else the simple view: one row and one column).</summary>
		public bool advanced { get; set; }
		/// <summary>Clashes of a test that runs again keep their issues.</summary>
		public bool test_repeat { get; set; }
		/// <summary>Issues of clashes that are gone are not closed.</summary>
		public bool not_close_missing { get; set; }
		public bool AndvacedSearchClashGroups { get; set; }
		public int UpdateClashPreview { get; set; }
		public int ClashBoxScale { get; set; } = 100;

		const int R = (int)StatusREnum.Num, N = (int)StatusNEnum.NUM;
		// n2r[r, n]: the issue status that an issue in status r gets when its clash is in status n;
		// r2n[r, n]: the clash status that a clash in status n gets when its issue is in status r.
		readonly StatusREnum[,] n2r = new StatusREnum[R, N];
		readonly StatusNEnum[,] r2n = new StatusNEnum[R, N];

		public SyncClashesOptions()
		{
			SetDefault(true);
		}

		public static SyncClashesOptions Create()
		{
			return new SyncClashesOptions();
		}

		public StatusREnum GetN2R(StatusREnum r, StatusNEnum n) { return n2r[(int)r, (int)n]; }
		public StatusNEnum GetR2N(StatusREnum r, StatusNEnum n) { return r2n[(int)r, (int)n]; }
		public void SetN2R(StatusREnum r, StatusNEnum n, StatusREnum value) { n2r[(int)r, (int)n] = value; }
		public void SetR2N(StatusREnum r, StatusNEnum n, StatusNEnum value) { r2n[(int)r, (int)n] = value; }

		/// <summary>
		/// The simple view's choices for every cell: an issue follows its clash as the Open row
		/// says, whatever its status; a clash follows its issue as the Active column says.
		/// </summary>
		public void TranslateSimpleToAdvanced()
		{
			for (int r = 0; r < R; r++)
				for (int n = 0; n < N; n++)
				{
					n2r[r, n] = n2r[(int)StatusREnum.Open, n];
					r2n[r, n] = r2n[r, (int)StatusNEnum.Active];
				}
		}

		/// <summary>
		/// New and active clashes open their issues, reviewed ones put them in progress, approved
		/// ones solve and resolved ones close them; open and in-progress issues keep their clashes
		/// active, solved ones approve and closed ones resolve them. full: also the other settings.
		/// </summary>
		public void SetDefault(bool full)
		{
			var toR = new[] { StatusREnum.Open, StatusREnum.Open, StatusREnum.Solved, StatusREnum.Closed, StatusREnum.InProgress };
			var toN = new[] { StatusNEnum.Active, StatusNEnum.Active, StatusNEnum.Approved, StatusNEnum.Resolved, StatusNEnum.None };
			for (int r = 0; r < R; r++)
				for (int n = 0; n < N; n++)
				{
					n2r[r, n] = toR[n];
					r2n[r, n] = toN[r];
				}
			advanced = false;
			option_enable = true;
			test_repeat = false;
			not_close_missing = false;
			if (full)
				SetDefaultAdvanced();
		}

		/// <summary>The clash window's own settings (matching, preview, clash box) as they come.</summary>
		public void SetDefaultAdvanced()
		{
			MatchTestsByGUIDorName = false;
			ClashBoxHeightAsLevel = false;
			AndvacedSearchClashGroups = true;
			UpdateClashPreview = 0;
			ClashBoxScale = 100;
		}

		/// <summary>Copies the sync settings (mapping, repeat, missing) from o; full: also the clash window's.</summary>
		public void Set(SyncClashesOptions o, bool full)
		{
			if (o == null)
				return;
			Array.Copy(o.n2r, n2r, n2r.Length);
			Array.Copy(o.r2n, r2n, r2n.Length);
			advanced = o.advanced;
			option_enable = o.option_enable;
			first_time_use = o.first_time_use;
			test_repeat = o.test_repeat;
			not_close_missing = o.not_close_missing;
			if (full)
				SetAndvaced(o);
		}

		/// <summary>Copies the clash window's own settings from o.</summary>
		public void SetAndvaced(SyncClashesOptions o)
		{
			MatchTestsByGUIDorName = o.MatchTestsByGUIDorName;
			ClashBoxHeightAsLevel = o.ClashBoxHeightAsLevel;
			AndvacedSearchClashGroups = o.AndvacedSearchClashGroups;
			UpdateClashPreview = o.UpdateClashPreview;
			ClashBoxScale = o.ClashBoxScale;
		}

		/// <summary>The same sync settings (full: and the same clash window settings); two nulls are equal.</summary>
		public static bool IsEquals(SyncClashesOptions a, SyncClashesOptions b, bool full)
		{
			if (a == null || b == null)
				return a == b;
			if (!a.n2r.Cast<StatusREnum>().SequenceEqual(b.n2r.Cast<StatusREnum>()) || !a.r2n.Cast<StatusNEnum>().SequenceEqual(b.r2n.Cast<StatusNEnum>()))
				return false;
			if (a.advanced != b.advanced || a.option_enable != b.option_enable || a.test_repeat != b.test_repeat || a.not_close_missing != b.not_close_missing)
				return false;
			if (!full)
				return true;
			return a.MatchTestsByGUIDorName == b.MatchTestsByGUIDorName
				&& a.ClashBoxHeightAsLevel == b.ClashBoxHeightAsLevel && a.AndvacedSearchClashGroups == b.AndvacedSearchClashGroups
				&& a.UpdateClashPreview == b.UpdateClashPreview && a.ClashBoxScale == b.ClashBoxScale;
		}

		/// <summary>The options as JSON, as the cloud's marker sync takes them (null: none).</summary>
		public static string ToJson(SyncClashesOptions o)
		{
			if (o == null)
				return null;
			var json = new LitJson.JsonData();
			json["enable"] = o.option_enable;
			json["test_repeat"] = o.test_repeat;
			json["not_close_missing"] = o.not_close_missing;
			json["n2r"] = new LitJson.JsonData();
			json["r2n"] = new LitJson.JsonData();
			json["n2r"].SetJsonType(LitJson.JsonType.Array);
			json["r2n"].SetJsonType(LitJson.JsonType.Array);
			foreach (StatusREnum v in o.n2r) json["n2r"].Add((int)v);
			foreach (StatusNEnum v in o.r2n) json["r2n"].Add((int)v);
			return json.ToJson();
		}

		/// <summary>An options file that the user saved (Save) or opens (Load).</summary>
		public static SyncClashesOptionsFile Load(System.IO.Stream stream)
		{
			return new SyncClashesOptionsFile { Options = DeserializeLengthDelimited(stream) };
		}

		public static void Save(System.IO.Stream stream, SyncClashesOptionsFile file)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, file.Options);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, ms.ToArray());
			}
		}

		static byte[] Pack<T>(T[,] m) { return m.Cast<T>().Select(v => (byte)Convert.ToInt32(v)).ToArray(); }
		static void Unpack<T>(byte[] data, T[,] m)
		{
			for (int i = 0; i < data.Length && i < m.Length; i++)
				m[i / m.GetLength(1), i % m.GetLength(1)] = (T)Enum.ToObject(typeof(T), data[i]);
		}

		public static SyncClashesOptions DeserializeLengthDelimited(System.IO.Stream stream){ SyncClashesOptions instance = new SyncClashesOptions(); DeserializeLengthDelimited(stream, instance); return instance; }
		public static SyncClashesOptions DeserializeLengthDelimited(System.IO.Stream stream, SyncClashesOptions instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 1:
						instance.MatchTestsByGUIDorName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 2:
						instance.ClashBoxHeightAsLevel = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 3: instance.option_enable = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream); continue;
					case 4: instance.first_time_use = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream); continue;
					case 5: instance.advanced = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream); continue;
					case 6: instance.test_repeat = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream); continue;
					case 7: instance.not_close_missing = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream); continue;
					case 8: instance.AndvacedSearchClashGroups = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream); continue;
					case 9: instance.UpdateClashPreview = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream); continue;
					case 10: instance.ClashBoxScale = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream); continue;
					case 11: Unpack(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream), instance.n2r); continue;
					case 12: Unpack(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream), instance.r2n); continue;
					default:
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, SyncClashesOptions instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.MatchTestsByGUIDorName);
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.ClashBoxHeightAsLevel);
			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.option_enable);
			stream.WriteByte(32);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.first_time_use);
			stream.WriteByte(40);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.advanced);
			stream.WriteByte(48);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.test_repeat);
			stream.WriteByte(56);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.not_close_missing);
			stream.WriteByte(64);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.AndvacedSearchClashGroups);
			stream.WriteByte(72);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)instance.UpdateClashPreview);
			stream.WriteByte(80);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)instance.ClashBoxScale);
			stream.WriteByte(90);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Pack(instance.n2r));
			stream.WriteByte(98);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Pack(instance.r2n));
		}
	}

	/// <summary>
	/// Presets of syncing clash tests with issues, stored with the scene description.
	/// </summary>
	public class SyncClashesPresets
	{
		public bool KeyAsGuid { get; set; }
		/// <summary>The presets: one per clash test (by guid, or by name), and the common one (neither).</summary>
		public List<SyncClashesPreset> presets { get; set; } = new List<SyncClashesPreset>();
		/// <summary>A preset was set since these were loaded.</summary>
		public bool Changed { get; set; }

		public void SetDefault()
		{
			KeyAsGuid = true;
			presets.Clear();
		}

		bool IsFor(SyncClashesPreset p, string test_guid, string test_name)
		{
			if (test_guid == null && test_name == null)
				return string.IsNullOrEmpty(p.test_guid) && string.IsNullOrEmpty(p.test_name);
			return KeyAsGuid && !string.IsNullOrEmpty(test_guid) ? p.test_guid == test_guid : p.test_name == test_name;
		}

		/// <summary>The preset of a test (null, null: the common one); null when there is none.</summary>
		public SyncClashesPreset GetPreset(string test_guid, string test_name)
		{
			return presets.FirstOrDefault(p => IsFor(p, test_guid, test_name));
		}

		/// <summary>Sets the preset of its test, replacing one there; null removes the common one.</summary>
		public void SetPreset(SyncClashesPreset preset)
		{
			presets.RemoveAll(p => IsFor(p, preset?.test_guid, preset?.test_name));
			if (preset != null)
				presets.Add(preset);
			Changed = true;
		}

		/// <summary>The presets as JSON, as the cloud's marker sync takes them (null: none).</summary>
		public static string ToJson(SyncClashesPresets o)
		{
			if (o == null)
				return null;
			var list = new LitJson.JsonData();
			list.SetJsonType(LitJson.JsonType.Array);
			foreach (var p in o.presets)
			{
				var item = new LitJson.JsonData();
				item["test_guid"] = p.test_guid;
				item["test_name"] = p.test_name;
				item["assign"] = p.assign;
				item["preset_guid"] = p.preset_guid;
				list.Add(item);
			}
			return list.ToJson();
		}

		public static SyncClashesPresets DeserializeLengthDelimited(System.IO.Stream stream){ SyncClashesPresets instance = new SyncClashesPresets(); DeserializeLengthDelimited(stream, instance); return instance; }
		public static SyncClashesPresets DeserializeLengthDelimited(System.IO.Stream stream, SyncClashesPresets instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 1:
						instance.KeyAsGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 2:
						instance.presets.Add(SyncClashesPreset.Read(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream)));
						continue;
					default:
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, SyncClashesPresets instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.KeyAsGuid);
			foreach (var p in instance.presets)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, p.Write());
			}
		}
	}

	/// <summary>
	/// What the clash sync puts on the issues of a test's clashes: an assignee, or an issue preset.
	/// </summary>
	public class SyncClashesPreset
	{
		public string test_guid { get; set; }
		public string test_name { get; set; }
		public string assign { get; set; }
		public string preset_guid { get; set; }

		internal byte[] Write()
		{
			using (var ms = new System.IO.MemoryStream())
			{
				string[] fields = { test_guid, test_name, assign, preset_guid };
				for (int i = 0; i < fields.Length; i++)
					if (fields[i] != null)
					{
						ms.WriteByte((byte)(((i + 1) << 3) | 2));
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(ms, fields[i]);
					}
				return ms.ToArray();
			}
		}

		internal static SyncClashesPreset Read(byte[] data)
		{
			var p = new SyncClashesPreset();
			using (var ms = new System.IO.MemoryStream(data))
			{
				int keyByte;
				while ((keyByte = ms.ReadByte()) != -1)
				{
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, ms);
					switch (key.Field)
					{
						case 1: p.test_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(ms); break;
						case 2: p.test_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(ms); break;
						case 3: p.assign = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(ms); break;
						case 4: p.preset_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(ms); break;
						default: SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(ms, key); break;
					}
				}
			}
			return p;
		}
	}

	/// <summary>A file of clash sync options that the user saves or opens.</summary>
	public class SyncClashesOptionsFile
	{
		public SyncClashesOptions Options { get; set; }
	}
}
