/// <summary>
/// Contracts for 3D and 2D stamp modes. Both are gesture handlers and input consumers that can be
/// closed and report list and filter visibility. The 3D mode adds navigation, click-handler and
/// margin state, and the 2D mode adds an image rect. IStampDataForList extends stamp creation data
/// with a settable order and a stamp lookup.
/// </summary>
public interface IStampMode3D : IGestureHandler, input2.IConsumer
{
    void Close();
    bool IsListVisible { get; }
    bool IsFiltersVisible { get; }
    bool IsNavigationAllowed { get; }
    bool IsClick3DHandlerOrBlocker { get; }
    IClicks3DConnection clicks3DHandler { get; }
    bool IsGestureSystemActive { get; }
    bool UIShouldBeVisible { get; }
    IGetEventedProperty<RectOffsetStruct> marginsProp { get; }
}
public interface IStampMode2D : IGestureHandler, input2.IConsumer
{
    void SetImageRect(UnityEngine.Rect rect);
    void Close();
    bool IsListVisible { get; }
    bool IsFiltersVisible { get; }
    bool IsOfflineCanBeVisible { get; }
    bool IsHalftoneAllowed { get; }
}
public interface IStampDataForCreation : IHasIssueTemplate
{
    string ABR { get; }
    string desc { get; }
    string id { get; }
    markup.ColorTypeEnum colorEnum { get; }
}

public interface IStampDataForList : IStampDataForCreation, IHasIssueTemplate
{
    int order { get; set; }
    StampType TryGetStamp();
}
