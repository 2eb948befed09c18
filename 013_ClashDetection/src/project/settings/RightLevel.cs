// New in the build: written from its callers (LicenseManager creates it from a fetched role; the rights
// screens read and edit it through IRightLevel).
using System;
using amazon.lib;
using @async;
using EdAccessRole = amazon.lib.RevisionControl.EdAccessRole;

namespace project.settings
{
	/// <summary>
	/// One access role of the license: its descriptor (name), the role as the server sent it, and an
	/// edited copy of its permissions. Edits stay local until ApplyChanges sends the role.
	/// </summary>
	public class RightLevel : IRightLevel
	{
		/// <summary>
		/// The name holder; its ModifieredName is the edited name, and its IsChanged feeds
		/// IsChanged and IsOnlyNameChanged below.
		/// </summary>
		readonly RightLevelDescriptor descriptor;
		/// <summary>
		/// The role as last received. Its permissions are the baseline that permissionsChanged
		/// compares against and that Revert restores. Only ApplyChanges replaces its content, and
		/// only after the server answers.
		/// </summary>
		readonly EdAccessRole role;
		/// <summary>
		/// The working copy that the flag properties read and write. It is always its own instance
		/// and never the role's, so edits leave the baseline alone until ApplyChanges succeeds.
		/// </summary>
		EdAccessRole.Permissions edited = new EdAccessRole.Permissions();

		public RightLevel(RightLevelDescriptor descriptor, EdAccessRole role)
		{
			this.descriptor = descriptor;
			this.role = role;
			// Fills the working copy from the fetched role; a role with null permissions starts
			// with every flag false.
			copy(role.permissions, edited);
		}

		/// <summary>
		/// A new level (no role id yet) with the other level's edited rights and name, for "save as".
		/// </summary>
		public RightLevel(RightLevel other)
		{
			// The descriptor and the header both take the other level's current edited name, not
			// its saved one. Header id 0 marks a role not yet created on the server, and get()
			// sends that 0 on apply.
			descriptor = new RightLevelDescriptor(other.HeaderModifieredName);
			role = new EdAccessRole(new amazon.lib.RevisionControl.EdAccessRoleHeader(0, other.HeaderModifieredName));
			var permissions = new EdAccessRole.Permissions();
			// The other level's edited flags go into a fresh object handed to the new role, and
			// edited gets its own copy. Later toggles on this level therefore change neither the
			// other level nor the object given to the role.
			copy(other.edited, permissions);
			role.set(permissions);
			copy(permissions, edited);
		}

		/// <summary>
		/// The role with the edited name and permissions, as it is sent to the server.
		/// </summary>
		public EdAccessRole get()
		{
			// A role without a header gets id 0. The name comes from the descriptor, so a rename
			// made through HeaderModifieredName is sent even when no flag changed.
			var header = new amazon.lib.RevisionControl.EdAccessRoleHeader(role.header != null ? role.header.Id : 0, descriptor.ModifieredName);
			var result = new EdAccessRole(header);
			// A fresh copy of edited, so the caller cannot alter this level's working flags
			// through the returned role.
			var permissions = new EdAccessRole.Permissions();
			copy(edited, permissions);
			result.set(permissions);
			// Stats pass through from the received role unchanged; they are never edited here.
			result.set(role.stats);
			return result;
		}

		/// <summary>
		/// Copies every public field of Permissions by reflection, so a flag added to Permissions
		/// is carried without changing this method. When from is null, each field is set to false;
		/// for example, a role fetched without permissions yields all flags off.
		/// </summary>
		static void copy(EdAccessRole.Permissions from, EdAccessRole.Permissions to)
		{
			foreach (var f in typeof(EdAccessRole.Permissions).GetFields())
				f.SetValue(to, from != null ? f.GetValue(from) : false);
		}

		/// <summary>
		/// True as soon as one field differs from the baseline, comparing the boxed values with
		/// object Equals. A null baseline counts as all false, so with role.permissions null and
		/// create_issue on, this returns true.
		/// </summary>
		bool permissionsChanged
		{
			get
			{
				foreach (var f in typeof(EdAccessRole.Permissions).GetFields())
					if (!Equals(f.GetValue(edited), role.permissions != null ? f.GetValue(role.permissions) : false))
						return true;
				return false;
			}
		}

