/*
 * Reads document and document-part content rows from the SQLite project database and, for each
 * document or part, resolves the newest content row that a given project revision can see. Most
 * methods default the revision to currentProjectRev and get a table name from selectSliceDCName or
 * selectSliceDPCName, which is spliced into the SQL text. The shared query ranks rows by number +
 * branch_type, keeps the highest rank per document or part in a grouped subquery named maxres, and
 * joins back to keep only rows with that rank. Part rows are usually flagged with isPart, and
 * results go through readLocation before they are returned. Two methods work only in an
 * import-branch revision and return the branch's own row together with the row before it.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace ralveto
{
    using ralveto.db;

    public partial class Project : IDisposable
    {
        #region content_items

        /// <summary>
        /// Gets Content items from last revision
        /// </summary>
        /// <param name="type">content</param>
        /// <param name="content_type">type of content</param>
        /// <returns>List of ContentItems: document, location, name</returns>
        public List<Responce> queryDocuments(DocumentType type, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            // The delegate runs with the connection that query_try supplies, and its return value
            // becomes this method's result. Every reader in this region is wrapped the same way.
            return query_try(delegate (SQLiteConnection dbc)
            {
                // A null revision means the current one. The captured parameter itself is
                // reassigned, so every later use inside the delegate, including all ten bound
                // arguments, sees the defaulted value.
                if (projectRev == null) projectRev = currentProjectRev;
                // The slice table name depends on the revision and is concatenated into the text
                // because a ? placeholder can bind values but not table names. It appears twice:
                // once for the outer rows and once for the ranking subquery.
                var dc_name = selectSliceDCName(dbc, projectRev);

                // maxres groups the visible content rows of each document and keeps the largest
                // number + branch_type as that document's rank. A row is visible when its
                // revision's branch_type is at most query_branch_type(projectRev) or its revision
                // is projectRev itself, and its revision number does not exceed projectRev.number.
                // The outer query repeats these filters and keeps only rows whose rank equals the
                // document's maximum. For example, if a document has visible rows ranked 7 and 9,
                // only the row ranked 9 comes back, and two rows both ranked 9 would both be
                // returned.
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "d.id AS id, "
                    + "d.uuid AS uuid, "
                    + "d.external_uuid AS external_uuid, "
                    + "d.created_project_revision_id AS created_project_revision_id, "
                    + "d.type AS document_type, "
                    + "dc.id AS content_id, "
                    + "dc.loc_id AS loc_id, "
                    + "dc.sub_type AS sub_type "
                    + "FROM " + dc_name + " dc, (" +
                      "SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id FROM " + dc_name + " Tdc " +
                      "INNER JOIN Document Td ON Tdc.document_id == Td.id " +
                      "INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                      "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.type == ? AND Tdc.type == ? "
                      + "GROUP BY Td.id) maxres "
                    + "INNER JOIN Document d ON dc.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id "
                    + "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.type == ? AND dc.type == ? AND (pr.number + pr.branch_type) = maxres.number "
                    + "AND d.id = maxres.d_id", query_branch_type(projectRev), projectRev.id, projectRev.number, type, content_type, query_branch_type(projectRev), projectRev.id, projectRev.number, type, content_type);

                // The list, empty or not, is resolved by readLocation while the connection is
                // still open. The returned number column is the combined rank, not the raw
                // revision number.
                return readLocation(dbc, nceResults);
            });
        }

        /// <summary>
        /// Uses the same ranking as queryDocuments but narrows it to one document id instead of a
        /// document type. Only one group can form, so this finds the newest visible row of the
        /// given content type for that document.
        /// </summary>
        public Responce queryDocumentContent(int id, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            return query_try(delegate (SQLiteConnection dbc)
            {
                // A null revision falls back to currentProjectRev before any bound argument reads
                // it.
                if (projectRev == null) projectRev = currentProjectRev;
                var dc_name = selectSliceDCName(dbc, projectRev);
                // Arguments bind in the order the ? marks appear. The subquery takes the revision
                // bound, revision id, revision number, document id and content type, and the outer
                // query then takes the same five again. Changing a filter in one copy without the
                // other shifts every binding after it.
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "d.id AS id, "
                    + "d.uuid AS uuid, "
                    + "d.external_uuid AS external_uuid, "
                    + "d.created_project_revision_id AS created_project_revision_id, "
                    + "d.type AS document_type, "
                    + "dc.id AS content_id, "
                    + "dc.loc_id AS loc_id, "
                    + "dc.sub_type AS sub_type "
                    + "FROM " + dc_name + " dc, (" +
                      "SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id FROM " + dc_name + " Tdc " +
                      "INNER JOIN Document Td ON Tdc.document_id == Td.id " +
                      "INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                      "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.id == ? AND Tdc.type == ? "
                      + "GROUP BY Td.id) maxres "
                    + "INNER JOIN Document d ON dc.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id "
                    + "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.id == ? AND dc.type == ? AND (pr.number + pr.branch_type) = maxres.number "
                    + "AND d.id = maxres.d_id",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, id, content_type,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, id, content_type);

                // Only the first row is resolved, so if several rows share the winning rank the
                // rest are dropped. An empty result gives null rather than an empty item.
                if(nceResults != null && nceResults.Count > 0)
                    return readLocation(dbc, nceResults[0]);
                else
                    return null;
            });
        }

        // для получения по uuid
        private Responce queryDocumentContentExternal(String external_uuid, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            // Matches documents by external_uuid instead of id. Because grouping is by Td.id, each
            // document that carries this external uuid gets its own newest row.
            return query_try(delegate (SQLiteConnection dbc)
            {
                // Defaults the revision the same way as the other readers, before the bindings
                // below use it.
                if (projectRev == null) projectRev = currentProjectRev;
                var dc_name = selectSliceDCName(dbc, projectRev);
                // The ten arguments follow the same two-copy order as the id-based query, with
                // external_uuid in the fourth slot of each copy.
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "d.id AS id, "
                    + "d.uuid AS uuid, "
                    + "d.external_uuid AS external_uuid, "
                    + "d.created_project_revision_id AS created_project_revision_id, "
                    + "d.type AS document_type, "
                    + "dc.id AS content_id, "
                    + "dc.loc_id AS loc_id, "
                    + "dc.sub_type AS sub_type "
                    + "FROM " + dc_name + " dc, (" +
                      "SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id FROM " + dc_name + " Tdc " +
                      "INNER JOIN Document Td ON Tdc.document_id == Td.id " +
                      "INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                      "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.external_uuid == ? AND Tdc.type == ? "
                      + "GROUP BY Td.id) maxres "
                    + "INNER JOIN Document d ON dc.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id "
                    + "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.external_uuid == ? AND dc.type == ? AND (pr.number + pr.branch_type) = maxres.number "
                    + "AND d.id = maxres.d_id",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, external_uuid, content_type,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, external_uuid, content_type);

                // No match gives null. Otherwise only the first row is resolved, and the query has
                // no ORDER BY, so when several documents share the uuid, the one that wins depends
                // on the row order SQLite returns.
                if (nceResults != null && nceResults.Count > 0)
                    return readLocation(dbc, nceResults[0]);
                else
                    return null;
            });
        }

        // для перезаливки
        private List<Responce> queryDocumentContentAllLinks(int doc_id, bool includeViewerRevision=false)
        {
            // Unlike the ranked readers, this reads the DocumentContent table directly rather than
            // a revision slice. It returns every link row of the document from any revision that
            // passes the branch filter, not only the newest one.
            return query_try(delegate (SQLiteConnection dbc)
            {
                // The branch bound is ProjectBranchType.viewer when includeViewerRevision is set
                // and ProjectBranchType.main otherwise, compared with <=. Rows with loc_id 0 are
                // excluded. dc.* maps the DocumentContent columns onto Responce by name, so no
                // combined number column is produced here.
                var nceResults = dbc.Query<Responce>
                (
                    "select dc.* from DocumentContent dc inner join (select * from ProjectRev where branch_type <= ?) pr on dc.project_revision_id == pr.id where dc.document_id = ? and dc.type = ? and dc.loc_id != 0"
                    , (includeViewerRevision ? ProjectBranchType.viewer : ProjectBranchType.main), doc_id, DocumentContentType.link
                );

                // An empty result gives null rather than an empty list, so callers need a null
                // check.
                if (nceResults != null && nceResults.Count > 0)
                    return readLocation(dbc, nceResults);
                else
                    return null;
            });
        }
        /// <summary>
        /// Lists the newest visible link content of every CAD document. Only the rank and loc_id
        /// columns are selected, so the other Responce fields are not filled by the query before
        /// readLocation.
        /// </summary>
        private List<Responce> queryDocumentContentAllLinksCads(ProjectRev projectRev = null)
        {
            return query_try(delegate (SQLiteConnection dbc)
            {
                if (projectRev == null) projectRev = currentProjectRev;
                // The current revision is the default, and it selects which content slice table is
                // read.
                var dc_name = selectSliceDCName(dbc, projectRev);
                // Both the subquery and the outer query drop rows with loc_id 0 before ranking. A
                // document whose newest link row has loc_id 0 is therefore still listed, using its
                // newest nonzero row. The subquery reuses the aliases dc, d and pr, which are
                // scoped to it. Document type and content type are fixed to cad and link rather
                // than passed in.
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, "
                    + "dc.loc_id AS loc_id "
                    + "FROM " + dc_name + " dc, (" +
                      "SELECT max(pr.number + pr.branch_type) AS number, d.id as d_id FROM " + dc_name + " dc " +
                      "INNER JOIN Document d ON dc.document_id == d.id " +
                      "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
                      "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.type == ? AND dc.type == ? AND dc.loc_id != 0 " // только из ссылок и не удаленные
                      + "GROUP BY d.id) maxres "
                    + "INNER JOIN Document d ON dc.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id "
                    + "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.type == ? AND dc.type == ? AND dc.loc_id != 0 AND (pr.number + pr.branch_type) = maxres.number " // только из ссылок и не удаленные
                    + "AND d.id = maxres.d_id",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, DocumentType.cad, DocumentContentType.link,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, DocumentType.cad, DocumentContentType.link
                );

                // The list is returned even when empty; this method makes no null check.
                return readLocation(dbc, nceResults);
            });
        }

        /// <summary>
        /// Reads content rows of one document from exactly the current revision, with no ranking
        /// over earlier revisions. A document whose content of this type was last written in an
        /// older revision yields an empty list. There is no revision parameter; currentProjectRev
        /// is always used.
        /// </summary>
        protected List<Responce> queryDocumentContent(DocumentContentType type, int doc_id)
        {
            return query_try(delegate (SQLiteConnection dbc)
            {
                // The current revision is used directly; nothing here lets a caller pick another
                // one.
                var projectRev = currentProjectRev;
                var dc_name = selectSliceDCName(dbc, projectRev);
                // The number column is still number + branch_type, matching the ranked readers.
                // The filter pr.id == ? limits rows to the single revision, and every row of the
                // type is returned, not just one.
                var results = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "dc.id AS content_id, "
                    + "dc.loc_id as loc_id "
                    + "FROM " + dc_name + " dc "
                    + "INNER JOIN Document d ON dc.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id "
                    + "WHERE d.id == ? AND pr.id == ? AND dc.type == ?"
                    , doc_id, projectRev.id, type);

                // A non-null list is resolved even when empty, unlike
                // queryDocumentContentAllLinks, which turns an empty result into null.
                if (results != null)
                    return readLocation(dbc, results);
                else
                    return null;
            });

        }

        /// <summary>
        /// Используется булем и, возможно, вьюером для получения частей документа в последней редакции.
        /// </summary>
        protected List<Responce> queryDocumentParts(int id, DocumentPartType part_type, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            // The id parameter is a document id. It restricts results to that document's parts and
            // is bound in the sixth slot of each argument copy.
            return query_try(delegate (SQLiteConnection dbc)
            {
                // A null revision falls back to currentProjectRev here as well.
                if (projectRev == null) projectRev = currentProjectRev;
                // Part content lives in its own slice table, chosen by selectSliceDPCName and
                // spliced into the text twice.
                var dpc_name = selectSliceDPCName(dbc, projectRev);
                // Ranking here is per document part. maxres groups DocumentPartContent slice rows
                // by part id, keeps the highest number + branch_type, and is limited to parts of
                // part_type that belong to the given document. The outer query joins back on that
                // rank and part id. The part's created_project_revision_id keeps that name, while
                // the document's value is returned as doc_created_project_revision_id.
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "d.id AS id, "
                    + "d.uuid AS uuid, "
                    + "d.external_uuid AS external_uuid, "
                    + "dp.id AS part_id, "
                    + "dp.uuid AS part_uuid, "
                    + "dp.external_uuid as part_external_uuid, "
                    + "dp.created_project_revision_id AS created_project_revision_id, "
                    + "d.created_project_revision_id AS doc_created_project_revision_id, "
                    + "dp.type AS document_part_type, "
                    + "dpc.id AS content_id, "
                    + "dpc.loc_id AS loc_id, "
                    + "dpc.sub_type AS sub_type "
                    + "FROM " + dpc_name + " dpc, (" +
                      "SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + dpc_name + " Tdpc " +
                      "INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                      "INNER JOIN Document Td ON Tdp.document_id == Td.id " +
                      "INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                      "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.type == ? AND Tdpc.type == ? AND Td.id == ? "
                      + "GROUP BY Tdp.id) maxres "
                    + "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id "
                    + "INNER JOIN Document d ON dp.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id "
                    + "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.type == ? AND dpc.type == ? AND d.id == ? AND (pr.number + pr.branch_type) = maxres.number "
                    + "AND dp.id = maxres.dp_id"
                    , query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, content_type, id,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, content_type, id
                );

                // The SQL has no column for isPart, so each row is marked here before readLocation
                // receives it.
                if (nceResults != null)
                {
                    foreach (var r in nceResults)
                    {
                        r.isPart = true;
                    }
                }

                // The list is resolved even when it is empty.
                return readLocation(dbc, nceResults);
            });
        }

        /// <summary>
        /// Gets Parts of Document from last revision
        /// </summary>
        /// <param name="part_type">Content part</param>
        /// <param name="content_type">Part type of content</param>
        /// <returns>List of ContentItems: document, location, name</returns>
        protected List<Responce> queryDocumentParts(DocumentPartType part_type, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            // This overload has no document argument, so results span every document.
            return query_try(delegate (SQLiteConnection dbc)
            {
                if (projectRev == null) projectRev = currentProjectRev;
                // The part slice table is chosen for the resolved revision, as in the overload
                // that takes a document id.
                var dpc_name = selectSliceDPCName(dbc, projectRev);
                // Uses the same per-part ranking as the overload with a document id, but with no
                // document filter. It returns the newest content of every part of part_type across
                // all documents, so the subquery needs no Document join. The outer query still
                // joins Document to return the owning document's columns.
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "d.id AS id, "
                    + "d.uuid AS uuid, "
                    + "d.external_uuid AS external_uuid, "
                    + "dp.id AS part_id, "
                    + "dp.uuid AS part_uuid, "
                    + "dp.external_uuid as part_external_uuid, "
                    + "dp.created_project_revision_id AS created_project_revision_id, "
                    + "d.created_project_revision_id AS doc_created_project_revision_id, "
                    + "dp.type AS document_part_type, "
                    + "dpc.id AS content_id, "
                    + "dpc.loc_id AS loc_id, "
                    + "dpc.sub_type AS sub_type "
                    + "FROM " + dpc_name + " dpc, (" +
                      "SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + dpc_name + " Tdpc " +
                      "INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                      "INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                      "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.type == ? AND Tdpc.type == ? "
                      + "GROUP BY Tdp.id) maxres "
                    + "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id "
                    + "INNER JOIN Document d ON dp.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id "
                    + "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.type == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number "
                    + "AND dp.id = maxres.dp_id"
                    , query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, content_type,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, content_type
                );

                // Each row is marked as part content after the query and before resolution.
                if (nceResults != null)
                {
                    foreach (var r in nceResults)
                    {
                        r.isPart = true;
                    }
                }

                // The list is handed on even when empty.
                return readLocation(dbc, nceResults);
            });
        }

        /// <summary>
        /// Gets Parts of Document from the given revision
        /// </summary>
        /// <param name="part_type">Content part</param>
        /// <param name="projectRev">Revision to read</param>
        /// <returns>List of ContentItems: document, location, name</returns>
        protected List<Responce> queryDocumentPartsRevision(DocumentPartType part_type, ProjectRev projectRev)
        {
            // projectRev has no default and is dereferenced inside the delegate, so callers must
            // pass a revision.
            return query_try(delegate (SQLiteConnection dbc)
            {
                // Reads the base DocumentPartContent table rather than a slice, and only rows
                // written in exactly projectRev, of any content type, for parts of part_type.
                // Nothing is ranked. number here is pr.number alone, not number + branch_type, so
                // it cannot be compared with numbers from the ranked readers.
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT pr.number AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "d.id AS id, "
                    + "d.uuid AS uuid, "
                    + "d.external_uuid AS external_uuid, "
                    + "dp.id AS part_id, "
                    + "dp.uuid AS part_uuid, "
                    + "dp.external_uuid as part_external_uuid, "
                    + "dp.created_project_revision_id AS created_project_revision_id, "
                    + "d.created_project_revision_id AS doc_created_project_revision_id, "
                    + "dpc.id AS content_id, "
                    + "dpc.loc_id AS loc_id, "
                    + "dpc.sub_type AS sub_type "
                    + "FROM DocumentPartContent dpc "
                    + "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id "
                    + "INNER JOIN Document d ON dp.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id "
                    + "WHERE pr.id == ? AND dp.type == ?"
                    , projectRev.id, part_type
                );

                // Rows are flagged as part content before resolution, as in the ranked part
                // readers.
                if (nceResults != null)
                {
                    foreach (var r in nceResults)
                    {
                        r.isPart = true;
                    }
                }

                // The list is resolved even when empty.
                return readLocation(dbc, nceResults);
            });
        }

        /// <summary>
        /// Gets Part Content data from last revision
        /// </summary>
        /// <param name="part_id">Parent part identifier</param>
        /// <param name="content_type">Type of content part</param>
        /// <returns>ContentItem: document, location, name</returns>
        public Responce queryDocumentPartContent(int part_id, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            // Finds the newest visible row of one content type for a single part, identified by
            // its id.
            return query_try(delegate (SQLiteConnection dbc)
            {
                if (projectRev == null) projectRev = currentProjectRev;
                // The slice table follows the resolved revision.
                var dpc_name = selectSliceDPCName(dbc, projectRev);
                // The per-part ranking is narrowed to one part id, so maxres holds at most one
                // group. The arguments follow the usual two-copy order: bound, revision id,
                // revision number, part id, content type.
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "d.id AS id, "
                    + "d.uuid AS uuid, "
                    + "d.external_uuid AS external_uuid, "
                    + "dp.id AS part_id, "
                    + "dp.uuid AS part_uuid, "
                    + "dp.external_uuid as part_external_uuid, "
                    + "dp.created_project_revision_id AS created_project_revision_id, "
                    + "d.created_project_revision_id AS doc_created_project_revision_id, "
                    + "dpc.id AS content_id, "
                    + "dpc.loc_id AS loc_id, "
                    + "dpc.sub_type AS sub_type "
                    + "FROM " + dpc_name + " dpc, (" +
                      "SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + dpc_name + " Tdpc " +
                      "INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                      "INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                      "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.id == ? AND Tdpc.type == ? "
                      + "GROUP BY Tdp.id) maxres "
                    + "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id "
                    + "INNER JOIN Document d ON dp.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id "
                    + "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.id == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number "
                    + "AND dp.id = maxres.dp_id",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_id, content_type,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_id, content_type
                );

                // When several rows share the winning rank, only the first is flagged and
                // resolved. No match gives null.
                if (nceResults != null && nceResults.Count > 0)
                {
                    nceResults[0].isPart = true;
                    return readLocation(dbc, nceResults[0]);
                }
                else
                    return null;
            });
        }

        /// <summary>
        /// Gets Part Content data from last revision
        /// </summary>
        /// <param name="part_id">Parent part identifier</param>
        /// <returns>List of ContentItems: document, location, name</returns>
        public List<Responce> queryDocumentPartContents(int part_id, ProjectRev projectRev = null)
        {
            // Returns the newest visible row for each content type a single part has, rather than
            // for one requested type.
            return query_try(delegate (SQLiteConnection dbc)
            {
                if (projectRev == null) projectRev = currentProjectRev;
                var dpc_name = selectSliceDPCName(dbc, projectRev);
                // maxres groups by part id and content type together. The outer query matches
                // dpc.type to maxres.dpc_type, so one type's rank cannot pick up a row of another
                // type. For example, if type A's newest row is ranked 7 and type B's is ranked 9,
                // both rows are returned, each with its own rank. content_type is selected so
                // callers can tell the rows apart.
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "d.id AS id, "
                    + "d.uuid AS uuid, "
                    + "d.external_uuid AS external_uuid, "
                    + "dp.id AS part_id, "
                    + "dp.uuid AS part_uuid, "
                    + "dp.external_uuid as part_external_uuid, "
                    + "dp.created_project_revision_id AS created_project_revision_id, "
                    + "d.created_project_revision_id AS doc_created_project_revision_id, "
                    + "dpc.id AS content_id, "
                    + "dpc.type AS content_type, "
                    + "dpc.loc_id AS loc_id, "
                    + "dpc.sub_type AS sub_type "
                    + "FROM " + dpc_name + " dpc, (" +
                      "SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id, Tdpc.type as dpc_type FROM " + dpc_name + " Tdpc " +
                      "INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                      "INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                      "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.id == ? "
                      + "GROUP BY Tdp.id, Tdpc.type) maxres "
                    + "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id "
                    + "INNER JOIN Document d ON dp.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id "
                    + "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.id == ? AND (pr.number + pr.branch_type) = maxres.number "
                    + "AND dp.id = maxres.dp_id AND dpc.type == maxres.dpc_type",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_id,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_id
                );

                // The list is resolved as it stands, even when empty.
                return readLocation(dbc, nceResults);
            });
        }


        /// <summary>
        /// For one part in an import-branch revision, returns the row written in that revision
        /// together with the newest earlier visible row of the same content type and sub type.
        /// </summary>
        public List<Responce> queryDocumentPartContentFromBranchAndMain(int part_id, DocumentContentType content_type, DocumentContentSubType sub_type)
        {
            // This check runs before query_try, so the InvalidOperationException reaches the
            // caller directly rather than being raised inside the wrapped delegate.
            if (currentProjectRev.branch_type != ProjectBranchType.import)
                throw new InvalidOperationException("Method allowed only for import branch");

            return query_try(delegate (SQLiteConnection dbc)
            {
                // There is no revision parameter; the guarded current revision is always used.
                var projectRev = currentProjectRev;
                // maxres ranks only rows stored in the current import revision itself, so it holds
                // the rank of the branch's own row. The outer query accepts every visible row
                // ranked at or below that, sorts by the number alias (the combined rank) in
                // descending order, and keeps two. For example, a branch row ranked 12 with
                // earlier visible rows ranked 9 and 5 yields 12 and 9. If the part has no row in
                // this revision, maxres is empty and nothing is returned.
                var dpc_name = selectSliceDPCName(dbc, projectRev);

                // из ветки читать можно только данные предыдущей ревизии основной ветки или данные созданные в самой ветке
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "d.id AS id, "
                    + "d.uuid AS uuid, "
                    + "d.external_uuid AS external_uuid, "
                    + "dp.id AS part_id, "
                    + "dp.uuid AS part_uuid, "
                    + "dp.external_uuid as part_external_uuid, "
                    + "dp.created_project_revision_id AS created_project_revision_id, "
                    + "d.created_project_revision_id AS doc_created_project_revision_id, "
                    + "dpc.id AS content_id, "
                    + "dpc.loc_id AS loc_id, "
                    + "dpc.sub_type AS sub_type "
                    + "FROM " + dpc_name + " dpc, (" +
                      "SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + dpc_name + " Tdpc " +
                      "INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                      "INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                      "WHERE (Tpr.branch_type == ? AND Tpr.id == ?) AND Tpr.number <= ? AND Tdp.id == ? AND Tdpc.type == ? AND Tdpc.sub_type == ? "
                      + "GROUP BY Tdp.id) maxres "
                    + "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id "
                    + "INNER JOIN Document d ON dp.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id "
                    + "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.id == ? AND dpc.type == ? AND dpc.sub_type == ? "
                    + "AND (pr.number + pr.branch_type) <= maxres.number "
                    + "AND dp.id = maxres.dp_id "
                    + "ORDER BY number DESC LIMIT 2",
                    ProjectBranchType.import, projectRev.id, projectRev.number, part_id, content_type, sub_type,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_id, content_type, sub_type
                );

                // Both returned rows, the branch row and the earlier one, are flagged as part
                // content.
                if (nceResults != null)
                {
                    foreach (var r in nceResults)
                    {
                        r.isPart = true;
                    }
                }

                // The list is resolved even when empty, which happens when the import revision
                // holds no matching row for the part.
                return readLocation(dbc, nceResults);
            });
        }

        /// <summary>
        /// Document-level counterpart of queryDocumentPartContentFromBranchAndMain, with the same
        /// import-branch restriction.
        /// </summary>
        public List<Responce> queryDocumentContentFromBranchAndMain(int id, DocumentContentType content_type, DocumentContentSubType sub_type)
        {
            // As in the part version, this check sits outside query_try, so the exception goes
            // straight to the caller.
            if (currentProjectRev.branch_type != ProjectBranchType.import)
                throw new InvalidOperationException("Method allowed only for import branch");

            return query_try(delegate (SQLiteConnection dbc)
            {
                var projectRev = currentProjectRev;
                // The document content slice table is chosen for the current import revision.
                var dc_name = selectSliceDCName(dbc, projectRev);
                // The subquery takes the rank of this document's row in the current import
                // revision. The outer query returns up to two visible rows ranked at or below it,
                // newest first. The first six arguments bind the subquery and the last six bind
                // the outer query.
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "d.id AS id, "
                    + "d.uuid AS uuid, "
                    + "d.external_uuid AS external_uuid, "
                    + "d.created_project_revision_id AS created_project_revision_id, "
                    + "d.type AS document_type, "
                    + "dc.id AS content_id, "
                    + "dc.loc_id AS loc_id, "
                    + "dc.sub_type AS sub_type "
                    + "FROM " + dc_name + " dc, (" +
                      "SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id FROM " + dc_name + " Tdc " +
                      "INNER JOIN Document Td ON Tdc.document_id == Td.id " +
                      "INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                      "WHERE (Tpr.branch_type == ? AND Tpr.id == ?) AND Tpr.number <= ? AND Td.id == ? AND Tdc.type == ? AND Tdc.sub_type == ? "
                      + "GROUP BY Td.id) maxres "
                    + "INNER JOIN Document d ON dc.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id "
                    + "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.id == ? AND dc.type == ? AND dc.sub_type == ? "
                    + "AND (pr.number + pr.branch_type) <= maxres.number AND d.id = maxres.d_id "
                    + "ORDER BY number DESC LIMIT 2",
                    ProjectBranchType.import, projectRev.id, projectRev.number, id, content_type, sub_type,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, id, content_type, sub_type
                );

                // The list is passed on even when empty. Unlike the part version, its rows are not
                // flagged with isPart.
                return readLocation(dbc, nceResults);
            });
        }

        /// <summary>
        /// Resolves part content by the part's external uuid rather than its id, returning a single
        /// Responce.
        /// </summary>
        private Responce queryDocumentPartContentExternal(string part_external_uuid, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            return query_try(delegate (SQLiteConnection dbc)
            {
                if (projectRev == null) projectRev = currentProjectRev;
                // The part slice table follows the resolved revision.
                var dpc_name = selectSliceDPCName(dbc, projectRev);
                // Parts are matched on external_uuid by exact equality and ranked per part id, so
                // several parts that share the uuid each contribute their newest visible row. The
                // subquery's inner join with Document keeps only parts whose document row exists.
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "d.id AS id, "
                    + "d.uuid AS uuid, "
                    + "d.external_uuid AS external_uuid, "
                    + "dp.id AS part_id, "
                    + "dp.uuid AS part_uuid, "
                    + "dp.external_uuid as part_external_uuid, "
                    + "dp.created_project_revision_id AS created_project_revision_id, "
                    + "d.created_project_revision_id AS doc_created_project_revision_id, "
                    + "dpc.id AS content_id, "
                    + "dpc.loc_id AS loc_id, "
                    + "dpc.sub_type AS sub_type "
                    + "FROM " + dpc_name + " dpc, (" +
                      "SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + dpc_name + " Tdpc " +
                      "INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                      "INNER JOIN Document Td ON Tdp.document_id == Td.id " +
                      "INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                      "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.external_uuid == ? AND Tdpc.type == ? "
                      + "GROUP BY Tdp.id) maxres "
                    + "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id "
                    + "INNER JOIN Document d ON dp.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id "
                    + "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.external_uuid == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number "
                    + "AND dp.id = maxres.dp_id",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_external_uuid, content_type,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_external_uuid, content_type
                );

                // Every matching row is flagged before the list is reduced.
                if (nceResults != null)
                {
                    foreach (var r in nceResults)
                    {
                        r.isPart = true;
                    }
                }

                // The whole list goes to selectLastCreated, and readLocation resolves only what
                // that returns, so a single Responce comes back instead of the list.
                return readLocation(dbc, selectLastCreated(nceResults));
            });
        }

        // кадлист может содержать несколько прошивок одного устройства, несколько хелпов. разбираем по data_dir. кадлист не может адресоваться к редакции
        private List<Responce> queryDocumentPartContentExternalList(string part_external_uuid, DocumentContentType content_type, ProjectRev projectRev = null)
        {
            // part_external_uuid is used as a LIKE pattern rather than an exact value.
            return query_try(delegate (SQLiteConnection dbc)
            {
                if (projectRev == null) projectRev = currentProjectRev;
                // The slice table is chosen from the resolved revision, as in the other part
                // readers.
                var dpc_name = selectSliceDPCName(dbc, projectRev);
                // external_uuid is compared with LIKE, so the argument can carry SQL wildcards: %
                // matches any run of characters and _ matches one. SQLite's LIKE ignores ASCII
                // case by default. Every part matched this way contributes its newest visible row
                // of the content type, ranked per part id as in the exact-match reader.
                var nceResults = dbc.Query<Responce>
                (
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, "
                    + "d.id AS id, "
                    + "d.uuid AS uuid, "
                    + "d.external_uuid AS external_uuid, "
                    + "dp.id AS part_id, "
                    + "dp.uuid AS part_uuid, "
                    + "dp.external_uuid as part_external_uuid, "
                    + "dp.created_project_revision_id AS created_project_revision_id, "
                    + "d.created_project_revision_id AS doc_created_project_revision_id, "
                    + "dpc.id AS content_id, "
                    + "dpc.loc_id AS loc_id, "
                    + "dpc.sub_type AS sub_type "
                    + "FROM " + dpc_name + " dpc, (" +
                      "SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + dpc_name + " Tdpc " +
                      "INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                      "INNER JOIN Document Td ON Tdp.document_id == Td.id " +
                      "INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                      "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.external_uuid LIKE ? AND Tdpc.type == ? "
                      + "GROUP BY Tdp.id) maxres "
                    + "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id "
                    + "INNER JOIN Document d ON dp.document_id == d.id "
                    + "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id "
                    + "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.external_uuid LIKE ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number "
                    + "AND dp.id = maxres.dp_id",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_external_uuid, content_type,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_external_uuid, content_type
                );

                // An empty result gives null rather than an empty list.
                if (nceResults != null && nceResults.Count > 0)
                {
                    foreach (var r in nceResults)
                    {
                        // Each row is checked for null before it is flagged.
                        if (r != null)
                            r.isPart = true;
                    }
                    // All matched rows are resolved together and returned as a list.
                    return readLocation(dbc, nceResults);
                }
                else
                    return null;
            });
        }

        #endregion
    }
}
