/*
 * Panel for one clash: its caption, the two items involved and a status. Awake collects the
 * container's iGUIElement children. After each refresh the container height becomes the sum of the
 * enabled children, and OnHeightChanged is raised. Refresh prefers the component's new-style clash
 * item and falls back to the old one. If neither exists, the fields keep their previous content
 * but the height is still recalculated. The new form shows a status texture and name; the old form
 * shows distance, categories, disciplines and the legacy status.
 */
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace info
{
    using Marker = vim.Marker;
    [Serializable]
    public class GUIClashInfo : MonoBehaviour, IRefreshableBy<GUIClashInfo.RefreshData>, IChangeVisible, IClearable, MarkerInfoGuiElements.IHeightChanger
    {
        public struct RefreshData
        {
            public IHasClashInfo comp;
            public ClashPair clashId;
        }

        [SerializeField] iGUIPanel container;
        [SerializeField] InfoListField clashName;
        
        [SerializeField] iGUIContainer distanceContainer;
        [SerializeField] iGUILabel distanceLb;
        
        
        [SerializeField] GUIClashItemInfo item1;
        [SerializeField] GUIClashItemInfo item2;

        [SerializeField] Color redItemColor;
        [SerializeField] Color greenItemColor;
        
        
        
        [Header("navis (legacy)")]
        [SerializeField] iGUIElement statusLegacyContainer;
        [SerializeField] iGUIPanel statusColor;
        [SerializeField] iGUILabel statusLegacyText; 

        [Header("evvirel (new)")]
        [SerializeField] iGUIElement statusNewContainer;
        [SerializeField] iGUILabel statusNewText; 
        [SerializeField] iGUIPanel statusNew; // texture
        

        /// <summary>
        /// Only direct children with an iGUIElement, collected once in Awake, are summed by
        /// RecalculateHeight; elements added later are not counted.
        /// </summary>
        [NonSerialized] private List<iGUIElement> scrollElems = new List<iGUIElement>();

        GUIContent textContent = new GUIContent();

        public event Action OnHeightChanged;

        void Awake()
        {
            clashName.Init("Clash");
            scrollElems.Clear();
            foreach (var c in container.transform)
            {
                iGUIElement scrollElem = ((Transform)c).gameObject.GetComponent<iGUIElement>();
                if (scrollElem != null)
                {
                    scrollElems.Add(scrollElem);
                }
            }
        }

        void Start()
        {
	        // Item captions become "Item 1" and "Item 2". These colours are only defaults, since
	        // each refresh sets the swatches again.
	        item1.SetNum (1);
	        item2.SetNum (2);
	        item1.identificator.backgroundColor = redItemColor;
	        item2.identificator.backgroundColor = greenItemColor;
	    }

        void IChangeVisible.SetVisible(bool visible)
        {
            container.enabled = visible;
        }

        void IClearable.Clear()
        {
        }

        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            Refersh(data.comp, data.clashId);
        }

        void Refersh(IHasClashInfo comp, ClashPair clashId)
        {
            var newClash = comp.GetNewClashItem(clashId);
            if (newClash != null)
            {
                Refresh(comp, newClash, clashId);
            }
            else
            {
                var oldClash = comp.GetOldClashItem(clashId);
                if(oldClash != null)
                {
                    Refresh(comp, oldClash, clashId);
                }
            }
            RecalculateHeight();
        }
        

        void Refresh(IHasClashInfo comp, Marker.RClashItem clash, ClashPair clashId)
        {
            clashName.Refresh(new InfoListField.RefreshData()
            {
                strText = MarkersHelper.GetClashCaption(clash, clashId),
            });

            distanceContainer.setEnabled(false);


            Color32 first, second;
            comp.Colors(out first, out second);
            // Both colours from the component get alpha 128, roughly half opacity.
            first.a = 128;
            second.a = 128;

            item1.identificator.backgroundColor = first;
            item2.identificator.backgroundColor = second;

            // This form fills no category or discipline line. A null source becomes "", so the
            // source line is still shown.
            item1.FillLabels(null, null, clash.SrcA ?? "");
            item2.FillLabels(null, null, clash.SrcB ?? "");

            // The legacy status block is hidden and the texture-based status block is shown.
            statusLegacyContainer.setEnabled(false);
            statusNewContainer.setEnabled(true);

            // texture

            var (statusTexture, statusName) =
                aux.Singleton<SerializedDataHolder>.Instance.GetClashStatusTextureAndName(clash.Status);

            statusNew.style.normal.background = statusTexture;

            statusNewText.label.text = aux.UserText.GetLocalizedString( statusName);
        }


        void Refresh(IHasClashInfo comp, Marker.ClashItem clash, ClashPair clashId)
        {
            clashName.Refresh(new InfoListField.RefreshData()
            {
                strText = MarkersHelper.GetClashCaption(clash, clashId),
            });

            distanceContainer.setEnabled(true);
            // The absolute value is shown, so distances of -0.05 and 0.05 print the same length.
            distanceLb.label.text = UnitsConverter.FormatLengthToString(Mathf.Abs(clash.Distance), true);
            
            GUIClashItemInfo first;
            GUIClashItemInfo second;
            HashSet<ClashId5> redIds = comp.DetermineClashRedIds();
            // If clashId.id1 is among the red ids, side 0 fills item1 (red) and side 1 fills item2
            // (green). Otherwise the sides swap and side 0 fills item2.
            bool firstRed = redIds.Contains(clashId.id1);
            if (firstRed)
            {
                first = item1;
                second = item2;
            }
            else
            {
                first = item2;
                second = item1;
            }

            item1.identificator.backgroundColor = redItemColor;
            item2.identificator.backgroundColor = greenItemColor;

            // A null category becomes "" so its line stays visible; a null discipline hides the
            // discipline line.
            first.FillLabels(clash.Category0 ?? "", clash.Discipline0, clash.Src0 ?? "");
            second.FillLabels(clash.Category1 ?? "", clash.Discipline1, clash.Src1 ?? "");

            var cl = comp.GetOldClashStatusData(clash);
            // The legacy status is shown only when the component returns status data for this
            // clash. The new status block is always hidden in this form.
            statusLegacyContainer.setEnabled(cl != null);
            statusNewContainer.setEnabled(false);

            if (cl != null)
            {
                statusLegacyText.label.text = cl.name;
                statusColor.backgroundColor = cl.color;
            }
        }
        
        /// <summary>
        /// With enabled children of 30, 120 and 80 and one disabled child, the container height
        /// becomes 230. Destroyed (null) entries are skipped.
        /// </summary>
        private void RecalculateHeight()
        {
            var height = 0f;
            foreach (var element in scrollElems)
            {
                if (element != null && element.enabled)
                {
                    height += element.getAbsoluteRectNonScaled().height;
                }
            }
            container.setHeight(height);

            if (OnHeightChanged != null)
            {
                OnHeightChanged();
            }
        }
    }
}
