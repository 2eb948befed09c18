/*
 * ScriptableObject asset, created from the asset menu, that stores a serialized list of
 * MonoBehaviour references.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "PrepareDynamicUI", menuName = "Scriptable Objects/PrepareDynamicUI")]
public class PrepareDynamicUI : ScriptableObject {
    [SerializeField] public List<MonoBehaviour> Items;
}
