/*
 * Declares the COM interface through which the native host drives the bridge: start-up, document
 * open, the export, issue and sheet dialogs, and the export of cameras, filters, textures, levels,
 * materials, meshes, lights, viewpoints, sheets and rooms. It also covers progress reporting,
 * finishing and shutdown. The host hands over native function pointers, typed by the delegates
 * below, for the bridge to call back.
 */
using System;
using System.Runtime.InteropServices;
using vim;


namespace Evvirel
{
        /// <summary>
        /// COM contract called by the native host. Method order and signatures must stay in step
        /// with the host's side.
        /// </summary>
        [Guid("0000E147-F2D2-4909-A4B8-3533D2F26425")]
        [ComVisible(true)]
        public partial interface IBridgeVIM5
        {
            void OnStartUp(string info);

            void OnDocumentOpen(String fileName);

            /// <summary>
            /// Callbacks are marshalled as native function pointers. The host must keep them alive
            /// for as long as they can be invoked.
            /// </summary>
            void ShowExportDialog([MarshalAs(UnmanagedType.FunctionPtr)]ExportCallback del,
                                  [MarshalAs(UnmanagedType.FunctionPtr)]ITOnMarkerViewCallback del2,
                                  [MarshalAs(UnmanagedType.FunctionPtr)]GetProjectLocationCallback del3,
                                  [MarshalAs(UnmanagedType.FunctionPtr)]OpenSheetCallback del4,
                                  [MarshalAs(UnmanagedType.FunctionPtr)]IsSheetOpenCallback del5,
                                   String scene_name);

            /// <summary>
            /// Takes the same marker-view and project-location callbacks that ShowExportDialog
            /// receives, without the export and sheet ones.
            /// </summary>
            void BR_IssueTrackerStart([MarshalAs(UnmanagedType.FunctionPtr)]ITOnMarkerViewCallback del,
                                      [MarshalAs(UnmanagedType.FunctionPtr)]GetProjectLocationCallback del2);

            /// <summary>
            /// The issue data come first as one string, followed by the same two callbacks that
            /// BR_IssueTrackerStart takes.
            /// </summary>
            void OnButtonNewIssue(String jstring,
                                  [MarshalAs(UnmanagedType.FunctionPtr)]ITOnMarkerViewCallback del,
                                  [MarshalAs(UnmanagedType.FunctionPtr)]GetProjectLocationCallback del2);

            void ShowSheetSelectorDialog(string jstring);
            void CreateSheetsArray(string jstring);

            void Finish();
            void OnShutdown();

            /// <summary>
            /// Parameters typed object are marshalled as COM VARIANTs, so an array sent by the host
            /// arrives boxed, and the method has to cast it to the managed array type.
            /// </summary>
            void ExportCamera(object array);
            void ExportPhaseFilters(string jstring);
            void ExportTexture(string texture_path, int index);
            void ExportLevels(string jstring);
            void ExportMaterial(string name, object obj_array, int index);
            void CreateMeshPos(object obj_transform);
            /// <summary>
            /// Mesh positions, UVs, surfaces, properties, object types and hashes each travel as a
            /// separate VARIANT, with the level name as a plain string.
            /// </summary>
            void CreateMesh(object obj_pos, object obj_uv, object obj_surf, object obj_prop, object v_objType, object v_ahash, string level_name);
            void CreateLight(object obj_light);
            void CreateViewPoints(object obj_viewpoints, object obj_names);
            void CreateSheet(string jstring);
            void CreateRoom(object obj_transform, object obj_prop);            


            int ProgressBar(String message, int progress, int command);
        }

    /// <summary>
    /// Each callback uses stdcall and passes strings as BSTR to match the native host.
    /// </summary>
    [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
    public delegate int OpenSheetCallback([MarshalAs(UnmanagedType.BStr)]String value);

    [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
    public delegate int IsSheetOpenCallback([MarshalAs(UnmanagedType.BStr)]String value);

    /// <summary>
    /// The bool has no MarshalAs attribute, so it crosses as a four-byte Win32 BOOL, and the native
    /// function must take that size.
    /// </summary>
    [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
    public delegate void ITOnMarkerViewCallback([MarshalAs(UnmanagedType.BStr)]String value, bool useSections);

    /// <summary>
    /// The marshaller turns the BSTR returned by the native function into a managed string.
    /// </summary>
    [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.BStr)]
    public delegate String GetProjectLocationCallback();

    /// <summary>
    /// Values follow declaration order, START 0 up to NOMESHES 4, so inserting a member shifts
    /// every later number.
    /// </summary>
    internal enum PB_command
    {
        START = 0,
        PROGRESS,
        STEP,
        END,
        NOMESHES
    };


    [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
    public delegate void ExportCallback([MarshalAs(UnmanagedType.BStr)]String value);

    [UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
    public delegate void GetSheetCallback();


}
