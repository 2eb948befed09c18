/*
 * Defines a COM-visible interface whose methods mostly take JSON text, plus three stdcall delegate
 * types. These delegates are marshalled as function pointers, so the implementation can call back
 * with BSTR strings or coordinate values.
 */
using System;
using System.Runtime.InteropServices;
namespace Evvirel
{
    /// <summary>
    /// For export dialog
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ExportCallback([MarshalAs(UnmanagedType.BStr)]string value);

    /// <summary>
    /// For marker view to WPF
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ITOnMarkerViewCallback([MarshalAs(UnmanagedType.BStr)]string value, bool useSections);


    /// <summary>
    /// Each of the four doubles is passed by reference in both directions, so the callee can read
    /// the current origin and angle and overwrite them in place.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ProjectOriginCallback([In, Out] ref double x, [In, Out] ref double y, [In, Out] ref double z, [In, Out] ref double Angle);

    /// <summary>
    /// The fixed Guid gives the interface its COM identity, and COM clients bind to it and to the
    /// method order, so both must stay unchanged.
    /// </summary>
    [ComVisible(true), Guid("1471E177-12D2-4909-A4B8-1573D2F25020")]
    public interface IVWBridge5
    {
        void OnStartUp5(string json_source);
        void OnDocumentChanged(string json_source);
        void OnGetListOfViews(string json_source);
        int OnMesh(string json_source);
        int OnSheetProgress(string json_source);
        void OnViewPoints(string json_source);
        void OnSheets(string json_source);
        void OnStories(string json_source);
        /// <summary>
        /// The three callbacks arrive as native function pointers, and isSeleced is passed
        /// alongside them as a plain flag.
        /// </summary>
        void ShowExportDialog5([MarshalAs(UnmanagedType.FunctionPtr)] ExportCallback del, [MarshalAs(UnmanagedType.FunctionPtr)] ITOnMarkerViewCallback issueCallback, [MarshalAs(UnmanagedType.FunctionPtr)] ProjectOriginCallback projectOriginCallback, bool isSeleced);
        void OnProgressBarInit(int countObjects);
        void OnObjectBegin(string json_source);
        void OnObjectEnd();
        void OnIssueTracker([MarshalAs(UnmanagedType.FunctionPtr)] ITOnMarkerViewCallback del);
        void OnNewIssue([MarshalAs(UnmanagedType.FunctionPtr)] ITOnMarkerViewCallback issueCallback, string json_source);
        void OnFinish(bool isCancel);
        void OnShutdown();
    }
}
