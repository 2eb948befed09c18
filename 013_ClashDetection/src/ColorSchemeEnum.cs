/// <summary>
/// Color scheme choices named by background: none, white, gray or black.
/// </summary>
public enum ColorSchemeEnum
{
    None,
    OnWhite,
    OnGray,
    OnBlack
}
