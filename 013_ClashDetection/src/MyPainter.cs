/*
 * Lets the user paint or erase with the left mouse button on an editable texture shown in an iGUI
 * image, with a source texture that is passed to the eraser alongside it. Each frame Update turns
 * the mouse position into texture pixel coordinates and draws a segment from the previous frame's
 * point to the current one through MyDrawing, then applies the texture. Init and
 * SetBlockContainers must be called before painting starts, and SetTextureForEdit both supplies
 * the textures and enables painting. Presses on an enabled blocking container or outside the image
 * start no stroke.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using iGUI;

public class MyPainter : MonoBehaviour
{
    [NonSerialized]
    iGUIImage guiImg;

    Vector2 dragStart;
    Vector2 dragEnd;
    Vector2 preDrag;

    Texture2D sourceTexture;
    Texture2D currentTexture;

    MyDrawing.Samples AntiAlias = MyDrawing.Samples.Samples4;

    float zoom = 1;

    bool paintingEnabled;

    Color color = Color.black;
    [SerializeField]
    float brushRad = 5;
    [SerializeField]
    float brushHardness = 5;
    [SerializeField]
    float erazerRad = 20;
    [SerializeField]
    float erazerHardness = 2;
    [NonSerialized]
    bool _erazerMode;

    public bool IsErazerMode
    {
        get { return _erazerMode; }
    }

    List<iGUIContainer> blockContainers;

    public void SetBlockContainers(List<iGUIContainer> blockContainers)
    {
        this.blockContainers = blockContainers;
    }

    public void SetBrush(float r, float hardness)
    {
        brushRad = r;
        brushHardness = hardness;
    }

    public void SetErazerBrush(float r, float hardness)
    {
        erazerRad = r;
        erazerHardness = hardness;
    }

    public void Init(iGUIImage guiImg)
    {
        this.guiImg = guiImg;
    }

    public void ToggleErazer(bool erazer)
    {
        this._erazerMode = erazer;
    }

    public void Enable()
    {
        this.paintingEnabled = true;
    }

    public void Disable()
    {
        this.paintingEnabled = false;
    }

    public void SetColor(Color color)
    {
        this.color = color;
    }

    public event Action OnDraw;

    public void SetTextureForEdit(Texture2D sourceTexture, Texture2D currentTexture)
    {
        // Reset the drag points
        dragEnd = Vector2.zero;
        preDrag = Vector2.zero;

        this.sourceTexture = sourceTexture;
        this.currentTexture = currentTexture;

        Enable();
    }

    void Update()
    {
        if (!paintingEnabled || sourceTexture == null || currentTexture == null)
        {
            return;
        }

        Vector2 mouse = Input.mousePosition;
        // Input.mousePosition has its origin at the bottom left; flipping y gives top-left
        // coordinates, matching the iGUI absolute rect.
        mouse.y = Screen.height - mouse.y;

        Rect r = guiImg.getAbsoluteRect();

        // Left Mouse Button pressed
        if (Input.GetMouseButtonDown(0))
        {
            if (!blockContainers.Exists((c) => c.enabled && c.getAbsoluteRect().Contains(mouse)) && r.Contains(mouse))
            {
                // Make the point relative to the image, then flip y again so rows count from the
                // bottom as Texture2D pixels do; e.g. a rect at (100, 50) with height 100 and
                // mouse at (150, 70) gives (50, 20), then (50, 80).
                dragStart = mouse - new Vector2(r.x, r.y);
                dragStart.y = r.height - dragStart.y;

                // Dividing by zoom maps screen pixels to texture pixels; with zoom 1 the values
                // are only rounded.
                dragStart.x = Mathf.Round(dragStart.x / zoom);
                dragStart.y = Mathf.Round(dragStart.y / zoom);

                dragEnd = mouse - new Vector2(r.x, r.y);
                // Unlike dragStart, the end point is clamped to the image, so a stroke dragged
                // past the edge stops at the border.
                dragEnd.x = Mathf.Clamp(dragEnd.x, 0, r.width);
                dragEnd.y = r.height - Mathf.Clamp(dragEnd.y, 0, r.height);

                dragEnd.x = Mathf.Round(dragEnd.x / zoom);
                dragEnd.y = Mathf.Round(dragEnd.y / zoom);

                if (_erazerMode)
                {
                    // Offsetting the end by 0.1 pixel gives a segment of nonzero length, so a
                    // single click leaves a dot.
                    Eraze(dragEnd, dragEnd + new Vector2(0.1f, 0));
                }
                else
                {
                    Brush(dragEnd, dragEnd + new Vector2(0.1f, 0));
                }
            }
            else
            {
                // A zero dragStart means no active stroke, which the held branch below checks.
                dragStart = Vector3.zero;
            }
        }

        // Left Mouse Button held
        if (Input.GetMouseButton(0))
        {
            // Ends the frame when the press began outside the image or on a blocking container.
            if (dragStart == Vector2.zero)
            {
                return;
            }

            dragEnd = mouse - new Vector2(r.x, r.y);
            dragEnd.x = Mathf.Clamp(dragEnd.x, 0, r.width);
            dragEnd.y = r.height - Mathf.Clamp(dragEnd.y, 0, r.height);

            dragEnd.x = Mathf.Round(dragEnd.x / zoom);
            dragEnd.y = Mathf.Round(dragEnd.y / zoom);

            if (_erazerMode)
            {
                // On the press frame preDrag is still zero from the last release, so this draws a
                // dot at dragEnd.
                Eraze(dragEnd, preDrag);
            }
            else
            {
                Brush(dragEnd, preDrag);
            }
        }

        // Left Mouse Button released
        if (Input.GetMouseButtonUp(0) && dragStart != Vector2.zero)
        {
            dragStart = Vector2.zero;
            // Clearing dragEnd makes preDrag zero below, so the next stroke does not join this
            // one.
            dragEnd = Vector2.zero;
        }

        // The next frame's segment starts here, so fast mouse moves still draw continuous lines.
        preDrag = dragEnd;
    }

    void Eraze(Vector2 p1, Vector2 p2)
    {
        MyDrawing.NumSamples = AntiAlias;
        // A zero second point means there is no previous point, so the segment collapses to one
        // spot.
        if (p2 == Vector2.zero)
        {
            p2 = p1;
        }
        MyDrawing.Eraze(p1, p2, erazerRad, erazerHardness, currentTexture, sourceTexture);
        currentTexture.Apply();
    }

    void Brush(Vector2 p1, Vector2 p2)
    {
        MyDrawing.NumSamples = AntiAlias;
        if (p2 == Vector2.zero)
        {
            p2 = p1;
        }
        MyDrawing.PaintLine(p1, p2, brushRad, color, brushHardness, currentTexture);
        currentTexture.Apply();
        // OnDraw fires only for a segment with length, so holding the mouse still does not raise
        // it.
        if (p1 != p2)
        {
            this.OnDraw?.Invoke();
        }
    }
}
