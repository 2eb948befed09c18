/*
 * Builds user-facing messages for search sets whose status is not Ok, naming the chain of linked
 * sets that leads to the problem. GetNodeStatusString picks the path text by status.
 * GetStatusString or GetRecursiveStatusString then wrap that text in a localized UserText format.
 * Set names are found by looking up each GUID among the loaded search sets. GetSetRefPathAsString
 * separately joins the path entries of a set reference with slashes.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using aux;
using System.Linq;
using System.Text;

using VIM = vim;
using PROJ = ralveto.Project.Props5;
using SDK = vim.MarkerSearchSet;
using DB = ralveto.db;

public class SearchSetStatusUtil
{
    #region Review to zone
    public enum eEvvirelZoneErrorType
    {
        NONE,
        SearchSetNotSetted,
        BrokenLink,
        RecursiveLink,
        LinkFromSharedToPersonal,
        SearchSetNotFound
    }
    #endregion

    public string GetNodeStatusString(VIM::MarkerSearchSet mss)
    {
        // Only nodes with a problem get text; a null set, any other role, or Ok status returns
        // empty.
        if (mss == null || mss.Role != SDK.NodeRole.Node || mss.Status == SDK.SearchSetStatus.Ok)
            return string.Empty;

        var status = string.Empty;
        if (mss.Status == SDK.SearchSetStatus.BrokenLink)
        {
            var brokenLink = mss.StatusBrokenLink;
            // The missing target's name is the last entry of its own path, or empty when the link
            // or its path is null.
            string brokenLinkName = brokenLink?.Path == null ? string.Empty : brokenLink.Path[brokenLink.Path.Count - 1];
            status = GetStatusPathString(mss.StatusPath, brokenLinkName);
        }
        else if(mss.Status == SDK.SearchSetStatus.LinkFromSharedToPersonal)
        {
            status = GetStatusPathString(mss.StatusPath);
        }
        else if (mss.Status == SDK.SearchSetStatus.RecursiveLink)
        {
            // Recursive links skip GetStatusString, because their message depends on whether the
            // cycle closes on this same set.
            return GetRecursiveStatusString(mss);
        }
        else if(mss.StatusPath.Count > 2)
        {
            status = GetStatusPathString(mss.StatusPath);
        }

        return GetStatusString(mss, status);

    }

    string GetStatusString(VIM::MarkerSearchSet mss, string statusPathStr)
    {
        switch(mss.Status)
        {
            case SDK.SearchSetStatus.BrokenLink:
                return string.Format(UserText.SSContainsLinkToMissingSSFormat, mss.Name, statusPathStr);
            case SDK.SearchSetStatus.RecursiveLink:
                if (string.IsNullOrEmpty(statusPathStr))
                    return string.Format(UserText.SSContainsRecursiveLinkNoPathFormat, mss.Name);
                return string.Format(UserText.SSContainsRecursiveLinkToItselfWithPathFormat, mss.Name, statusPathStr);
            case SDK.SearchSetStatus.LinkFromSharedToPersonal:
                return string.Format(UserText.SSSharedContainsLinkToPersonalSSFormat, mss.Name, statusPathStr);
        }
        return mss.Status.ToString();
    }

    string GetRecursiveStatusString(VIM::MarkerSearchSet set)
    {
        var str = string.Empty;
        // The last GUID of the status path is the set the cycle closes on. When that is this set,
        // the message says it links to itself. Otherwise it names the loaded set, or "Null" when
        // none is loaded.
        var guid = set.StatusPath[set.StatusPath.Count - 1];
        var loadedSet = VIM.Marker.api.SearchSets.GetLoaded(guid);
        var loadedSetIsThisSet = loadedSet == set;
        var statusPathStr = GetStatusPathString(set.StatusPath);
        if (loadedSetIsThisSet)
        {
            str = string.Format(UserText.SSContainsRecursiveLinkToItselfWithPathFormat, set.Name, statusPathStr);
        }
        else
        {
            var loadedSetName = loadedSet?.Name ?? "Null";
            str = string.Format(UserText.SSContainsRecursiveLinkWithPathFormat, set.Name, loadedSetName, statusPathStr);
        }
        return str;
    }

    string GetStatusPathString(List<Guid> guids, string brokenLinkName = null)
    {
        var showBrokenLink = !string.IsNullOrEmpty(brokenLinkName);
        var statusPathStr = new StringBuilder();
        // Names are joined with " => ": sets A, B, C give "A => B => C", and with brokenLinkName X
        // they give "A => B => C => X". The walk stops at the first GUID that has no loaded set.
        var count = guids.Count - 1;
        for (int c = 0; c <= count; c++)
        {
            var guid = guids[c];
            var set = VIM.Marker.api.SearchSets.GetLoaded(guid);
            if (set == null)
                break;
            statusPathStr.Append(set.Name);
            if (c == count && !showBrokenLink)
                continue;
            statusPathStr.Append(" => ");
        }
        if (showBrokenLink)
            statusPathStr.Append(brokenLinkName);
        return statusPathStr.ToString();
    }

    public string GetSetRefPathAsString(PROJ.Search.SetRef setRef)
    {        
        // A null or empty path gives an empty string; otherwise ["a","b"] gives "a/b".
        if (setRef.Path == null || setRef.Path.Count == 0)
        {
            return string.Empty;
        }

        var path = new StringBuilder();

        var first = true;
        foreach (var entry in setRef.Path)
        {
            if (!first)
            {
                path.Append("/");
            }
            first = false;
            path.Append(entry);
        }

        return path.ToString();        
    }
}
