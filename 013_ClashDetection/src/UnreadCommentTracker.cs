// New in the build: written from its caller (GUIMarkerChat makes one when it starts and clears it when it
// closes an issue's chat).
using System;
using System.Collections.Generic;

/// <summary>
/// The comments of the open issue's chat that were unread when they were shown; cleared when the chat closes.
/// </summary>
public class UnreadCommentTracker
{
    private readonly HashSet<Guid> unreadShown = new HashSet<Guid>();

    public void Clear()
    {
        unreadShown.Clear();
    }
}
