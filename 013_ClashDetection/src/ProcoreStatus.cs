/*
 * Reads a marker's Procore status string against two vocabularies, RFI states and legacy
 * coordination-issue states. Both are parsed from the same string. The RFI value wins when both
 * match, and the legacy value is used only when the RFI one is null. The captions and the two
 * number-placement queries all branch the same way.
 */
using aux;
using vim;

public class ProcoreStatus
{
    /// <summary>
    /// Values start at 1 explicitly.
    /// </summary>
    public enum RFI
    {
        Draft = 1,
        Open = 2,
        Accepted = 3,
        Closed = 4
    }

    /// <summary>
    /// NotConnected is the no-match result of ParseLegacyValue.
    /// </summary>
    enum CoordinationIssue
    {
        Open,
        Elevated,
        Released,
        ReadyForReview,
        Closed,
        NotConnected = 99
    }

    public RFI? Value { get; private set; }
    /// <summary>
    /// Kept even when Value is set, but read only when Value is null.
    /// </summary>
    CoordinationIssue legacyValue;

    const string ProcoreDraftStatusId = "draft";
    const string ProcoreOpenStatusId = "open";
    const string ProcoreAcceptedStatusId = "accepted";
    const string ProcoreClosedStatusId = "closed";

    /// <summary>
    /// "open" and "closed" match the RFI ids too, so those strings yield both values and the RFI
    /// one wins.
    /// </summary>
    const string LEGACY_ProcoreOpenStatusId = "open";
    const string LEGACY_ProcoreElevatedStatusId = "blocked";
    const string LEGACY_ProcoreReleasedStatusId = "unblocked";
    const string LEGACY_ProcoreReadyForReviewStatusId = "ready_for_review";
    const string LEGACY_ProcoreClosedStatusId = "closed";

    public static ProcoreStatus TryCreate(vim.Marker.Procore markerProcore)
    {
        if (markerProcore == null)
            return null;

        var rfiValue = TryParseValue(markerProcore.status);
        var legacyValue = ParseLegacyValue(markerProcore.status);

        // Example: "blocked" gives null and Elevated, so a status is built; "foo" or a null string
        // matches no constant in either switch, so it returns null.
        if (rfiValue == null && legacyValue == CoordinationIssue.NotConnected)
            return null;

        return new ProcoreStatus(rfiValue, legacyValue);
    }

    private ProcoreStatus(RFI? rfiValue, CoordinationIssue legacyValue)
    {
        Value = rfiValue;

        this.legacyValue = legacyValue;
    }

    public string GetCaption()
    {
        if (Value != null)
            return GetTitle(Value.Value);

        return GetLegacyTitle(legacyValue);
    }

    /// <summary>
    /// True for every RFI state, but only Elevated and Released among legacy states.
    /// </summary>
    public bool IsNeedShowNumber()
    {
        return Value != null
            || legacyValue == CoordinationIssue.Elevated
            || legacyValue == CoordinationIssue.Released;
    }

    public bool IsNumberBeforeCaption()
    {
        if (Value != null)
        {
            return Value == RFI.Accepted || Value == RFI.Closed;
        }

        // Legacy states never put the number first.
        return false;
    }

    private static RFI? TryParseValue(string statusStr) => statusStr switch
    {
        ProcoreDraftStatusId => RFI.Draft,
        ProcoreOpenStatusId => RFI.Open,
        ProcoreAcceptedStatusId => RFI.Accepted,
        ProcoreClosedStatusId => RFI.Closed,
        _ => null
    };

    private static CoordinationIssue ParseLegacyValue(string statusStr) => statusStr switch
    {
        LEGACY_ProcoreOpenStatusId => CoordinationIssue.Open,
        LEGACY_ProcoreElevatedStatusId => CoordinationIssue.Elevated,
        LEGACY_ProcoreReleasedStatusId => CoordinationIssue.Released,
        LEGACY_ProcoreReadyForReviewStatusId => CoordinationIssue.ReadyForReview,
        LEGACY_ProcoreClosedStatusId => CoordinationIssue.Closed,
        _ => CoordinationIssue.NotConnected
    };

    /// <summary>
    /// Closed and Accepted begin with ": ", the two states where IsNumberBeforeCaption is true.
    /// Draft and Open share the elevated text.
    /// </summary>
    string GetTitle(RFI status) => status switch
    {
        RFI.Closed => ": " + UserText.GetLocalizedString("Closed"),
        RFI.Accepted => ": " + UserText.ProcoreAcceptedStatus,
        RFI.Draft or RFI.Open => UserText.ProcoreElevatedStatus,
        _ => null
    };

    string GetLegacyTitle(CoordinationIssue status) => status switch
    {
        CoordinationIssue.Open => UserText.GetLocalizedString("StatusOpen"),
        CoordinationIssue.Closed => UserText.GetLocalizedString("Closed"),
        CoordinationIssue.Elevated => UserText.ProcoreElevatedStatus,
        CoordinationIssue.ReadyForReview => UserText.LEGACY_ProcoreReadyForReviewStatus,
        CoordinationIssue.Released => UserText.LEGACY_ProcoreReleasedStatus,
        _ => null
    };
}
