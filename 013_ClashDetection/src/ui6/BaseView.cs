/*
 * Defines a common contract for views that are reused through an object pool, and two ways of
 * placing them. BaseView returns its game object to the pool via ObjectPoolExtensions.Recycle.
 * Each subclass chooses whether the object is reparented on recycle and how SetPosition places it.
 * The uGUI variant uses a RectTransform and reparents nothing. The iGUI variant sets the element
 * position directly and reparents.
 */
using UnityEngine;
using UnityEngine.UI;
using iGUI;

public interface IViewPrefab
{
    void BeforeRelease();
    void SetPosition(float x, float y);
    GameObject GAME_OBJ { get; }
    void CallRecycle();
};

namespace ui6
{
    public abstract class BaseView : MonoBehaviour, IViewPrefab
    {
        public GameObject GAME_OBJ => gameObject;
        /// <summary>
        /// Passed straight to Recycle, so each subclass decides whether a recycled object leaves
        /// its current parent.
        /// </summary>
        protected abstract bool ChangeParentOnRecycle { get; }

        public virtual void BeforeRelease() { }

        public abstract void SetPosition(float x, float y);

        public void CallRecycle()
        {
            ObjectPoolExtensions.Recycle(GAME_OBJ, ChangeParentOnRecycle);
        }
    }

    [System.Serializable]
    public abstract class BaseView5 : BaseView
    {
        protected override bool ChangeParentOnRecycle => false;
        [SerializeField] protected RectTransform thisContainer;
        
        public override void SetPosition(float x, float y)
        {
            // y is negated so a caller's downward offset becomes a negative anchored y, e.g. (10,
            // 20) is placed at anchoredPosition (10, -20).
            thisContainer.anchoredPosition = new Vector2(x, -y);
        }
    }

    [System.Serializable]
    public abstract class BaseViewIGUI : BaseView
    {
        [SerializeField] protected iGUIElement thisContainer;
        protected override bool ChangeParentOnRecycle => true;

        public override void SetPosition(float x, float y)
        {
            // Here y is stored as given, with no sign change, unlike the RectTransform variant.
            thisContainer.positionAndSize.position = new Vector2(x, y);
        }
    }
}
