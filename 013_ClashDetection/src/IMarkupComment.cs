/*
 * Declares contracts for the attachment area of a marker comment and for marker panels. The area
 * adds file, image and CDE file elements. Each element refreshes its status and reports, through
 * an out parameter, whether it matches an attachment id.
 */
using UnityEngine;
using UnityEngine.UI;
using iGUI;
using static vim.Marker;
using input2;
using vim;
using GameObject = UnityEngine.GameObject;
using ScrollRect = UnityEngine.UI.ScrollRect;


#pragma warning disable 0168
public interface IMarkerAttachmentsElement
{
    void AddFileElement(vim.Marker.AttachmentComment attach);
    void AddImageElement(vim.Marker marker, vim.Marker.AttachmentComment attach);
    void AddCdeFileElement(vim.Marker.DiffComment diffCmnt, vim.Marker.CDELink cdeLink);
}

public interface IMarkerAttachmentElement : IGotBackground
{
    vim.Marker.Comment commentData { get; }
    iGUI.iGUIElement mContainer { get; }
    GameObject gObject { get; }
    void RefreshStatus();
    bool IsThis(IAttachId attachIdToSelect, out float y);
}

public interface iMarkerPanel
{
    void Refresh(MarkerComponent comp, ClashPair? clash = null);
    void Clear();
}
