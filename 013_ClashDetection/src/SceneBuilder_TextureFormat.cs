/*
 * Keeps the supported texture format in a static field, which starts as UNKNOWN.
 */
using ralveto;
using aux;


public sealed partial class SceneBuilder
{
	private static SupportedTextureFormat _supportedTextureFormat = SupportedTextureFormat.UNKNOWN;
}
