// New in the build: written from its callers (the viewer's SceneBuilder turns a marker that holds only plain selections into a visual operation with these).
namespace vim
{
	public partial class SearchProto
	{
		/// <summary>
		/// Values of the search messages' int fields, by their stored names.
		/// </summary>
		public static class Const
		{
			/// <summary>
			/// SelectionCondition.operaion: "and" joins the stored items to the selection (OperationEnum.Add).
			/// </summary>
			public static class selection_operations
			{
				public const int and = (int)SelectionCondition.OperationEnum.Add;
			}

			/// <summary>
			/// SmartSelectionCondition.mode.
			/// </summary>
			public static class selection_modes
			{
				public const int exclude = (int)SmartSelectionCondition.ModeEnum.Exclude;
			}

			/// <summary>
			/// VisualOperation.op: the viewer's SceneBuilder.VisualOperationEnum numbers (MakeUpSupport, after Ghost = 16).
			/// </summary>
			public static class visual_operations
			{
				public const int make_up_support = 17;
			}
		}
	}
}