		public IRightLevelDescriptor Header { get { return descriptor; } }
		/// <summary>
		/// A rename goes to the descriptor, not to role, and raises OnWasChanged; get() and
		/// ApplyChanges read the name from there.
		/// </summary>
		public string HeaderModifieredName { get { return descriptor.ModifieredName; } set { descriptor.ModifieredName = value; onWasChanged(); } }
		/// <summary>
		/// Zero when the role carries no stats; the same holds for NumberOfAffectedProjects.
		/// </summary>
		public int NumberOfAssignedUsers { get { return role.stats != null ? role.stats.members : 0; } }
		public int NumberOfAffectedProjects { get { return role.stats != null ? role.stats.projects : 0; } }
		/// <summary>
		/// Tells a pure rename from a rights change: true only when the descriptor reports a change
		/// and every flag still equals the baseline.
		/// </summary>
		public bool IsOnlyNameChanged { get { return descriptor.IsChanged && !permissionsChanged; } }
		/// <summary>
		/// A system role (the header's System above zero, not assignable) is the web's; its rights are not edited here.
		/// </summary>
		public bool IsLinkedToWeb { get { return role.header != null && !role.header.IsAssignable(); } }

		/// <summary>
		/// Each flag property reads and writes only the working copy. It raises OnWasChanged on
		/// every set, even when the value is the same, and the server sees the flag only after
		/// ApplyChanges.
		/// </summary>
		public bool edit_3d { get { return edited.edit_3d; } set { edited.edit_3d = value; onWasChanged(); } }
		public bool append_3d { get { return edited.append_3d; } set { edited.append_3d = value; onWasChanged(); } }
		public bool edit_2d { get { return edited.edit_2d; } set { edited.edit_2d = value; onWasChanged(); } }
		public bool append_2d { get { return edited.append_2d; } set { edited.append_2d = value; onWasChanged(); } }
		public bool add_edit_viewpoints { get { return edited.add_edit_viewpoints; } set { edited.add_edit_viewpoints = value; onWasChanged(); } }
		public bool add_edit_videotracks { get { return edited.add_edit_videotracks; } set { edited.add_edit_videotracks = value; onWasChanged(); } }
		public bool view_public_issues { get { return edited.view_public_issues; } set { edited.view_public_issues = value; onWasChanged(); } }
		public bool create_issue { get { return edited.create_issue; } set { edited.create_issue = value; onWasChanged(); } }
		public bool comment_issue { get { return edited.comment_issue; } set { edited.comment_issue = value; onWasChanged(); } }
		public bool edit_issue_status { get { return edited.edit_issue_status; } set { edited.edit_issue_status = value; onWasChanged(); } }
		public bool close_issue { get { return edited.close_issue; } set { edited.close_issue = value; onWasChanged(); } }
		public bool edit_issue_title { get { return edited.edit_issue_title; } set { edited.edit_issue_title = value; onWasChanged(); } }
		public bool edit_issue_priority { get { return edited.edit_issue_priority; } set { edited.edit_issue_priority = value; onWasChanged(); } }
		public bool edit_issue_deadline { get { return edited.edit_issue_deadline; } set { edited.edit_issue_deadline = value; onWasChanged(); } }
		public bool edit_issue_assignee { get { return edited.edit_issue_assignee; } set { edited.edit_issue_assignee = value; onWasChanged(); } }
		public bool edit_issue_reporter { get { return edited.edit_issue_reporter; } set { edited.edit_issue_reporter = value; onWasChanged(); } }
		public bool edit_issue_watchers { get { return edited.edit_issue_watchers; } set { edited.edit_issue_watchers = value; onWasChanged(); } }
		public bool edit_issue_visibility { get { return edited.edit_issue_visibility; } set { edited.edit_issue_visibility = value; onWasChanged(); } }
		public bool tag_issue { get { return edited.tag_issue; } set { edited.tag_issue = value; onWasChanged(); } }
		public bool create_new_tags { get { return edited.create_new_tags; } set { edited.create_new_tags = value; onWasChanged(); } }
		public bool rename_and_remove_tags { get { return edited.rename_and_remove_tags; } set { edited.rename_and_remove_tags = value; onWasChanged(); } }
		public bool edit_issue_markup { get { return edited.edit_issue_markup; } set { edited.edit_issue_markup = value; onWasChanged(); } }
		public bool delete_issue { get { return edited.delete_issue; } set { edited.delete_issue = value; onWasChanged(); } }
		public bool manage_project_rights { get { return edited.manage_project_rights; } set { edited.manage_project_rights = value; onWasChanged(); } }
		public bool revert_project_to_older_revision { get { return edited.revert_project_to_older_revision; } set { edited.revert_project_to_older_revision = value; onWasChanged(); } }
		public bool edit_issue_filter_preset { get { return edited.edit_issue_filter_preset; } set { edited.edit_issue_filter_preset = value; onWasChanged(); } }
		public bool export_sheets_to_pdf { get { return edited.export_sheets_to_pdf; } set { edited.export_sheets_to_pdf = value; onWasChanged(); } }
		public bool export_project_to_exe { get { return edited.export_project_to_exe; } set { edited.export_project_to_exe = value; onWasChanged(); } }
		public bool manage_issue_preset { get { return edited.manage_issue_preset; } set { edited.manage_issue_preset = value; onWasChanged(); } }
		public bool export_to_ifc { get { return edited.export_to_ifc; } set { edited.export_to_ifc = value; onWasChanged(); } }
		public bool manage_favorite_property_set { get { return edited.manage_favorite_property_set; } set { edited.manage_favorite_property_set = value; onWasChanged(); } }
		public bool manage_search_set { get { return edited.manage_search_set; } set { edited.manage_search_set = value; onWasChanged(); } }
		public bool manage_object_properties { get { return edited.manage_object_properties; } set { edited.manage_object_properties = value; onWasChanged(); } }
		public bool assign_object_properties { get { return edited.assign_object_properties; } set { edited.assign_object_properties = value; onWasChanged(); } }
		public bool manage_appearance_templates { get { return edited.manage_appearance_templates; } set { edited.manage_appearance_templates = value; onWasChanged(); } }
		public bool allow_clash_sync { get { return edited.allow_clash_sync; } set { edited.allow_clash_sync = value; onWasChanged(); } }
		public bool clash_test_admin { get { return edited.clash_test_admin; } set { edited.clash_test_admin = value; onWasChanged(); } }
		public bool create_clash_test { get { return edited.create_clash_test; } set { edited.create_clash_test = value; onWasChanged(); } }
		public bool view_public_clash_test { get { return edited.view_public_clash_test; } set { edited.view_public_clash_test = value; onWasChanged(); } }

