/*
 * A passive view that shows a caption of how many elements carry each label, plus expand, add and
 * remove toggle buttons. It forwards button clicks and the per-frame Update as events to its
 * owner. It keeps no state of its own: each Refresh sets the empty or main view, the caption, the
 * text height and all button states from RefreshData, so the owner decides every value shown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using ui6;

using aux;

namespace info
{
    public class ListMultipleAddRemoveInfo : MonoBehaviour, IRefreshableBy<ListMultipleAddRemoveInfo.RefreshData>
    {
        /// <summary>
        /// elementsCountDict maps each label to its element count. maxElementsCount is the count at
        /// which a label is captioned as all.
        /// </summary>
        public struct RefreshData
        {
            public bool isExpanded;
            public bool isAddBlocked;
            public bool isRemoveBlocked;
            public bool isAddOpen;
            public bool isRemoveOpen;
            public Dictionary<string, int> elementsCountDict;
            public int maxElementsCount;
        }

        [SerializeField]  private GameObject holder          = null;
        [SerializeField]  private GameObject emptyViewHolder = null;
        [SerializeField]  private GameObject mainViewHolder  = null;
        [SerializeField]  private ToggleButton6 expandBtn    = null;
        [SerializeField]  private ToggleButton6 addBtn       = null;
        [SerializeField]  private ToggleButton6 removeBtn    = null;
        [SerializeField]  private LayoutElement mainTextLayout = null;
        [SerializeField]  private ZText mainText             = null;

        public event Action OnExpandClick;
        public event Action OnAddClick;
        public event Action OnRemoveClick;
		/// <summary>
		/// Raised from Update, which Unity calls once per frame only while this component is
		/// enabled and its object active.
		/// </summary>
		public event Action OnTick;
        
        public RectTransform AddBtnTransform    => addBtn   .GetComponent<RectTransform>();
        public RectTransform RemoveBtnTransform => removeBtn.GetComponent<RectTransform>();
        
        
        /// <summary>
        /// Works on holder, not on this object; activeSelf reports holder's own flag, not whether
        /// its parents are active.
        /// </summary>
        public bool Visible
        {
            get { return holder.activeSelf; }
            set { holder.SetActive(value); }
        }
        
        #region Init
        
        private void Awake()
        {
            expandBtn.OnClick.AddListener(ExpandBtn_OnClick);
            addBtn.OnClick.AddListener(AddBtn_OnClick);
            removeBtn.OnClick.AddListener(RemoveBtn_OnClick);
        }
        #endregion

        #region updates

		private void Update()
		{
            OnTick?.Invoke();
        }

		public void Refresh(RefreshData refreshData)
        {
            // A null dictionary and an empty one both count as no value. The caption is then not
            // rebuilt, and the hidden main view keeps its old text.
            bool hasValue = refreshData.elementsCountDict != null && refreshData.elementsCountDict.Count != 0;
            emptyViewHolder.SetActive(!hasValue);
            mainViewHolder.SetActive(hasValue);

            if (hasValue)
            {
                mainText.text = GetMainCaption(refreshData.elementsCountDict, refreshData.maxElementsCount);
            }

            bool isExpanded = refreshData.isExpanded;
            expandBtn.SetState(isExpanded);
            // A LayoutElement preferred height of -1 means unset, so expanded text takes its
            // natural height. Collapsed text is clamped to minHeight.
            mainTextLayout.preferredHeight = isExpanded ? -1 : mainTextLayout.minHeight;
            
            addBtn.SetState(refreshData.isAddOpen);
            removeBtn.SetState(refreshData.isRemoveOpen);
            addBtn.SetInteractable(!refreshData.isAddBlocked);
            removeBtn.SetInteractable(!refreshData.isRemoveBlocked);
        }
        #endregion

        #region labels
        
        /// <summary>
        /// Example: {"Walls": 5, "Doors": 2} with a maximum of 5 gives "Walls (All), Doors (2)".
        /// Entries follow the dictionary's enumeration order, and the separator is written before
        /// every entry but the first.
        /// </summary>
        private string GetMainCaption(Dictionary<string, int> labelsCountDict, int selectedTestsCount)
        {
            bool isFirst = true;
            var builder = new StringBuilder();
            foreach (var pair in labelsCountDict)
            {
                if (!isFirst)
                {
                    builder.Append(',');
                    builder.Append(' ');
                }
                
                string label = pair.Key;
                int selectedCount = pair.Value;

                builder.Append(label);
                builder.Append(' ');
                builder.Append('(');
                // The >= test also shows All for counts above the maximum.
                builder.Append(selectedCount >= selectedTestsCount ? UserText.All : selectedCount.ToString());
                builder.Append(')');
                isFirst = false;
            }
            return builder.ToString();
        }
        
        
        private void ExpandBtn_OnClick()
        {
            OnExpandClick?.Invoke();
        }

        private void AddBtn_OnClick()
        {
            OnAddClick?.Invoke();
        }

        private void RemoveBtn_OnClick()
        {
            OnRemoveClick?.Invoke();
        }
        #endregion

    }
}
