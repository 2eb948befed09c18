// New in the build: written from its callers (PointCloudDistance; the values ImportOptionsTab reads
// from the same registry setting, LinearUnits: 0 and 3 feet, 1 metres, 2 millimetres).
namespace BribeRo
{
    /// <summary>Display units of the viewer's settings (HKCU\Software\Daltalia\Beldelin, Register).</summary>
    public static class Unit
    {
        /// <summary>The stored LinearUnits value.</summary>
        public enum LinearUnitValue
        {
            FractionalInch = 0,
            Centimeter = 1,
            Millimeter = 2,
            Inch = 3,
        }
    }
}
