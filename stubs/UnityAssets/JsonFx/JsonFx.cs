// Stand-in for the JsonFx JSON library (JsonFx.Json): the code names only its namespace, in using lines.
namespace JsonFx.Json
{
	public static class JsonReader
	{
	}
}