		/// <summary>
		/// All enable flags follow one rule: every right reports editable unless the role is linked
		/// to the web, and then every one reports false.
		/// </summary>
		public bool is_enable_edit_3d { get { return !IsLinkedToWeb; } }
		public bool is_enable_append_3d { get { return !IsLinkedToWeb; } }
		public bool is_enable_edit_2d { get { return !IsLinkedToWeb; } }
		public bool is_enable_append_2d { get { return !IsLinkedToWeb; } }
		public bool is_enable_add_edit_viewpoints { get { return !IsLinkedToWeb; } }
		public bool is_enable_add_edit_videotracks { get { return !IsLinkedToWeb; } }
		public bool is_enable_view_public_issues { get { return !IsLinkedToWeb; } }
		public bool is_enable_create_issue { get { return !IsLinkedToWeb; } }
		public bool is_enable_comment_issue { get { return !IsLinkedToWeb; } }
		public bool is_enable_edit_issue_status { get { return !IsLinkedToWeb; } }
		public bool is_enable_close_issue { get { return !IsLinkedToWeb; } }
		public bool is_enable_edit_issue_title { get { return !IsLinkedToWeb; } }
		public bool is_enable_edit_issue_priority { get { return !IsLinkedToWeb; } }
		public bool is_enable_edit_issue_deadline { get { return !IsLinkedToWeb; } }
		public bool is_enable_edit_issue_assignee { get { return !IsLinkedToWeb; } }
		public bool is_enable_edit_issue_reporter { get { return !IsLinkedToWeb; } }
		public bool is_enable_edit_issue_watchers { get { return !IsLinkedToWeb; } }
		public bool is_enable_edit_issue_visibility { get { return !IsLinkedToWeb; } }
		public bool is_enable_tag_issue { get { return !IsLinkedToWeb; } }
		public bool is_enable_create_new_tags { get { return !IsLinkedToWeb; } }
		public bool is_enable_rename_and_remove_tags { get { return !IsLinkedToWeb; } }
		public bool is_enable_edit_issue_markup { get { return !IsLinkedToWeb; } }
		public bool is_enable_delete_issue { get { return !IsLinkedToWeb; } }
		public bool is_enable_manage_project_rights { get { return !IsLinkedToWeb; } }
		public bool is_enable_revert_project_to_older_revision { get { return !IsLinkedToWeb; } }
		public bool is_enable_edit_issue_filter_preset { get { return !IsLinkedToWeb; } }
		public bool is_enable_export_sheets_to_pdf { get { return !IsLinkedToWeb; } }
		public bool is_enable_export_project_to_exe { get { return !IsLinkedToWeb; } }
		public bool is_enable_manage_issue_preset { get { return !IsLinkedToWeb; } }
		public bool is_enable_export_to_ifc { get { return !IsLinkedToWeb; } }
		public bool is_enable_manage_favorite_property_set { get { return !IsLinkedToWeb; } }
		public bool is_enable_manage_search_set { get { return !IsLinkedToWeb; } }
		public bool is_enable_manage_object_properties { get { return !IsLinkedToWeb; } }
		public bool is_enable_assign_object_properties { get { return !IsLinkedToWeb; } }
		public bool is_enable_manage_appearance_templates { get { return !IsLinkedToWeb; } }
		public bool is_enable_allow_clash_sync { get { return !IsLinkedToWeb; } }
		public bool is_enable_clash_test_admin { get { return !IsLinkedToWeb; } }
		public bool is_enable_create_clash_test { get { return !IsLinkedToWeb; } }
		public bool is_enable_view_public_clash_test { get { return !IsLinkedToWeb; } }

