/*
 * Builds an Excel report of project markers with EPPlus in answer to a request from another app.
 * The work is queued onto the UI thread: the markers come from the project's marker cache, limited
 * to the requested GUIDs and sorted, and the team list gives an email-to-name lookup. Local helper
 * lambdas format people, lists, dates and statuses, so both data sheets show values the same way.
 * The workbook gets three sheets in fixed order: Human-readable, Raw Data and Info. The reply goes
 * out only after saving, or on failure.
 */
using System;
using System.Text;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using DorviLin;
using vim;

using OfficeOpenXml;
using OfficeOpenXml.Style;
using OfficeOpenXml.Style.XmlAccess;
using Color = System.Drawing.Color;


namespace BribeRo
{
    public partial class AppShareGUIMaster: AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter 
    {
        /// <summary>
        /// Handles an export request: decodes the arguments, opens the project's marker cache,
        /// writes a three-sheet workbook to upd_args.path and replies through answer with result 0
        /// on success or -3 with the exception message on failure. The work runs later on the UI
        /// thread, so this method returns before the reply is sent.
        /// </summary>
        public void rpcRequestExportToExcel(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Let's run UI task in the UI thread
            MainThreadActions.Add(() =>
            {
                // Every step, including decoding the request, sits inside this try so any failure
                // still sends a -3 reply instead of leaving the caller without an answer.
                try
                {
                    // The request carries the target path, the project bucket, folder and shared
                    // location, the optional GUID list, and the project name shown on the Info
                    // sheet.
                    UpdaterArgs upd_args = UpdaterArgs.Deserialize(data);

                    // The folder is turned into a file path by MakeFilePath before the reference
                    // is built from bucket, path and shared location.
                    ralveto.ProjectReference pr = new ralveto.ProjectReference(upd_args.bucket, ralveto.ProjectReference.MakeFilePath(upd_args.folder), upd_args.shared_location_path);

                    vim.MarkerAPI.Cache code_cache = new vim.MarkerAPI.Cache();
                    // Every later lookup goes through this opened cache: the marker list, the team
                    // and the stamp categories.
                    code_cache.OpenProject(pr);

                    // Build list of markers for export
                    List<SMarker> sm_list = new List<SMarker>();
                    // A null or empty names list exports every marker the cache returns. Otherwise
                    // only the listed GUIDs are exported, and names the cache does not return are
                    // dropped without notice.
                    if (upd_args.names != null && upd_args.names.Count > 0)
                    {
                        // Names are read in the order given, but the sort below sets the final
                        // order either way.
                        foreach(var name in upd_args.names)
                        {
                            // new Guid throws FormatException on a malformed name, which aborts
                            // the whole export with -3 rather than skipping that one name.
                            var marker = code_cache.Get(new Guid(name), 0);
                            if (marker != null)
                            {
                                sm_list.Add(marker);
                            }
                        }
                    }
                    else
                    {
                        // Each marker the cache yields is copied into the list, which is then
                        // sorted in place.
                        foreach(var marker in code_cache.All(true))
                        {
                            sm_list.Add(marker);
                        }
                    }

                    // Sort the list
                    sm_list.Sort((x, y) =>
                    {
                        // Sorts by ascending id, and markers with equal ids by title using
                        // culture-sensitive String.Compare. Both sheets use this order.
                        int cmp = x.id - y.id;
                        if (0 == cmp)
                        {
                            cmp = String.Compare(x.title, y.title);
                        }
                        return cmp;
                    });

                    // Build list of users: mapping from email to the user for pretty display
                    List<ralveto.Project.TeamUser> team = code_cache.teamLoad();
                    Dictionary<string, ralveto.Project.TeamUser> users = new Dictionary<string, ralveto.Project.TeamUser>();
                    foreach (var tu in team)
                    {
                        // Dictionary.Add throws if two team members share an email, and that fails
                        // the whole export.
                        users.Add(tu.EMail, tu);
                    }

                    // Helper to show user pretty name
                    Func<string, string> u2s = (string email) =>
                    {
                        // Null or empty email gives an empty cell. An email with no team member is
                        // shown as the raw email rather than a name.
                        if (!String.IsNullOrEmpty(email))
                        {
                            ralveto.Project.TeamUser tu;
                            return users.TryGetValue(email, out tu) ? tu.FullName : email;
                        }
                        return String.Empty;
                    };
                    // Joins non-empty strings with ", ", so ["a", "", null, "b"] gives "a, b". The
                    // list itself must not be null; every caller checks or builds it first.
                    Func<List<string>, string> tos = (List<string> list) =>
                    {
                        StringBuilder sb = new StringBuilder();
                        bool first = true;
                        foreach(var s in list)
                        {
                            if (!String.IsNullOrEmpty(s))
                            {
                                // first stays true until the first non-empty value is written, so
                                // leading empty entries never produce a leading separator.
                                if (!first)
                                {
                                    sb.Append(", ");
                                }
                                first = false;
                                sb.Append(s);
                            }
                        }
                        // An empty list, or one holding only empty values, gives an empty string.
                        return sb.ToString();
                    };

                    // keep within the cell text length limit, skipping duplicates
                    Func<List<string>, string> tos3 = (List<string> list) =>
                    {
                        // The set uses the default ordinal, case-sensitive comparer, so ["A", "a",
                        // "A"] gives "A, a".
                        var set = new HashSet<string>();
                        // Counts the characters of the text built so far, separators included.
                        int length = 0;
                        StringBuilder sb = new StringBuilder();
                        bool first = true;
                        foreach(var s in list)
                        {
                            if (!String.IsNullOrEmpty(s) && !set.Contains(s))
                            {
                                // The value is recorded as seen before the length check, but the
                                // loop breaks right after, so this does not affect the output.
                                set.Add(s);

                                // The 2 reserves room for the ", " separator. For example, with
                                // length 31990 and a 9-character value, 2+31990+9 = 32001, so that
                                // value and every later one are left out, even shorter ones.
                                if (2+length+s.Length > 32000)
                                {
                                    break;
                                }

                                length += s.Length;

                                if (!first)
                                {
                                    sb.Append(", ");
                                    // length counts separators as well as values, so it matches
                                    // the built text length.
                                    length+=2;
                                }
                                first = false;
                                sb.Append(s);
                            }
                        }
                        // Values stay in first-seen order, since the set only drops repeats. An
                        // empty list gives an empty string.
                        return sb.ToString();
                    };

                    // DateTime.MinValue marks an unset time and prints as an empty cell. Other
                    // values are converted with ToLocalTime and formatted in the current culture.
                    Func<DateTime, string> dt2s = (DateTime datetime) =>
                    {
                        if (datetime == DateTime.MinValue) return String.Empty;
                        // ToLocalTime treats a value of unspecified kind as UTC, and ToString
                        // follows the current culture, so the text depends on the machine's time
                        // zone and culture.
                        return datetime.ToLocalTime().ToString();
                    };
                    // Same rule as dt2s, but prints only the culture's short date.
                    Func<DateTime, string> d2s = (DateTime datetime) =>
                    {
                        if (datetime == DateTime.MinValue) return String.Empty;
                        return datetime.ToLocalTime().ToString("d");    // short date
                    };

                    // When a Procore link exists, its RFI state replaces the marker's own status
                    // text. "draft" and any status not listed both print as a draft RFI.
                    Func<SMarker, string> estatus = (SMarker sm) =>
                    {
                        if (sm.procore != null)
                        {
                            switch(sm.procore.status)
                            {
                                // The RFI number is inserted as is. With RFINumber 12 the cell
                                // reads "Elevated to RFI 12", "RFI 12: Accepted reply" or "RFI 12:
                                // Closed".
                                case "open": return string.Format("Elevated to RFI {0}", sm.procore.RFINumber);
                                case "accepted": return string.Format("RFI {0}: Accepted reply", sm.procore.RFINumber);
                                case "closed": return string.Format("RFI {0}: Closed", sm.procore.RFINumber);
                                case "draft":
                                default: return "Elevated to Draft RFI";
                            }
                        }
                        // Markers without a Procore link show the name of their status enum value.
                        return sm.status.ToString();
                    };


                    // An existing file is deleted so EPPlus creates a new package instead of
                    // opening the old workbook and adding sheets with clashing names.
                    FileInfo newFile = new FileInfo(upd_args.path);
                    if (newFile.Exists)
                    {
                        newFile.Delete();
                        // A fresh FileInfo is taken because the old one keeps the Exists state it
                        // had before the delete.
                        newFile = new FileInfo(upd_args.path);
                    }

                    // The package is bound to the path here, but the file is written only by Save
                    // at the end of this block. Disposing the package then releases it.
                    using (ExcelPackage package = new ExcelPackage(newFile))
                    {
                        // Cells later refer to this style by the name "HyperLink", so the two
                        // names must stay the same.
                        ExcelNamedStyleXml hyperlink = package.Workbook.Styles.CreateNamedStyle("HyperLink");
                        // Cells given this style show underlined blue text.
                        hyperlink.Style.Font.UnderLine = true;
                        hyperlink.Style.Font.Color.SetColor(Color.Blue);

                        // Human readable
                        {
                            // Sheets appear in the order they are added: this one, then Raw Data,
                            // then Info.
                            ExcelWorksheet rd = package.Workbook.Worksheets.Add("Human-readable");
                            // The bold range covers the 25 header columns set below. Widen it if
                            // columns are added.
                            rd.Cells[1, 1, 1, 25].Style.Font.Bold = true;
                            // Comment, Comment Reporter and Comment Date are only filled on
                            // comment rows, so these columns are grouped with the same outline
                            // level as those rows.
                            rd.Column(8).OutlineLevel = 1;
                            rd.Column(9).OutlineLevel = 1;
                            rd.Column(10).OutlineLevel = 1;

                            // The row code below uses these column numbers directly, so a header
                            // and the cells it labels must be moved together.
                            rd.Cells[1, 1].Value = "ID";
                            rd.Cells[1, 2].Value = "Snapshot";
                            rd.Cells[1, 3].Value = "Created";
                            rd.Cells[1, 4].Value = "Status";
                            rd.Cells[1, 5].Value = "Priority";
                            rd.Cells[1, 6].Value = "Title";
                            rd.Cells[1, 7].Value = "Assignee";
                            rd.Cells[1, 8].Value = "Comment";
                            rd.Cells[1, 9].Value = "Comment Reporter";
                            rd.Cells[1, 10].Value = "Comment Date";
                            rd.Cells[1, 11].Value = "Deadline";
                            rd.Cells[1, 12].Value = "Reporter";
                            rd.Cells[1, 13].Value = "Watchers";
                            rd.Cells[1, 14].Value = "Tags";
                            rd.Cells[1, 15].Value = "Stamp Abbreviation";
                            rd.Cells[1, 16].Value = "Stamp Category";
                            rd.Cells[1, 17].Value = "GUID";
                            rd.Cells[1, 18].Value = "Closed Date";
                            rd.Cells[1, 19].Value = "Procore Link";
                            rd.Cells[1, 20].Value = "Level";
                            rd.Cells[1, 21].Value = "Grid Location";
                            rd.Cells[1, 22].Value = "Room";
                            rd.Cells[1, 23].Value = "Space";
                            rd.Cells[1, 24].Value = "Area";
                            rd.Cells[1, 25].Value = "Zone";

                            // Row 1 holds the headers. Each marker takes one row, followed by one
                            // row per exported comment.
                            int row = 2;

                            foreach (var m in sm_list)
                            {
                                // The ID is written as a number, not as text.
                                rd.Cells[row, 1].Value = m.id;

                                // The last SNAPSHOT comment wins. The marker's own snapshot is
                                // used only when no snapshot comment exists.
                                bool hasSnapshot = false;
                                SMarker.Comment snapshotComment = null;
                                // All comments are scanned, and each markup comment replaces the
                                // one found before it.
                                foreach (var c in m.comments)
                                {
                                    if (c.type == SMarker.Comment.CommentType.Markups)
                                    {
                                        snapshotComment = c;
                                    }
                                }
                                if (snapshotComment != null)
                                {
                                    rd.Cells[row, 2].Value = "Snapshot";
                                    // With an empty link the cell shows the plain "Snapshot" text
                                    // only.
                                    if (!String.IsNullOrEmpty(snapshotComment.links.original))
                                    {
                                        try
                                        {
                                            // new Uri throws on a relative or malformed link. That
                                            // is caught so the cell keeps its "Snapshot" text
                                            // without a link, and the export goes on.
                                            rd.Cells[row, 2].Hyperlink = new Uri(snapshotComment.links.original);
                                            rd.Cells[row, 2].StyleName = "HyperLink";
                                        }
                                        catch(Exception) 
                                        { 
                                        }
                                    }
                                    // This is set even when the link is empty or fails to parse. A
                                    // markup comment without a usable link still keeps the
                                    // marker's own snapshot out.
                                    hasSnapshot = true;
                                }

                                // Reached only for markers with no markup comment at all.
                                if (!hasSnapshot && m.snapshot != null)
                                {
                                    rd.Cells[row, 2].Value = "Snapshot";
                                    if (!String.IsNullOrEmpty(m.snapshot.links.original))
                                    {
                                        try
                                        {
                                            rd.Cells[row, 2].Hyperlink = new Uri(m.snapshot.links.original);
                                            rd.Cells[row, 2].StyleName = "HyperLink";
                                        }
                                        catch(Exception) 
                                        { 
                                        }
                                    }
                                }

                                rd.Cells[row, 3].Value = dt2s(m.created);
                                rd.Cells[row, 4].Value = estatus(m);
                                // Priority is written as the enum value's name.
                                rd.Cells[row, 5].Value = m.priority.ToString();
                                rd.Cells[row, 6].Value = m.title;
                                rd.Cells[row, 7].Value = u2s(m.assigned);
                                // An unset deadline prints "Not set", while other unset dates in
                                // this row stay empty.
                                rd.Cells[row, 11].Value = m.deadline == DateTime.MinValue ? "Not set" : d2s(m.deadline);
                                rd.Cells[row, 12].Value = u2s(m.reporter);
                                // Each watcher is shown through u2s. An empty address gives an
                                // empty name, which tos then drops, so ["", "a@x"] shows only the
                                // second entry's name.
                                if (m.watchers != null && m.watchers.Count > 0)
                                {
                                    List<string> watchers = new List<string>(m.watchers.Count);
                                    foreach(var w in m.watchers)
                                    {
                                        watchers.Add(u2s(w));
                                    }
                                    rd.Cells[row, 13].Value = tos(watchers);
                                }
                                if (m.tags != null && m.tags.Count > 0)
                                {
                                    // Tags are written as stored, joined by tos.
                                    rd.Cells[row, 14].Value = tos(m.tags);
                                }
                                if (!String.IsNullOrEmpty(m.stamp_abbr))
                                {
                                    rd.Cells[row, 15].Value = m.stamp_abbr;
                                    // The category is looked up in the cache by the abbreviation.
                                    // Both cells stay empty when the marker has no abbreviation.
                                    rd.Cells[row, 16].Value = findStampCategoryByAbbr(code_cache, m.stamp_abbr);
                                }
                                rd.Cells[row, 17].Value = u2s(m.guid);
                                // MinValue makes d2s print an empty cell for markers that are not
                                // closed.
                                DateTime closedDate = DateTime.MinValue;
                                // A closed date is shown only while the status is CLOSED, taken
                                // from the time of the last status change.
                                if (m.status == SMarker.StatusEnum.Closed)
                                {
                                    closedDate = m.t_status;
                                }
                                rd.Cells[row, 18].Value = d2s(closedDate);
                                if (m.procore != null && !String.IsNullOrEmpty(m.procore.RFILink))
                                {
                                    // The raw link text is written first, so a link that fails to
                                    // parse as a Uri still shows as plain text.
                                    rd.Cells[row, 19].Value = m.procore.RFILink;
                                    try
                                    {
                                        rd.Cells[row, 19].Hyperlink = new Uri(m.procore.RFILink);
                                        rd.Cells[row, 19].StyleName = "HyperLink";
                                    }
                                    catch(Exception)
                                    {
                                    }
                                }

                                // Location data comes from only one source, in this order: clash,
                                // then rclash, then prop. Later sources are ignored when an
                                // earlier one exists.
                                if (m.clash != null)
                                {
                                    SMarker.Clash clash  = m.clash;
                                    if (clash.items != null)
                                    {
                                        // Level entries are taken from every item, empty ones
                                        // included. tos3 drops the empty ones and the repeats.
                                        List<string> levels = new List<string>(clash.items.Count);
                                        List<string> grid_cells = new List<string>(clash.items.Count);
                                        foreach (var it in clash.items)
                                        {
                                            levels.Add(it.level);
                                            // Every clash item adds a grid pair even when its
                                            // grids are empty, giving ":" entries that tos3 keeps
                                            // because they are not empty.
                                            grid_cells.Add(it.grid1+":"+it.grid2);
                                        }
                                        // For items on levels L1, L1 and L2, the Level cell reads
                                        // "L1, L2".
                                        rd.Cells[row, 20].Value = tos3(levels);
                                        rd.Cells[row, 21].Value = tos3(grid_cells);
                                    }
                                }
                                else if (m.rclash != null)
                                {
                                    SMarker.RClash rclash  = m.rclash;
                                    if (rclash.items != null)
                                    {
                                        // Unlike the clash branch, this branch also fills room,
                                        // space, area and zone, and leaves out empty values while
                                        // collecting them.
                                        List<string> levels = new List<string>(rclash.items.Count);
                                        List<string> grid_cells = new List<string>(rclash.items.Count);
                                        List<string> rooms = new List<string>(rclash.items.Count);
                                        List<string> spaces = new List<string>(rclash.items.Count);
                                        List<string> areas = new List<string>(rclash.items.Count);
                                        List<string> zones = new List<string>(rclash.items.Count);
                                        foreach (var it in rclash.items)
                                        {
                                            if (!String.IsNullOrEmpty(it.Level))
                                            {
                                                levels.Add(it.Level);
                                            }
                                            if (it.ClosestGrid != null)
                                            {
                                                // The closest grid pair is written as "ItemA:ItemB",
                                                // for example "3:C". Items without a closest grid
                                                // add nothing.
                                                grid_cells.Add(it.ClosestGrid.GridPair.ItemA + ":" + it.ClosestGrid.GridPair.ItemB);
                                            }
                                            if(!String.IsNullOrEmpty(it.Room))
                                            {
                                                rooms.Add(it.Room);
                                            }
                                            if(!String.IsNullOrEmpty(it.Space))
                                            {
                                                spaces.Add(it.Space);
                                            }
                                            if(!String.IsNullOrEmpty(it.Area))
                                            {
                                                areas.Add(it.Area);
                                            }
                                            if(!String.IsNullOrEmpty(it.Zone))
                                            {
                                                zones.Add(it.Zone);
                                            }
                                        }
                                        rd.Cells[row, 20].Value = tos3(levels);
                                        rd.Cells[row, 21].Value = tos3(grid_cells);
                                        rd.Cells[row, 22].Value = tos3(rooms);
                                        rd.Cells[row, 23].Value = tos3(spaces);
                                        rd.Cells[row, 24].Value = tos3(areas);
                                        rd.Cells[row, 25].Value = tos3(zones);
                                    }
                                }
                                else if (m.prop != null)
                                {
                                    // A prop holds single values, so they are written directly
                                    // without joining.
                                    SMarker.Prop prop  = m.prop;
                                    if (!String.IsNullOrEmpty(prop.Level))
                                    {
                                        rd.Cells[row, 20].Value = prop.Level;
                                    }
                                    if (prop.ClosestGrid != null)
                                    {
                                        rd.Cells[row, 21].Value = prop.ClosestGrid.GridPair.ItemA + ":" + prop.ClosestGrid.GridPair.ItemB;
                                    }
                                    if(!String.IsNullOrEmpty(prop.Room))
                                    {
                                        rd.Cells[row, 22].Value = prop.Room;
                                    }
                                    if(!String.IsNullOrEmpty(prop.Space))
                                    {
                                        rd.Cells[row, 23].Value = prop.Space;
                                    }
                                    if(!String.IsNullOrEmpty(prop.Area))
                                    {
                                        rd.Cells[row, 24].Value = prop.Area;
                                    }
                                    if(!String.IsNullOrEmpty(prop.Zone))
                                    {
                                        rd.Cells[row, 25].Value = prop.Zone;
                                    }
                                }

                                // Moves past the marker row before writing its comments, so
                                // comment rows sit directly under their marker.
                                row++;
                                // The first comment row written for a marker is its first visible
                                // comment. A snapshot there is labelled "Original Markup", and any
                                // later snapshot "Markup changed".
                                bool isMainText = true;
                                foreach (var c in m.comments)
                                {
                                    // Set for comment types that get no row. Only rows that are
                                    // not skipped advance the row counter.
                                    bool skip = false;
                                    switch (c.type)
                                    {
                                        // Attachments and markups share the hyperlink handling
                                        // below, and only their cell text differs.
                                        case SMarker.Comment.CommentType.Attachment:
                                        case SMarker.Comment.CommentType.Markups:
                                            if (c.type == SMarker.Comment.CommentType.Markups)
                                            {
                                                rd.Cells[row, 8].Value = isMainText ? "Original Markup" : "Markup changed";
                                            }
                                            else
                                            {
                                                // FILE rows show the file name and link to the file
                                                // itself.
                                                rd.Cells[row, 8].Value = c.filename;
                                            }
                                            // A link that is empty or fails to parse leaves the
                                            // cell text without a hyperlink.
                                            if (!String.IsNullOrEmpty(c.links.original))
                                            {
                                                try
                                                {
                                                    rd.Cells[row, 8].Hyperlink = new Uri(c.links.original);
                                                    rd.Cells[row, 8].StyleName = "HyperLink";
                                                }
                                                catch(Exception)
                                                {
                                                }
                                            }
                                            break;
                                        case SMarker.Comment.CommentType.Differences:
                                            // Change-log entries get no row. The Raw Data sheet
                                            // uses them for status history instead.
                                            skip = true;
                                            break;
                                        case SMarker.Comment.CommentType.Text:
                                            // Text comments have no link, and their text goes into
                                            // the Comment column.
                                            rd.Cells[row, 8].Value = c.text; 
                                            break;
                                        default:
                                            // Any other comment type also gets no row.
                                            skip = true;
                                            break;
                                    }

                                    if (!skip)
                                    {
                                        // Reporter and date are filled only for rows that are
                                        // written, through the same name and date helpers as the
                                        // marker row.
                                        rd.Cells[row, 9].Value = u2s(c.reporter);
                                        rd.Cells[row, 10].Value = dt2s(c.created);
                                        // Comment rows are grouped under the marker row and start
                                        // collapsed, so the sheet first opens with one line per
                                        // marker.
                                        rd.Row(row).OutlineLevel = 1;
                                        rd.Row(row).Collapsed = true;
                                        // The counter moves only for written rows, so skipped
                                        // comments leave no blank rows.
                                        row++;
                                        // This is cleared after the first written row of any type,
                                        // so a markup that follows a text comment is labelled
                                        // "Markup changed".
                                        isMainText = false;
                                    }
                                }
                            }

                            // Wrapping is set after the data is written, and columns 6, 8, 13 and
                            // 14 get minimum widths below so long text wraps instead of
                            // stretching.
                            rd.Column(6).Style.WrapText = true;
                            rd.Column(8).Style.WrapText = true;
                            rd.Column(13).Style.WrapText = true;
                            rd.Column(14).Style.WrapText = true;

                            // Every cell of the sheet is aligned to the top, so short cells line
                            // up with the first line of wrapped text.
                            rd.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Top;

                            // AutoFitColumns measures text with system fonts and can throw. A
                            // failure is logged and the export goes on with default widths.
                            try
                            {
                                // No need to precisely align columns for xlsx
                                rd.Cells.AutoFitColumns();
                            }
                            catch(Exception ex)
                            {
                                SLog.Write(ex.ToString());
                            }

                            // Some more customization is needed
                            rd.Column(6).AutoFit(40);
                            rd.Column(8).AutoFit(40);
                            rd.Column(13).AutoFit(50);
                            rd.Column(14).AutoFit(20);
                            rd.Column(17).AutoFit(40);

                            // Keeps the header row visible while scrolling.
                            rd.View.FreezePanes(2, 1);
                        }

                        // Raw data
                        {
                            // Raw Data writes no outline rows, so the sheet has one line per
                            // marker with nothing to expand.
                            ExcelWorksheet rd = package.Workbook.Worksheets.Add("Raw Data");
                            // The bold range covers the 42 header columns set below.
                            rd.Cells[1, 1, 1, 42].Style.Font.Bold = true;
                            // Column numbers here differ from the Human-readable sheet, with GUID
                            // first and ID second. The same field is written to a different index
                            // on each sheet, so changes must be made in both loops.
                            rd.Cells[1, 1].Value = "GUID";
                            rd.Cells[1, 2].Value = "ID";
                            rd.Cells[1, 3].Value = "Snapshot";
                            rd.Cells[1, 4].Value = "Created";
                            rd.Cells[1, 5].Value = "Status";
                            rd.Cells[1, 6].Value = "Priority";
                            rd.Cells[1, 7].Value = "Title";
                            rd.Cells[1, 8].Value = "Assignee";
                            rd.Cells[1, 9].Value = "Reporter";
                            rd.Cells[1, 10].Value = "Deadline";
                            rd.Cells[1, 11].Value = "Watchers";
                            rd.Cells[1, 12].Value = "Tags";
                            rd.Cells[1, 13].Value = "Stamp Abbreviation";
                            rd.Cells[1, 14].Value = "Stamp Category";
                            rd.Cells[1, 15].Value = "Public";
                            rd.Cells[1, 16].Value = "Last Updated";
                            rd.Cells[1, 17].Value = "Last In-Progress";
                            rd.Cells[1, 18].Value = "Last Solved";
                            rd.Cells[1, 19].Value = "Last Closed";
                            rd.Cells[1, 20].Value = "Last Comment";
                            rd.Cells[1, 21].Value = "Number of Comments";
                            rd.Cells[1, 22].Value = "Camera";
                            rd.Cells[1, 23].Value = "Sheet";
                            rd.Cells[1, 24].Value = "Clash GUID";
                            rd.Cells[1, 25].Value = "Clash Name";
                            rd.Cells[1, 26].Value = "Clash Test";
                            rd.Cells[1, 27].Value = "Clash Group";
                            rd.Cells[1, 28].Value = "Discipline";
                            rd.Cells[1, 29].Value = "Category";
                            rd.Cells[1, 30].Value = "Level";
                            rd.Cells[1, 31].Value = "Source File";
                            rd.Cells[1, 32].Value = "Grid Location";
                            rd.Cells[1, 33].Value = "Distance";
                            rd.Cells[1, 34].Value = "Element IDs";
                            rd.Cells[1, 35].Value = "Selection";
                            rd.Cells[1, 36].Value = "Authoring selection";
                            rd.Cells[1, 37].Value = "Closed Date";
                            rd.Cells[1, 38].Value = "Procore Link";
                            rd.Cells[1, 39].Value = "Room";
                            rd.Cells[1, 40].Value = "Space";
                            rd.Cells[1, 41].Value = "Area";
                            rd.Cells[1, 42].Value = "Zone";

                            // Raw Data has exactly one row per marker, and comments are summarised
                            // in columns.
                            int row = 2;

                            foreach (var m in sm_list)
                            {
                                // The GUID is written as stored, without u2s.
                                rd.Cells[row, 1].Value = m.guid;
                                rd.Cells[row, 2].Value = m.id;
                                // The snapshot cell follows the same rule as on the first sheet:
                                // the last markup comment wins, and otherwise the marker's own
                                // snapshot is used.
                                bool hasSnapshot = false;
                                SMarker.Comment snapshotComment = null;

                                foreach (var c in m.comments)
                                {
                                    if (c.type == SMarker.Comment.CommentType.Markups)
                                    {
                                        snapshotComment = c;
                                    }
                                }
                                if (snapshotComment != null)
                                {
                                    rd.Cells[row, 3].Value = "Snapshot";
                                    if (!String.IsNullOrEmpty(snapshotComment.links.original))
                                    {
                                        try
                                        {
                                            rd.Cells[row, 3].Hyperlink = new Uri(snapshotComment.links.original);
                                            rd.Cells[row, 3].StyleName = "HyperLink";
                                        }
                                        catch(Exception) 
                                        { 
                                        }
                                    }
                                    hasSnapshot = true;
                                }

                                if (!hasSnapshot && m.snapshot != null)
                                {
                                    rd.Cells[row, 3].Value = "Snapshot";
                                    if (!String.IsNullOrEmpty(m.snapshot.links.original))
                                    {
                                        try
                                        {
                                            rd.Cells[row, 3].Hyperlink = new Uri(m.snapshot.links.original);
                                            rd.Cells[row, 3].StyleName = "HyperLink";
                                        }
                                        catch(Exception) 
                                        { 
                                        }
                                    }
                                }

                                rd.Cells[row, 4].Value = dt2s(m.created);
                                rd.Cells[row, 5].Value = estatus(m);
                                rd.Cells[row, 6].Value = m.priority.ToString();
                                rd.Cells[row, 7].Value = m.title;
                                rd.Cells[row, 8].Value = u2s(m.assigned);
                                rd.Cells[row, 9].Value = u2s(m.reporter);
                                // As on the first sheet, an unset deadline prints "Not set".
                                rd.Cells[row, 10].Value = m.deadline == DateTime.MinValue ? "Not set" : d2s(m.deadline);
                                if (m.watchers != null && m.watchers.Count > 0)
                                {
                                    List<string> watchers = new List<string>(m.watchers.Count);
                                    foreach(var w in m.watchers)
                                    {
                                        watchers.Add(u2s(w));
                                    }
                                    rd.Cells[row, 11].Value = tos(watchers);
                                }
                                if (m.tags != null && m.tags.Count > 0)
                                {
                                    rd.Cells[row, 12].Value = tos(m.tags);
                                }
                                if (!String.IsNullOrEmpty(m.stamp_abbr))
                                {
                                    rd.Cells[row, 13].Value = m.stamp_abbr;
                                    rd.Cells[row, 14].Value = findStampCategoryByAbbr(code_cache, m.stamp_abbr);
                                }
                                // Only the All visibility prints "true", and every other value
                                // prints "false".
                                rd.Cells[row, 15].Value = m.visibility == SMarker.VisibilityEnum.All ? "true" : "false";
                                // Last comment - updated
                                {
                                    // "Last Updated" is the creation time of the last comment of
                                    // any type. This assumes comments are stored oldest first.
                                    // With no comments the cell stays empty.
                                    DateTime date = DateTime.MinValue;
                                    if (m.comments.Count > 0)
                                    {
                                        date = m.comments[m.comments.Count-1].created;
                                    }
                                    rd.Cells[row, 16].Value = dt2s(date);
                                }

                                // These stay at MinValue when no matching change is found, which
                                // dt2s prints as an empty cell.
                                DateTime last_in_progress = DateTime.MinValue;
                                DateTime last_solved = DateTime.MinValue;
                                DateTime last_closed = DateTime.MinValue;
                                int num_comments = 0;
                                // For each status, the most recent change comment that set it
                                // wins, which also depends on oldest-first order. Only TEXT and
                                // FILE comments are counted; snapshots and changes are not.
                                foreach(var c in m.comments)
                                {
                                    // A change comment counts only when it carries the new marker
                                    // state and its differences0 mask has the Status bit, so edits
                                    // to other fields are ignored. For a marker moved to Solved,
                                    // then Closed, then back to InProgress, all three cells are
                                    // filled, each with the time of its own change.
                                    if (c.type == SMarker.Comment.CommentType.Differences
                                        && c.new_marker != null 
                                        && (0 != (c.differences0 & SMarker.Field0.Status)))
                                    {
                                        switch(c.new_marker.status)
                                        {
                                            case SMarker.StatusEnum.InProgress:
                                                last_in_progress = c.created;
                                                break;
                                            case SMarker.StatusEnum.Solved:
                                                last_solved = c.created;
                                                break;
                                            case SMarker.StatusEnum.Closed:
                                                last_closed = c.created;
                                                break;
                                        }
                                    }
                                    if (c.type == SMarker.Comment.CommentType.Text
                                        || c.type == SMarker.Comment.CommentType.Attachment)
                                    {
                                        // Only text and attachment comments are counted.
                                        ++num_comments;
                                    }
                                }
                                rd.Cells[row, 17].Value = dt2s(last_in_progress);
                                rd.Cells[row, 18].Value = dt2s(last_solved);
                                rd.Cells[row, 19].Value = dt2s(last_closed);
                                // Find last comment
                                SMarker.Comment last_comment = null;
                                // Only text comments are considered, so a later attachment does
                                // not replace the last text.
                                foreach(var c in m.comments)
                                {
                                    if (c.type == SMarker.Comment.CommentType.Text) 
                                    {
                                        last_comment = c;
                                    }
                                }
                                if (last_comment != null)
                                {
                                    // The text reads "[time] Name (email): text". When the
                                    // reporter is not in the team, u2s returns the email, so the
                                    // address appears twice.
                                    rd.Cells[row, 20].Value = String.Format("[{0}] {1} ({2}): {3}", dt2s(last_comment.created), u2s(last_comment.reporter), last_comment.reporter, last_comment.text);
                                }
                                // The count is written as text rather than as a number.
                                rd.Cells[row, 21].Value = num_comments.ToString();
                                if (m.camera != null)
                                {
                                    // The camera is stored as JSON text so it can be read back
                                    // exactly.
                                    rd.Cells[row, 22].Value = LitJson.JsonMapper.ToJson(m.camera);
                                }
                                if (m.sheet != null)
                                {
                                    // A sheet with number A101, name Plan and guid g is shown as
                                    // "A101 - Plan [g]".
                                    rd.Cells[row, 23].Value = string.Format("{0} - {1} [{2}]", m.sheet.number, m.sheet.name, m.sheet.guid);
                                }
                                if (m.clash != null)
                                {
                                    SMarker.Clash clash  = m.clash;
                                    // The clash identity fields are written even when the clash
                                    // has no items.
                                    rd.Cells[row, 24].Value = clash.guid;
                                    rd.Cells[row, 25].Value = clash.name;
                                    rd.Cells[row, 26].Value = clash.test;
                                    rd.Cells[row, 27].Value = clash.group;
                                    if (clash.items != null)
                                    {
                                        // Each clash item contributes two entries (A and B) to
                                        // these lists, and tos3 then removes repeats across the
                                        // whole clash.
                                        List<string> disciplines = new List<string>(clash.items.Count*2);
                                        List<string> categories = new List<string>(clash.items.Count*2);
                                        List<string> levels = new List<string>(clash.items.Count);
                                        List<string> filenames = new List<string>(clash.items.Count*2);
                                        List<string> grid_cells = new List<string>(clash.items.Count);
                                        // Distances are formatted by ToString in the current
                                        // culture, and tos3 merges equal texts.
                                        List<string> distance = new List<string>(clash.items.Count);
                                        List<string> select_gids = new List<string>(clash.items.Count*2);
                                        foreach (var it in clash.items)
                                        {
                                            // Disciplines are written as enum value names, one for
                                            // each side of the item.
                                            disciplines.Add(it.discipline0.ToString());
                                            disciplines.Add(it.discipline1.ToString());
                                            categories.Add(it.category0);
                                            categories.Add(it.category1);
                                            levels.Add(it.level);
                                            filenames.Add(it.src0);
                                            filenames.Add(it.src1);
                                            grid_cells.Add(it.grid1+":"+it.grid2);
                                            distance.Add(it.distance.ToString());
                                            // Empty ids are left out, so select_gids stays empty
                                            // when no item has one, which allows the selections
                                            // fallback below.
                                            if(!String.IsNullOrEmpty(it.authoring_tool_id0))
                                            {
                                                select_gids.Add(it.authoring_tool_id0);
                                            }
                                            if(!String.IsNullOrEmpty(it.authoring_tool_id1))
                                            {
                                                select_gids.Add(it.authoring_tool_id1);
                                            }
                                        }

                                        rd.Cells[row, 28].Value = tos3(disciplines);
                                        rd.Cells[row, 29].Value = tos3(categories);
                                        rd.Cells[row, 30].Value = tos3(levels);
                                        rd.Cells[row, 31].Value = tos3(filenames);
                                        rd.Cells[row, 32].Value = tos3(grid_cells);
                                        rd.Cells[row, 33].Value = tos3(distance);

                                        // When no clash item carries an authoring tool id, the
                                        // marker's selections are used as a fallback for Element
                                        // IDs.
                                        if (select_gids.Count == 0 && m.selections != null)
                                        {
                                            foreach(var se in m.selections)
                                            {
                                                if(!String.IsNullOrEmpty(se.authoring_tool_id))
                                                {
                                                    select_gids.Add(se.authoring_tool_id);
                                                }
                                            }
                                        }

                                        // Element IDs stays empty when neither the items nor the
                                        // selections give an id.
                                        if (select_gids.Count > 0)
                                        {
                                            rd.Cells[row, 34].Value = tos3(select_gids);
                                        }
                                    }
                                }
                                else if (m.rclash != null)
                                {
                                    SMarker.RClash rclash  = m.rclash;
                                    // Column 27, Clash Group, is not written for these markers.
                                    rd.Cells[row, 24].Value = rclash.GUID.ToString();
                                    rd.Cells[row, 25].Value = rclash.Name;
                                    rd.Cells[row, 26].Value = rclash.test;
                                    if (rclash.items != null)
                                    {
                                        List<string> category = new List<string>(rclash.items.Count);
                                        List<string> src = new List<string>(rclash.items.Count*2);
                                        List<string> grid_cells = new List<string>(rclash.items.Count);
                                        List<string> rooms = new List<string>(rclash.items.Count);
                                        List<string> spaces = new List<string>(rclash.items.Count);
                                        List<string> areas = new List<string>(rclash.items.Count);
                                        List<string> zones = new List<string>(rclash.items.Count);
                                        // Two ids per item, one for each side.
                                        List<string> element_ids = new List<string>(rclash.items.Count*2);
                                        foreach (var it in rclash.items)
                                        {
                                            if(!String.IsNullOrEmpty(it.Level))
                                            {
                                                // The item's Level goes into this list, which is
                                                // written to the Level column (30).
                                                category.Add(it.Level);
                                            }
                                            // Source files are added for both sides even when
                                            // empty, and tos3 drops the empty ones.
                                            src.Add(it.SrcA);
                                            src.Add(it.SrcB);
                                            if (it.ClosestGrid != null)
                                            {
                                                grid_cells.Add(it.ClosestGrid.GridPair.ItemA + ":" + it.ClosestGrid.GridPair.ItemB);
                                            }
                                            if(!String.IsNullOrEmpty(it.Room))
                                            {
                                                rooms.Add(it.Room);
                                            }
                                            if(!String.IsNullOrEmpty(it.Space))
                                            {
                                                spaces.Add(it.Space);
                                            }
                                            if(!String.IsNullOrEmpty(it.Area))
                                            {
                                                areas.Add(it.Area);
                                            }
                                            if(!String.IsNullOrEmpty(it.Zone))
                                            {
                                                zones.Add(it.Zone);
                                            }
                                            // When bit 6 (value 64) of the item state is set, the
                                            // ids come from the first objects instead of the
                                            // geometries. Each id is written as
                                            // "sceneBindUniqueId:id".
                                            const long RCLASH_STATE_SUPERIMPOSIBLE_GEOM = 1 << 6;
                                            if (0 != (it.state & RCLASH_STATE_SUPERIMPOSIBLE_GEOM))
                                            {
                                                // For example, scene bind id 5 with first object id
                                                // 120 gives "5:120".
                                                element_ids.Add($"{it.sceneBindUniqueIdA}:{it.firstObjectA_evvirel_id}");
                                                element_ids.Add($"{it.sceneBindUniqueIdB}:{it.firstObjectB_evvirel_id}");
                                            }
                                            else
                                            {
                                                element_ids.Add($"{it.sceneBindUniqueIdA}:{it.geometryA_evvirel_id}");
                                                element_ids.Add($"{it.sceneBindUniqueIdB}:{it.geometryB_evvirel_id}");
                                            }
                                        }
                                        rd.Cells[row, 30].Value = tos3(category);
                                        rd.Cells[row, 31].Value = tos3(src);
                                        rd.Cells[row, 32].Value = tos3(grid_cells);
                                        // Element ids pass through tos3, so identical pairs from
                                        // different items appear once.
                                        rd.Cells[row, 34].Value = tos3(element_ids);

                                        // Room, space, area and zone go to columns 39 to 42, after
                                        // the Closed Date and Procore Link columns.
                                        rd.Cells[row, 39].Value = tos3(rooms);
                                        rd.Cells[row, 40].Value = tos3(spaces);
                                        rd.Cells[row, 41].Value = tos3(areas);
                                        rd.Cells[row, 42].Value = tos3(zones);
                                    }
                                }
                                else
                                {
                                    // Markers with neither kind of clash take location from prop
                                    // and element ids from their selection data.
                                    if (m.prop != null)
                                    {
                                        // Only location columns come from prop. Discipline,
                                        // Category and Distance stay empty for these markers.
                                        SMarker.Prop prop  = m.prop;

                                        if(!String.IsNullOrEmpty(prop.Level))
                                        {
                                            rd.Cells[row, 30].Value = prop.Level;
                                        }
                                        if (prop.ClosestGrid != null)
                                        {
                                            rd.Cells[row, 32].Value = prop.ClosestGrid.GridPair.ItemA + ":" + prop.ClosestGrid.GridPair.ItemB;
                                        }
                                        if(!String.IsNullOrEmpty(prop.Room))
                                        {
                                            rd.Cells[row, 39].Value = prop.Room;
                                        }
                                        if(!String.IsNullOrEmpty(prop.Space))
                                        {
                                            rd.Cells[row, 40].Value = prop.Space;
                                        }
                                        if(!String.IsNullOrEmpty(prop.Area))
                                        {
                                            rd.Cells[row, 41].Value = prop.Area;
                                        }
                                        if(!String.IsNullOrEmpty(prop.Zone))
                                        {
                                            rd.Cells[row, 42].Value = prop.Zone;
                                        }
                                    }
                                    // selection_names take priority over selections. Only one of
                                    // the two fills columns 35 and 36.
                                    if (m.selection_names != null && m.selection_names.Count > 0)
                                    {
                                        List<string> element_ids = new List<string>(m.selection_names.Count);
                                        List<string> authoring_tool_ids = new List<string>(m.selection_names.Count);
                                        foreach(var it in m.selection_names)
                                        {
                                            // An entity_id of 0 is skipped, but its ATID is still
                                            // collected.
                                            if (it.entity_id != 0) 
                                            {
                                                // Each id is written as
                                                // "sceneBindUniqueId:entity_id", for example
                                                // "5:120".
                                                element_ids.Add(it.sceneBindUniqueId.ToString()+":"+it.entity_id.ToString());
                                            }
                                            if (!String.IsNullOrEmpty(it.ATID))
                                            {
                                                authoring_tool_ids.Add(it.ATID);
                                            }
                                        }
                                        if (element_ids.Count > 0)
                                        {
                                            rd.Cells[row, 35].Value = tos3(element_ids);
                                        }
                                        if (authoring_tool_ids.Count > 0)
                                        {
                                            rd.Cells[row, 36].Value = tos3(authoring_tool_ids);
                                        }
                                    } 
                                    else if (m.selections != null && m.selections.Count > 0)
                                    {
                                        List<string> element_ids = new List<string>(m.selections.Count);
                                        List<string> authoring_tool_ids = new List<string>(m.selections.Count);
                                        foreach(var se in m.selections)
                                        {
                                            // A unique_evvirel_id of 0 is skipped, but its
                                            // authoring tool id is still collected.
                                            if (se.unique_evvirel_id != 0) 
                                            {
                                                // These ids are written as the bare number, without
                                                // a scene bind prefix.
                                                element_ids.Add(se.unique_evvirel_id.ToString());
                                            }
                                            if(!String.IsNullOrEmpty(se.authoring_tool_id))
                                            {
                                                authoring_tool_ids.Add(se.authoring_tool_id);
                                            }
                                        }
                                        if (element_ids.Count > 0)
                                        {
                                            rd.Cells[row, 35].Value = tos3(element_ids);
                                        }
                                        if (authoring_tool_ids.Count > 0)
                                        {
                                            rd.Cells[row, 36].Value = tos3(authoring_tool_ids);
                                        }
                                    }
                                }
                                // The closed-date rule is the same as on the first sheet: only
                                // closed markers show the time of their last status change.
                                DateTime closedDate = DateTime.MinValue;
                                if (m.status == SMarker.StatusEnum.Closed)
                                {
                                    closedDate = m.t_status;
                                }
                                rd.Cells[row, 37].Value = d2s(closedDate);
                                if (m.procore != null && !String.IsNullOrEmpty(m.procore.RFILink))
                                {
                                    rd.Cells[row, 38].Value = m.procore.RFILink;
                                    try
                                    {
                                        rd.Cells[row, 38].Hyperlink = new Uri(m.procore.RFILink);
                                        rd.Cells[row, 38].StyleName = "HyperLink";
                                    }
                                    catch(Exception)
                                    {
                                    }
                                }

                                // One row per marker, whichever branch was taken.
                                row++;
                            }

                            // No minimum widths are applied to this sheet, so columns keep the
                            // auto-fit widths, or the defaults when fitting fails.
                            try
                            {
                                // No need to precisely align columns for xlsx
                                rd.Cells.AutoFitColumns();
                            }
                            catch(Exception ex)
                            {
                                SLog.Write(ex.ToString());
                            }
                            // Keeps the header row visible while scrolling.
                            rd.View.FreezePanes(2, 1);
                        }

                        // Info
                        {
                            // The Info sheet has fixed cells: a title in B1, labels in A3 to A5,
                            // and their values in column B.
                            ExcelWorksheet info = package.Workbook.Worksheets.Add("Info");
                            // Bolds row 1 across columns A and B, which covers the title in B1.
                            info.Cells[1, 1, 1, 2].Style.Font.Bold = true;
                            // Bolds the labels in column A for rows 3 to 5.
                            info.Cells[3, 1, 5, 1].Style.Font.Bold = true;
                            info.Cells[1, 2].Value = "Evvirel Export to Excel";
                            info.Cells[3, 1].Value = "Author";
                            info.Cells[4, 1].Value = "Exported";
                            info.Cells[5, 1].Value = "Project";
                            // The author is the signed-in user, shown as "Full Name (email)".
                            info.Cells[3, 2].Value = string.Format("{0} ({1})", vim.UserInfo.CurrentUser.FullName, vim.UserInfo.CurrentUserEMail);
                            // Export time uses the same local, culture-formatted text as the other
                            // timestamps.
                            info.Cells[4, 2].Value = dt2s(DateTime.Now);
                            // With no bucket, only the project name is shown. Otherwise it is
                            // shown as "name (bucket)".
                            if (string.IsNullOrEmpty(upd_args.bucket))
                            {
                                info.Cells[5, 2].Value = string.Format("{0}", upd_args.cr_name);
                            }
                            else
                            {
                                info.Cells[5, 2].Value = string.Format("{0} ({1})", upd_args.cr_name, upd_args.bucket);
                            }
                            // Minimum widths of 20 and 50 keep the labels and values readable.
                            info.Column(1).AutoFit(20);
                            info.Column(2).AutoFit(50);
                        }

                        package.Save();
                    }

                    // The cache is closed after the package has been saved and disposed.
                    code_cache.CloseProject();
                    // Result 0 tells the caller the file was written. -3 below reports any
                    // failure, with the exception message.
                    answer(UpdaterArgs.SerializeToBytes(new UpdaterArgs(){result = 0}));
                }
                catch(Exception ex)
                {
                    // The full exception goes to the log, while the reply carries only its
                    // message.
                    SLog.Write(ex.ToString());
                    answer(UpdaterArgs.SerializeToBytes(new UpdaterArgs(){result = -3, result_info = ex.Message}));
                }
            });
        }
    }
}
