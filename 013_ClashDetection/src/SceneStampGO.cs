using UnityEngine;
using UnityEngine.UI;

public class SceneStampGO : SceneIssueBase
{
    [SerializeField] GameObject elementsOnlyContainer;
    [SerializeField] Image selectBg;
    [SerializeField] Image strokeBg;
    [SerializeField] Image statusBg;
    [SerializeField] Text abbreviation;

    Color lastSetColor = Color.black;

    MarkerPulseAnimation pulseAnimation;
    bool isSelected;
    bool isClash;

    protected override void Awake()
    {
        base.Awake();
        // elementsOnlyContainer is the part ToggleRenderer switches off, so it must be a child, or
        // this object's update would stop with it.
        if (gameObject == elementsOnlyContainer)
        {
            Debug.LogError("do not put topmost container as elementsOnlyContainer, as it will be disabled on in some cases, but we need update running");
        }
    }

    public override void SetColor(Color color)
    {
        lastSetColor = color;
        Refresh();
    }

    public override void SetIssue(MarkerComponent issue)
    {
        base.SetIssue(issue);
        // Clash status is worked out once when the issue is set and is not recomputed if the issue
        // data changes later.
        isClash = MarkersHelper.HasClashes(issue.data);
        
    }

    void Refresh()
    {
        var stampColor = StampsHelper.GetStampColor(base.issue.data);
        Refresh(lastSetColor, isSelected, stampColor);

        SetText(StampsHelper.GetABR(base.issue.data));
    }

    void Refresh(Color statusColor, bool isSelected, Color stampColor)
    {
        selectBg.color = isSelected ? ColorsDef.base_blue : ColorsDef.stampWhiteBG;
        statusBg.color = isSelected ? Color.white : statusColor;
        strokeBg.color = isSelected ? Color.white : stampColor;
        abbreviation.color = isSelected ? Color.white : stampColor;
    }

    void SetText(string abr)
    {
        abbreviation.text = abr;
    }

    public override bool IsClash()
    {
        return isClash;
    }
        
    #region selected and unselected

    void HandleSelectedWhenNotClash()
    {
        base.HandleSelected();
        isSelected = true;
        Refresh();

        // The pulse component is added lazily on the first non-clash selection and reused after
        // that; its base scale is one.
        if (pulseAnimation == null)
        {
            pulseAnimation = elementsOnlyContainer.AddComponent<MarkerPulseAnimation>();
            pulseAnimation.SetOriginalScale(Vector3.one);
        }

        pulseAnimation.StartScaleAnimation();
    }

    void HandleUnselectedWhenNotClash()
    {
        base.HandleUnselected();
        isSelected = false;
        Refresh();

        if (pulseAnimation != null)
        {
            pulseAnimation.StopScaleAnimation();
        }
    }

    void HandleSelectedWhenClash()
    {
        // Only raises the selection event; the clash label is then hidden because the clash goes
        // away while selected.
        base.HandleSelected();  //for event
        //when seleced, the clash the gone, must set self invisible
        gameObject.SetActive(false); 
    }

    void HandleUnselectedWhenClash()
    {
        // Only raises the event; making the object active again brings the clash label back once
        // selection ends.
        base.HandleUnselected();  //for event
        //when selected, the clash is gone, must set self visible again
        gameObject.SetActive(true);
    }

    /// <summary>
    /// The override calls base.HandleSelected and each branch calls it again, so the base handler
    /// runs twice per selection.
    /// </summary>
    protected override void HandleSelected()
    {
        base.HandleSelected();
        if (IsClash())
        {
            HandleSelectedWhenClash();
        }
        else
        {
            HandleSelectedWhenNotClash();
        }
    }

    protected override void HandleUnselected()
    {
        base.HandleUnselected();
        if (IsClash())
        {
            HandleUnselectedWhenClash();
        }
        else
        {
            HandleUnselectedWhenNotClash();
        }
    }

    #endregion

    public override void CheckRangeVisibility(bool isVR, bool isCave)
    {
        bool v1 = true;

        // The squared distance is computed at most once and shared by the VR or cave check and the
        // clash check.
        float? distSqr = null;

        if (isVR || isCave) { //for decide continious to scale or should visible
            if(distSqr == null)
                distSqr = (cameraTransform.position - cachedTransform.position).sqrMagnitude;
            // The squared distance is compared with 1, so under one metre in VR or cave the label
            // is hidden.
            if (distSqr < 1f)  //less than 1 meter
            {
                v1 = false;
            }
        }

        //draw nothing if behind the camera
        if (v1 && Vector3.Dot(cachedTransform.position - cameraTransform.position, cameraTransform.forward) <= 0f)
        {
            v1 = false;
        }

        //now, once the "clash" label is viewable, the475 cam is too close to the issue the clash disppeared, we don't want clash label disappear
        //so we hidden the clash if false
        if (v1 && isClash)
        {
            if (distSqr == null)
                distSqr = (cameraTransform.position - cachedTransform.position).sqrMagnitude;
            // Clash labels show only within the threshold distance and are hidden when farther
            // away.
            if (distSqr > ClashGameObject.ThresholdVisibilitySqr)  //more than x cm
            {
                v1 = false;
            }
        }

        // Only flag index 1 is written here; other flags may also affect the final visibility.
        isVisibleFlags.Set(1, v1);
    }

    protected override void ToggleRenderer(bool render)
    {
        elementsOnlyContainer.SetActive(render); //this is a big gameObject, it'd be more efficient to render the text
    }

    public override Color GetColor()
    {
        return lastSetColor;
    }
}
