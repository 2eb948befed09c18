/*
 * Declares property grid data. Each IParamData has a key, a display string and an order number,
 * and ParamDataHelper supplies the named order slots. Providers return instant entries and, when
 * RequiresExtraDownload is set, can fetch more entries and announce the result through
 * OnDownloadFinished.
 */
using System.Collections.Generic;

namespace paramData
{
  public interface IParamData
  {
    string Key { get; }
    string ToDisplayableString();
    int OrderNumber { get; }
  }

  public static class ParamDataHelper
  {
    public const int NameOrder = 0;
    public const int SizeOrder = 1;
    public const int ModifiedOrder = 2;
    public const int UpdatedOrder = 3;
    public const int UpdatedByOrder = 4;
    public const int CreatedOrder = 5;
    public const int CreatedByOrder = 6;
    public const int DimensionOrder = 7;
    public const int ResolutionOrder = 8;
    public const int DescriptionOrder = 9;
    /// <summary>
    /// UnknownTypeOrder is 1000, well above the named slots 0 to 9, so an ascending sort by
    /// OrderNumber places unknown entries after all of them.
    /// </summary>
    public const int UnknownTypeOrder = 1000;
  }

  public interface IPropertyGridDataProvider
  {
    List<IParamData> GetInstantParamDatas();
    bool RequiresExtraDownload { get; }
    void DownloadExtraParamDatas();
    event System.Action<IPropertyGridDataProvider> OnDownloadFinished;
    /// <summary>
    /// Compares against the concrete PropertyGridDataProviderBase type, not against the interface.
    /// </summary>
    bool SourceObjectEquals( PropertyGridDataProviderBase other );
  }
}
