/*
 * Keeps a typed GUID alongside the wire string guid, and converts presets to and from JSON with
 * LitJson. update_guid and update_GUID copy between the two forms, and both the wire path and the
 * JSON path call them so each side sees a current value. The JSON readers log bad input and then
 * return null or leave data out, instead of throwing to the caller.
 */
using System;
using LitJson;
using System.Collections.Generic;

namespace vim
{
	public partial class LinkPreset
	{
		public Guid GUID
		{
			get;
			internal set;
		}

		/// <summary>
		/// Neither Serialize nor ToJson carries Cache, and set() does not copy it.
		/// </summary>
		public object Cache
		{
			get;
			set;
		}

		internal void AssignNewGuid()
		{
			GUID = Guid.NewGuid();
			update_guid();
		}

		public LinkPreset(string name)
		{
			GUID = Guid.NewGuid();

			update_guid();

			Name = name;
		}

		/// <summary>
		/// Copies Name and the storage array reference, so both presets share one array; this
		/// preset keeps its own GUID and Cache.
		/// </summary>
		internal void set(LinkPreset other)
		{
			Name = other.Name;
			storage = other.storage;
		}
		internal LinkPreset() { }

		#region Json Stuff

		/// <summary>
		/// Guid.ToString gives the hyphenated 36-character form; Guid.Empty maps to null.
		/// </summary>
		public void update_guid(){ if(GUID != Guid.Empty)guid = GUID.ToString();else guid = null; }
		/// <summary>
		/// An empty or malformed string gives Guid.Empty, because the exception from the Guid
		/// constructor is caught and discarded.
		/// </summary>
		public void update_GUID(){ if(string.IsNullOrEmpty(guid))GUID = Guid.Empty;else { try{GUID = new Guid(guid);}catch{GUID=Guid.Empty;} } }

		public void BeforeSerialize()
		{
			update_guid();
		}

		public void AfterDeserialize()
		{
			update_GUID();
		}

		public void ToJson(JsonWriter w)
		{
			BeforeSerialize();

			w.WriteObjectStart();
			w.WritePropertyName("uuid");
				w.Write(guid);
			if(Name != null)
			{
				w.WritePropertyName("title");
					w.Write(Name);

				// storage sits inside the Name check, so it is written only for presets that have
				// a name; the bytes go out as Base64.
				if(storage != null)
				{
					w.WritePropertyName("storage");
					w.Write(Convert.ToBase64String(storage));
				}
			}


			w.WriteObjectEnd();
		}

		public static void ListToJson(List<LinkPreset> list, JsonWriter w)
		{
			w.WriteArrayStart();

			foreach(var dev in list)
				if(dev != null)dev.ToJson(w);

			w.WriteArrayEnd();
		}

		public static string ListToJson(List<LinkPreset> list)
		{
			JsonWriter w = new JsonWriter();

			ListToJson(list, w);

			return w.ToString();
		}

		public static LinkPreset FromJson(JsonData json)
		{
			LinkPreset preset = new LinkPreset();

			string s;
			if(json.TryGetValue("uuid", out s))
				preset.guid = s;

			preset.update_GUID();

			if(json.TryGetValue("title", out s))
				preset.Name = s;

			// Invalid Base64 is logged and leaves storage null rather than failing the whole
			// preset.
			if(json.TryGetValue("storage", out s))if(!string.IsNullOrEmpty(s))
			{
				try{
					preset.storage = System.Convert.FromBase64String(s);
				}catch(Exception exc){
					amazon.lib.Log.Write("Error parsing LinkPreset.Attribs : {0}",exc.Message);
				}
			}

			return preset;
		}

		public static List<LinkPreset> ListFromJson(JsonData json)
		{
			if(!json.IsArray)
				return null;
			try{
			int L = json.Count;
			List<LinkPreset> list = new List<LinkPreset>(L);

			for(int i=0;i<L;i++)
			{
				var jdata = json[i];

				JsonData jsonData = null;
				// An object that has a data member is treated as a result wrapper: its inner data
				// is parsed only when result reads as 0, and a wrapper without result is dropped.
				// Any other element is parsed directly.
				if(jdata.IsObject && jdata.TryGetValue("data", out jsonData))
				{
					int result;
					if(jdata.TryGetValue("result", out result))
					{
						if(result == 0)
							list.Add(LinkPreset.FromJson(jsonData));
					}
				}
				else
					list.Add(LinkPreset.FromJson(jdata));
			}

			return list;
			}catch(Exception exc){
				amazon.lib.Log.Write("Error parsing LinkPresets : {0}",exc.Message);
				return null;
			}
		}
		/// <summary>
		/// Unlike ListFromJson, this has no array check and no handling of result wrappers; every
		/// element is parsed directly, and a failure is logged and returns null.
		/// </summary>
		public static List<LinkPreset> ListFromJsonString(string sJsonPresets)
		{
			try{
			var json = LitJson.JsonMapper.ToObject(sJsonPresets);
			int len = json.Count;
			var list = new List<LinkPreset>(len);

			for(int i = 0; i < len; i++)
			{
				var jdata = json[i];
				list.Add(LinkPreset.FromJson(jdata));
			}

			return list;
			}catch(Exception exc){
				amazon.lib.Log.Write("Error parsing LinkPresets : {0}",exc.Message);
				return null;
			}
		}
		#endregion
	}
}
