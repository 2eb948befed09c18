/*
 * The same right panel, with a static Instance shortcut to its Singleton instance.
 */
using aux;
using ui;

public class StampModeRightPanel3D : StampModeRightPanel
{
public static StampModeRightPanel3D Instance => Singleton<StampModeRightPanel3D>.Instance;
}
