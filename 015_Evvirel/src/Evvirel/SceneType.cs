/*
 * Scene kinds with implicit values, so REVIT is 0 and each next member adds one.
 */
using DorviLin;
using Evvirel.LIILS;

namespace Evvirel
{
    public enum SceneType
    {
        REVIT,
        DWF,
        AUTOCAD,
        IFC,
        NWC,
        DGN,
        STEP,
        RHINO,
        Inventor,
        AVEVA,
        MDL_DGN,
        Unknown,
        BIMW360,
    }
}
