/*
 * Holds the view settings for comparing sheet revisions and reports which comparison mode was on
 * screen longest. ModeSettings carries either a color blend or a single-sheet choice. Helper maps
 * a blend to a per-sheet alpha and to its mirrored counterpart. MaxTimeStatistics sums time per
 * mode until SendAndClear reports the mode with the most time and empties itself.
 */
using UnityEngine;
using vim;
using aux;
using Vector2 = UnityEngine.Vector2;

namespace SheetCompare
{
    using Marker = vim.Marker;
    /// <summary>
    /// Pairs a sheet revision with the view settings used to draw it.
    /// </summary>
    public struct AllData
    {
        public AllData(NN<Marker.SheetRevision> sheet, Settings viewProps)
        {
            this.sheet = sheet;
            this.viewProps = viewProps;
        }

        public readonly NN<Marker.SheetRevision> sheet;
        public readonly Settings viewProps;
    }

    public struct Settings
    {
        public readonly ModeSettings modeSettings;
        public readonly Vector2 offsetPoints;

        public Settings(ModeSettings settings, Vector2 offsetPoints)
        {
            this.modeSettings = settings;
            this.offsetPoints = offsetPoints;
        }
    }

    /// <summary>
    /// Each constructor sets exactly one of the two fields; a default instance has both null, and
    /// MaxTimeStatistics.Collect ignores it.
    /// </summary>
    public struct ModeSettings
    {
        public readonly Colors? colors;
        public readonly MODE_SINGLE? single;

        public ModeSettings(Colors colors)
        {
            this.colors = colors;
            this.single = null;
        }

        public ModeSettings(MODE_SINGLE showFirstTrueSecondFalse)
        {
            this.colors = null;
            this.single = showFirstTrueSecondFalse;
        }

    }

    public static class Helper
    {
        public const int MAX_COLORS = 4;

        const float COLMAPE_COLOR_MIDDLE_APLHA = 0.4f;

        /// <summary>
        /// Every blend except A_100_100_B has a mirrored partner.
        /// </summary>
        public static bool CanSwitch(this Colors colors) { return colors != Colors.A_100_100_B; }

        public static bool IsFirstMoreOrEqual(this Colors colors)
        {
            return colors == Colors.A_100_100_B || colors == Colors.A_100_50_B || colors == Colors.A_100_0_B;
        }

        public static Colors Switch(this Colors colors)
        {
            if (CanSwitch(colors))
            {
                // Mirrors the blend by reflecting its integer value around MAX_COLORS, e.g. value
                // 1 maps to 3; A_100_100_B is the fallback argument given to EnumUtil.FromInt.
                return EnumUtil.FromInt<Colors>(MAX_COLORS - (int)colors, Colors.A_100_100_B);
            }

            return colors;
        }

        /// <summary>
        /// Alpha for one sheet of the pair: the first sheet is 0.4 in A_50_100_B and 0 for the
        /// zero-valued member; the second is 0.4 in A_100_50_B and 0 in A_100_0_B; every other case
        /// returns 1.
        /// </summary>
        public static float GetCompareColorAlpha(this Colors eColor, bool first)
        {
            if (first)
            {
                if (eColor == Colors.A_50_100_B)
                {
                    return COLMAPE_COLOR_MIDDLE_APLHA;
                }
                else if (eColor == 0)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                if (eColor == Colors.A_100_50_B)
                {
                    return COLMAPE_COLOR_MIDDLE_APLHA;
                }
                else if (eColor == Colors.A_100_0_B)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
        }
    }

    public class MaxTimeStatistics
    {
        /// <summary>
        /// Seconds accumulated per mode key since the last SendAndClear.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, float> mode2time = new System.Collections.Generic.Dictionary<int, float>();


        public void Collect(ModeSettings mode, float deltaTime)
        {
            if (mode.colors.HasValue)
            {
                int modeInt = (int)mode.colors;
                Collect(modeInt, deltaTime);
            }
            else if (mode.single.HasValue)
            {
                // Single-sheet modes are shifted past MAX_COLORS so their keys stay apart from
                // color values 0 to MAX_COLORS, e.g. single value 0 becomes key 5.
                int modeInt = (int)mode.single + Helper.MAX_COLORS + 1;
                Collect(modeInt, deltaTime);
            }
        }

        void Collect(int modeInt, float deltaTime)
        {
            if (!mode2time.ContainsKey(modeInt))
            {
                mode2time[modeInt] = 0;
            }

            mode2time[modeInt] += deltaTime;
        }

        public void SendAndClear()
        {
            if (mode2time.Count > 0)
            {
                int bestMode = -1;
                float bestTime = -1;
                foreach (var mode in mode2time.Keys)
                {
                    float time = mode2time[mode];
                    // The strict comparison keeps the first-enumerated key on ties.
                    if (time > bestTime)
                    {
                        bestTime = time;
                        bestMode = mode;
                    }
                }

                Statistics.AddStat(StatActionType.SheetComparer_ShowMode,
                       new System.Collections.Generic.Dictionary<string, string>()
                       {
                           { "mode", bestMode.ToString() },
                           { "time", bestTime.ToString("F2") },
                       });

                // Clears only after reporting; with no collected time, nothing is sent.
                mode2time.Clear();
            }
        }
    }

}
