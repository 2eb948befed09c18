// Stand-in for the JsonFx JSON library (JsonFx.Json): static JsonReader/JsonWriter, handing on to Newtonsoft.Json.
namespace JsonFx.Json
{
	public static class JsonReader
	{
		public static T Deserialize<T>(string value)
		{
			return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(value);
		}
	}

	public static class JsonWriter
	{
		public static string Serialize(object value)
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(value);
		}
	}
}
