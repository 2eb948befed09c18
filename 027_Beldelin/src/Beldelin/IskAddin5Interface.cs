/*
 * Declares the COM contracts between the host and the add-in, both exposed through IDispatch.
 * UserEvents lists two outgoing events that carry an int. IskAddin5 lists lifecycle calls, a set
 * of dll_ calls that hand scene data across as Objects, and a progress call. PB_command names four
 * numeric progress commands, and EventDel5 has the same signature as the events.
 */
using System;
using System.Runtime.InteropServices;

namespace Beldelin
{
    /// <summary>
    /// Takes the same single int as both UserEvents methods, so one delegate type fits either
    /// event.
    /// </summary>
    public delegate void EventDel5(int val);

    /// <summary>
    /// Values are pinned explicitly, from 0 to 3, so their numbers stay fixed when sent as plain
    /// ints.
    /// </summary>
    enum PB_command
    {
        START = 0,
        PROGRESS = 1,
        STEP = 2,
        END = 3
    }

    /// <summary>
    /// Dispatch-only: late-bound callers reach these members through IDispatch, so the DispIds
    /// below are what they resolve.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]    
    public interface UserEvents
    {
        /// <summary>
        /// Fixed DispIds keep the event numbers stable; renumbering them would break callers
        /// already bound to 1 and 2.
        /// </summary>
        [DispId(1)]
        void OnExport5Event(int val);

        [DispId(2)]
        void OnCancel5Event(int val);
    }


    /// <summary>
    /// No DispIds are given here, so the runtime assigns them to these members.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IskAddin5
    {        

        void OnStartUp5(string version_number);
        void OnOpen5(string path);
        void OnButtonExport5(int number_faces_in_model, long shadowinfo, double Latitude, double Longitude, double NorthAngle);
        void OnLinkSettings5();
        void OnQuit5();

        void dll_CreatePositionComponent(Object obj_transform, Object obj_name, Int32 entityID);
        void dll_PopTransform();
        bool dll_hasMaterial(string material_name);
        void dll_AddMaterial(Object obj_material);
        void dll_AddCamera(Object obj_pos, Object obj_dir, Object obj_up, long shadowinfo);
        void dll_AddFace(int polygon_count, Object obj_face, string def_guid);
        void dll_CreateImage(string filename, Object obj_img, Object obj_transf);
        void dll_CreateLight(Object obj_light, string s_guid);
        void dll_CreateViewpoints(Object obj_viewpoints);
        void dll_CreatePreview(string jpg_preview);
        void dll_Finish();

        int ProgressBar(string message, int progress, int command);

    }
}
