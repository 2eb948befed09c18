// New in the build: written from its caller (the viewer's tree model selects a clash marker's objects with them,
// SceneBuilder.SetIsSelectedClashAsync).
using System.Collections.Generic;

namespace ralveto
{
	public partial class Project
	{
		public partial class Props5
		{
			public partial class Search
			{
				/// <summary>
				/// The objects of a clash list as a selection: CadsItems are the objects found from the clash items,
				/// LinksItems the linked models' nodes that hold them. Compile puts the objects into the selection
				/// (IsNot: takes them out of it). Tolerance is the clash test's, kept with the condition.
				/// </summary>
				public class ClashCondition : SelectionCondition
				{
					public bool IsNot { get; set; }
					public float Tolerance { get; set; }
					public List<EntityID> CadsItems { get; } = new List<EntityID>();
					public List<EntityID> LinksItems { get; } = new List<EntityID>();

					public ClashCondition() : base(OperationEnum.Add, new List<EntityID>()) { }

					public void Compile()
					{
						Compile(IsNot, CadsItems);
					}

					internal void Compile(bool isNot, params List<EntityID>[] lists)
					{
						Operation = isNot ? OperationEnum.Remove : OperationEnum.Add;
						foreach (var list in lists)
							foreach (var e in list)
								Add(e);
					}
				}

				/// <summary>
				/// The objects of both sides of a clash list (CadsItems1 the A objects, CadsItems2 the B objects) as
				/// one selection, as ClashCondition; the distances are the test's, kept with the condition.
				/// </summary>
				public class RClashCondition : ClashCondition
				{
					public float MinDistance { get; set; }
					public float MaxDistance { get; set; }
					public List<EntityID> CadsItems1 { get; } = new List<EntityID>();
					public List<EntityID> CadsItems2 { get; } = new List<EntityID>();
					public List<EntityID> LinksItems1 { get; } = new List<EntityID>();
					public List<EntityID> LinksItems2 { get; } = new List<EntityID>();

					public new void Compile()
					{
						Compile(IsNot, CadsItems1, CadsItems2);
					}
				}
			}
		}
	}
}
