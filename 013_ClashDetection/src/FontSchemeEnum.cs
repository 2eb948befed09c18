/// <summary>
/// Font choices named by weight and point size, with None first.
/// </summary>
public enum FontSchemeEnum
{
    None,
    FontLight14,
    FontRegular14,
    FontBold14,
    FontMedium14,
    FontMedium13
}
