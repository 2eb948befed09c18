/*
 * Adapts link presets to the INamed list items: a null-backed Default entry stands for all 3D
 * scenes, and GeneratePresetMediators builds a list of Default followed by each preset sorted by
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ui5;
using vim;

public sealed class LinkPresetMediator : INamed, IEquatable<INamed>
{
    private readonly LinkPreset rawData;

    public LinkPresetMediator(LinkPreset raw)
    {
        rawData = raw;
    }

    public string Title
    {
        get
        {
            if (rawData == null)
            {
                return "All 3d scenes";
            }
            return rawData.Name;
        }
    }

    public string GUID
    {
        get
        {
            if (rawData == null)
            {
                return null;
            }
            return rawData.guid;
        }
    }

    /// <summary>
    /// Shared null-backed entry; because Equals compares references, only this very instance
    /// matches itself as the all-scenes choice.
    /// </summary>
    public static LinkPresetMediator Default = new LinkPresetMediator(null);

    public bool Equals(INamed other)
    {
        return ReferenceEquals(this, other);
    }

    public static IReadOnlyCollection<INamed> GeneratePresetMediators(ICollection<LinkPreset> rawList)
    {
        List<INamed> mediators = new List<INamed>(){Default};

        // A null rawList makes this null, so the result then holds just Default.
        var orderedRawList = rawList?.OrderBy(preset => preset.Name, NaturalOrderComparer.Instance);

        if (orderedRawList == null)
        {
            return mediators;
        }
        
        foreach (var rawData in orderedRawList)
        {
            var mediator = new LinkPresetMediator(rawData);
            mediators.Add(mediator);
        }

        return mediators;
    }
}
