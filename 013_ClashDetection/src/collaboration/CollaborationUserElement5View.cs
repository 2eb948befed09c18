/*
 * Provides the row widget for a collaboration user, driven entirely by
 * CollaborationUserElement5Presenter. It turns button clicks into plain C# events and takes
 * caption, colour, avatar and button state from the presenter.
 */
using UnityEngine;
using UnityEngine.UI;

namespace collaboration
{
    public class CollaborationUserElement5View : MonoBehaviour
    {
        public enum eButtonContentState
        {
            Invite,
            GiveControl,
            Join,
            Loading,
            None
        }

        // EDITOR PROPERTIES

        [SerializeField] private RectTransform rectTransform;

        [SerializeField] private Image avatarImage;

        [SerializeField] private Image borderImage;

        [SerializeField] private Button buttonInvite;
        [SerializeField] private Button buttonGiveControl;
        [SerializeField] private Button buttonJoin;
        [SerializeField] private GameObject loadAnimation;

        [SerializeField] private Text firstLineCaption;
        [SerializeField] private Text secondLineCaption;

        // PUBLIC DATA

        public event System.Action OnInviteButtonClicked;
        public event System.Action OnGiveControlButtonClicked;
        public event System.Action OnJoinButtonClicked;

        // INIT, DESTROY

        void Awake()
        {
            // Awake wires the Unity buttons once, so handlers added later by the presenter receive
            // clicks on pooled instances.
            buttonInvite.onClick.AddListener(() => { OnInviteButtonClicked?.Invoke(); });
            buttonGiveControl.onClick.AddListener(() => { OnGiveControlButtonClicked?.Invoke(); });
            buttonJoin.onClick.AddListener(() => { OnJoinButtonClicked?.Invoke(); });
        }

        private void OnDestroy()
        {
            // Releases whatever avatar texture TextureCache set as the override sprite, so it is
            // returned to the cache when the row is destroyed.
            aux.TextureCache.UnuseOverrideSpriteTexture(avatarImage);
        }

        // PUBLIC interface (CALLED BY CollaborationUserElement5Presenter)

        public void SetPosition(float x, float y)
        {
            // Rows are stacked by y alone: the anchored position is moved down by y with x fixed
            // at 0.
            rectTransform.anchoredPosition = new Vector2(0, -y);
        }

        public void SetCaption(string firstLine, string secondLine)
        {
            firstLineCaption.text = firstLine;
            secondLineCaption.text = secondLine;
        }

        public void SetAvatar(Sprite sprite)
        {
            avatarImage.sprite = sprite;
            // The override is cleared because an override sprite would otherwise hide the assigned
            // sprite.
            avatarImage.overrideSprite = null;
        }

        public void SetAvatar(Texture texture)
        {
            aux.TextureCache.RefreshOverrideSprite(avatarImage, texture);
        }

        public void SetBorderColor(Color color)
        {
            borderImage.color = color;
        }

        public void SetTextColor(Color color)
        {
            firstLineCaption.color = color;
            secondLineCaption.color = color;
        }

        public void SetButtonContentState(eButtonContentState state)
        {
            // At most one of the four controls is active; None hides all of them.
            buttonInvite.gameObject.SetActive(state == eButtonContentState.Invite);
            buttonGiveControl.gameObject.SetActive(state == eButtonContentState.GiveControl);
            buttonJoin.gameObject.SetActive(state == eButtonContentState.Join);
            loadAnimation.SetActive(state == eButtonContentState.Loading);
        }
    }
}
