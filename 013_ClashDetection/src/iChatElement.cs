/*
 * Contract for one chat entry in the marker chat. It exposes its container, object, date and
 * background, raises height and click events, refreshes from a comment, and shows or hides its
 * date label.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using input2;
#pragma warning disable 0168


public interface iChatElement : IGotBackground
{
    iGUI.iGUIElement mContainer{ get; }
    GameObject gObject { get; }

    event Action heightChanged;
    event Action OnClick;
    DateTime Date {get;}
 
    Color GetBackground { get; }
    GUIMarkerChat.eChatElement eType { get; }
    void RefreshCommonData(vim.Marker.Comment comment);
    bool IsDateVisible();
    void ShowDate(DateTime date);
    void HideDate();
    List<vim.Marker.Comment> GetComments();
}
