using UnityEngine;

/// <summary>
/// The interface's fonts (the Roboto family, from Resources/Fonts) and its common size. Each font
/// is loaded on first use.
/// </summary>
public static class FontsDef
{
    public const int FontSize14 = 14;

    static Font robotoRegular, robotoBold, robotoBlack, robotoMedium, robotoLight;

    public static Font RobotoRegular => robotoRegular ?? (robotoRegular = Load("Roboto-Regular"));
    public static Font RobotoBold => robotoBold ?? (robotoBold = Load("Roboto-Bold"));
    public static Font RobotoBlack => robotoBlack ?? (robotoBlack = Load("Roboto-Black"));
    public static Font RobotoMedium => robotoMedium ?? (robotoMedium = Load("Roboto-Medium"));
    public static Font RobotoLight => robotoLight ?? (robotoLight = Load("Roboto-Light"));

    static Font Load(string name)
    {
        return Resources.Load<Font>("Fonts/" + name);
    }
}
