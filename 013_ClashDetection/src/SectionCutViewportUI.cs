/*
 * Shows the section-cut viewport panel in one of several steps, or hides it. Awake fills two
 * instruction labels with styled text once. SetState then shows only the labels and controls for
 * the chosen mode, and sets a shared toolbar flag that is on whenever the panel is visible.
 */
using aux;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using ui5;
public class SectionCutViewportUI : MonoBehaviour
{
    public enum Mode
    {
        HIDDEN,
        VIEWPORT_INIT,
        VIEWPORT_POSITION,
        VIEWPORT_BOUNDS,
    }

    [SerializeField]
    private GameObject container;
    
    [SerializeField]
    private Text labelPositionCut;
    
    [SerializeField]
    private Text labelPositionPivots;
    
    [SerializeField]
    private Text labelPositionSheet;

    [SerializeField]
    private Text labelPositionBoundPlanes;

    [SerializeField] 
    public Button cancel;

    [SerializeField]
    public Button done;
    
    [SerializeField]
    public Button reset; 
    
    [SerializeField]
    public GameObject boundsTextsContainer;
    
    [SerializeField]
    public Text boundsUpperText;
    
    [SerializeField]
    public Text boundsLowerText;

    private void Awake()
    {
        // The two rich-text strings fill the {0} and {1} slots of the instruction template, so the
        // highlighted words get their size and colour tags.
        labelPositionPivots.text = string.Format(UserText.InstructionPositionPivots, "<size=15><color=#3083F1FF>", "</color></size>");
        labelPositionSheet.text = string.Format(UserText.InstructionPositionSheet, "<size=15><color=yellow>", "</color></size>");
    }

    /// <summary>
    /// Every call sets every element, so the result depends only on the mode passed in. For
    /// example, VIEWPORT_POSITION shows the pivot and sheet labels and hides reset, the cut label
    /// and the bounds texts.
    /// </summary>
    public void SetState(Mode mode)
    {
        container.SetActive(mode != Mode.HIDDEN);
        // The toolbar is told to stay hidden in every mode except HIDDEN, which clears the flag
        // again.
        Singleton<SuperTopToolbar>.Instance.forceHideOnPositionSheetIn3D = mode != Mode.HIDDEN;

        this.reset.gameObject.SetActive(mode == Mode.VIEWPORT_INIT);
        this.labelPositionCut.gameObject.SetActive(mode == Mode.VIEWPORT_INIT);
        this.labelPositionPivots.gameObject.SetActive(mode == Mode.VIEWPORT_POSITION);
        this.labelPositionSheet.gameObject.SetActive(mode == Mode.VIEWPORT_POSITION);
        this.labelPositionBoundPlanes.gameObject.SetActive(mode == Mode.VIEWPORT_BOUNDS);
        this.boundsTextsContainer.SetActive(mode == Mode.VIEWPORT_BOUNDS);
    }
}
