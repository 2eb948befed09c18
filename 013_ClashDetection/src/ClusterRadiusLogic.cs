/*
 * Holds the cluster radius, which is restored from PlayerPrefs and clamped to 1..100 when
 * constructed. A slider can change it, but the new value is saved and OnRadiusChanged raised only
 * when a drag ends.
 */
using iGUI;
using System;
using ui;
using UnityEngine;

public class ClusterRadiusLogic {

    public float currentRadius { get; private set; }

    private float radiusDefault = 35;
    private float radiusMin = 1;
    private float radiusMax = 100;

    private string savedClusterRadiusKey = "clusterRadiusKey"; 

    private FloatHorizontalSliderExtented clusterRadiusSlider;

    public event Action OnRadiusChanged;

    public ClusterRadiusLogic()
    {
        var savedRadius = PlayerPrefs.GetFloat(savedClusterRadiusKey, radiusDefault);
        currentRadius = Mathf.Clamp(savedRadius, radiusMin, radiusMax);
    }

    /// <summary>
    /// Must be called before any drag ends, because the drag handler reads the slider stored here.
    /// The slider gets the same bounds as the clamp.
    /// </summary>
    public void SetSlider(FloatHorizontalSliderExtented clusterRadiusSlider, iGUIActionSliderValueChanged2 sliderStrokeUpdater) {
        this.clusterRadiusSlider = clusterRadiusSlider;

        clusterRadiusSlider.dragEndCallback += HandleSliderDragEnd;

        clusterRadiusSlider.min = radiusMin;
        clusterRadiusSlider.max = radiusMax;
        clusterRadiusSlider.value = currentRadius;
        sliderStrokeUpdater.UpdateUI(clusterRadiusSlider);
    }

    void HandleSliderDragEnd(iGUIElement caller) {
        currentRadius = clusterRadiusSlider.value;

        PlayerPrefs.SetFloat(savedClusterRadiusKey, currentRadius);

        if (OnRadiusChanged != null)
            OnRadiusChanged();
    }

}
