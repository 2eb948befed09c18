/*
 * Holds the node sprites set in the Inspector for the objects tree and picks one by hierarchy node
 * type. Model nodes get a file icon chosen through SceneProps: top file, child file, or the
 * unloaded link icon when the caller allows it and the head is not loaded. Unknown types and types
 * not listed in the switch fall back to the default sprite, the latter also logging an error.
 */
using UnityEngine;
using ralveto.db;
using static ralveto.Project.Props5;

public class ObjectsTree_SerializedDataHolder : MonoBehaviour
{
    [SerializeField] public Sprite topFileSprite;
    [SerializeField] public Sprite childFileSprite;
    [SerializeField] public Sprite layerSprite;
    [SerializeField] public Sprite collectionSprite;
    [SerializeField] public Sprite groupObjectSprite;
    [SerializeField] public Sprite compositeObjectSprite;
    [SerializeField] public Sprite insertGroupSprite;
    [SerializeField] public Sprite geometrySprite;
    [SerializeField] public Sprite defaultSprite;
    [SerializeField] public Sprite unloadedLinkSprite;

    public Sprite GetSprite(HierarchyNodeType nodeType, EntityID entityId, bool allowUnloadedLinkIcon)
    {
        switch (nodeType)
        {
            case HierarchyNodeType.Unknown: return defaultSprite;
            case HierarchyNodeType.Model: return GetHeadsLevelsSprite(entityId, allowUnloadedLinkIcon);
            case HierarchyNodeType.Layer: return layerSprite;
            case HierarchyNodeType.Collection: return collectionSprite;
            case HierarchyNodeType.Insert: return insertGroupSprite;
            case HierarchyNodeType.Group: return groupObjectSprite;
            case HierarchyNodeType.Composite: return compositeObjectSprite;
            case HierarchyNodeType.Geometry: return geometrySprite;
            default:
                Debug.LogError($"Exception: nknown node type: {nodeType}");
                return defaultSprite;
        }
    }

    private Sprite GetHeadsLevelsSprite(EntityID entityId, bool allowUnloadedLinkIcon)
    {
        var sceneProps = SceneProps.Instance;
        if (sceneProps != null)
        {
            // The unloaded link icon needs all three conditions: the caller allows it, the entity
            // is a head, and that head is not loaded; any other model falls through to the top or
            // child check.
            if (allowUnloadedLinkIcon && sceneProps.IsHead(entityId) && !sceneProps.IsHeadLoaded(entityId))
            {
                return unloadedLinkSprite;
            }

            return sceneProps.IsTopHead(entityId) ? topFileSprite : childFileSprite;
        }
        else
        {
            // With no SceneProps instance the load state cannot be checked, so the unloaded link
            // icon is returned even when allowUnloadedLinkIcon is false.
            return unloadedLinkSprite;
        }
    }
}
