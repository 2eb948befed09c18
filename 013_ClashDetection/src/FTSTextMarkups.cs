/*
 * Draws highlight markups for text found by the gallery's content filter over an opened sheet,
 * then fades them in. Open caches the sheet and view, and Refresh's callback adds the highlights
 * and starts the animation. Clear resets the cached sheet and stops any fade, so the next Open
 * redraws.
 */
using System.Collections;
using aux;
using fts;
using markup;
using DorviLin;
using UnityEngine;
using ralveto;

public class FTSTextMarkups : MarkupShapeDrawer5Base<SingleShapeData>
{
    public link.Sheet2SheetLinksGestureHandler GestureHandler { get; private set; }

    // Cashed Values
    private Project.Sheet currentSheet;
    private ISheetView sheetView;
    private Coroutine animationCoroutine;

    public void Open(Project.Sheet sheetDoc, ISheetView psheetView)
    {
        // A missing sheet or view clears instead of drawing, which also resets currentSheet so a
        // later valid Open is not skipped.
        if (sheetDoc?.sheet == null || psheetView == null)
        {
            Clear();
            return;
        }

        // Reopening the same sheet keeps the existing markups and animation.
        if (currentSheet == sheetDoc)
            return;

        currentSheet = sheetDoc;
        sheetView = psheetView;

        Refresh(() =>
        {
            TestAddFtsHighlights();
            StartAnimation();
        }, sheetView.GetVectorTexureView(), sheetView.GetDocumentRect());
    }

    private void TestAddFtsHighlights()
    {
        if (!Singleton<DocumentsGallery>.Instance.FilterByContentEnabled)
            return;

        var generator = new FoundTextHighlightMupGenerator();
        var query = Singleton<DocumentsGallery>.Instance.FilterByContentString;
        var markups = generator.GetMarkups(query, sheetView);
        foreach (var markup in markups)
        {
            AddMarkup(markup);
        }
    }

    public override void Clear()
    {
        base.Clear();
        StopTransparencyAnimation();
        currentSheet = null;
    }

    private IEnumerator AnimateMarkupsOpacity(float fromOpacity, float toOpacity)
    {
        var animationTime = 0.5f;

        // Markups are hidden, then after 0.5 seconds set straight to the target opacity. Clearing
        // the field afterwards lets StopTransparencyAnimation skip a finished coroutine.
        SetMarkupsOpacity(0);
        yield return new WaitForSeconds(animationTime);
        SetMarkupsOpacity(toOpacity);
        animationCoroutine = null;
    }

    private static float AplhaToOpacity(float alpha)
    {
        // Alpha is a transparency percentage: alpha 1 gives 1 - 1/100 = 0.99 opacity.
        return 1f - (alpha / 100f);
    }

    private void StartAnimation()
    {
        // Any earlier fade is stopped first so two coroutines never write opacity at once.
        StopTransparencyAnimation();
        var toValue = AplhaToOpacity(1);
        animationCoroutine = StartCoroutine(AnimateMarkupsOpacity(0, toValue));
    }

    private void StopTransparencyAnimation()
    {
        if (animationCoroutine != null)
        {
            StopCoroutine(animationCoroutine);
            animationCoroutine = null;
        }
    }
}
