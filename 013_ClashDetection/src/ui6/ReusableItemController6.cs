using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
#if VIM_CLIENT
#endif
#if VIM_CLIENT
namespace ui6
#else
namespace ui6
#endif
{
    public class ReusableItemController6 : MonoBehaviour
    {
        [System.NonSerialized]
        private bool isEnabled;
        [SerializeField]
        protected int extraRowsCount = 2;
        [SerializeField]
        protected float updateInterval = 0.2f;
        [SerializeField]
        protected float elemHeight = 48.0f;
        [SerializeField]
        protected ScrollRect scrollView;
        private RectTransform content;
        private RectTransform scrollViewTransform;
        [SerializeField]
        private bool listIsDirty;
        [SerializeField]
        protected int top;
        [SerializeField]
        protected int bottom;
        [SerializeField]
        protected int spacing;
        protected IDrawableElementsHolder holder;

        private float lastUpdatePosition = -1f;
        private float renderDistance = 100;
        private float scrollCurrentTime;

        protected virtual void Awake()
        {
            scrollViewTransform = scrollView.transform as RectTransform;
            content = scrollView.content;
            renderDistance = extraRowsCount * elemHeight;
        }


        public float GetHeightForXElements(int elements)
        {
            return top + bottom + elements * elemHeight + ((elements -1)*spacing);
        }

        public bool IsActive
        {
            get { return isEnabled; }

            set
            {
                isEnabled = value;
                if (isEnabled)
                {
                    SetDirty();
                }
            }
        }

        public void LinkList(IDrawableElementsHolder holder)
        {
            this.holder = holder;
            SetDirty();
        }

        public void SetDirty()
        {
            listIsDirty = true;
        }

        public void Release()
        {
            for (int i = 0; i < holder.Count; i++)
            {
                holder.Get(i).Release();
            }
        }

        protected virtual void Update()
        {
            if (isEnabled == false)
            {
                return;
            }

            scrollCurrentTime -= Time.deltaTime;
            if (listIsDirty || scrollCurrentTime <= 0)
            {
                scrollCurrentTime = updateInterval;

                var verticalNormalizedPosition = scrollView.verticalNormalizedPosition;
                if (!listIsDirty && System.Math.Abs(lastUpdatePosition - verticalNormalizedPosition) < 0.0001f)
                {
                    return;
                }
                
                if (verticalNormalizedPosition < 0 || verticalNormalizedPosition > 1)
                {
                    scrollView.verticalNormalizedPosition = Mathf.Clamp01(verticalNormalizedPosition);
                }

                lastUpdatePosition = scrollView.verticalNormalizedPosition;
                RefreshElementsVisibility();
            }
        }

        public void FocusOnElement(IDrawable elem)
        {
            int visibleIndx = 0;
            bool found = false;
            for (int i = 0; i < holder.Count; i++)
            {
                var drawable = holder.Get(i);
                if(drawable == elem)
                {
                    found = true;
                    break;
                }
                if (drawable.isFiltered == false)
                {
                    visibleIndx++;
                }
            }

            if(found)
            {
                ShowElement(visibleIndx);
            }
        }

        public void ShowElement(int indx)
        {
            StartCoroutine(ShowElementCrt(indx));
        }

        IEnumerator ShowElementCrt(int indx)
        {
            //From what i noticed scroll view saves last normalized pos, but new elements may be inserted before given indx
            //this way last visible elements wouldn't match anything else, so we must wait for the new UpdateContentPos before operations
            yield return null;

            var topOffset = UIHelper.TopOffset(scrollView);
            var height = scrollView.viewport.rect.height;
            var bottomOffset = topOffset + height;

            var elemBeginOffset = top + indx * elemHeight + spacing * indx;
            var elemEndOffset = elemBeginOffset + elemHeight;

            if (elemBeginOffset < topOffset)
            {
                SetTopOffsetNow(elemBeginOffset);
            }
            else if (elemEndOffset > bottomOffset)
            {
                SetTopOffsetNow(elemEndOffset - height);
            }

            SetDirty();
        }

        public void SetTopOffsetNow(float offset)
        {
            UIHelper.SetTopOffset(scrollView, scrollViewTransform, offset);
        }

        public float GetBottomOffset()
        {
            return UIHelper.BottomOffset(scrollView, scrollViewTransform);
        }

        public void SetBottomOffset(float offset)
        {
            UIHelper.SetBottomOffset(scrollView, scrollViewTransform, offset);
        }

        public float GetContentHeight()
        {
            return content.sizeDelta.y;
        }

        private void RefreshElementsVisibility()
        {
            var topOffset = UIHelper.TopOffset(scrollView);
            float renderRangeBegin = topOffset - renderDistance;
            float renderRangeEnd = topOffset + scrollViewTransform.rect.height + renderDistance;

            float currentHeightOffset = bottom;
            bool isFirst = true;

            for (int i = 0; i < holder.Count; i++)
            {
                var scriptObj = holder.Get(i);
                //visiblility
                if (scriptObj.isFiltered)
                {
                    scriptObj.Release();
                    continue;
                }

                //spacing
                if (isFirst == false)
                {
                    currentHeightOffset += spacing;
                }
                isFirst = false;

                //elem reusable logic
                float elemBeginOffset = currentHeightOffset;
                float elemEndOffset = currentHeightOffset + elemHeight;
                if (elemEndOffset < renderRangeBegin || elemBeginOffset > renderRangeEnd)
                {
                    scriptObj.Release();
                }
                else
                {
                    if (scriptObj.IsViewExist == false)
                    {
                        scriptObj.Create(content);
                    }
                    scriptObj.SetPosition(0, currentHeightOffset);
                }

                currentHeightOffset = elemEndOffset;
            }
            
            //total height
            float totalHeight = currentHeightOffset + top;
            listIsDirty = UIHelper.SetAreaHeight(totalHeight, scrollView, content, scrollViewTransform);
        }
    }
}
