/*
 * Keeps six ignore flags for clash detection and mirrors them onto six toggle buttons. Refresh
 * copies the flags from an IgnoreClashesData into local fields and redraws. Each click handler
 * wired in Awake inverts one local flag and redraws. FillData writes the local flags back into the
 * data passed in. Buttons show a state only through RefreshView, so the flags and the buttons stay
 * in step as long as every change ends with that call. SetIsEditMode only enables or disables
 * clicking and leaves the flags as they are.
 */
using UnityEngine;
using static Evvirel.Clashes.ClashesAPI;
using ui6;


namespace ClashDetection.IgnoreClashes
{
    public class IgnoreClashesTogglesComponent : MonoBehaviour
    {
        /// <summary>
        /// Only controls whether the user can click the toggles; the stored flags and their
        /// displayed states are not changed.
        /// </summary>
        public void SetIsEditMode(bool value)
        {
            ignoreDuplicatesToggle.SetInteractable(value);
            ignoreBothObjsInSameModelToggle.SetInteractable(value);
            ignoreRoomsToggle.SetInteractable(value);
            ignoreAreasToggle.SetInteractable(value);
            ignoreZonesToggle.SetInteractable(value);
            ignoreSpacesToggle.SetInteractable(value);
        }

        /// <summary>
        /// Replaces every local flag with the incoming values and then redraws all six toggles at
        /// once. This is how a stored rule set is loaded into the panel.
        /// </summary>
        public void Refresh(IgnoreClashesData data)
        {
            ignoreDuplicates = data.IgnoreDuplicates;
            ignoreBothObjsInSameModel = data.IgnoreBothObjectsInSameModel;
            ignoreRooms = data.IgnoreRooms;
            ignoreAreas = data.IgnoreAreas;
            ignoreZones = data.IgnoreZones;
            ignoreSpaces = data.IgnoreSpaces;

            RefreshView();
        }

        /// <summary>
        /// Copies the current local flags, including any the user changed by clicking, into the
        /// data passed in. The toggles themselves are not read.
        /// </summary>
        public void FillData(IgnoreClashesData rule)
        {
            rule.IgnoreDuplicates = ignoreDuplicates;
            rule.IgnoreBothObjectsInSameModel = ignoreBothObjsInSameModel;
            rule.IgnoreRooms = ignoreRooms;
            rule.IgnoreAreas = ignoreAreas;
            rule.IgnoreZones = ignoreZones;
            rule.IgnoreSpaces = ignoreSpaces;
        }


        // Private methods.

        private void Awake()
        {
            // Each handler flips the local field rather than reading the button's own state.
            // RefreshView then pushes all six fields to the view, so the field stays the source of
            // truth.
            ignoreDuplicatesToggle.OnClick.AddListener(() =>
            {
                ignoreDuplicates = !ignoreDuplicates;
                RefreshView();
            });

            ignoreBothObjsInSameModelToggle.OnClick.AddListener(() =>
            {
                ignoreBothObjsInSameModel = !ignoreBothObjsInSameModel;
                RefreshView();
            });

            ignoreRoomsToggle.OnClick.AddListener(() =>
            {
                ignoreRooms = !ignoreRooms;
                RefreshView();
            });

            ignoreAreasToggle.OnClick.AddListener(() =>
            {
                ignoreAreas = !ignoreAreas;
                RefreshView();
            });

            ignoreZonesToggle.OnClick.AddListener(() =>
            {
                ignoreZones = !ignoreZones;
                RefreshView();
            });

            ignoreSpacesToggle.OnClick.AddListener(() =>
            {
                ignoreSpaces = !ignoreSpaces;
                RefreshView();
            });
        }

        /// <summary>
        /// Redraws all six toggles from the fields, not just the one that changed.
        /// </summary>
        private void RefreshView()
        {
            ignoreDuplicatesToggle.SetState(ignoreDuplicates);
            ignoreBothObjsInSameModelToggle.SetState(ignoreBothObjsInSameModel);
            ignoreRoomsToggle.SetState(ignoreRooms);
            ignoreAreasToggle.SetState(ignoreAreas);
            ignoreZonesToggle.SetState(ignoreZones);
            ignoreSpacesToggle.SetState(ignoreSpaces);
        }


        // Fields.

        [SerializeField] private ToggleButton6 ignoreDuplicatesToggle;
        [SerializeField] private ToggleButton6 ignoreBothObjsInSameModelToggle;
        [SerializeField] private ToggleButton6 ignoreRoomsToggle;
        [SerializeField] private ToggleButton6 ignoreAreasToggle;
        [SerializeField] private ToggleButton6 ignoreZonesToggle;
        [SerializeField] private ToggleButton6 ignoreSpacesToggle;

        /// <summary>
        /// All flags start false until Refresh supplies data.
        /// </summary>
        private bool ignoreDuplicates;
        private bool ignoreBothObjsInSameModel;
        private bool ignoreRooms;
        private bool ignoreAreas;
        private bool ignoreZones;
        private bool ignoreSpaces;
    }
}
