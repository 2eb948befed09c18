/*
 * Represents position nodes in a parent/child tree, each with a fresh random Id. There are three
 * kinds: a root at the origin with identity rotation, a child that takes its rotation and position
 * from the top of TransformStack, and a child placed at a given light position with identity
 * rotation. SetParent links each node both ways.
 */
using vimexp;
using vim.Vimexp2;

namespace Beldelin
{
	public class Position_Component : vPos_component
	{
		public Position_Component(vimexp.Guid propId)
		{
			Id = vimexp.Guid.NewGuid();
			data.prop_id = propId;
			data.position = default(vimexp.Vector3d);
			data.rotationD = Matrix3x3d.CreateIdentity();
		}

		public Position_Component(Position_Component parent, vimexp.Guid propId)
		{
			Id = vimexp.Guid.NewGuid();
			SetParent(parent);
			data.prop_id = propId;
			TransformStack.GetCurrent(out Matrix3x3d m, out data.position);
			data.rotationD = m;
		}

		public Position_Component(Position_Component parent, vimexp.Guid propId, vimexp.Vector3d light_pos)
		{
			Id = vimexp.Guid.NewGuid();
			SetParent(parent);
			data.prop_id = propId;
			data.rotation = vim.Matrix3x3.CreateIdentity();
			data.position = light_pos;
		}

		/// <summary>
		/// Returns early when the parent is unchanged, so calling it twice does not add the node
		/// twice. The parent's Childs list is created when its first child arrives.
		/// </summary>
		public void SetParent(Position_Component parent)
		{
			if(Parent == parent)
				return;

			Parent = parent;

			if(parent == null)
				return;

			if(parent.Childs == null)
				parent.Childs = new System.Collections.Generic.List<vPos_component>();
			parent.Childs.Add(this);
		}
	}
}
