/*
 * Declares one editable right level. It holds its descriptor header, an editable display name,
 * usage counts, change state and a long set of permission flags. There are 39 settable bool
 * permissions, and each has a matching read-only is_enable_ property in the second block, listed
 * in the same order. Adding a permission therefore means adding a member to both blocks.
 */
using static ralveto.Project;

namespace project.settings
{
  public interface IRightLevel : IChangeable
  {
    /// <summary>
    /// Header is an IRightLevelDescriptor, the same type that ILicenseManager lists and maps by
    /// int.
    /// </summary>
    IRightLevelDescriptor  Header               { get; }
    /// <summary>
    /// This name is settable here, and the header descriptor has its own settable ModifieredName as
    /// well.
    /// </summary>
    string                 HeaderModifieredName { get; set; }
    /// <summary>
    /// These read-only counts report how many users hold this level and how many projects it
    /// affects.
    /// </summary>
    int                    NumberOfAssignedUsers   { get; }
    int                    NumberOfAffectedProjects{ get; }
    bool                   IsOnlyNameChanged    { get; }
    bool                   IsLinkedToWeb        { get; }

    /// <summary>
    /// The 3D and 2D model rights come first, each split into edit and append.
    /// </summary>
    bool edit_3d                       { get; set; }
    bool append_3d                     { get; set; }
    bool edit_2d                       { get; set; }
    bool append_2d                     { get; set; }
    /// <summary>
    /// The viewpoint and video track rights come next.
    /// </summary>
    bool add_edit_viewpoints           { get; set; }
    bool add_edit_videotracks          { get; set; }
    /// <summary>
    /// The issue rights run from viewing public issues through delete_issue, with one flag per
    /// editable issue field.
    /// </summary>
    bool view_public_issues            { get; set; }
    bool create_issue                  { get; set; }
    bool comment_issue                 { get; set; }
    bool edit_issue_status             { get; set; }
    bool close_issue                   { get; set; }
    bool edit_issue_title              { get; set; }
    bool edit_issue_priority           { get; set; }
    bool edit_issue_deadline           { get; set; }
    bool edit_issue_assignee           { get; set; }
    bool edit_issue_reporter           { get; set; }
    bool edit_issue_watchers           { get; set; }
    bool edit_issue_visibility         { get; set; }
    /// <summary>
    /// The tagging rights separate tagging an issue, creating tags, and renaming or removing tags.
    /// </summary>
    bool tag_issue                     { get; set; }
    bool create_new_tags               { get; set; }
    bool rename_and_remove_tags        { get; set; }
    bool edit_issue_markup             { get; set; }
    bool delete_issue                  { get; set; }
    /// <summary>
    /// These are project-wide administration rights for managing rights and reverting revisions.
    /// </summary>
    bool manage_project_rights         { get; set; }
    bool revert_project_to_older_revision { get; set; }
    bool edit_issue_filter_preset       { get; set; }
    /// <summary>
    /// The export rights cover sheets to PDF, the project to an executable, and IFC, and they sit
    /// among the preset rights.
    /// </summary>
    bool export_sheets_to_pdf          { get; set; }
    bool export_project_to_exe         { get; set; }
    bool manage_issue_preset           { get; set; }
    bool export_to_ifc                 { get; set; }
    /// <summary>
    /// The property, search set and appearance template rights follow.
    /// </summary>
    bool manage_favorite_property_set  { get; set; }
    bool manage_search_set             { get; set; }
    bool manage_object_properties      { get; set; }
    bool assign_object_properties      { get; set; }
    bool manage_appearance_templates   { get; set; }
    /// <summary>
    /// The four clash rights close the list.
    /// </summary>
    bool allow_clash_sync              { get; set; }
    bool clash_test_admin              { get; set; }
    bool create_clash_test             { get; set; }
    bool view_public_clash_test        { get; set; }


    /// <summary>
    /// These read-only counterparts come one per flag above, in the same order. They are get-only,
    /// so callers can read them but cannot set them through this interface.
    /// </summary>
    bool is_enable_edit_3d                      { get; }
    bool is_enable_append_3d                    { get; }
    bool is_enable_edit_2d                      { get; }
    bool is_enable_append_2d                    { get; }
    bool is_enable_add_edit_viewpoints          { get; }
    bool is_enable_add_edit_videotracks         { get; }
    bool is_enable_view_public_issues           { get; }
    bool is_enable_create_issue                 { get; }
    bool is_enable_comment_issue                { get; }
    bool is_enable_edit_issue_status            { get; }
    bool is_enable_close_issue                  { get; }
    bool is_enable_edit_issue_title             { get; }
    bool is_enable_edit_issue_priority          { get; }
    bool is_enable_edit_issue_deadline          { get; }
    bool is_enable_edit_issue_assignee          { get; }
    bool is_enable_edit_issue_reporter          { get; }
    bool is_enable_edit_issue_watchers          { get; }
    bool is_enable_edit_issue_visibility        { get; }
    bool is_enable_tag_issue                    { get; }
    bool is_enable_create_new_tags              { get; }
    bool is_enable_rename_and_remove_tags       { get; }
    bool is_enable_edit_issue_markup            { get; }
    bool is_enable_delete_issue                 { get; }
    bool is_enable_manage_project_rights        { get; }
    bool is_enable_revert_project_to_older_revision { get; }
    bool is_enable_edit_issue_filter_preset     { get; }
    bool is_enable_export_sheets_to_pdf         { get; }
    bool is_enable_export_project_to_exe        { get; }
    bool is_enable_manage_issue_preset          { get; }
    bool is_enable_export_to_ifc                { get; }
    bool is_enable_manage_favorite_property_set { get; }
    bool is_enable_manage_search_set            { get; }
    bool is_enable_manage_object_properties     { get; }
    bool is_enable_assign_object_properties     { get; }
    bool is_enable_manage_appearance_templates  { get; }
    bool is_enable_allow_clash_sync             { get; }
    bool is_enable_clash_test_admin             { get; }
    bool is_enable_create_clash_test            { get; }
    bool is_enable_view_public_clash_test       { get; }
  }
}
