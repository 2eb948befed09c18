/*
 * Asset pairing a markup color type with a localization key, created from Unity's asset menu.
 */
using markup;
using UnityEngine;

[CreateAssetMenu(fileName = "Data", menuName = "Scriptable Objects/markupColorLocalizationKey")]
public class MarkupColorLocalizationKeyData : ScriptableObject
{
    [SerializeField] public ColorTypeEnum color;
    [SerializeField] public string localizationKey;
}
