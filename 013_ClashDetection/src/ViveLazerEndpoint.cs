/*
 * Holds the reticle canvas, image and transform that the laser moves and tints.
 */
using UnityEngine;
using UnityEngine.UI;

public class ViveLazerEndpoint : MonoBehaviour
{
    public Canvas canvas;
    public Image reticle;
    public Transform reticleTransform;
}
