/*
 * Interop enum of vertex properties; the nonzero values are distinct powers of two, which keeps
 * them bitwise combinable.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    [TypeIdentifier("CE5DE8E3-C358-5907-8127-7761F1E08A0C", "Autodesk.Navisworks.Api.Interop.ComApi.nwEVertexProperty")]
    public enum nwEVertexProperty
    {
        eNONE = 0,
        eNORMAL = 1,
        eCOLOR = 2,
        eTEX_COORD = 4,
    }
}
