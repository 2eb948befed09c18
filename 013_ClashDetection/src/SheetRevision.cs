/*
 * Holds one revision of a project sheet together with the CDE revision that matches it, if there
 * is one. It exposes that revision's state as evented properties. ChangeCde is the single place
 * that swaps the CDE revision. It rewires the CDE id subscription, the link flag, the export
 * connection and three linked properties, so watchers of the properties keep their subscriptions
 * across swaps. When no CDE revision is supplied, one is built from the sheet's stored CDE link;
 * if that fails, every property falls back to its empty value.
 */
using System;
using aux;
using ralveto;
using ralveto.db;
using static vim.Marker;

public class SheetRevision
{
    public readonly NN<Project.Sheet> sheetDoc;
    public NN<ProjectRev> dbRevision;
    public NN<Project.Sheet> evvirelRevSheet;

    public readonly EventedProperty<IIconButtonConnection> exportConnectionProp;
    public readonly EventedProperty<string> cdeIdProp;
    public readonly EventedProperty<bool> IsOfflineProp = new EventedProperty<bool>(false);
    public readonly EventedProperty<long?> cdeVersionNumberProp = new EventedProperty<long?>(null);
    public readonly EventedProperty<DateTime?> OfflineSyncDateProp;
    /// <summary>
    /// Each LinkedProps starts with no source and a target property; the third argument equals the
    /// target's initial value. ChangeCde later points the source at the CDE revision or at null.
    /// </summary>
    public readonly LinkedProps<long?> versionNumberLink;
    public readonly LinkedProps<bool> offlineLink;
    public readonly LinkedProps<DateTime?> offlineSyncDateLink;
    /// <summary>
    /// True exactly when a CDE revision is attached; it also enables openInCdeConnection.
    /// </summary>
    public readonly EventedProperty<bool> IsRevisionWithCdeLinkProp = new EventedProperty<bool>();
    public readonly IconButtonConnection openInCdeConnection;
    public ISheetCdeRevision cde { get; private set; }

    public SheetRevision(NN<Project.Sheet> sheet, NN<ProjectRev> dbRevision, ISheetCdeRevision cdeRev)
    {
        sheetDoc = sheet;
        this.dbRevision = dbRevision;
        evvirelRevSheet = SheetsHelper.GetSheetByRevision(sheetDoc, dbRevision);
        // Starting from null makes ChangeCde skip unsubscribing, since there is no previous
        // revision yet.
        this.cde = null;
        // The offline sync date property is created inline here so it exists before being linked.
        offlineSyncDateLink = new LinkedProps<DateTime?>(null, OfflineSyncDateProp = new EventedProperty<DateTime?>(null), null);
        offlineLink = new LinkedProps<bool>(null, IsOfflineProp, false);
        versionNumberLink = new LinkedProps<long?>(null, cdeVersionNumberProp, null);
        this.exportConnectionProp = new EventedProperty<IIconButtonConnection>(null);
        this.cdeIdProp = new EventedProperty<string>();
        this.openInCdeConnection = new IconButtonConnection(this.IsRevisionWithCdeLinkProp, TypeHelper.CreateTrueProp(), ShowInCdeGallery);
        ChangeCde(cdeRev, evvirelRevSheet);
    }
    public void Update(NN<ProjectRev> rev, ISheetCdeRevision cdeRev)
    {
        // The sheet is looked up again only when the revision uuid differs; the CDE revision is
        // re-evaluated on every call.
        if (this.dbRevision.nn.uuid != rev.nn.uuid)
        {
            this.dbRevision = rev;
            evvirelRevSheet = SheetsHelper.GetSheetByRevision(sheetDoc, dbRevision);
        }
        this.ChangeCde(cdeRev, evvirelRevSheet);
    }

    /// <summary>
    /// Returns null if the sheet has no usable CDE link or the CDE cannot create a file for it.
    /// </summary>
    private ISheetCdeRevision TryCreateCorrespondingLastCdeRevision(NN<Project.Sheet> sheetRevision)
    {
        CdeFileLink? link = CdeHelper.CreateCdeLink(SheetsHelper.GetCdeLink(sheetRevision.nn));
        if (link.HasValue)
        {
            string filename = DocumentHelper.GetFullName(sheetDoc.nn);
            var value = link.Value;
            var cdeFile = value.cdeObj.nn.TryCreateFile(filename, value.fileId);
            if (cdeFile != null)
            {
                return new SheetCdeRevizion(cdeFile);
            }
        }
        return null;
    }
    private void ChangeCde(ISheetCdeRevision newCdeRev, NN<Project.Sheet> sheetRevision)
    {
        if (newCdeRev == null)
        {
            //if cde revision was not passed, we should try create it
            newCdeRev = TryCreateCorrespondingLastCdeRevision(sheetRevision);
        }

        // The old revision's handler is detached before the swap, so it can no longer overwrite
        // cdeIdProp.
        if (this.cde != null)
        {
            this.cde.HistoryID.OnChanged -= SetCdeId;
        }
        this.cde = newCdeRev;
        if (this.cde != null)
        {
            // Sets the handler and refreshes at once, so cdeIdProp takes the new id right away.
            this.cde.HistoryID.SetHandlerAndRefresh(SetCdeId);
        }
        else
        {
            SetCdeId(null);
        }
        this.IsRevisionWithCdeLinkProp.Value = this.cde != null;
        exportConnectionProp.Value = this.cde?.GetExportConnection();
        offlineLink.ChangeSource(this.cde?.isOffline);
        offlineSyncDateLink.ChangeSource(this.cde?.offlineSyncDate);
        versionNumberLink.ChangeSource(this.cde?.versionNumber);
    }
    public ICde GetCdeObj()
    {
        // Null when no CDE revision is attached.
        return this.cde?.GetCdeObj().nn;
    }

    private void SetCdeId(string cdeId)
    {
        cdeIdProp.Value = cdeId;
    }
    private void ShowInCdeGallery()
    {
        this.cde?.ShowInCdeGallery();
    }

    public static NN<SheetRevision> GenerateLastVersion(NN<Project.Sheet> sheet)
    {
        // Passing null for the CDE revision makes the constructor try to build one from the latest
        // revision's link.
        return GeneralHelper.CreateNN(new SheetRevision(sheet, SheetsHelper.GetRevisionNN(sheet), null)).Value;
    }
}
