/*
 * Draws a DocumentNode tree as a virtual list over three scroll views kept in step: sc1 and sc2
 * hold two views of each row, and scGradient holds a gradient per row. Update acts only while
 * IsActive is true. A rebuild runs when the list is dirty or, once per updateInterval, when the
 * scroll position has moved. A rebuild walks the tree and gives every listed node a 48-unit row,
 * repaints rows near the viewport, releases the others and sets the content heights from the
 * total. About 0.2 seconds after the last rebuild, the content and every node are widened to the
 * widest drawn row.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class DocumentsListBuilder : MonoBehaviour
{
    /// <summary>
    /// Chooses the flat UpdateTreeFiltered walk instead of the indented UpdateTree walk.
    /// </summary>
    public bool isFiltering { get; private set; }
    /// <summary>
    /// When true, both walks give files no row and release their views.
    /// </summary>
    public bool isFoldersOnlyMode { get; private set; }

    /// <summary>
    /// Gates Update entirely. It changes only through IsActive.
    /// </summary>
    [NonSerialized]
    bool isEnabled = false;

    [SerializeField]
    int startingPool = 10;
    /// <summary>
    /// Rows drawn past each edge of the viewport. Start turns this into renderDistance: 2 rows × 48
    /// = 96 units.
    /// </summary>
    [SerializeField]
    int extraRowsCount = 2;

    /// <summary>
    /// Seconds between checks of the scroll position. A dirty list skips this wait.
    /// </summary>
    [SerializeField]
    float updateInterval = .2f;

    /// <summary>
    /// Fixed row height used by both walks. ShowElementCrt uses a literal 48, so the two values
    /// must match.
    /// </summary>
    float elemHeight = 48;
    /// <summary>
    /// Indent added to the parent's x for a folder (24) or a file (42). For example, the root
    /// folder gets -24 + 24 = 0, and a file inside it gets 0 + 42 = 42.
    /// </summary>
    int folderOffset = 24;
    int fileOffset = 42;
    /// <summary>
    /// Starts at -1 so the first timed check never matches a real position in 0..1.
    /// </summary>
    float lastUpdatePosition = -1;
    /// <summary>
    /// Placeholder only. Start overwrites it with extraRowsCount × elemHeight.
    /// </summary>
    float renderDistance = 100;

    /// <summary>
    /// sc1 is the reference for offsets, viewport size and content height. sc2 and scGradient copy
    /// its height and vertical position.
    /// </summary>
    [SerializeField]
    MyScroll sc1, sc2, scGradient;

    /// <summary>
    /// main leads and follower copies its vertical position in Upd. Awake's handlers swap the two
    /// roles.
    /// </summary>
    MyScroll main, follower;

    [SerializeField]
    DocumentFileItemView itemFilePrefab;
    [SerializeField]
    DocumentFileItemView2 itemFilePrefab2;
    [SerializeField]
    DocumentFolderItemView itemFolderPrefab;
    [SerializeField]
    DocumentFolderItemView2 itemFolderPrefab2;
    [SerializeField]
    ui5.ColorToggle5 gradientPrefab;

    /// <summary>
    /// Inspector switch. The next enabled Update releases all views, forces a rebuild and resets
    /// the switch.
    /// </summary>
    [SerializeField]
    bool editorClear = false;

    /// <summary>
    /// Set by SetDirty and by a change in viewport height. RefreshElementsVisibility overwrites it
    /// with the result of SetAreaHeight.
    /// </summary>
    [SerializeField]
    bool listIsDirty;

    /// <summary>
    /// Raised after each rebuild. WidthRefreshUpdate clears it once the width pass runs.
    /// </summary>
    [SerializeField]
    bool needRefreshWdth = false;

    /// <summary>
    /// Wall-clock time of the last rebuild. The width pass waits until 0.2 seconds after it.
    /// </summary>
    DateTime lastDirtyRefresh;

    [SerializeField]
    Text noMatchesFoundLabel;

    /// <summary>
    /// Row width given to Repaint and SetWidth. It is at least the viewport width.
    /// </summary>
    float currentElemsWidth;

    DocumentNode tree;

    /// <summary>
    /// Countdown to the next timed position check. It is reset to updateInterval whenever the check
    /// runs.
    /// </summary>
    float scrollCurrentTime;
    float lastViewportHeight;
    float lastViewportWidth;

    #region unity

    /// <summary>
    /// sc1 leads by default and again when its scrollbar is touched or its act fires. sc2 leads
    /// after its act fires. Both views call Upd, so whichever leads is copied to the others.
    /// </summary>
    void Awake()
    {
        main = sc1;
        follower = sc2;

        (sc1.verticalScrollbar as MyScrollbar).touch += () =>
        {
            main = sc1;
            follower = sc2;
        };
        sc1.act += () =>
        {
            main = sc1;
            follower = sc2;
        };
        sc2.act += () =>
        {
            main = sc2;
            follower = sc1;
        };

        sc1.upd += Upd;
        sc2.upd += Upd;

        sc1.content.anchoredPosition = Vector2.zero;
        sc2.content.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Copies the leader's normalized position to the follower and the gradient, but only when they
    /// differ.
    /// </summary>
    void Upd()
    {
        if (!Mathf.Approximately(follower.verticalNormalizedPosition, main.verticalNormalizedPosition))
        {
            follower.verticalNormalizedPosition = main.verticalNormalizedPosition;
            scGradient.verticalNormalizedPosition = main.verticalNormalizedPosition;
        }
    }

    /// <summary>
    /// Pre-creates startingPool instances of each row prefab before any row is drawn.
    /// </summary>
    protected virtual void Start()
    {
        itemFilePrefab.gameObject.CreatePool(startingPool);
        itemFilePrefab2.gameObject.CreatePool(startingPool);
        itemFolderPrefab.gameObject.CreatePool(startingPool);
        itemFolderPrefab2.gameObject.CreatePool(startingPool);

        gradientPrefab.gameObject.CreatePool(startingPool);

        renderDistance = extraRowsCount * elemHeight;
    }

    /// <summary>
    /// Setting this to true marks the list dirty, so the first enabled frame rebuilds. Setting it
    /// to false leaves the current views as they are.
    /// </summary>
    public bool IsActive
    {
        get
        {
            return isEnabled;
        }
        set
        {
            isEnabled = value;

            if (isEnabled)
                SetDirty();
        }
    }

    /// <summary>
    /// Releases every node view before switching modes, because the two layouts place rows
    /// differently. No view keeps a position from the old layout.
    /// </summary>
    public void ToggleFilteredMode(bool filtersOn)
    {
        if (isFiltering != filtersOn)
        {
            Clear();

            isFiltering = filtersOn;
            SetDirty();
        }
    }

    public void ToggleFoldersMode(bool foldersOnly)
    {
        if (isFoldersOnlyMode != foldersOnly)
        {
            Clear();

            isFoldersOnlyMode = foldersOnly;
            SetDirty();
        }
    }

    /// <summary>
    /// The tree is walked on every rebuild and width pass, so it must be linked before the builder
    /// is active.
    /// </summary>
    public void LinkList(DocumentNode tree)
    {
        this.tree = tree;

        SetDirty();
    }

    public void SetDirty()
    {
        listIsDirty = true;
    }

    /// <summary>
    /// Releases the views of every node in the tree. The nodes stay linked and are redrawn on the
    /// next rebuild.
    /// </summary>
    public void Clear()
    {
        this.tree.RunAction(((t) => { t.Release(); }));
    }

    void Update()
    {
        if (!isEnabled)
            return;

        if (editorClear)
        {
            editorClear = false;
            Clear();
            SetDirty();
        }

        DirtyUpdate();

        WidthRefreshUpdate();
    }

    /// <summary>
    /// Keeps sc1's horizontal position in range, decides whether to rebuild, and pins all three
    /// views to the top when the content is shorter than the viewport.
    /// </summary>
    void DirtyUpdate()
    {
        if (!listIsDirty)
        {
            // A new viewport height changes which rows fall inside the draw window, so it forces a
            // rebuild.
            listIsDirty = !(lastViewportHeight == sc1.viewport.rect.height);
        }

        lastViewportHeight = sc1.viewport.rect.height;

        //если сдвиг содержимого меньше возможного сдвига по размерам содержимого и области, то сдвиг может быть только с отрицаьельным числом
        //в общем, что то типа 'if if' должно сработать только 1 раз, иначе мы патчим ошибку в ui.scrollrect неправильсного расчета позиции через вертикальную позицию
        if (sc1.content.anchoredPosition.x < sc1.viewport.rect.width - sc1.content.rect.width)
        {
            var dest = sc1.content.anchoredPosition;
            var targetX = sc1.viewport.rect.width - sc1.content.rect.width;

            // targetX ≤ 0 only when the content is at least as wide as the viewport. For example,
            // a 300 viewport with 500 content gives -200, so an x of -250 snaps to -200.
            if (targetX <= 0)
            {
                dest.x = targetX;
                sc1.content.anchoredPosition = dest;
            }
        }

        // The timer runs down every enabled frame, whether or not anything else happens.
        scrollCurrentTime -= Time.deltaTime;

        if (listIsDirty || scrollCurrentTime <= 0)
        {
            scrollCurrentTime = updateInterval;

            var p = sc1.verticalNormalizedPosition;

            // The timer was already reset above. An unmoved, clean list therefore waits another
            // full interval before it is checked again.
            if (!listIsDirty && Math.Abs(lastUpdatePosition - p) < 0.0001f)
                return;

            // Pulls an overscrolled position back into 0..1 before it is recorded.
            if (p < 0 || p > 1)
                sc1.verticalNormalizedPosition = Mathf.Clamp01(p);

            lastUpdatePosition = sc1.verticalNormalizedPosition;

            RefreshElementsVisibility();

            // A rebuild can change which nodes have views, and GetMaxWidth only measures those.
            // The width pass is therefore scheduled after every rebuild.
            needRefreshWdth = true;
            lastDirtyRefresh = DateTime.Now;
        }

        // When the content fits inside the viewport, all three views are pinned to y 0. Only a
        // real move of sc1 triggers another rebuild.
        if (sc1.viewport.rect.height > sc1.content.rect.height)
        {
            var oldv = sc1.content.anchoredPosition;
            sc1.content.anchoredPosition = new Vector2(sc1.content.anchoredPosition.x, 0);
            sc2.content.anchoredPosition = new Vector2(sc2.content.anchoredPosition.x, 0);
            scGradient.content.anchoredPosition = new Vector2(scGradient.content.anchoredPosition.x, 0);

            if (oldv != sc1.content.anchoredPosition)
            {
                Debug.LogWarning("new rebuild");
                SetDirty();
            }
        }
    }

    #endregion

    /// <summary>
    /// Sets the draw window to the top offset minus renderDistance, down to the bottom edge plus
    /// renderDistance. For example, an offset of 480, a viewport of 400 and a renderDistance of 96
    /// give 384..976, which draws rows 7 to 20.
    /// </summary>
    void RefreshElementsVisibility()
    {
        var offset = UIHelper.TopOffset(sc1);

        minY = offset - renderDistance;
        maxY = offset + sc1.viewport.rect.height + renderDistance;

        // sum is the height of every listed row, including rows outside the window, so the scroll
        // range covers the whole list.
        float sum = isFiltering ? UpdateTreeFiltered(0, tree, null) : UpdateTree(0, tree, startOffset, null);

        // The label shows only in filter mode when no row passed the filter.
        noMatchesFoundLabel.gameObject.SetActive(isFiltering && sum == 0);

        // The bool from SetAreaHeight becomes the dirty flag, so true asks for another rebuild on
        // the next frame.
        listIsDirty = UIHelper.SetAreaHeight(sum, sc1, sc1.content, sc1.GetComponent<RectTransform>());

        // Gives sc2 and the gradient the same height as sc1, so equal normalized positions line up
        // row for row.
        sc2.content.sizeDelta = new Vector2(sc2.content.sizeDelta.x, sum);
        scGradient.content.sizeDelta = new Vector2(scGradient.content.sizeDelta.x, sum);
    }

    /// <summary>
    /// Runs the same walk in collect mode, which creates, repaints and releases no views. It
    /// returns the listed nodes in display order, so a node's index equals its row number.
    /// </summary>
    public List<DocumentNode> GetFullVisibleList()
    {
        List<DocumentNode> rr = new List<DocumentNode>();

        if (isFiltering)
            UpdateTreeFiltered(0, tree, rr);
        else
            UpdateTree(0, tree, startOffset, rr);

        return rr;
    }

    /// <summary>
    /// Waits until the list is clean and 0.2 seconds have passed since the last rebuild.
    /// </summary>
    void WidthRefreshUpdate()
    {
        if (!listIsDirty && needRefreshWdth)
            if ((DateTime.Now - lastDirtyRefresh).TotalSeconds > .2f)
                RefreshElementsWidth();
    }

    /// <summary>
    /// Sets the width to the larger of the viewport width and the widest drawn row. It returns
    /// early when sc1's content already has that width. Otherwise it resizes sc1's content and
    /// applies the width to every node.
    /// </summary>
    void RefreshElementsWidth()
    {
        needRefreshWdth = false;

        float viewport = sc1.viewport.rect.width;
        float mx = GetMaxWidth(tree);

        currentElemsWidth = Mathf.Max(viewport, mx);

        var size = sc1.content.sizeDelta;

        if (size.x == currentElemsWidth)
            return;

        size.x = currentElemsWidth;
        sc1.content.sizeDelta = size;

        tree.RunAction((t) =>
        {
            t.SetWidth(currentElemsWidth);
        });

    }

    /// <summary>
    /// Returns the largest preferred width among the nodes in the subtree that currently have
    /// views. It returns -1 if none do, and RefreshElementsWidth then falls back to the viewport
    /// width.
    /// </summary>
    float GetMaxWidth(DocumentNode doc)
    {
        float max = -1;

        if (doc.ViewsExists)
            max = doc.GetPreferredWidth();

        for (int i = 0; i < doc.children.Count; i++)
        {
            float px = GetMaxWidth(doc.children[i]);
            if (px > max)
                max = px;
        }
        return max;
    }

    /// <summary>
    /// Cancels the folder indent for the root, so a root folder sits at x 0.
    /// </summary>
    const int startOffset = -24;

    float minY;
    float maxY;

    /// <summary>
    /// Gives each listed node one row starting at y and returns the y below the last row. A null
    /// list means draw mode; a non-null list means collect mode. y advances only in draw mode, and
    /// GetFullVisibleList ignores the result. Children are visited only under open nodes.
    /// </summary>
    float UpdateTree(float y, DocumentNode element, int parentXoffset, List<DocumentNode> fullVisibleList)
    {
        bool listMode = fullVisibleList == null;

        if (isFoldersOnlyMode && element.isFile)
        {
            //файлы убираем только в режиме перечисления и очищения, а не заполнения полного листа
            if (listMode)
                element.Release();

            return y;
        }

        element.isFilterMode = false;


        // Indent is cumulative: the parent's x plus 24 for a folder or 42 for a file.
        var xpos = parentXoffset + (element.isFolder ? folderOffset : fileOffset);

        var yTop = y;
        var yBottom = y + elemHeight;

        if (listMode)
        {
            // A row counts as visible when any part of it touches the window. A row whose bottom
            // equals minY is still drawn.
            if (yBottom < minY || yTop > maxY)
            {
                element.Release();
            }
            else
            {
                element.offset = xpos;

                // Must come before Repaint so that a node drawn for the first time has its prefabs
                // and parents.
                PrepareElement(element);

                element.Repaint(yTop, currentElemsWidth);
            }

            // Released rows still take their height, so the rows after them keep their positions.
            y = yBottom;
        }
        else
        {
            fullVisibleList.Add(element);
        }

        if (element.isOpen)
        {
            for (int i = 0; i < element.children.Count; i++)
            {
                y = UpdateTree(y, element.children[i], xpos, fullVisibleList);
            }
        }
        else if (listMode)
        {
            // A closed node's whole subtree loses its views. Its rows take no height.
            for (int i = 0; i < element.children.Count; i++)
            {
                element.children[i].RunAction((t) => { t.Release(); });
            }
        }

        return y;
    }

    /// <summary>
    /// Runs once per node. A null View1Prefab marks a node that has not been prepared. The node
    /// gets the file or folder prefab pair, the shared gradient prefab and the three content
    /// parents.
    /// </summary>
    void PrepareElement(DocumentNode element)
    {
        if (element.View1Prefab == null)
        {
            if (element.isFile)
            {
                element.View1Prefab = itemFilePrefab;
                element.View2Prefab = itemFilePrefab2;
                element.grdientPrefab = gradientPrefab;
            }
            else
            {
                element.View1Prefab = itemFolderPrefab;
                element.View2Prefab = itemFolderPrefab2;
                element.grdientPrefab = gradientPrefab;
            }

            element.parent1 = sc1.content;
            element.parent2 = sc2.content;
            element.parent3 = scGradient.content;
        }
    }

    /// <summary>
    /// Flat variant of the walk. A node whose isFiltered is false gets a row at the fixed x of 6. A
    /// node whose isFiltered is true gets no row and, in draw mode, loses its view. Children are
    /// always walked whether their parent is open or not, so matches inside closed folders still
    /// appear.
    /// </summary>
    float UpdateTreeFiltered(float y, DocumentNode element, List<DocumentNode> fullVisibleList)
    {
        element.isFilterMode = true;

        bool listMode = fullVisibleList == null;

        if (isFoldersOnlyMode && element.isFile)
        {
            //файлы убираем только в режиме перечисления и очищения, а не заполнения полного листа
            if (listMode)
                element.Release();

            return y;
        }

        if (!element.isFiltered)
        {
            if (listMode)
            {
                var yTop = y;
                var yBottom = y + elemHeight;

                if (yBottom < minY || yTop > maxY)
                {
                    element.Release();
                }
                else
                {
                    element.offset = 6;

                    PrepareElement(element);

                    element.Repaint(yTop, currentElemsWidth);
                }

                y = yBottom;
            }
            else
            {
                fullVisibleList.Add(element);
            }
        }
        else if (listMode)
            element.Release();

        for (int i = 0; i < element.children.Count; i++)
        {
            y = UpdateTreeFiltered(y, element.children[i], fullVisibleList);
        }

        return y;
    }

    /// <summary>
    /// Scrolls the least distance needed to show row indx in full. The row index comes from
    /// GetElementIndexInHierarchy.
    /// </summary>
    public void ShowElement(int indx)
    {
        StartCoroutine(ShowElementCrt(indx));
    }


    System.Collections.IEnumerator ShowElementCrt(int indx)
    {
        // Waits one frame before reading the viewport and offset.
        yield return null;

        var topOffset = UIHelper.TopOffset(sc1);
        var height = sc1.viewport.rect.height;

        var bottomOffset = topOffset + height;

        // For example, indx 10 spans 480..528. With a top offset of 300 and a height of 200 the
        // bottom is 500, so the new top offset is 528 - 200 = 328.
        float yTop = indx * 48;
        float yBottom = yTop + 48;

        if (yTop < topOffset)
            SetTopOffsetNow(yTop);
        else if (yBottom > bottomOffset)
            SetTopOffsetNow(yBottom - height);

        SetDirty();
    }

    /// <summary>
    /// Returns -1 when the node is not in the current listing, for example a file in folders-only
    /// mode.
    /// </summary>
    public int GetElementIndexInHierarchy(DocumentNode element)
    {
        return GetFullVisibleList().FindIndex((d) => { return d == element; });
    }

    /// <summary>
    /// Moves all three views together, so none of them waits for Upd to catch up.
    /// </summary>
    public void SetTopOffsetNow(float offset)
    {
        UIHelper.SetTopOffset(sc1, sc1.transform as RectTransform, offset);
        UIHelper.SetTopOffset(sc2, sc2.transform as RectTransform, offset);
        UIHelper.SetTopOffset(scGradient, scGradient.transform as RectTransform, offset);
    }

    public float GetTopOffset()
    {
        return UIHelper.TopOffset(sc1);
    }

    public float GetContentHeight()
    {
        return sc1.content.rect.height;
    }

    public float GetViewportHeight()
    {
        return sc1.viewport.rect.height;
    }
}
