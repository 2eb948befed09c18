/*
 * Builds the access-rights row for a single clash test. GetViewData groups the test's editor
 * entries by permission into administrator and result-editor name lists and adds a public or
 * private caption. On edit, the field opens the access-rights popup. The popup visibility observer
 * feeds the base class, which combines it with the last successful edit click to decide whether
 * the edit view counts as opened from this field.
 */
using System;
using System.Collections.Generic;
using aux;
using clashes;
using info;
using Evvirel.Clashes;
using services;

namespace ClashDetection.TestPanel.Info
{
    public class AccessRightsFieldController : BaseSingleEditFieldController<AccessRightsEditableInfo.RefreshData, AccessRightsEditableInfo>
    {
        /// <summary>
        /// Tracks whether the access-rights popup is shown. The base class combines it with the
        /// last edit click.
        /// </summary>
        private PopupVisibilityObserver<ClashAccessRightsPopup> isEditViewVisibleProp = new PopupVisibilityObserver<ClashAccessRightsPopup>();
        protected override IGetEventedProperty<bool> IsEditViewVisibleProp
        {
            get { return isEditViewVisibleProp; }
        }

        public AccessRightsFieldController(ClashTestDataWrapper data, Func<bool> accessChecker) : base(data, accessChecker) { }

        protected override AccessRightsEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.whoCanEditInfo;
        }

        protected override AccessRightsEditableInfo.RefreshData GetViewData()
        {
            List<string> administratorsCaptions = null;
            List<string> resultEditorsCaptions = null;
            
            var editorsRelations = clashTest.Data?.Editors;
            Dictionary<string, SClashesTestEditor> editorsRelationsMap = null;
            if (editorsRelations != null)
            {
                // Without editor data the map stays null, and both caption lists are then passed
                // to the view as null.
                editorsRelationsMap = new Dictionary<string, SClashesTestEditor>();
                foreach (var editorsRelation in editorsRelations)
                {
                    // Emails are lowercased before keying, so entries differing only in case
                    // collapse into one, and the later entry in Editors wins.
                    var email = editorsRelation.Email.ToLowerInvariant();
                    editorsRelationsMap[email] = editorsRelation;
                }
            }
            if (editorsRelationsMap != null && editorsRelationsMap.Count > 0)
            {
                foreach (var entry in editorsRelationsMap)
                {
                    // The result of the resolve attempt is not checked; the out value is added as
                    // the caption either way.
                    AccountController.Instance.TryResolveUserName(entry.Key, out var username);
                    // Permission is stored as an int and View is passed as the fallback; View, or
                    // any value other than Admin or Edit, adds no caption because the switch has
                    // no case for it.
                    var permission = EnumUtil.FromInt(entry.Value.Permission, SClashesTestEditor.PermissionEnum.View);
                    switch (permission)
                    {
                        case SClashesTestEditor.PermissionEnum.Admin:
                            // Lists are created on first use, so a test with no admins passes null
                            // rather than an empty list to the view.
                            if (administratorsCaptions == null)
                            {
                                administratorsCaptions = new List<string>();
                            }
                            administratorsCaptions.Add(username);
                            break;
                        case SClashesTestEditor.PermissionEnum.Edit:
                            if (resultEditorsCaptions == null)
                            {
                                resultEditorsCaptions = new List<string>();
                            }
                            resultEditorsCaptions.Add(username);
                            break;
                    }
                }
            }
            
            // No test data gives an empty caption; otherwise IsPublic picks the public or private
            // text.
            var privacyCaption = clashTest.Data == null ? string.Empty : clashTest.Data.IsPublic ? UserText.Public : UserText.Private;
            return new AccessRightsEditableInfo.RefreshData
            {
                administratorsCaptions = administratorsCaptions,
                resultEditorsCaptions = resultEditorsCaptions,
                privacyCaption = privacyCaption,
                baseData = GetBaseData(),
            };
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            // Users without access still get the popup, but in read-only mode.
            ClashAccessRightsPopup.Instance.Show(clashTest.Data, readonlyMode: !hasAccess);
        }
    }
}
