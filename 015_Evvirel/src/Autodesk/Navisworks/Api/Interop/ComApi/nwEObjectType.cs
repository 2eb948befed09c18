/*
 * Enumeration copied from a COM type library that labels Navisworks object kinds with the
 * contiguous values 0 through 41. These values cross the interop boundary as plain integers, so
 * every number must stay exactly as the library defines it. Renumbering or reordering the members
 * would quietly mismatch them with what the COM side sends or expects.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    /// <summary>
    /// TypeIdentifier ties this enum to the library type with that scope GUID and name, so the
    /// runtime treats it as equivalent to other embedded copies of that type.
    /// </summary>
    [TypeIdentifier("CE5DE8E3-C358-5907-8127-7761F1E08A0C", "Autodesk.Navisworks.Api.Interop.ComApi.nwEObjectType")]
    public enum nwEObjectType
    {
        /// <summary>
        /// Zero is the default for any unassigned field or array element of this enum, so such
        /// values read as Reserved.
        /// </summary>
        eObjectType_Reserved = 0,
        eObjectType_nwLBox3f = 1,
        eObjectType_nwLPos3f = 2,
        eObjectType_nwLVec3f = 3,
        eObjectType_nwNvViewPoint = 4,
        eObjectType_nwNvCamera = 5,
        eObjectType_nwOpAnimView = 6,
        eObjectType_nwOpAnonView = 7,
        eObjectType_nwOpComment = 8,
        eObjectType_nwOpCutView = 9,
        eObjectType_nwOpFolderView = 10,
        eObjectType_nwOpView = 11,
        eObjectType_nwLRotation3f = 12,
        eObjectType_nwOaClipPlane = 13,
        eObjectType_nwLUnitVec3f = 14,
        eObjectType_nwLPlane3f = 15,
        eObjectType_nwOpSelectionSet = 16,
        eObjectType_nwOaPath = 17,
        eObjectType_nwOpSelection = 18,
        eObjectType_nwOclClashTest = 19,
        eObjectType_nwOaProperty = 20,
        eObjectType_nwOaSpotLight = 21,
        eObjectType_nwOaPointLight = 22,
        eObjectType_nwOaDistantLight = 23,
        eObjectType_nwLTransform3f = 24,
        eObjectType_nwOaNat64Attribute = 25,
        eObjectType_nwOaNameAttribute = 26,
        eObjectType_nwOaTextAttribute = 27,
        eObjectType_nwOaURLAttribute = 28,
        eObjectType_nwOaMaterial = 29,
        eObjectType_nwOaPropertyAttribute = 30,
        eObjectType_nwOpFind = 31,
        eObjectType_nwOpFindCondition = 32,
        eObjectType_nwOpFindSpec = 33,
        eObjectType_nwOpUserSelectionTreeSpec = 34,
        eObjectType_nwOpUserFindSpec = 35,
        eObjectType_nwURL = 36,
        eObjectType_nwURLOverride = 37,
        eObjectType_nwSmartTagsOpts = 38,
        eObjectType_nwOaPropertyVec = 39,
        eObjectType_nwOaPublishAttribute = 40,
        eObjectType_nwOpSelectionSetFolder = 41,
    }
}
