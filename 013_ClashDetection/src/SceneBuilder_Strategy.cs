/*
 * Declares static memory-strategy settings: a buffer limit of 20 MiB (20,971,520) and a flag that
 * starts false.
 */
using ralveto;
using aux;


public sealed partial class SceneBuilder
{
	private static int strategy_max_mem_buf = 20 * 1024 * 1024;
	private static bool strategy_cyclebuf_inited = false;
}
