/*
 * Chooses, once in Awake, between a desktop and a tablet sprite and icon size for one Image, based
 * on the global tablet flag. The chosen size is written into the RectTransform sizeDelta only on
 * the axes whose flags are set, so an unflagged axis keeps its layout value, and a later change of
 * the flag is not applied.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui6;
using ui5;

public class PlatformDependetImage : MonoBehaviour {

    [SerializeField]
    private bool changeHeight = true;
    [SerializeField]
    private bool changeWidth = true;

    [SerializeField]
    private float desktopSize = 16f;
    [SerializeField]
    private float tabletSize = 24;

    [SerializeField]
    private Image target;
    [Header("Desktop")]
    [SerializeField]
    private Sprite desktopSprite;
    [Header("Tablet")]
    [SerializeField]
    private Sprite tabletSprite;

    private void Awake() {
        if (GlobalObservers.Is_Tablet.Value) {
            target.sprite = tabletSprite;
            var size = target.rectTransform.sizeDelta;
            if (changeWidth) {
                size.x = tabletSize;
            }
            if (changeHeight) {
                size.y = tabletSize;
            }
            target.rectTransform.sizeDelta = size;
        } else {
            target.sprite = desktopSprite;
            var size = target.rectTransform.sizeDelta;
            if (changeWidth) {
                size.x = desktopSize;
            }
            if (changeHeight) {
                size.y = desktopSize;
            }
            target.rectTransform.sizeDelta = size;
        }
    }

}
