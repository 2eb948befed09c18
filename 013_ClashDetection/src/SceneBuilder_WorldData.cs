using ralveto;                      // vectors/matrices etc.
using aux;                      //MonoBehaviourLocalized
using System.Collections.Generic;       //List
using amazon.lib;
#pragma warning disable 0414

public sealed partial class SceneBuilder
{
    /// <summary>
    /// Compared each frame with the per-frame copy; any difference forces the streaming pass to run
    /// again.
    /// </summary>
    private static int loadUnloadCounter = 0;


    private static Dictionary<object,SceneBuilder.SceneTransformInfo> nodes_world_transform = new Dictionary<object, SceneBuilder.SceneTransformInfo>();

    public static EventedProperty<bool> IsPlaneCutPresentProp = new EventedProperty<bool>();
    public static EventedProperty<bool> IsBoxCutPresentProp = new EventedProperty<bool>();
}
