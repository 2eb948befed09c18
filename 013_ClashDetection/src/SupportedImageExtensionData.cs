/*
 * Inspector-created asset pairing one supported image extension with its attachment mime type.
 */
using UnityEngine;
using vim;

[CreateAssetMenu(fileName = "Data", menuName = "Scriptable Objects/SupportedImageExtensionData")]
public class SupportedImageExtensionData : ScriptableObject
{
    [SerializeField] public string ext;
    [SerializeField] public vim.Marker.BaseAttachmentComment.MimeEnum mimeType;
}
