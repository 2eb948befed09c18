/// <summary>
/// Holds the shared clash view settings as evented properties with static shortcuts: which of the
/// two clash elements is opaque, whether the section box cuts the view, and how clashes are
/// isolated.
/// </summary>
public class ClashSettings
{
	public static ClashSettings Instance => aux.LSingleton<ClashSettings>.Instance;
	/// <summary>
	/// Member order matters: ClashOperation cycles opacity by (value + 1) % 4 in this order.
	/// </summary>
	public enum Opacity
	{
		A_TRANSPARENT_B_OPAQUE,
		A_OPAQUE_B_TRANSPARENT,
		A_OPAQUE_B_OPAQUE,
		A_TRANSPARENT_B_TRANSPARENT,
	}
	
	public readonly EventedProperty<Opacity> redClashOpaqueProp = new EventedProperty<Opacity>(Opacity.A_TRANSPARENT_B_OPAQUE);
	
	/// <summary>
	/// True for the two states whose names start with A_OPAQUE; IsClashBOpaque below checks B the
	/// same way.
	/// </summary>
	public static bool IsClashAOpaque
	{
		get
		{
			var value = aux.LSingleton<ClashSettings>.Instance.redClashOpaqueProp.Value;
			return value == Opacity.A_OPAQUE_B_OPAQUE || value == Opacity.A_OPAQUE_B_TRANSPARENT;
		}
	}
	
	public static bool IsClashBOpaque
	{
		get
		{
			var value = aux.LSingleton<ClashSettings>.Instance.redClashOpaqueProp.Value;
			return value == Opacity.A_OPAQUE_B_OPAQUE || value == Opacity.A_TRANSPARENT_B_OPAQUE;
		}
	}
	
	public enum Visual
	{
		AS_IS,
		ISOLATE,
		ISOLATE_IN_TRASPARENCY,
	}

	public readonly EventedProperty<bool> useSectionProp = new EventedProperty<bool>(true);
	
	public static bool CutSectionBox
	{
		get { return aux.LSingleton<ClashSettings>.Instance.useSectionProp.Value; }
	}
	
	public readonly EventedProperty<Visual> visualProp = new EventedProperty<Visual>(Visual.ISOLATE_IN_TRASPARENCY);
	
	public static Visual Isolation
	{
		get { return aux.LSingleton<ClashSettings>.Instance.visualProp.Value; }
	}
}
