// New in the build: written from its callers (InstanceCadPartRegular.createObjects, ObjRegularAccess.Const and the render/raycast code that reads it).

public sealed partial class SceneBuilder
{
	/// <summary>
	/// What stays fixed of one object of a loaded regular cad part: its range of fragments in the
	/// cad part (fragment_index, fragment_count) and where its loaded fragments start in the
	/// instance's ofragments (ofragment_index).
	/// </summary>
	private struct ObjRegularConst
	{
		public int fragment_index;
		public int fragment_count;
		public int ofragment_index;
	}
}
