/*
 * Plain data holder for a node's two transforms and three nullable integer values.
 */
using vim;

namespace vimexp {
 public class NodeData {
	public Transform_d transform;
	public Transform_d geometryTransform;
	public int? meshId;
	public int? meshCount;
	public int? skinId;
 }
}
