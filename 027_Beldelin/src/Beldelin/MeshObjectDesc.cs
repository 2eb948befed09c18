/*
 * Creates an object that links a mesh to its material-linker and property components, skipping any
 * empty Guid. The Id is a hash of the mesh id followed by the included component ids in order. The
 * object type is stored but is not part of that hash.
 */
using System;
using System.Text;
using vimexp;
using vim;
using vim.Vimexp2;

namespace Beldelin
{
	public class MeshObjectDesc : vMeshObjDesc
	{
		public MeshObjectDesc(vimexp.Guid _meshId, vimexp.Guid matLinkerId, vimexp.Guid propId, vimexp.ObjectDesc.ObjectType obj_type)
		{
			data.mesh_id = _meshId;
			if(matLinkerId != vimexp.Guid.Empty)
				data.components.Add(matLinkerId);
			if(propId != vimexp.Guid.Empty)
				data.components.Add(propId);

			StringBuilder sb = new StringBuilder();
			sb.Append(_meshId);
			foreach (var guid in data.components)
			{
				sb.Append(guid);
			}
			data.object_type = obj_type;

			Id = vimexp.Utils.IntToGUID(Hash.Int(sb.ToString(), 0));
		}
	};
}
