/*
 * Describes a triangle-mesh object by its mesh and optional material-linker and property
 * components; its id is a hash of the mesh id followed by the component ids in order, so equal
 * inputs give equal ids, and empty guids are left out of both the components and the hash.
 */
using System;
using Inventor;
using System.Windows.Forms;
using DorviLin;

namespace Evvirel
{
    internal class MeshObjectDesc : vim.Vimexp2.vMeshObjDesc
    {
        public MeshObjectDesc(vimexp.Guid meshId, vimexp.Guid matLinkerId, vimexp.Guid propId)
        {
            data.object_type = vimexp.ObjectDesc.ObjectType.TriMesh;
            data.mesh_id = meshId;
            if (matLinkerId != vimexp.Guid.Empty)
                data.components.Add(matLinkerId);
            if (propId != vimexp.Guid.Empty)
                data.components.Add(propId);
            CalculateId();
        }

        public void CalculateId()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            builder.Append(data.mesh_id);
            foreach (vimexp.Guid g in data.components)
                builder.Append(g.ToString());

            Id = vimexp.Utils.LongToGUID(vim.Hash.Long(builder.ToString(), 0), 0);
        }
    }
}
