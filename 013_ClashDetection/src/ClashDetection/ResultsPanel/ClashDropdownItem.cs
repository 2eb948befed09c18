/*
 * Provides two dropdown item types for clash result filters. The first shows an aggregate status
 * through a status view, and the second shows a clashing-state icon; both also pass the caption,
 * selection, toggle and passive flags to the base item refresh.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;
using static vim.Marker;

namespace ClashDetection.ResultsPanel
{
    public class ClashStatusDropdownItem : DropdownItemBase
    {
        [SerializeField] private IssueStatusView statusView;

        public void Refresh(eAggregateStatus status, string caption, bool isSelected, bool isToggled, bool isPassive = false)
        {
            var issueStatus = status.TryGetIssueStatus();
            
            // A status with no issue-status mapping hides the status view and keeps the text
            // caption.
            if (!issueStatus.HasValue)
            {
                statusView.gameObject.SetActive(false);
            }
            else
            {
                statusView.gameObject.SetActive(true);
                // The second argument is true only for AutoClosed.
                statusView.Refresh(issueStatus.Value, status == eAggregateStatus.AutoClosed);
                // When the status view is shown, the caption is nulled before the base refresh, so
                // the icon takes the place of the text.
                caption = null;                     
            }
               
            Refresh(caption, isSelected, isToggled, isPassive);    
        }  
    }
    
    public class ClashingStateDropdownItem : DropdownItemBase
    {
        [SerializeField] private GameObject stateIconHolder;
        [SerializeField] private Image stateIconImg;
        [SerializeField] private Sprite clashingSprite;
        [SerializeField] private Sprite resolvedSprite;
        [SerializeField] private Sprite ignoredSprite;

        public void Refresh(eClashState clashingState, string caption, bool isSelected, bool isToggled, bool isPassive = false)
        {            
            Refresh(caption, isSelected, isToggled, isPassive);            
            
            Sprite iconSprite = null;
            // Approved uses the ignored sprite. Any state not listed leaves the sprite null, and
            // the icon holder is then hidden.
            switch (clashingState)
            {
                case eClashState.Clashing:
                    iconSprite = clashingSprite;
                    break;
                case eClashState.Approved:
                    iconSprite = ignoredSprite;
                    break;
                case eClashState.Resolved:
                    iconSprite = resolvedSprite;
                    break;             
            }
            
            stateIconHolder.SetActive(iconSprite != null);
            stateIconImg.sprite = iconSprite;
        }
    }
}
