/*
 * Wraps one stamp preset together with its category preset and derives values from them: color, a
 * sort key, and broken status. FillPropsFromData recomputes all three and runs on construction, on
 * every data or category change, and on category reassignment. It also exposes a GUID-based id and
 * builds issue templates from both presets.
 */
using System;
using System.Linq;
using System.Text;

using aux;

using markup;

using vim;

public class StampType : IStampDataForList, IStampDataForCreation, IHasIssueTemplate
{
    public Guid GUID
    {
        get
        {
            return vimStampData.GUID;
        }
    }

    public int order { get; set; }

    public string ABR
    {
        get
        {
            return vimStampData.StampAbbr;
        }
    }

    public string desc
    {
        get
        {
            return vimStampData.Title;
        }
    }

    public string sortString { get; private set; }

    /// <summary>
    /// Taken from the GUID at construction and not updated afterwards, so the creation id stays the
    /// same even if the preset object later changes.
    /// </summary>
    private string guidString;

    private RefNullable<ColorTypeEnum> colorEnum { get; set; }

    public StampsCategory category { get; private set; }
    public MarkerPreset vimStampData { get; private set; } 
    public MarkerPreset vimCategoryData { get; private set; }

    public bool IsBroken { get; private set; }

    public StampType(MarkerPreset stampData, StampsCategory category)
    {
        guidString = stampData.GUID.ToString();
        vimStampData = stampData;
        this.category = category;
        vimCategoryData = category.TryGetVimData();

        FillPropsFromData();
    }

    public void HandleStampDataChange()
    {
        FillPropsFromData();
    }

    public void HandleCategoryDataChange()
    {
        FillPropsFromData();
    }

    /// <summary>
    /// The category preset is refreshed before FillPropsFromData runs, because the color depends on
    /// it.
    /// </summary>
    public void ChangeCategory(StampsCategory category)
    {
        this.category = category;
        vimCategoryData = category.TryGetVimData();

        FillPropsFromData();
    }

    public void RefreshBrokenStatus()
    {
        IsBroken = StampBrokenHelper.CheckPresetHasMissings(vimStampData);
    }

    private void FillPropsFromData()
    {
        colorEnum = StampsHelper.GetColor(vimStampData, vimCategoryData);
        sortString = InflateAbr(ABR);
        RefreshBrokenStatus();
    }

    public bool IsSameId(StampType other)
    {
        return other.GUID == GUID;
    }

    StampType IStampDataForList.TryGetStamp()
    {
        return this;
    }

    public NN<IssueTemplateData> CreateIssueTemplate(float? lastSize = null)
    {
        IssueTemplateData issueData = new IssueTemplateData(vimStampData.Title);

        issueData.FillStampIssueData(vimStampData, vimCategoryData, lastSize);

        return GeneralHelper.CreateNN(issueData).Value;
    }

    string IStampDataForCreation.id
    {
        get
        {
            return this.guidString;
        }
    }

    ColorTypeEnum IStampDataForCreation.colorEnum
    {
        get
        {
            // Falls back to Red when no color could be resolved from the stamp or category preset.
            if (colorEnum != null)
            {
                return colorEnum.Value;
            }
            
            return ColorTypeEnum.Red;
        }
    }

    /// <summary>
    /// One builder shared by all calls and cleared at the start of each call.
    /// </summary>
    private static StringBuilder inflaterSB = new StringBuilder(3);

    /// <summary>
    /// Builds the sort key. An abbreviation of three or more characters is returned unchanged. A
    /// shorter one gets zeros inserted before its first digit until it is three long, so "A1"
    /// becomes "A01" and "7" becomes "007". "AB" has no digit and stays "AB".
    /// </summary>
    private static string InflateAbr(string abr)
    {
        const int VIMMABLE_RTL_LENGTH = 3;

        if (abr.Length >= VIMMABLE_RTL_LENGTH)
        {
            return abr;
        }

        inflaterSB.Length = 0;

        int num = abr.Length;

        for (int i = 0; i < abr.Length; i++)
        {
            char symbol = abr[i];
            
            if (char.IsDigit(symbol))
            {
                // num starts at the abbreviation's length and reaches 3 after the first digit, so
                // only the first digit gets padding in front of it.
                for(; num < VIMMABLE_RTL_LENGTH; num++)
                {
                    inflaterSB.Append('0');
                }
            }

            inflaterSB.Append(symbol);
        }

        return inflaterSB.ToString();
    }
}
