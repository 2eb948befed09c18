/*
 * Keeps a list of invitee chips built from email addresses typed into a line-folding input, and
 * hands them back as a list of emails. Typed text reaches AddInviteeFromInput when the input
 * controller raises its editing-ended event. TryGetEmails splits and checks it,
 * TurnEmailsIntoUsers maps each email to a known team user or a new one, and TryAddInvitee skips
 * blanks, the signed-in account and duplicates before creating a presentation controller. An add
 * or removal that changes the list repaints the chips in order, scrolls to the bottom on the next
 * frame when visible, and raises OnAnyInviteePresentWasChanged. Start must run before any editing,
 * because it wires the input, container and suggestion events together.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using GroupRegex = System.Text.RegularExpressions.Group;
using CaptureRegex = System.Text.RegularExpressions.Capture;
using RegexRegex = System.Text.RegularExpressions.Regex;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using LineFoldingLayoutGroup = UnityEngine.UI.LineFoldingLayoutGroup;
using services;
using project.settings;
using AbstractEventData = UnityEngine.EventSystems.AbstractEventData;

namespace ui5
{
    /// <summary>
    /// Derives from Selectable so that a pointer press on the area selects it, and selection in
    /// turn focuses the typing field one frame later through OnSelect.
    /// </summary>
    public sealed class InviteController : Selectable
    {
        #region SerializeFields

        [SerializeField]
        private LineFoldingLayoutGroup elementsContainer;

        [SerializeField]
        private InviteeView elementPrefab;

        [SerializeField]
        private LineFoldingInputController lineFoldingInputController;

        [SerializeField]
        private IntelliSenceUserController intelliSenceController;

        [SerializeField]
        private FocusedScrollRect scrollRect;

        #endregion // SerializeFields

        /// <summary>
        /// Height of one chip row; Resize multiplies the container's row count by it.
        /// </summary>
        private const float rowHaight = 30f;

        /// <summary>
        /// Upper bound used by Resize: with rowHaight 30 the area grows to at most 90, and further
        /// rows rely on the scroll rect.
        /// </summary>
        private const Int32 maxRowCount = 3;

        /// <summary>
        /// Looked up in Start; when present, Resize sets its minHeight instead of sizing the
        /// RectTransform directly.
        /// </summary>
        [NonSerialized] private LayoutElement layoutElement;
        [NonSerialized] private RectTransform rectTransform;

        #region Controlls

        [SerializeField]
        private Button inviteElement;

        #endregion

        /// <summary>
        /// Invitees in the order they were added; this order sets the chip sibling indices and
        /// decides which chip Backspace removes.
        /// </summary>
        private List<InviteePresentationController> elements = new List<InviteePresentationController>();

        /// <summary>
        /// Running sibling counter: RefreshView resets it to 0 and renumbers the chips, and
        /// TryAddInvitee pre-increments it for each new chip.
        /// </summary>
        private int siblingIndexOfLastElement;

        public Boolean IsAnyInviteePresent { get { return elements.Count > 0; } }

        /// <summary>
        /// Raised after adds or removals that actually changed the list; an add or removal that
        /// changes nothing raises nothing.
        /// </summary>
        public Action OnAnyInviteePresentWasChanged;

        /// <summary>
        /// Commits any text still in the input first, so an address typed without a trailing
        /// separator is included; then returns each non-empty email in list order.
        /// </summary>
        public List<String> GetInvitees()
        {
            lineFoldingInputController.TryFormInviteeFromInput();

            List<String> result = new List<String>();

            if (elements != null)
            {
                foreach (InviteePresentationController current in elements)
                {
                    if (current != null && current.RawData != null && !String.IsNullOrEmpty(current.RawData.EMail))
                    {
                        result.Add(current.RawData.EMail);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Handler for the input's editing-ended event. An empty input leaves emails null, which
        /// AddInvitee ignores; input whose parts are all rejected yields an empty list, so nothing
        /// is added.
        /// </summary>
        private void AddInviteeFromInput()
        {
            List<string> emails;
            TryGetEmails(lineFoldingInputController.InputValue, out emails);
            AddInvitee(emails);
        }

        public void AddInvitee(List<String> emails)
        {
            // The disposer is tied to leaving this block, including the early null return, so
            // ResetLineFoldingInputController runs whether or not anything was added.
            using (new aux.ActionDisposer(ResetLineFoldingInputController))
            {
                if (emails == null)
                {
                    return;
                }

                Boolean itWasSomethingAdded = false;

                List<ralveto.Project.TeamUser> users = TurnEmailsIntoUsers(emails);

                foreach (ralveto.Project.TeamUser user in users)
                {
                    // The non-short-circuit |= means every user is attempted; one success is
                    // enough for the single notify-and-repaint below.
                    itWasSomethingAdded |= TryAddInvitee(user);
                }

                if (itWasSomethingAdded)
                {
                    if (OnAnyInviteePresentWasChanged != null)
                    {
                        OnAnyInviteePresentWasChanged();
                    }

                    RefreshView();

                    RefreshScroll();
                }
            }
        }

        /// <summary>
        /// Null entries are dropped first. Emails found in the license manager's UsersMap reuse
        /// that user object, and the rest become new TeamUser instances. With no manager, the map
        /// stays the empty dictionary created here, so every email becomes a new user; the
        /// ConvertAll branch runs only when the manager returns a null map.
        /// </summary>
        private List<ralveto.Project.TeamUser> TurnEmailsIntoUsers(List<String> emails)
        {
            emails = emails.FindAll(new Predicate<string>(
                delegate (String e)
                {
                    return e != null;
                }));

            Dictionary<String, ralveto.Project.TeamUser> usersMap = new Dictionary<string, ralveto.Project.TeamUser>();

            var manager = ProjectTeamManager.LicenseManagerInstance;

            if (manager != null)
            {
                usersMap = manager.UsersMap;
            }
            
            List<ralveto.Project.TeamUser> users = new List<ralveto.Project.TeamUser>();

            if (usersMap != null)
            {
                foreach (string email in emails)
                {
                    ralveto.Project.TeamUser user = null;

                    if (usersMap.TryGetValue(email, out user))
                    {
                        users.Add(user);
                    }
                    else
                    {
                        users.Add(new ralveto.Project.TeamUser(email));
                    };
                }
            }
            else
            {
                users = emails.ConvertAll<ralveto.Project.TeamUser>(new Converter<string, ralveto.Project.TeamUser>(
                delegate (String email)
                {
                    return new ralveto.Project.TeamUser(email);
                }));
            }


            return users;
        }

        /// <summary>
        /// Rejects empty emails, the signed-in account, and emails already shown as a chip (an
        /// exact, case-sensitive match), so entering the same address twice adds one chip.
        /// Otherwise it builds the presentation controller at the next sibling index, hooks its
        /// delete click to RemoveInvitee, draws it under the container and appends it.
        /// </summary>
        private Boolean TryAddInvitee(ralveto.Project.TeamUser inviteeModel)
        {
            if (String.IsNullOrEmpty(inviteeModel.EMail))
            {
                return false;
            }

            if (AccountController.IsSelf(inviteeModel.EMail))
            {
                return false;
            }

            if (elements.Exists(new Predicate<InviteePresentationController>(
            delegate (InviteePresentationController e)
            {
                return e.RawData != null && e.RawData.EMail == inviteeModel.EMail;
            })))
            {
                return false;
            }

            InviteePresentationController newInviteeController = new InviteePresentationController(inviteeModel, ++siblingIndexOfLastElement);
            newInviteeController.OnDeleteWasClicked += RemoveInvitee;
            newInviteeController.Repaint(elementPrefab, elementsContainer.transform);
            elements.Add(newInviteeController);
            return true;
        }

        /// <summary>
        /// Releases every chip view before clearing the list. Does nothing, and raises nothing,
        /// when the list is already empty.
        /// </summary>
        public void RemoveAll()
        {
            if (elements.Count == 0)
            {
                return;
            }

            Release();
            elements.Clear();
            RefreshView();
            RefreshScroll();

            if (OnAnyInviteePresentWasChanged != null)
            {
                OnAnyInviteePresentWasChanged();
            }
        }

        /// <summary>
        /// Removes each listed email that matches a chip, skipping null or empty entries and
        /// addresses that are not present.
        /// </summary>
        public void RemoveInvitee(IEnumerable<String> emails)
        {
            if (emails == null)
            {
                return;
            }

            Int32 initialCount = elements.Count;

            foreach (String email in emails)
            {
                if (!String.IsNullOrEmpty(email))
                {
                    InviteePresentationController inviteeController = elements.Find(delegate(InviteePresentationController controller)
                    {
                        return controller.RawData.EMail == email;
                    });

                    if (inviteeController != null)
                    {
                        inviteeController.Release();
                        elements.Remove(inviteeController);
                    }
                }
            }

            // Repaints and notifies listeners only if something was removed, like the single-item
            // overload.
            if (initialCount != elements.Count)
            {
                RefreshView();

                RefreshScroll();

                if (OnAnyInviteePresentWasChanged != null)
                {
                    OnAnyInviteePresentWasChanged();
                }
            }
        }

        /// <summary>
        /// Looks up the chip by exact email and passes the result to the controller overload, which
        /// ignores null when nothing matches.
        /// </summary>
        public void RemoveInvitee(String email)
        {
            if (String.IsNullOrEmpty(email))
            {
                return;
            }

            InviteePresentationController inviteeController = elements.Find(delegate (InviteePresentationController controller)
            {
                return controller.RawData.EMail == email;
            });

            RemoveInvitee(inviteeController);
        }

        /// <summary>
        /// Bound to Backspace on an empty input; removes the most recently added chip.
        /// </summary>
        public void RemoveLastInvitee()
        {
            if (elements == null || elements.Count == 0)
            {
                return;
            }

            InviteePresentationController deletteeController = elements[elements.Count - 1];
            RemoveInvitee(deletteeController);
        }

        /// <summary>
        /// Also the delete-click handler each chip subscribes to. The chip is released first, and
        /// the repaint and notification happen only if it was actually in the list.
        /// </summary>
        private void RemoveInvitee(InviteePresentationController sender)
        {
            if (sender == null)
            {
                return;
            }

            Int32 initialCount = elements.Count;

            sender.Release();

            if (elements.Remove(sender))
            {
                RefreshView();

                RefreshScroll();
            }

            if (initialCount != elements.Count && OnAnyInviteePresentWasChanged != null)
            {
                OnAnyInviteePresentWasChanged();
            }
        }

        private static char[] splitSymbols = new char[] { ',', ' ', ';', '<', '>' };
        /// <summary>
        /// Matches a run that contains '@' and at least one later dot, with no comma, semicolon or
        /// whitespace anywhere in it; the named group email holds the match.
        /// </summary>
        private static RegexRegex emailRegex = new RegexRegex("(?<email>[^,;\\s]+@[^,;\\s]+\\.[^,;\\s]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Each part is trimmed and matched. A match is kept if no users map is available, if the
        /// address is a known license user, or if the suggestion controller allows new license
        /// users; otherwise it is listed as a non-member. Non-matching, non-empty parts are listed
        /// as rejected, and empty parts left by adjacent separators are ignored. Returns true only
        /// if at least one email was kept.
        /// </summary>
        private Boolean TryGetEmails(String input, out List<string> emails)
        {
            emails = null;

            if (String.IsNullOrEmpty(input))
            {
                return false;
            }

            String[] inputParts = input.Split(splitSymbols);

            String rejectedInputValues = String.Empty;
            String notMemberInputValues = String.Empty;

            emails = new List<string>(inputParts.Length);

            Dictionary<String, ralveto.Project.TeamUser> usersMap = project.settings.ProjectTeamManager.LicenseManagerInstance != null ? project.settings.ProjectTeamManager.LicenseManagerInstance.UsersMap : null; 

            foreach (String p in inputParts)
            {
                String inputPart = p.TrimStart(' ').TrimEnd(' ');

                Match match = emailRegex.Match(inputPart);
                GroupRegex emailGroup = match.Success ? match.Groups["email"] : null;

                string email = emailGroup != null && emailGroup.Success ? emailGroup.Value : String.Empty;

                if (!String.IsNullOrEmpty(email))
                {
                    ralveto.Project.TeamUser user;

                    if (usersMap == null || usersMap.TryGetValue(email, out user) || intelliSenceController.CanInviteNewLicenseUsers)
                    {
                        emails.Add(email);
                    }
                    else
                    {
                        notMemberInputValues += String.Format("{0}'{1}'", String.IsNullOrEmpty(notMemberInputValues) ? String.Empty : ", ", email);
                    }
                }
                else if (!String.IsNullOrEmpty(inputPart))
                {
                    rejectedInputValues += String.Format("{0}'{1}'", String.IsNullOrEmpty(rejectedInputValues) ? String.Empty : ", ", inputPart);
                }
            }

            // Clears earlier messages so that only this parse's errors stay shown; both kinds of
            // error can appear together.
            aux.Trace.Clear();

            if (!String.IsNullOrEmpty(rejectedInputValues))
            {
                aux.Trace.Error(String.Format(aux.UserText.GetLocalizedString("Input values {0} were rejected. Only emails are accepted."), MessageController.ColoriseWithWhite(rejectedInputValues)));
            }
            
            if (!String.IsNullOrEmpty(notMemberInputValues))
            {
                aux.Trace.Error(String.Format(aux.UserText.GetLocalizedString("Input values {0} were rejected. You can only invite members of this project's license."), MessageController.ColoriseWithWhite(notMemberInputValues)));
            }
           
            return emails.Count > 0;
        }

        /// <summary>
        /// Supplied to the suggestion controller in Start so it can tell which users already have a
        /// chip.
        /// </summary>
        private Boolean IsUserInInviteeList(String email)
        {
            foreach (InviteePresentationController current in elements)
            {
                if (current.RawData.EMail == email)
                {
                    return true;
                }
            }
            return false;
        }

        public void ViewWillAppear()
        {
            lineFoldingInputController.ViewWillAppear();
        }

        /// <summary>
        /// Renumbers and repaints the chips before the input field's own appear step.
        /// </summary>
        public void ViewDidAppear()
        {
            RefreshView();
            lineFoldingInputController.ViewDidAppear();
        }

        public void ViewWillDisappear()
        {
            lineFoldingInputController.ViewWillDisappear();
        }

        public void ViewDidDisappear()
        {
            lineFoldingInputController.ViewDidDisappear();
        }

        public Boolean IsVisible { get { return UIHelper.IsVisible(elementsContainer); } }


        /// <summary>
        /// Reassigns sibling indices from 0 in list order and repaints every chip, then refreshes
        /// the input, which moves itself to the last sibling so it follows the chips. Afterwards
        /// siblingIndexOfLastElement equals the chip count.
        /// </summary>
        public void RefreshView()
        {
            siblingIndexOfLastElement = 0;

            foreach (InviteePresentationController element in elements)
            {
                element.SiblingIndex = siblingIndexOfLastElement++;
                element.Repaint(elementPrefab, elementsContainer.transform);
            }

            lineFoldingInputController.Refresh();
        }

        /// <summary>
        /// Clamps the height to between one row and maxRowCount rows: RowCount 0 gives 30, 2 gives
        /// 60, and 5 gives 90.
        /// </summary>
        private void Resize()
        {
            Single containerHieght = (Single)elementsContainer.RowCount * rowHaight;
            containerHieght = Mathf.Max(containerHieght, rowHaight);
            containerHieght = Mathf.Min(containerHieght, maxRowCount * rowHaight);

            if (layoutElement != null)
            {
                layoutElement.minHeight = containerHieght;
                return;
            }

            // Without a LayoutElement, the height is set directly while the current anchors are
            // kept.
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, containerHieght);
        }

        /// <summary>
        /// Waits for the end of the frame so the layout for the changed chips has been applied
        /// first; a normalized position of 0 is the bottom, where the input sits.
        /// </summary>
        private IEnumerator RefreshScrollNextFrame()
        {
            yield return new WaitForEndOfFrame();
            scrollRect.verticalNormalizedPosition = 0f;
        }

        private void RefreshScroll()
        {
            // Scrolls only while the chip container is visible.
            if (!IsVisible)
            {
                return;
            }

            StartCoroutine(RefreshScrollNextFrame());
        }

        /// <summary>
        /// Releases each chip's view but leaves the list as it is; RemoveAll clears the list
        /// afterwards.
        /// </summary>
        public void Release()
        {
            foreach (InviteePresentationController element in elements)
            {
                element.Release();
            }
        }

        /// <summary>
        /// Caches the transform and the optional LayoutElement for Resize. It then wires
        /// editing-ended to add from the input, remove-element to drop the last chip, container row
        /// changes to Resize, the duplicate check for the suggestion list, and the input's
        /// outside-click test. The input starts unfocused.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            rectTransform = transform as RectTransform;
            layoutElement = GetComponent<LayoutElement>();

            lineFoldingInputController.OnEditingWasEnded += AddInviteeFromInput;
            lineFoldingInputController.OnRemoveElement += RemoveLastInvitee;

            elementsContainer.OnRawCountWasChanged += Resize;

            lineFoldingInputController.IsFocused = false;

            intelliSenceController.IsUserInInviteeList += this.IsUserInInviteeList;

            lineFoldingInputController.ExternalClickChecker += IsExternalClick;
        }

        /// <summary>
        /// Activation waits one frame, so the input field becomes focused on the frame after the
        /// selection.
        /// </summary>
        private void Focus()
        {
            StartCoroutine(FocusWithDelay());
        }

        private IEnumerator FocusWithDelay()
        {
            yield return null;
            lineFoldingInputController.IsFocused = true;
        }

        private void ResetLineFoldingInputController()
        {
            lineFoldingInputController.Reset();
            lineFoldingInputController.Refresh();
            RefreshScroll();
        }

        /// <summary>
        /// Tells the input whether a click counts as outside. A click inside the invite button
        /// returns false, so the input does not commit on that click. Without a RectTransform on
        /// the button, every click counts as outside.
        /// </summary>
        private Boolean IsExternalClick(Vector3 mousePosition)
        {
            if (inviteElement.transform as RectTransform == null)
            {
                return true;
            }

            if (RectTransformUtility.RectangleContainsScreenPoint(inviteElement.transform as RectTransform, mousePosition))
            {
                return false;
            }

            return true;
            
        }

        /// <summary>
        /// When interactable, a press selects this object, which leads to OnSelect and so focuses
        /// the input; the event is then marked used.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!interactable)
            {
                return;
            }

            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }

            base.OnPointerDown(eventData);

            eventData.Use();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            Focus();
            eventData.Use();
        }
    }
}
