/*
 * Factory that ListController.Spawn asks for a view of a given view type.
 */
using UnityEngine;

public abstract class NodeViewBuilder : MonoBehaviour
{
	protected abstract void Start();

	public abstract NodeView Build(int viewId);
}
