/*
 * Builds a list and creation entry from an existing marker, copying its abbreviation, title and
 * color and preparing one issue template up front that carries the marker's issue data and pin
 * settings.
 */
using aux;

using markup;

using vim;

public class StampCopy : IStampDataForList, IStampDataForCreation, IHasIssueTemplate
{
    /// <summary>
    /// Shared counter across all instances, so copies get the ids "0", "1", "2" and so on in
    /// creation order.
    /// </summary>
    private static int lastID;

    /// <summary>
    /// Always null, since a copy is not backed by a StampType.
    /// </summary>
    public StampType TryGetStamp()
    {
        return null;
    }

    public string ABR { get; private set; }

    public string desc { get; private set; }

    public int order { get; set; }

    public ColorTypeEnum colorEnum { get; private set; }

    private NN<IssueTemplateData> template;
    private string id = string.Empty;

    string IStampDataForCreation.id
    {
        get
        {
            return id;
        }
    }

    public StampCopy(vim.Marker stampMarker)
    {
        this.id = StampCopy.lastID.ToString();
        ++StampCopy.lastID;

        ABR = StampsHelper.GetABR(stampMarker);
        this.desc = stampMarker.Title;
        colorEnum = StampsHelper.GetStampEnumColor(stampMarker);
        template = GeneralHelper.CreateNN(new IssueTemplateData(desc)).Value;
        template.nn.FillFromStampIssue(stampMarker);
        template.nn.SetPinData(new MarkupHelper.StampIssueApplyData(MarkersHelper.GetSheetPinScale(stampMarker), colorEnum, ABR, true, 0));
    }

    /// <summary>
    /// Returns the template built in the constructor, the same object on every call; lastSize is
    /// not used.
    /// </summary>
    public NN<IssueTemplateData> CreateIssueTemplate(float? lastSize = null)
    {
        return template;
    }
}
