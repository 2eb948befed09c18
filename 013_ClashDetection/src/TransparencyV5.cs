/*
 * Converts between three transparency levels and the alpha channel of a Color32, where alpha
 * equals the level's value times 64. It also builds localized captions and dropdown entries for
 * those levels. The enum values run opposite to the names: T_75 is 1 and T_25 is 3. Color2Level
 * and Color2Bits both recover the value by dividing alpha by 64 and rounding.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;
using VIM = vim;

public static class TransparencyV5
{
    public enum Level { T_25 = 3, T_50 = 2, T_75 = 1 };

    const float TRANSPARENCY_MULTIPLIER = 0.25f;
    public const Level DefaultSetting_TODO = Level.T_75;
    public const int LEVELS_COUNT = 3;

    public static Color32 Level2Color(Level level)
    {
        // T_50 (2) gives alpha 128, and T_25 (3) gives 192.
        var t = (byte)((int)level * 64);
        return new Color32(0, 0, 0, t);
    }

    public static Level Color2Level(Color32 color)
    {
        // For example, alpha 100 gives 100/64 ≈ 1.56, which rounds to 2, i.e. T_50. T_50 is also
        // passed as the second argument to FromInt.
        return EnumUtil.FromInt<Level>(Mathf.RoundToInt(color.a / 64f), Level.T_50);
    }

    public static int Color2Bits(Color32 color)
    {
        // Unlike Color2Level, the result is clamped to 1..3. Alpha 0 gives 1, and alpha 255 gives
        // round(3.98) = 4, which is clamped to 3.
        var bits = Mathf.RoundToInt(color.a / 64f);
        if (bits > 3)
            bits = 3;
        else if (bits < 1)
            bits = 1;
        return bits;
    }

    /// <summary>
    /// Bits 1, 2 and 3 map to 0.25, 0.5 and 0.75.
    /// </summary>
    public static float Bit2Transparency(int bits) { return bits * TRANSPARENCY_MULTIPLIER; }

    public static string GetLocalizedResetTransparencyCaption() { return UserText.GetLocalizedString("Reset transparency"); }

    public static string GetLocalizedTransparencyCaption(Level level)
    {
        var transparencyText = UserText.GetLocalizedString("transparency");
        switch (level)
        {
            case Level.T_25: return "25% " + transparencyText;
            case Level.T_50: return "50% " + transparencyText;
            case Level.T_75: return "75% " + transparencyText;
            default:
                Debug.LogError("unexpected value: " + level);
                return transparencyText;
        }
    }

    public static List<AppProfiler.DropdownOptions> CreateDropdownLocalizedOptions(System.Action<Level> handleTransparency, System.Action handleResetTransparency)
    {
        // The options come in the order 25%, 50%, 75%, then reset. Each option's callback captures
        // its own level.
        return new List<AppProfiler.DropdownOptions>(3)
        {
            CreateDropdownTransparencyOption(Level.T_25, handleTransparency),
            CreateDropdownTransparencyOption(Level.T_50, handleTransparency),
            CreateDropdownTransparencyOption(Level.T_75, handleTransparency),
            CreateResetDropdownTransparencyOption(handleResetTransparency),
        };
    }

    private static AppProfiler.DropdownOptions CreateDropdownTransparencyOption(Level level, System.Action<Level> handleTransparency)
    {
        return new AppProfiler.DropdownOptions(TransparencyV5.GetLocalizedTransparencyCaption(level), null, null, () => handleTransparency(level));
    }
    private static AppProfiler.DropdownOptions CreateResetDropdownTransparencyOption(System.Action handleResetTransparency)
    {
        return new AppProfiler.DropdownOptions(TransparencyV5.GetLocalizedResetTransparencyCaption(), null, null, handleResetTransparency);
    }
}
