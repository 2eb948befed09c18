/*
 * Interop enum of test result statuses whose integer values must match the type library's own
 * numbering.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    [TypeIdentifier("CE5DE8E3-C358-5907-8127-7761F1E08A0C", "Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus")]
    public enum nwETestResultStatus
    {
        eTestResultStatus_NEW = 0,
        eTestResultStatus_ACTIVE = 1,
        eTestResultStatus_APPROVED = 2,
        eTestResultStatus_RESOLVED = 3,
        eTestResultStatus_REVIEWED = 4,
        /// <summary>
        /// NUM equals the number of statuses before it, 0 through 4.
        /// </summary>
        eTestResultStatus_NUM = 5,
        /// <summary>
        /// UNMERGED sits at 256, outside that counted range.
        /// </summary>
        eTestResultStatus_UNMERGED = 256,
    }
}
