/*
 * Provides static highlight colors and small helpers for progress reporting and tree-model
 * cancellation.
 */
using aux;
using amazon.lib;
using ralveto;
using UnityEngine;


public sealed partial class SceneBuilder
{
    public static Color32 Color_None = new Color32(
        0,0,0,0
        ); 
    public static Color32 Color_Select = new Color32(
        24,31,255,1
        );
    public static Color32 Color_Red = new Color32(
        255,31,21,1
        );
    public static Color32 Color_Green = new Color32(
        24,255,21,1
        );

    /// <summary>
    /// Sums are made in normalized floats and clamped back to bytes: Select plus Red gives
    /// (255,62,255,2), and Select plus Green gives (48,255,255,2).
    /// </summary>
    public static Color32 Color_Select_Red = (Color)Color_Select+(Color)Color_Red;
    public static Color32 Color_Select_Green = (Color)Color_Select+(Color)Color_Green;
}


public sealed partial class SceneBuilder
{
    /// <summary>
    /// Returns false when there is no progress object. Otherwise it reports pr and returns true on
    /// a cancel request, setting resInfo to CanceledByUser; resInfo is left unchanged when nothing
    /// is cancelled.
    /// </summary>
    private static bool progressSetAndCheckCancel(float pr, ProgressAsyncInterface progress, ref ResultInfo resInfo)
    {
        if(progress==null){
            return false;
        }

        progress.set(pr);

        if(progress.isCancelRequest())
        {
            resInfo=new ResultInfo(Result.CanceledByUser);
            return true;
        }

        return false;
    }

    /// <summary>
    /// TreeModel must implement ISceneProps for this cast to succeed; the request is passed a null
    /// argument.
    /// </summary>
    private void requestTreeModelCancel()
    {
        ((ISceneProps)TreeModel).RequestCancel(null);
    }
}
