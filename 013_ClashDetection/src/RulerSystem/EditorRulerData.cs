/*
 * Holds serialized links from a Ruler to its line visualizer.
 */
using UnityEngine;

namespace RulerSystem
{
    public class EditorRulerData : MonoBehaviour
    {
        [SerializeField] public Ruler _ruler;
        [SerializeField] public RulerLineVisualizator _rulerVisualizator;
    }
}
