// New in the build: written from its callers (the issue chat's field-change messages: their text and the chat
// search) and the change texts of UserText that name each changed field.
using System.Collections.Generic;
using System.Linq;
using aux;
using Field = vim.Marker.Field;

/// <summary>
/// The text of a field-change comment: one line per changed field, in the issue's field order ("Changed status
/// from Open to Solved", "Added tags: a, b", ...).
/// </summary>
public static class DiffCommentExtension
{
    /// <summary>
    /// Returns null when the comment or either snapshot is missing. When no flagged field produces
    /// a line, it returns an empty string.
    /// </summary>
    public static string GetText(this vim.Marker.DiffComment comment)
    {
        if (comment == null || comment.Prev == null || comment.New == null)
            return null;
        var prev = comment.Prev;
        var next = comment.New;
        var lines = new List<string>();
        // Fields is a flag set, and each check tests a single bit.
        bool Has(Field f) => (comment.Fields & f) != 0;

        if (Has(Field.Title))
            lines.Add(UserText.ChangedTitle);
        if (Has(Field.Status))
            lines.Add(string.Format(UserText.ChangedStatusFromTo, StatusName(prev.Status), StatusName(next.Status)));
        if (Has(Field.Priority))
            lines.Add(string.Format(UserText.ChangedPriorityFromTo, PriorityName(prev.Priority), PriorityName(next.Priority)));
        if (Has(Field.Assigned))
            lines.Add(string.Format(UserText.ChangedAssigneeTo, UserName(next.Assigned)));
        if (Has(Field.Reporter))
            lines.Add(string.Format(UserText.ChangedReporterTo, UserName(next.Reporter)));
        if (Has(Field.Deadline))
            lines.Add(string.Format(UserText.ChangedDeadlineFromTo, MarkersHelper.GetDeadlineString(prev.Deadline), MarkersHelper.GetDeadlineString(next.Deadline)));
        if (Has(Field.Visibility))
            lines.Add(string.Format(UserText.ChangedVisibilityTo, next.Visibility == vim.Marker.VisibilityEnum.All ? UserText.Public : UserText.Private));
        if (Has(Field.Watchers))
        {
            // Added(prev, next) gives the watchers that were added. The second call swaps the
            // arguments to get the watchers that were removed, and it uses the same text for one
            // watcher and for several.
            AddListChange(lines, Added(prev.Watchers, next.Watchers).Select(UserName).ToList(), UserText.AddedWatcher, UserText.AddedWatchers);
            AddListChange(lines, Added(next.Watchers, prev.Watchers).Select(UserName).ToList(), UserText.RemovedFromWatchers, UserText.RemovedFromWatchers);
        }
        if (Has(Field.Tags))
        {
            AddListChange(lines, Added(prev.Tags, next.Tags), UserText.AddedTag, UserText.AddedTags);
            AddListChange(lines, Added(next.Tags, prev.Tags), UserText.RemovedTag, UserText.RemovedTags);
        }
        if (Has(Field.StampAbbr))
            lines.Add(string.Format(UserText.ChangedStampAbbreviationFromTo, prev.StampAbbr, next.StampAbbr));
        if (Has(Field.StampColor))
            lines.Add(string.Format(UserText.ChangedStampColorFromTo, (markup.ColorTypeEnum)prev.StampColor, (markup.ColorTypeEnum)next.StampColor));
        if (Has(Field.Markups))
            lines.Add(UserText.MarkupChanged);
        if (Has(Field.Snapshot))
            lines.Add(UserText.ChangedSnapshot);
        if (Has(Field.Camera))
            lines.Add(UserText.ChangedCamera);
        if (Has(Field.Sheet))
            lines.Add(UserText.ChangedSheet);
        if (Has(Field.Sectioncuts))
            lines.Add(UserText.ChangedSection);
        if (Has(Field.Selections))
            lines.Add(UserText.ChangedSelection);
        if (Has(Field.VisSelect))
            lines.Add(UserText.ChangedVisibility);
        if (Has(Field.ColorSelect))
            lines.Add(UserText.ChangedObjectsColors);
        if (Has(Field.PhaseSelect))
            lines.Add(UserText.ChangedPhase);
        // Either clash flag, or both, produce a single line.
        if (Has(Field.Clash) || Has(Field.RClash))
            lines.Add(UserText.ChangedClashes);
        return string.Join("\n", lines);
    }

    static List<string> Added(List<string> from, List<string> to)
    {
        // Null lists count as empty, and Except drops duplicates. For example, from [a, b] and to
        // [b, c, c] gives [c].
        return (to ?? new List<string>()).Except(from ?? new List<string>()).ToList();
    }

    static void AddListChange(List<string> lines, List<string> items, string one, string many)
    {
        // An empty list adds no line. For example, [x, y] adds the "many" text followed by " x,
        // y".
        if (items.Count > 0)
            lines.Add((items.Count == 1 ? one : many) + " " + string.Join(", ", items));
    }

    static string UserName(string email)
    {
        // A null or empty email shows as None rather than being looked up.
        return string.IsNullOrEmpty(email) ? UserText.None : MarkersHelper.GetUserName(email);
    }

    static string StatusName(vim.Marker.StatusEnum status)
    {
        // A status missing from the table falls back to its enum name.
        return MarkersHelper.statuses.TryGetValue(status, out var data) ? UserText.GetLocalizedString(data.text) : status.ToString();
    }

    static string PriorityName(vim.Marker.PriorityEnum priority)
    {
        return MarkersHelper.priorities.TryGetValue(priority, out var data) ? UserText.GetLocalizedString(data.localizationKey) : priority.ToString();
    }
}
