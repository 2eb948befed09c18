/*
 * Interop enum for choosing a perspective or orthographic projection; 0 and 1 must match the type
 * library.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    [TypeIdentifier("CE5DE8E3-C358-5907-8127-7761F1E08A0C", "Autodesk.Navisworks.Api.Interop.ComApi.nwEProjection")]
    public enum nwEProjection
    {
        eProjection_PERSPECTIVE = 0,
        eProjection_ORTHOGRAPHIC = 1,
    }
}
