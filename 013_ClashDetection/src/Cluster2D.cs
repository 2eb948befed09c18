/*
 * Draws a cluster marker. It shows the total issue count in the centre and a ring of sector icons
 * coloured in proportion to how many issues are open, in progress, solved and closed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Cluster2D : Issue2DBase
{
    [SerializeField]
    Graphic innerCircle;
    [SerializeField]
    Text caption;
    [SerializeField]
    List<Image> sectorIcons;

    /// <summary>
    /// The order must match the status order in ApplyStatuesCount, which picks colours by index.
    /// </summary>
    static List<Color> statusColors = new List<Color>() {
        MarkersHelper.statuses[vim.Marker.StatusEnum.Open].color,
        MarkersHelper.statuses[vim.Marker.StatusEnum.InProgress].color,
        MarkersHelper.statuses[vim.Marker.StatusEnum.Solved].color,
        MarkersHelper.statuses[vim.Marker.StatusEnum.Closed].color
    };

    public void RefreshView(bool selected, int open, int inProgress, int solved, int closed)
    {
        var count = open + inProgress + solved + closed;

        // Counts above 999 show the infinity character instead of digits.
        caption.text = count > 999 ? aux.UserText.InfinityChar : count.ToString();

        ToggleSelectedView(selected);

        ApplyStatuesCount(open, inProgress, solved, closed);
    }

    private void ToggleSelectedView(bool someElementInsideSelected)
    {
        if (someElementInsideSelected)
        {
            innerCircle.color = ColorsDef.base_blue;
            caption.color = Color.white;
        }
        else
        {

            innerCircle.color = Color.white;
            caption.color = Color.black;
        }
    }

    /// <summary>
    /// Gives each status a share of the ring icons by rounding its fraction of the total, with at
    /// least one icon for any nonzero status. It then corrects the sum so it equals the icon count
    /// exactly.
    /// </summary>
    private void ApplyStatuesCount(int open, int inProgress, int solved, int closed)
    {
        float total = open + inProgress + solved + closed;

        var valueStatuses = new List<float>();
        valueStatuses.Add(open / total);
        valueStatuses.Add(inProgress / total);
        valueStatuses.Add(solved / total);
        valueStatuses.Add(closed / total);

        var elementsCount = sectorIcons.Count;
        var elementsCountStatus = new List<int>();
        for (int i = 0; i < valueStatuses.Count; i++)
        {
            var statusValue = valueStatuses[i];

            var statusEl = Mathf.RoundToInt(statusValue * elementsCount);
            if (statusValue > 0 && statusEl == 0)
                statusEl = 1;

            elementsCountStatus.Add(statusEl);
        }

        int elementsCountStatusSum = 0;
        foreach (var e in elementsCountStatus)
            elementsCountStatusSum += e;

        // Rounding and the one-icon minimum can miss the icon count. With 4 icons and counts
        // 1,1,1,7, the shares 0.4,0.4,0.4,2.8 round to 0,0,0,3, then become 1,1,1,3. Their sum is
        // 6, so diff is 2.
        var diff = elementsCountStatusSum - elementsCount;

        // An excess is removed one icon at a time from the current largest share, taking the first
        // index on ties: 1,1,1,3 becomes 1,1,1,2 and then 1,1,1,1. A shortfall is added in one
        // step to the largest share.
        while (diff != 0)
        {
            var maxIndex = -1;
            var maxValue = -1;
            for (int i = 0; i < elementsCountStatus.Count; i++)
            {
                var v = elementsCountStatus[i];
                if (v > maxValue)
                {
                    maxIndex = i;
                    maxValue = v;
                }
            }

            if (diff > 0)
            {
                elementsCountStatus[maxIndex]--;
                diff--;
            }
            else
            {
                elementsCountStatus[maxIndex] += -diff;
                diff = 0;
            }
        }

        // Icons are filled from this index downward, wrapping to the end. With 8 icons the offset
        // is 1, so j = 0, 1, 2 map to icons 1, 0, 7.
        var offset = Mathf.RoundToInt(sectorIcons.Count * .25f) - 1;

        var sectorIconsProcessed = 0;
        for (int i = 0; i < elementsCountStatus.Count; i++)
        {
            var el = elementsCountStatus[i];

            var color = statusColors[i];

            for (int j = sectorIconsProcessed; j < sectorIconsProcessed + el; ++j)
                sectorIcons[TransformIndex(offset, j)].color = color;

            sectorIconsProcessed += el;
        }
    }

    private int TransformIndex(int offset, int i)
    {
        var result = offset - i;
        if (result < 0)
            result = sectorIcons.Count + result;

        return result;
    }
}
