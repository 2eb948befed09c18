/// <summary>
/// A sheet success handler that is also told the loaded CDE file's version (CdeSheetSuccessHandler;
/// a sheet presenter's LoadCdeVector takes it), as IVersionImgHandler is for images.
/// </summary>
public interface ISheetVersionSuccessHandler : loader.ISheetSuccessHandler, loader.IVersionTarget
{
}
