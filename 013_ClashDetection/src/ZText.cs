/*
 * Extends Unity's Text with localization, size caps and ellipsis truncation. In play mode with
 * _localize on, text assigned through the text property or serialized into the component is kept
 * as a source string, localized for display and localized again on each language change. During
 * text generation TextProcessing shortens overflowing text. ShortenText2 lays out the full string,
 * and when characters are cut off it chooses a plain or rich-text path; each path uses
 * GetLastVisibleCharIndex to find the last character that fits, then trims back enough width to
 * place an ellipsis. preferredWidth and preferredHeight are capped by maxWidth and maxHeight.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Font = UnityEngine.Font;
using Object = UnityEngine.Object;
using Daltalia.Localization;

public class ZText : Text
{
    [ContextMenu("Add tooltip")]
    void AddTooltip() => gameObject.AddComponent<TooltipOnText>();

    /// <summary>
    /// Cached localization singleton shared by every ZText and fetched lazily on first use.
    /// </summary>
    private static LocalizationImpl _localizer;
    private static LocalizationImpl localizer
    {
        get 
        { 
            if(_localizer == null)
                _localizer = LocalizationImpl.Instance;
            return _localizer;
        }
    }

    /// <summary>
    /// Localization runs only in play mode, so the editor shows the unlocalized source text.
    /// </summary>
    bool doLocalize => _localize && Application.isPlaying;

    /// <summary>
    /// Set when the setter already localized the text, so Awake does not localize the localized
    /// result a second time.
    /// </summary>
    [NonSerialized] private bool currentTextIsLocalized;
    [NonSerialized] private bool subscibedForLocalizationChange;
    
    /// <summary>
    /// Source string kept so a language change can localize it again.
    /// </summary>
    [NonSerialized] private string _fullNotLocalizedText = string.Empty;
    public override string text
    {
        get { return base.text; }
        set
        {
            // The source is stored before the equality check, so it is updated even when the
            // displayed text stays the same.
            _fullNotLocalizedText = value;
            if (doLocalize)
            {
                value = localizer.Localize(_fullNotLocalizedText);
                currentTextIsLocalized = true;
            }

            if (base.text == value)
                return;
            
            base.text = value;
            // Raised only when the displayed string actually changes.
            OnTextWasChanged?.Invoke();
        }
    }
    public event Action OnTextWasChanged;

    protected override void Awake()
    {
        if (doLocalize)
        {
            if(!currentTextIsLocalized)
            {
                // Serialized text is treated as the source on first wake.
                _fullNotLocalizedText = base.text;
                base.text = localizer.Localize(_fullNotLocalizedText);
                currentTextIsLocalized = true;
            }
            localizer.OnLanguageWasChanged += HandleOnLanguageWasChanged;
            subscibedForLocalizationChange = true;
        }

        base.Awake();
    }

    protected override void OnDestroy()
    {
        // Unsubscribes only if Awake subscribed.
        if(subscibedForLocalizationChange && localizer != null)
        {
            localizer.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
        }

        base.OnDestroy();
    }

    void HandleOnLanguageWasChanged()
    {
        if (doLocalize)
        {
            // Writes to base.text directly, so a language change does not raise OnTextWasChanged.
            base.text = localizer.Localize(_fullNotLocalizedText);
        }
    }

    #region Extra features

    [Header("Extra features")]
    [SerializeField] private bool _localize = true;
    
    /// <summary>
    /// When false, ShortenText2 returns the text unchanged.
    /// </summary>
    [SerializeField] private bool dotsOnTruncation = true;

    private const string ellipsisString = "…";

    protected override string TextProcessing(string value,TextGenerationSettings settings)
    {
        var newValue = ShortenText2(value, settings);
        // IsShorten reports whether this generation pass truncated the text.
        IsShorten = newValue != value;
        return newValue;
    }

    float UnitScale => 1f;

    [Space, SerializeField] private float maxWidth = -1;
    [SerializeField] private float maxHeight = -1;

    public override float preferredWidth
    {
        get
        {
            // A value of -1 means no cap; otherwise the smaller value wins, for example a base of
            // 300 with maxWidth 200 gives 200.
            if (maxWidth == -1)
                return base.preferredWidth;
            return Mathf.Min(base.preferredWidth, maxWidth);
        }
    }

    public override float preferredHeight
    {
        get
        {
            if (maxHeight == -1)
                return base.preferredHeight;
            return Mathf.Min(base.preferredHeight, maxHeight);
        }
    }
    
    public bool IsShorten { get; private set; }
   
    string ShortenText2(String text, TextGenerationSettings settings)
    {
        if (!dotsOnTruncation || String.IsNullOrEmpty(text))
            return text;

        // Lays out the full text into cachedTextGenerator with the final settings; if every
        // character is visible, no truncation is needed.
        cachedTextGenerator.PopulateWithErrors(text, settings, gameObject);

        if (cachedTextGenerator.characterCountVisible == text.Length)
            return text;

        // The rich path is taken only when rich text is enabled and the string holds both angle
        // brackets.
        if (settings.richText && text.Contains("<") && text.Contains(">"))
            return ShortRichText2(text, settings);

        else return ShortSimpleText2(text, settings);
    }
    
    string ShortRichText2(string value, TextGenerationSettings settings)
    {
        var stringsAndTags = GetStringsAndTags(value);
        // The ellipsis width is the amount of visible text to give up at the cut.
        float maxLineWidth = cachedTextGeneratorForLayout.GetPreferredWidth("…", settings) * UnitScale;
        
        // Candidate runs are tried from the last plain-text run backward.
        int canShortId = stringsAndTags.FindLastIndex(t => !t.isTag);
        
        while (canShortId >= 0)
        {
            string left = String.Empty;
            string current = String.Empty;
            string right = String.Empty;
            // Builds a test string from all runs before the candidate, the candidate itself and
            // only the tags after it, so later text is dropped while closing tags are kept.
            for (int i = 0; i < stringsAndTags.Count; i++)
            {
                var curStr = stringsAndTags[i];
                if (i < canShortId)
                    left += curStr.str;
                else if (i == canShortId)
                    current = curStr.str;
                else
                {
                    if (curStr.isTag)
                        right += curStr.str;
                }
            }

            var testTextInLayout = left + current + right;
            // The search is limited to the candidate run's characters within the test string.
            int last = GetLastVisibleCharIndex(testTextInLayout,left.Length,left.Length+current.Length-1,settings,cachedTextGenerator);
            if (last != -1)
            {
                float lineWidth = 0;
                // Example: with an ellipsis 12 wide and trailing characters 5 wide each, the third
                // step reaches 15 and stops; Substring(0, last) then drops those three characters.
                for (; last >= 0; last--)
                {
                    UICharInfo charInfo = cachedTextGeneratorForLayout.characters[last];
                    if (!Mathf.Approximately(charInfo.charWidth, 0))
                    {
                        lineWidth += charInfo.charWidth * UnitScale;
                        if (lineWidth > maxLineWidth)
                            break;
                    }
                }

                // When the walk reaches the start, only the ellipsis is shown.
                if (last <= 0)
                    return "…";
                

                // The trailing tags are re-appended before the ellipsis.
                return testTextInLayout.Substring(0, last) + right+"…";
            }
            
            if(canShortId-1 <=0)
                break;
            // No overflow in this run, so the next plain-text run to the left is tried.
            canShortId = stringsAndTags.FindLastIndex(canShortId - 1, t => !t.isTag);
        }
        
        // If no run produced a cut, the text is left as is.
        return value;
    }

    /// <summary>
    /// One piece of rich text: either a whole &lt;...&gt; tag or the plain text between tags.
    /// </summary>
    private sealed class StringProp
    {
        public string str;
        public bool isTag;

        public StringProp(string str, bool isTag)
        {
            this.str = str;
            this.isTag = isTag;
        }
    }
    
    string ShortSimpleText2(string value, TextGenerationSettings settings)
    {
        var maxLineWidth = cachedTextGeneratorForLayout.GetPreferredWidth("…", settings)*UnitScale;

        var last = GetLastVisibleCharIndex(value, 0, value.Length - 1, settings, cachedTextGenerator);

        // A result of -1 means the text fits or nothing was generated, so the value is kept.
        if (last < 0)
            return value;

        float lineWidth = 0;
        for (; last >= 0; last--)
        {
            var charInfo = cachedTextGeneratorForLayout.characters[last];
            if (!Mathf.Approximately(charInfo.charWidth, 0))
            {
                lineWidth += charInfo.charWidth*UnitScale;
                if (lineWidth > maxLineWidth)
                    break;
            }
        }

        // If the walk consumed every character, only the ellipsis remains.
        if (last >= 0)
           return value.Substring(0, last) + "…";
        else
            return "…";
    }

    //if some char should be shorten, returns true
    bool ShortRichText(string value, TextGenerationSettings settings)
    {
        var stringsAndTags = GetStringsAndTags(value);
       
        float maxLineWidth = cachedTextGeneratorForLayout.GetPreferredWidth("…", settings) * UnitScale;
        
        int canShortId = stringsAndTags.FindLastIndex(t => !t.isTag);
        
        while (canShortId >= 0)
        {
            string left = String.Empty;
            string current = String.Empty;
            string right = String.Empty;
            for (int i = 0; i < stringsAndTags.Count; i++)
            {
                var curStr = stringsAndTags[i];
                if (i < canShortId)
                    left += curStr.str;
                else if (i == canShortId)
                    current = curStr.str;
                else
                {
                    if (curStr.isTag)
                        right += curStr.str;
                }
            }

            var testTextInLayout = left + current + right;
            int last = GetLastVisibleCharIndex(testTextInLayout,left.Length,left.Length+current.Length-1,settings,cachedTextGenerator);
            if (last != -1)
            {
                float lineWidth = 0;
                for (; last >= 0; last--)
                {
                    UICharInfo charInfo = cachedTextGeneratorForLayout.characters[last];
                    if (!Mathf.Approximately(charInfo.charWidth, 0))
                    {
                        lineWidth += charInfo.charWidth * UnitScale;
                        if (lineWidth > maxLineWidth)
                            break;
                    }
                }

                var newTextForPopulate = last > 0
                    ? testTextInLayout.Substring(0, last) + right+"…"
                    : "…";
                
                return cachedTextGenerator.Populate(newTextForPopulate, settings);
            }
            
            if(canShortId-1 <=0)
                break;
            canShortId = stringsAndTags.FindLastIndex(canShortId - 1, t => !t.isTag);
        }
        
        return false;
    }

    //if some char should be shorten, returns true
    bool ShortSimpleText(string value, TextGenerationSettings settings)
    {
        var maxLineWidth = cachedTextGeneratorForLayout.GetPreferredWidth("…", settings)*UnitScale;

        var last = GetLastVisibleCharIndex(value, 0, value.Length - 1, settings, cachedTextGenerator);

        if (last < 0)
            return false;

        float lineWidth = 0;
        for (; last >= 0; last--)
        {
            var charInfo = cachedTextGeneratorForLayout.characters[last];
            if (!Mathf.Approximately(charInfo.charWidth, 0))
            {
                lineWidth += charInfo.charWidth*UnitScale;
                if (lineWidth > maxLineWidth)
                    break;
            }
        }

        var newTextForPopulate = last < 0 ? "…" : value.Substring(0, last) + "…";

        return cachedTextGenerator.Populate(newTextForPopulate, settings);
    }

    //value - text, canShortFrom,canShortTo - zone where last visible char should be.
    int GetLastVisibleCharIndex(string value,int canShortFrom, int canShortTo,TextGenerationSettings settings,TextGenerator generator)
    {
        // If the whole string's preferred width fits the rect width, or the layout is empty,
        // nothing needs cutting.
        if (cachedTextGeneratorForLayout.GetPreferredWidth(value, settings) * UnitScale <= generator.rectExtents.width ||
            generator.characters.Count == 0)
            return -1;

        // Offsets cursor positions so the first character starts at x = 0.
        float startX = -generator.characters[0].cursorPos.x;

        // Scans backward from the range end, clamped to the generated character count and skipping
        // zero-width characters, for the last character whose right edge still lies inside the
        // rect.
        for (int i = Math.Min(canShortTo,generator.characterCount-1); i >= Math.Max(canShortFrom,0); i--)
        {
            UICharInfo curCharInfo = generator.characters[i];
            if(Mathf.Approximately(curCharInfo.charWidth,0))
                continue;

            float startX1 = (startX + curCharInfo.cursorPos.x) * UnitScale;
            float charWidth = curCharInfo.charWidth*UnitScale;

            if (!(generator.rectExtents.width - startX1 - charWidth < 0))
            {
                // From the first fitting character, walks forward adding widths until the rect
                // width is exceeded, then steps back one to the last character that fits.
                i++;

                startX1 += charWidth;
                
                for (; i <= canShortTo; i++)
                {
                    curCharInfo = cachedTextGeneratorForLayout.characters[i];
                    charWidth = curCharInfo.charWidth*UnitScale;
                    
                    if(Mathf.Approximately(curCharInfo.charWidth,0))
                        continue;
                    
                    startX1 += charWidth;
                    
                    if (generator.rectExtents.width - startX1 < 0)
                        break;
                }
                
                i--;

                // An index past the end of value is reported as no cut.
                if (i < value.Length)
                    return i;
                else
                    return -1;
            }
        }

        return -1;
    }
    
    
    
    #endregion

    #region Check rich text
    
    /// <summary>
    /// Splits the text into runs at each '&lt;' and the next '&gt;' after it; once no complete tag
    /// remains, the rest becomes one plain run. Example: "a&lt;b&gt;c&lt;/b&gt;" gives "a",
    /// "&lt;b&gt;", "c" and "&lt;/b&gt;".
    /// </summary>
    static List<StringProp> GetStringsAndTags(string currentText)
    {
        var list = new List<StringProp>();
        
        bool hadTag = true;
        while (currentText.Length > 0 & hadTag)
        {
            hadTag = false;
            int tagStart = currentText.IndexOf("<");
            if (tagStart >= 0)
            {
                int tagEnd = currentText.IndexOf(">", tagStart);
                if (tagEnd >= 0)
                {
                    hadTag = true;
                    if (tagStart > 0)
                    {
                        string prev = currentText.Substring(0, tagStart);
                        list.Add(new StringProp(prev, false));
                    }

                    string cur = currentText.Substring(tagStart, tagEnd - tagStart + 1);
                    list.Add(new StringProp(cur, true));

                    if (tagEnd + 1 < currentText.Length)
                        currentText = currentText.Substring(tagEnd + 1);
                    else
                        currentText = String.Empty;
                }
            }
        }
        
        if(currentText.Length != 0)
            list.Add(new StringProp(currentText,false));

        return list;
    }
    #endregion
}
