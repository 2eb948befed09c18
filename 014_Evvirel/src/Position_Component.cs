/*
 * Creates a position component with a fresh random Id on each construction, the given property Id,
 * and the model object's Tekla GUID as text.
 */
using System;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Model;
using vim;

using amazon.lib;

namespace Evvirel
{
    public class Position_Component : vim.Vimexp2.vPos_component
    {
        public Position_Component (vimexp.Guid prop_id, ModelObject mo) : base()
        {
            Id = vimexp.Guid.NewGuid();
            data.prop_id = prop_id;
            data_authoring_tool_id = mo.Identifier.GUID.ToString();
        }
    }
}