		#region IChangeable
		/// <summary>
		/// A pending rename or any differing flag marks the level changed; ApplyChanges sends
		/// nothing while this is false.
		/// </summary>
		public bool IsChanged { get { return descriptor.IsChanged || permissionsChanged; } }

		public event Action OnWasChanged;

		/// <summary>
		/// Raised after each edit, after Revert and after a successful apply; with no subscribers
		/// it does nothing.
		/// </summary>
		void onWasChanged()
		{
			if (OnWasChanged != null)
				OnWasChanged();
		}

		/// <summary>
		/// Sends the edited role to the license of the loaded project; on success the role and its
		/// descriptor take the server's answer.
		/// </summary>
		public IAsyncProcess ApplyChanges()
		{
			// With no loaded project the license id is 0, which is handled the same as having
			// nothing to send.
			int licenseId = LoadedProject.Instance != null ? LoadedProject.Instance.Params.license_id : 0;
			// When there is nothing to send or no license, the returned process already holds an
			// Undefined result and no request is made.
			if (!IsChanged || licenseId == 0)
				return new AsyncProcessRight().setResult(new ResultInfo(Result.Undefined, null, null));
			var process = new AsyncProcessRight();
			// The request carries a snapshot taken by get(). Flags toggled while it is pending are
			// not sent, and on success they are replaced when the callback refills edited from
			// role.
			amazon.lib.RevisionControl.Request_LicenseRoleEdit(licenseId, get(), (res, answer) =>
			{
				if (res.IsOk && answer != null)
				{
					// Order matters here. Role takes the answer first, so the copy into edited
					// below reads the answer's permissions. The name is then reset to the server's
					// name, which can differ from the one sent.
					role.set(answer);
					descriptor.set(answer.header);
					descriptor.ModifieredName = answer.header.Name;
					copy(role.permissions, edited);
					onWasChanged();
				}
				// The result is reported on failure too. In that case role, descriptor and edited
				// keep their local state, so the edits stay pending and IsChanged stays true.
				process.setResult(res, this);
			});
			return process;
		}

		/// <summary>
		/// Drops local edits: the flags go back to the baseline (all false when it is null) and the
		/// descriptor undoes its rename. The event fires even when nothing was changed.
		/// </summary>
		public void Revert()
		{
			copy(role.permissions, edited);
			descriptor.Revert();
			onWasChanged();
		}
		#endregion IChangeable
	}
}
