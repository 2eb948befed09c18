/*
 * Builds a light component at a given position: a light-gray directional light tied to a property
 * id, with an id derived from a string.
 */
using System;
using System.Xml.Serialization;
using vimexp;
using vim;
using Vector3d = vimexp.Vector3d;

namespace Beldelin
{
    class Light_Component : vim.Vimexp2.vLight_Component
    {
        public Vector3d m_vpos;
        public vimexp.Guid m_mod = vimexp.Guid.Empty;
        public Light_Component(Vector3 l_pos, string s_guid, vimexp.Guid propId)
        {
            // The string's hash is cast to UInt32 and turned into a GUID, so equal strings give
            // equal ids within one process.
            Id = Utils.IntToGUID((UInt32)s_guid.GetHashCode());
            data.prop_id = propId;
            data.color = new Vector3()
            {
                x = 0.8f,
                y = 0.8f,
                z = 0.8f
            };
            data.light_type = Component.LightType.DIRECTIONAL;
            data.light_source_pos = l_pos;
        }
    }
}
