/*
 * Inspector-created asset that describes one supported attachment file extension: its mime type,
 * small and large textures, and color.
 */
using UnityEngine;
using vim;
using Color = UnityEngine.Color;

[CreateAssetMenu(fileName = "Data", menuName = "Scriptable Objects/SupportedFileExtensionData")]
public class SupportedFileExtensionData : ScriptableObject
{
    [SerializeField] public string ext;
    [SerializeField] public vim.Marker.BaseAttachmentComment.MimeEnum mimeType;
    [SerializeField] public Texture2D textureSmall;
    [SerializeField] public Texture2D textureBig;
    /// <summary>
    /// Defaults to white unless the asset sets it.
    /// </summary>
    [SerializeField] public Color color = Color.white;
}
