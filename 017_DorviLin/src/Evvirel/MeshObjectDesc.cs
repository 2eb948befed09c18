/*
 * Describes a mesh instance by its mesh id, object type and components, and derives its Id from a
 * hash of those ids.
 */
using System;
using System.Text;
using vim;
using vimexp;
using Guid = vimexp.Guid;

namespace Evvirel {
    public class MeshObjectDesc : vim.Vimexp2.vMeshObjDesc {
        public MeshObjectDesc(Guid _meshId, Guid matLinkerId, Guid propId, object v_objType ) {
            data.mesh_id = _meshId;
            data.object_type = (vimexp.ObjectDesc.ObjectType)(int)v_objType;
            // Empty ids are skipped, and the linker, when present, comes before the property id;
            // that order feeds the hash.
            if (matLinkerId != Guid.Empty) {
                data.components.Add(matLinkerId);
            }
            if (propId != Guid.Empty) {
                data.components.Add(propId);
            }
            StringBuilder str = new StringBuilder();
            str.Append(_meshId);
            foreach (Guid id in data.components) {
                str.Append(id);
            }
            this.Id = Utils.IntToGUID(vim.Hash.Int(str.ToString()));
        }
    }

}
