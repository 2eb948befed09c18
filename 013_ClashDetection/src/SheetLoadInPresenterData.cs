/*
 * Two immutable parameter bundles for loading a sheet into a presenter. They differ only in how
 * the page is given. The first carries a bare page index. Its Convert method pairs that index with
 * a rotation and copies every other field unchanged into the second, which is the form CDE
 * revisions accept in Load.
 */
using loader;

/// <summary>
/// Used while the page rotation is not yet known.
/// </summary>
public struct SheetLoadInPresenterData1
{
    public readonly AnySheetPresenter presenter;
    public readonly bool useMulipagedViewer;
    public readonly int pageIndex;
    public readonly bool tryLoadFirstPage;
    public readonly bool tryUseLoadedFilePath;
    public readonly ISheetSuccessHandler handler;
    public readonly bool tryLoadCdeVersionNumberOnFileLoad;

    public SheetLoadInPresenterData1(AnySheetPresenter presenter, bool useMulipagedViewer, int pageIndex, bool tryLoadFirstPage, bool tryUseLoadedFilePath, bool tryLoadCdeVersionNumberOnFileLoad, ISheetSuccessHandler handler)
    {
        this.presenter = presenter;
        this.useMulipagedViewer = useMulipagedViewer;
        this.pageIndex = pageIndex;
        this.tryLoadFirstPage = tryLoadFirstPage;
        this.tryUseLoadedFilePath = tryUseLoadedFilePath;
        this.tryLoadCdeVersionNumberOnFileLoad = tryLoadCdeVersionNumberOnFileLoad;
        this.handler = handler;
    }
    /// <summary>
    /// The index is kept and the rotation added, so pageIndex 3 with Convert(90) yields Page(3,
    /// 90).
    /// </summary>
    public SheetLoadInPresenterData2 Convert(int pageRotation)
    {
        return new SheetLoadInPresenterData2(presenter, useMulipagedViewer, new Page(pageIndex, pageRotation), tryLoadFirstPage, tryUseLoadedFilePath, tryLoadCdeVersionNumberOnFileLoad, handler);
    }
}
/// <summary>
/// Same flags, presenter and handler as the first struct, but with a Page in place of the bare
/// index.
/// </summary>
public struct SheetLoadInPresenterData2
{
    public readonly AnySheetPresenter presenter;
    public readonly bool useMulipagedViewer;
    public readonly Page page;
    public readonly bool tryLoadFirstPage;
    public readonly bool tryUseLoadedFilePath;
    public readonly ISheetSuccessHandler handler;
    public readonly bool tryLoadCdeVersionNumberOnFileLoad;

    public SheetLoadInPresenterData2(AnySheetPresenter presenter, bool useMulipagedViewer, Page page, bool tryLoadFirstPage, bool tryUseLoadedFilePath, bool tryLoadCdeVersionNumberOnFileLoad, ISheetSuccessHandler handler)
    {
        this.presenter = presenter;
        this.useMulipagedViewer = useMulipagedViewer;
        this.page = page;
        this.tryLoadFirstPage = tryLoadFirstPage;
        this.tryUseLoadedFilePath = tryUseLoadedFilePath;
        this.tryLoadCdeVersionNumberOnFileLoad = tryLoadCdeVersionNumberOnFileLoad;
        this.handler = handler;
    }
}
