/*
 * Subclass of the right panel that adds nothing and gives the 2D variant its own component type.
 */
using aux;
using ui;

public class StampModeRightPanel2D : StampModeRightPanel
{
}
