/*
 * A Unity asset, created from the editor's Create menu, that binds one marker priority to its
 * localization key, colors and texture for display.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Data", menuName = "Scriptable Objects/IssuePriorityData")]
public class IssuePriorityData : ScriptableObject
{
    [SerializeField]
    public vim.Marker.PriorityEnum priority;

    [SerializeField]
    public string localizationKey;

    [SerializeField]
    public Color color;

    [SerializeField]
    public Texture2D texture;

    [SerializeField]
    public Color backgroundColor = Color.white;

    [SerializeField]
    public Color textureColor = Color.white;
}
