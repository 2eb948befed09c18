/*
 * Static helpers for the UI layer: easing curves, RectTransform edge offsets, focus and hover
 * queries across both the EventSystem and iGUI, pixel-based scroll offsets, shift-click range
 * toggling, list reconciliation, hyperlink detection, text hit-testing and global input
 * suppression. Most methods are stateless. The exceptions are the per-frame focus history
 * (checkedFrameId and the two focus flags) and the IgnoreInput switch, which caches the
 * EventSystems it toggles. The scroll setters build on HeightDifference, and
 * GetCharacterIndexFromPosition builds on the two private line helpers below it.
 */
using aux;
using iGUI;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public static class UIHelper
{

    /// <summary>
    /// value runs 0..1. For start 0, end 10 and value 0.5 it returns 10·0.125 = 1.25, which is slow
    /// at first.
    /// </summary>
    public static float easeInCubic(float start, float end, float value)
    {
        end -= start;
        return end*value*value*value + start;
    }

    /// <summary>
    /// Shifting value to -1..0 mirrors the cubic. For 0..10 at value 0.5 it gives 10·(-0.125+1) =
    /// 8.75, which is fast at first.
    /// </summary>
    public static float easeOutCubic(float start, float end, float value)
    {
        value--;
        end -= start;
        return end * (value * value * value + 1) + start;
    }

    /// <summary>
    /// value is scaled to 0..2: the first half eases in toward the midpoint and the second half
    /// eases out from it. For 0..10 at value 0.25 it gives 5·0.5³ = 0.625.
    /// </summary>
    public static float easeInOutCubic(float start, float end, float value)
    {
        value /= .5f;
        end -= start;
        if (value < 1) return end / 2 * value * value * value + start;
        value -= 2;
        return (float)(end / 2 * (value * value * value + 2)) + start;
    }

    public static void SetLeft(this RectTransform rt, float left)
    {
        rt.offsetMin = rt.offsetMin.SetX(left);
    }

    /// <summary>
    /// offsetMax holds the top-right corner, so the distance from the right and top edges is stored
    /// negated.
    /// </summary>
    public static void SetRight(this RectTransform rt, float right)
    {
        rt.offsetMax = rt.offsetMax.SetX(-right);
    }

    public static void SetTop(this RectTransform rt, float top)
    {
        rt.offsetMax = rt.offsetMax.SetY(-top);
    }

    public static void SetBottom(this RectTransform rt, float bottom)
    {
        rt.offsetMin = rt.offsetMin.SetY(bottom);
    }

    /// <summary>
    /// Frame on which the focus history last shifted. Starting at -1 makes the first read on any
    /// frame shift it.
    /// </summary>
    private static int checkedFrameId = -1;
    
    /// <summary>
    /// Walks up from the selected object. It is true when element is that object or one of its
    /// ancestors, and an element that is not visible never counts.
    /// </summary>
    public static bool IsElementInChildrenFocused(Transform element)
    {
        if (element == null)
            return false;
        
        if(!element.IsVisible())
            return false;

        if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject == null)
            return false;
        
        Transform currentSelectedTransform = EventSystem.current.currentSelectedGameObject.transform;

        while (currentSelectedTransform != null)
        {
            if (currentSelectedTransform == element)
                return true;
            
            currentSelectedTransform = currentSelectedTransform.parent;
        }

        return false;
    }

    /// <summary>
    /// Focus state carried from earlier query frames. It is written only by
    /// IsSomeInputFieldFocusedLastTwoFrames.
    /// </summary>
    private static bool _isSomeInputFieldFocusedLastTwoFrames;

    private static bool _isSomeInputFieldFocusedLastFrame;

    /// <summary>
    /// Reports focus now or as seen on the previous frame that queried it, so focus that ends this
    /// frame still counts for one more query frame. The value shifts only once per frame however
    /// often it is read.
    /// </summary>
    public static bool IsSomeInputFieldFocusedLastTwoFrames
    {
        get
        {
            if (checkedFrameId != Time.frameCount)
            {
                // The last frame's sample moves back before the current one is taken; swapping
                // these two lines would lose one frame of history.
                _isSomeInputFieldFocusedLastTwoFrames = _isSomeInputFieldFocusedLastFrame;
                _isSomeInputFieldFocusedLastFrame = IsSomeInputFieldFocused;
                checkedFrameId = Time.frameCount;
            }

            return _isSomeInputFieldFocusedLastTwoFrames || IsSomeInputFieldFocused;
        }
    }

    public static bool IsSomeInputFieldFocused
    {
        get { return EventSystem.current != null && EventSystem.current.IsInputFieldFocused; }
    }

    /// <summary>
    /// The object's path in the scene, root first ("Canvas/Panel/Button"), for logs; "null" for none.
    /// </summary>
    public static string FullName(Transform element)
    {
        if (element == null)
            return "null";
        var name = element.name;
        for (var parent = element.parent; parent != null; parent = parent.parent)
            name = parent.name + "/" + name;
        return name;
    }

    public static string FullName(Component element)
    {
        return element == null ? "null" : FullName(element.transform);
    }

    public static bool IsVisible(this Transform transform)
    {
        // The iGUI check takes priority when the transform carries an iGUIElement; otherwise the
        // EventSystems helper decides.
        iGUIElement element = transform == null ? null : transform.GetComponent(typeof(iGUIElement)) as iGUIElement;
        if (element == null)
            return UnityEngine.EventSystems.UIHelper.IsVisible(transform);
        return iGUIHelper.IsVisible(element);
    }

    public static bool IsVisible(this RectTransform transform)
    {
        return UnityEngine.EventSystems.UIHelper.IsVisible((Transform) transform);
    }

    public static bool IsVisible(this UIBehaviour element)
    {
        return UnityEngine.EventSystems.UIHelper.IsVisible(element);
    }

    public static bool IsVisible(this Canvas canvas)
    {
        return UnityEngine.EventSystems.UIHelper.IsVisible(canvas);
    }


    /// <summary>
    /// Reads the low 24 bits as 0xRRGGBB, and alpha is always 1. For example, 0xFF8000 gives r 1, g
    /// 128/255 ≈ 0.502 and b 0.
    /// </summary>
    public static Color HexToRGB(int hex)
    {
        Color rgbColor;

        rgbColor.r = ((hex & 0xff0000) >> 0x10) / 255f;
        rgbColor.g = ((hex & 0x00ff00) >> 0x08) / 255f;
        rgbColor.b = ((hex & 0x0000ff) >> 0x00) / 255f;
        rgbColor.a = 1f;

        return rgbColor;
    }

    /// <summary>
    /// Passive is the inverse of interactable.
    /// </summary>
    public static void SetPassive(this Button btn, bool value)
    {
        btn.interactable = !value;
    }

    /// <summary>
    /// Result is in canvas space. The centre is shifted by pivot·size; with a 0.5 pivot on an
    /// 800×600 canvas, that shift is (400, 300).
    /// </summary>
    public static Bounds GetRelaviteBounds(RectTransform canvas, Transform obj)
    {
        // Bounds are relavite to parent (so that pivot is in center always)
        Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(canvas, obj);
        // adjust so they retarn relative to bottomLeft corner.
        bounds.center += new Vector3(canvas.pivot.x * canvas.rect.size.x, canvas.pivot.y * canvas.rect.size.y, 0f);
        return bounds;
    }

    /// <summary>
    /// Scrollable range in pixels, which is never negative. For content 1000 high in a 400-high
    /// view it is 600, and it is 0 when the content fits.
    /// </summary>
    public static float HeightDifference(this ScrollRect scrollrect)
    {
        RectTransform scrollrectTransform = (RectTransform)scrollrect.transform;
        return Mathf.Max(scrollrect.content.rect.height - scrollrectTransform.rect.height, 0);
    }

    public static float HeightDifference(this ScrollRect scrollrect, RectTransform viewport)
    {
        return Mathf.Max(scrollrect.content.rect.height - viewport.rect.height, 0);
    }

    /// <summary>
    /// A normalized position of 1 is the top, so with range 600 and position 0.25 the offset from
    /// the top is 450.
    /// </summary>
    public static float TopOffset(this ScrollRect scrollrect)
    {
        return scrollrect.HeightDifference() * (1 - scrollrect.verticalNormalizedPosition);
    }

    public static float TopOffset(this ScrollRect scrollrect, RectTransform scrollrectTransform)
    {
        return scrollrect.HeightDifference(scrollrectTransform) * (1 - scrollrect.verticalNormalizedPosition);
    }

    /// <summary>
    /// Pixels scrolled up from the bottom. With range 600 at position 0.25 that is 150.
    /// </summary>
    public static float BottomOffset(this ScrollRect scrollrect)
    {
        return scrollrect.HeightDifference() * scrollrect.verticalNormalizedPosition;
    }

    public static float BottomOffset(this ScrollRect scrollrect, RectTransform scrollrectTransform)
    {
        return scrollrect.HeightDifference(scrollrectTransform) * scrollrect.verticalNormalizedPosition;
    }

    public static void SetBottomOffset(this ScrollRect scrollrect, float bottomOffset)
    {
        SetBottomOffset(scrollrect, (RectTransform) scrollrect.transform, bottomOffset);
    }

    public static void SetBottomOffset(this ScrollRect scrollrect, RectTransform scrollrectTransform, float bottomOffset)
    {
        float diff = scrollrect.HeightDifference(scrollrectTransform);
        // With nothing to scroll the position is pinned to 0, which also avoids dividing by zero.
        if (Mathf.Approximately(diff, 0f))
        {
            scrollrect.verticalNormalizedPosition = 0;
            return;
        }
        // Out-of-range offsets clamp: 900 against a range of 600 gives 1.5, which becomes 1, the
        // top.
        scrollrect.verticalNormalizedPosition = Mathf.Clamp01(bottomOffset / diff);
    }

    public static void SetTopOffset(this ScrollRect scrollrect, float topOffset)
    {
        SetTopOffset(scrollrect, (RectTransform)scrollrect.transform, topOffset);
    }

    public static void SetTopOffset(this ScrollRect scrollrect, RectTransform viewport, float topOffset)
    {
        float diff = scrollrect.HeightDifference(viewport);
        if (Mathf.Approximately(diff, 0f))
        {
            scrollrect.verticalNormalizedPosition = 0;
            return;
        }
        // Inverse of TopOffset. For example, 450 against 600 gives 1 − 0.75 = 0.25.
        scrollrect.verticalNormalizedPosition = Mathf.Clamp01(1 - topOffset / diff);
    }

    /// <summary>
    /// Sets the content height and snaps the content back to y = 0 when the view is taller than the
    /// content or the content sits wholly outside the viewport. Returns true when a rebuild is
    /// wanted: when the height changed while scrolled to the bottom (position 0), or when either
    /// snap actually moved the content.
    /// </summary>
    public static bool SetAreaHeight(float areaHeight, ScrollRect scrollView, RectTransform content, RectTransform scrollViewTransform)
    {
        bool rebuild = false;
        if (content.sizeDelta.y != areaHeight && scrollView.verticalNormalizedPosition == 0)
        {
            rebuild = true;
        }

        content.sizeDelta = new Vector2(content.sizeDelta.x, areaHeight);

        if (scrollViewTransform.rect.height > content.sizeDelta.y)
        {
            Vector2 anchoredPos = content.anchoredPosition;
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0);
            if (anchoredPos != content.anchoredPosition)
            {
                Debug.LogWarning("new rebuild");
                rebuild = true;
            }
        }

        // With viewport 400 and area 1000, y = −450 sets isBelowTop, and y = 1000 sets
        // isAboveBottom.
        bool isBelowTop = -content.anchoredPosition.y >= scrollView.viewport.rect.height;
        bool isAboveBottom = -content.anchoredPosition.y + areaHeight <= 0;

        if (isBelowTop || isAboveBottom)
        {
            Vector2 anchoredPos = content.anchoredPosition;
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0);
            if (anchoredPos != content.anchoredPosition)
            {
                Debug.LogWarning("new rebuild 2 " + isBelowTop + " " + isAboveBottom);
                rebuild = true;
            }
        }

        return rebuild;
    }

    /// <summary>
    /// Computes the shift-click range with the overload below, then applies the chosen state to
    /// each element in it.
    /// </summary>
    public static void ShiftToggle<T>(List<T> elements, T lastClickedElement, T toElem) where T : class, ITogglable, IHasToggleState, IFilterable
    {
        bool stateToToggle;
        List<T> elementsToToggle;
        ShiftToggle(elements, lastClickedElement, toElem, out elementsToToggle, out stateToToggle);
        elementsToToggle.ForEach(p => p.Toggle(stateToToggle));
    }

    /// <summary>
    /// The range runs from the anchor (last clicked, or else the first element) to toElem
    /// inclusive, and filtered elements are skipped. The new state is the anchor's own state,
    /// unless every unfiltered element in the range already has it, in which case it flips. Anchor
    /// on with range [on, off, on] turns all on; range [on, on] turns all off. Clicking the anchor
    /// itself flips only that element.
    /// </summary>
    public static void ShiftToggle<T>(List<T> elements, T lastClickedElement, T toElem, out List<T> elementsToToggle, out bool stateToToggle) where T : class, IHasToggleState, IFilterable
    {
        elementsToToggle = new List<T>();
        stateToToggle = false;
        if (elements.Count == 0)
        {
            return;
        }

        T firstElem = lastClickedElement;
        if (firstElem == null)
        {
            firstElem = elements[0];
        }

        if (firstElem == null || toElem == null)
        {
            return;
        }

        stateToToggle = firstElem.IsToggled;
        if (firstElem == toElem)
        {
            elementsToToggle.Add(firstElem);
            stateToToggle = !firstElem.IsToggled;
            return;
        }

        int firstIndex = elements.IndexOf(firstElem);
        int toIndex = elements.IndexOf(toElem);
        // If either end is not in the list, nothing is toggled.
        if (firstIndex < 0 || toIndex < 0)
        {
            return;
        }

        int start = Mathf.Min(firstIndex, toIndex);
        int finish = Mathf.Max(firstIndex, toIndex);

        bool isEveryoneNegative = true;
        for (int i = start; i <= finish; i++)
        {
            T elem = elements[i];
            if (elem.isFiltered)
            {
                continue;
            }

            if (elem.IsToggled != stateToToggle)
            {
                isEveryoneNegative = false;
                break;
            }
        }

        if (isEveryoneNegative)
        {
            stateToToggle = !stateToToggle;
        }

        for (int i = start; i <= finish; i++)
        {
            T elem = elements[i];
            if (elem.isFiltered)
            {
                continue;
            }
            elementsToToggle.Add(elem);
        }
    }


    //========CheckNewAndDeleted===================
    public interface IExist
    {
        bool isExist { get; set; }
    }

    /// <summary>
    /// Index access so that sources other than List can be reconciled.
    /// </summary>
    public interface IElementsHolder<T>
    {
        int Count { get; }
        T Get(int i);
    }

    public class ElementsHolderList<T> : IElementsHolder<T>
    {
        public List<T> items;
        public ElementsHolderList(List<T> items)
        {
            this.items = items;
        }

        public T Get(int i)
        {
            return items[i];
        }

        public int Count { get { return items.Count; } }
    }

    public static List<int> CheckNewAndDeleted<T, G>(List<T> existingItems, List<G> updateItems, Func<T, G, bool> isEqual, Action<T, G, int> updateFoundItem = null) where T : class, IExist
    {
        ElementsHolderList<T> items = new ElementsHolderList<T>(existingItems);
        ElementsHolderList<G> itemsToUpdate = new ElementsHolderList<G>(updateItems);
        return CheckNewAndDeleted(items, itemsToUpdate, isEqual, updateFoundItem);
    }
    public static List<int> CheckNewAndDeleted<T, G>(List<T> existingItems, IElementsHolder<G> updateItems, Func<T, G, bool> isEqual, Action<T, G, int> updateFoundItem = null) where T : class, IExist
    {
        return CheckNewAndDeleted(new ElementsHolderList<T>(existingItems), updateItems, isEqual, updateFoundItem);
    }

    /// <summary>
    /// Clears isExist on every existing item, then matches each update item to the first
    /// still-unmatched equal existing item. A match sets the flag and calls updateFoundItem with
    /// the update index. The result holds the indices of unmatched updates, which are the new
    /// items. Existing items whose flag is still false afterwards are absent from the update. Each
    /// existing item matches at most once, so two equal updates against one existing item report
    /// the second as new.
    /// </summary>
    public static List<int> CheckNewAndDeleted<T, G>(IElementsHolder<T> existingItems, IElementsHolder<G> updateItems, Func<T, G, bool> isEqual, Action<T, G, int> updateFoundItem = null) where T : class, IExist
    {

        List<int> newItems = new List<int>();
        int existingItemsCount = existingItems.Count;

        for (int i = 0; i < existingItemsCount; i++)
        {
            existingItems.Get(i).isExist = false;
        }

        int updateItemsCount = updateItems.Count;
        for (int j = 0; j < updateItemsCount; j++)
        {
            G updateItem = updateItems.Get(j);
            T elem = null;
            for (int i = 0; i < existingItemsCount; i++)
            {
                T currentElem = existingItems.Get(i);
                if (!currentElem.isExist && isEqual(currentElem, updateItem))
                {
                    elem = currentElem;
                    break;
                }
            }

            if (elem != null)
            {
                elem.isExist = true;
                if(updateFoundItem != null)
                    updateFoundItem(elem, updateItem, j);
            }
            else
            {
                newItems.Add(j);
            }
        }

        return newItems;
    }

    /// <summary>
    /// Same matching, but isEqual also receives the update index, unmatched update items are
    /// returned themselves rather than their indices, and there is no update callback.
    /// </summary>
    public static List<G> CheckNewAndDeleted2<T, G>(List<T> items, List<G> updateItems, Func<T, G, int, bool> isEqual) where T : IExist
    {
        List<G> elemsToCreate = new List<G>();

        items.ForEach(t => t.isExist = false);

        for (int i = 0; i < updateItems.Count; i++)
        {
            G updateItem = updateItems[i];
            T elem = items.Find(t => !t.isExist && isEqual(t, updateItem, i));

            if (elem != null)
            {
                elem.isExist = true;
            }
            else
            {
                elemsToCreate.Add(updateItem);
            }
        }

        return elemsToCreate;
    }

    private static Regex hyperLinkRegex = new Regex(@"(?<!<\s*(?:color)\b[^<]*)(\b((http|https|file)://|www\.)[^ |^\n]+\b)", RegexOptions.CultureInvariant);
    
    /// <summary>
    /// Also stops at '&lt;', '&gt;' and a single quote, so links next to markup or quotes stay
    /// clean.
    /// </summary>
    private static Regex urlRegex = new Regex(@"(?<hyperLink>\b((http|https)://|www\.)[^ |^\n|^<|^>|^']+\b)", RegexOptions.CultureInvariant);
    private static Regex fileRegex = new Regex(@"(?<hyperLink>\b((file)://)[^ |^\n]+\b)", RegexOptions.CultureInvariant);

    /// <summary>
    /// The match keeps its surrounding quotes, and the lazy quantifier stops at the first closing
    /// quote.
    /// </summary>
    private static Regex fileInDoubleQuatesRegex = new Regex("\"file://.*?\"", RegexOptions.CultureInvariant);

    public enum LinkTypeEnum
    {
        None = -1,
        Web = 0,
        File = 1
    }

    public sealed class Link
    {
        public readonly LinkTypeEnum linkType;
        public readonly int startIndex;
        public readonly int endIndex;
        public readonly string url;

        public override string ToString()
        {
            return string.Format("Hyperlink - type: {0}, indexes: {1} - {2}, url: {3}", this.linkType, this.startIndex, this.endIndex, this.url);
        }

        public Link(LinkTypeEnum type, int startIndex, int endIndex, string url)
        {
            this.linkType = type;
            this.startIndex = startIndex;
            this.endIndex = endIndex;
            this.url = url;
        }
    }

    /// <summary>
    /// Runs three passes in order: quoted file links, bare file links, then web links. The list is
    /// grouped by pass, not by position, and a quoted file path is found by both file passes.
    /// endIndex is exclusive. Returns null, not an empty list, for empty input or when nothing
    /// matches.
    /// </summary>
    public static IList<Link> GetHyperlinks(this string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return null;
        }

        List<Link> links = new List<Link>();

        foreach (Match match in fileInDoubleQuatesRegex.Matches(input))
        {
            if (match.Success)
            {
                Link link = new Link(LinkTypeEnum.File, match.Index, match.Index + match.Length, match.Value);
                links.Add(link);
            }
        }

        foreach (Match match in fileRegex.Matches(input))
        {
            if (match.Success)
            {
                Link link = new Link(LinkTypeEnum.File, match.Index, match.Index + match.Length , match.Value);
                links.Add(link);
            }
        }

        foreach (Match match in urlRegex.Matches(input))
        {
            if (match.Success)
            {
                string url = AddHttpToHyperlinks(match.Value);
                Link link = new Link(LinkTypeEnum.Web, match.Index, match.Index + match.Length, url);
                links.Add(link);
            }
        }

        if (links.Count <= 0)
        {
            return null;
        }

        return links;
    }

    private static string AddHttpToHyperlinks(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        return urlRegex.Replace(input, AddHttpMatchDelegate);
    }

    private static string ConvertURLsToHyperlinks(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        //convert "file://SomePath" to <color=blue>"file://SomePath"</color>
        if (fileInDoubleQuatesRegex.IsMatch(input))
        {
            // Quoted file links are wrapped first. Their new color tag then keeps hyperLinkRegex
            // from wrapping them a second time.
            input = fileInDoubleQuatesRegex.Replace(input, ConvertUrlsMatchDelegate);
        }

        return hyperLinkRegex.Replace(input, ConvertUrlsMatchDelegate);
    }

    private static string AddHttpMatchDelegate(Match m)
    {
        if (!m.Value.StartsWith("www."))
            return m.Value;
        else
            return string.Format("{0}{1}", "http://", m.Value);
    }

    private static string ConvertUrlsMatchDelegate(Match m)
    {
        return string.Format("<color=blue>{0}</color>", m.Value);
    }
    
    /// <summary>
    /// Maps a screen point to a caret index. The screen point is converted to local space, the line
    /// is found by height, and within that line the first character whose left edge is nearer than
    /// its right edge is returned. A point above the text gives 0, below it gives the visible
    /// character count, and past the line's end gives the line's end index. For example, a click at
    /// x 27 on a character spanning 20–30 is 7 from the left and 3 from the right, so it moves on
    /// to the next character.
    /// </summary>
    public static int GetCharacterIndexFromPosition(this Text m_TextComponent, Vector2 screenPos)
    {
        Vector2 localPos;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(m_TextComponent.rectTransform, screenPos, null, out localPos);

        TextGenerator gen = m_TextComponent.cachedTextGenerator;

        if (gen.lineCount == 0)
            return 0;

        int line = GetUnclampedCharacterLineFromPosition(m_TextComponent, localPos, gen);
        if (line < 0)
            return 0;
        if (line >= gen.lineCount)
            return gen.characterCountVisible;
        int startCharIdx = gen.lines[line].startCharIdx;
        int endCharIdx = GetLineEndPosition(gen, line);

        for (int i = startCharIdx; i < endCharIdx; i++)
        {
            if (i >= gen.characterCountVisible)
                break;

            UICharInfo cInfo = gen.characters[i];
            if (Mathf.Abs(cInfo.charWidth) > 10000)
                continue;
            // Zero-width characters cannot hold the caret and are skipped.
            if (cInfo.charWidth == 0)
                continue;
            Vector2 curLocalPos = cInfo.cursorPos/m_TextComponent.pixelsPerUnit;
            float dist = localPos.x - curLocalPos.x;
            float distToNext = curLocalPos.x + cInfo.charWidth/m_TextComponent.pixelsPerUnit - localPos.x;
            if (dist < distToNext)
                return i;
        }
        return endCharIdx;
    }

    /// <summary>
    /// End index is exclusive: the next line's first character, or the visible count for the last
    /// line.
    /// </summary>
    private static int GetLineEndPosition(TextGenerator gen, int line)
    {
        line = Mathf.Max(line, 0);
        if (line + 1 < gen.lines.Count)
            return gen.lines[line + 1].startCharIdx;
        return gen.characterCountVisible;
    }

    /// <summary>
    /// Walks down from the rect's top, subtracting each line's height in units. Returns −1 above
    /// the top, or lineCount below the last line.
    /// </summary>
    private static int GetUnclampedCharacterLineFromPosition(Text m_TextComponent, Vector2 pos, TextGenerator generator)
    {
        // transform y to local scale

        float y = m_TextComponent.rectTransform.rect.yMax;

        if (pos.y > y)
            return -1;

        for (int i = 0; i < generator.lineCount; i++)
        {
            float h = generator.lines[i].height / m_TextComponent.pixelsPerUnit;

            if (pos.y <= y && pos.y > y - h)
            {
                return i;
            }

            y -= h;
        }

        return generator.lineCount;
    }

    private static bool _ignoreInput;

    /// <summary>
    /// Found once, on the first change of IgnoreInput, and reused after that. Destroyed entries are
    /// skipped when toggling.
    /// </summary>
    private static EventSystem[] _eventSystems;

    public static bool IgnoreInput
    {
        get { return _ignoreInput; }
        // Repeated sets of the same value do nothing. EventSystems are left alone when VR is
        // forced, but iGUI always follows the flag.
        set
        {
            if(_ignoreInput == value) return;
            _ignoreInput = value;
            if (_eventSystems == null)
            {
                _eventSystems = UnityEngine.Object.FindObjectsOfType<EventSystem>();
            }
            if (!VRManager.VRForced)
            {
                Array.ForEach(_eventSystems, x =>
                {
                    if(x)
                        x.enabled = !_ignoreInput;
                });
            }
            iGUIRoot.instance.ignoreInput = _ignoreInput;
        }
    }

    public static bool IsSomeInputFieldFocusedOrAnyElementHovered
    {
        get { return IsSomeInputFieldFocused || IsAnyElementHovered; ; }
    }

    public static bool IsAnyElementFocusedOrHovered
    {
        get { return IsAnyElementFocused || IsAnyElementHovered; }
    }

    public static bool IsAnyElementFocused
    {
        get { return EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null; }
    }

    public static bool IsAnyElementHovered
    {
        get
        {
            // The iGUI root itself does not count as a hovered element.
            bool iGuiHovered = iGUIRoot.instance.enabled && iGUIRoot.mouseOverElement != null && iGUIRoot.mouseOverElement != iGUIRoot.instance && iGUIRoot.mouseOverElement.isMouseOver;
            // The parameterless call checks the mouse pointer, and ids 0–2 check the first three
            // touches.
            bool uGuiHovered = EventSystem.current != null && (EventSystem.current.IsPointerOverGameObject() || EventSystem.current.IsPointerOverGameObject(0)
                || EventSystem.current.IsPointerOverGameObject(1) || EventSystem.current.IsPointerOverGameObject(2));

            return iGuiHovered || uGuiHovered;
        }
    }

    //Temporary solution to prevent touch that pass UI to go into sheet.
    public static bool HasTouchedUIElement
    {
        // Reports a hit only on touch platforms with a live touch. It is false on the listed
        // full-screen views and while the markup editor is visible.
        get
        {
            if (!TouchInput.TouchablePlatform)
                return false;

            TouchInput.Touch touch;
            bool touchExist =  iGUIHelper.Touch(out touch);
            
            if(!touchExist)
                return false;

            if (
                Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN
                || Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.DOCUMENT_REVISIONS_SCREEN
                || Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.MAP_SCREEN
                || Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.SCENE_SCREEN
                || Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.EMBEDDED_VIEWER
                )
                return false;

            if (LSingleton<MarkupEditor>.IsInstantiated() && LSingleton<MarkupEditor>.Instance.Visible)
                return false;       

            return IsAnyElementHovered;
        }
    }

    public static void InitializeGestureSystemOnPanel3d(Canvas holder)
    {
        if (holder == null)
            return;

        // The added handler becomes a blocker for this canvas and is registered with Panels3D at
        // blocker priority.
        GUIGesturesHandler5 handler = holder.gameObject.AddComponent<GUIGesturesHandler5>();
        handler.AddCanvasBlocker(holder);
        LSingleton<Panels3D>.Instance.AddGestureBlocker(handler, GestureHandlersBuilder.Priority.Blocker, true);
    }

    public static string GetName(this LevelDef data)
    {
        // The current level shows the UserText label instead of its stored name.
        if (data?.id == LevelDef.CurrentLevelId)
        {
            return aux.UserText.CurrentLevel;
        }
        return data?.name;
    }
}
