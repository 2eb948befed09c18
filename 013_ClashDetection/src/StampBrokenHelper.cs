/*
 * Finds users and tags referenced by a marker preset that no longer exist, and can strip them out.
 * CheckPresetHasMissings gives a quick yes or no. TryGetMissingsInPreset collects the missing
 * values per category into a MissingsDict. RemoveMissingsFromPreset takes such a dictionary, edits
 * the preset and sends it once through the presets API. A null or empty email counts as existing,
 * so an unassigned preset is not reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class StampBrokenHelper
{
  public class MissingsDict : Dictionary<MissingType, HashSet<string>>
  {
  }

  public enum MissingType
  {
    Assignee,
    Watchers,
    Tags
  }

  public static bool CheckPresetHasMissings(vim.MarkerPreset preset)
  {
    if (preset == null)
      return false;

    // A null preset counts as having nothing missing. The checks short-circuit in the order
    // assignee, watchers, tags.
    return (!CheckUserExists(preset.Assigned)) || HasMissingUsers(preset.Watchers) || HasMissingTags(preset.Tags);
  }

  /// <summary>
  /// Only categories that have at least one missing value get an entry. Example: watchers [a,b]
  /// with b unknown, assignee found and tags fine gives {Watchers: {b}}. A null preset gives an
  /// empty dictionary.
  /// </summary>
  public static MissingsDict TryGetMissingsInPreset(vim.MarkerPreset preset)
  {
    var missings = new MissingsDict();

    if (preset == null)
      return missings;

    if (!CheckUserExists(preset.Assigned))
    {
      missings.Add(MissingType.Assignee, new HashSet<string> {preset.Assigned});
    }

    if (preset.Watchers != null)
    {
      var missingUsers = FindMissingUsers(preset.Watchers);

      if (missingUsers.Any())
      {
        missings.Add(MissingType.Watchers, missingUsers);
      }
    }

    if (preset.Tags != null)
    {
      var missingTags = FindMissingTags(preset.Tags);

      if (missingTags.Any())
      {
        missings.Add(MissingType.Tags, missingTags);
      }
    }

    return missings;
  }

  public static void RemoveMissingsFromPreset(vim.MarkerPreset preset, MissingsDict missings)
  {
    // An empty dictionary returns before any API call.
    if (!missings.Any())
      return;

    foreach (var missingPair in missings)
    {
      var missingsType = missingPair.Key;
      var missingsSet = missingPair.Value;

      if (!missingsSet.Any())
        continue;

      switch (missingsType)
      {
        case MissingType.Assignee:
          // The assignee is cleared only if the preset still names one of the recorded missing
          // users.
          if (!missingsSet.Contains(preset.Assigned))
            continue;
          StampsHelper.ChangeNullableAssignee(preset, null, applyImmediately: true);
          break;
        case MissingType.Watchers:
          // Keeps only the watchers not listed as missing. This relies on preset.Watchers being
          // non-null whenever the dictionary has a Watchers entry.
          StampsHelper.ChangeWatchers(preset, preset.Watchers.FindAll(watcher => !missingsSet.Contains(watcher)), applyImmediately: true);
          break;
        case MissingType.Tags:
          StampsHelper.ChangeTags(preset, preset.Tags.FindAll(tag => !missingsSet.Contains(tag)), applyImmediately: true);
          break;
      }
    }

    // One change request carries all of the category edits.
    vim.Marker.api.Presets.Change(new List<vim.MarkerPreset>(1) {preset});
  }

  private static bool HasMissingTags(ICollection<string> tags)
  {
    var markers = aux.Singleton<Markers2>.Instance;
    return tags != null && tags.Any(x => !markers.TagExists(x));
  }

  private static bool HasMissingUsers(ICollection<string> emails)
  {
    return emails != null && emails.Any(x => !CheckUserExists(x));
  }

  private static HashSet<string> FindMissingTags(ICollection<string> tags)
  {
    var result = new HashSet<string>();

    if (tags != null)
    {
      var markers = aux.Singleton<Markers2>.Instance;

      result.UnionWith(tags.Where(x => !markers.TagExists(x)));
    }

    return result;
  }

  private static HashSet<string> FindMissingUsers(ICollection<string> emails)
  {
    var result = new HashSet<string>();

    if (emails != null)
    {
      result.UnionWith(emails.Where(x => !CheckUserExists(x)));
    }

    return result;
  }

  /// <summary>
  /// An email counts as existing if the account controller finds the user or it is the current
  /// account's own address.
  /// </summary>
  private static bool CheckUserExists(string email)
  {
    if (string.IsNullOrEmpty(email))
      return true;

    return
      aux.Singleton<services.AccountController>.Instance.FindUser(email) != null ||
      services.AccountController.IsSelf(email);
  }
}
