/*
 * Enumerates the scene's top-level entities and the entities that are selected themselves or have
 * a selection below them. It also collects the object state array of each CAD factory.
 */
using System.Collections.Generic;
using static ralveto.Project.Props5;

#pragma warning disable 219	//	variable assigned but never used
#pragma warning disable 162	//	Unreachable code detected

partial class SceneBuilder {
	partial class TreeModelScene {
		public IEnumerable<EntityID>
		Children {
			get {
				// Each item yields one id, built from its factory id with fixed second and third
				// components.
				foreach (var item in items) {
					yield return new EntityID(
						item.EntitiesFactoryId,
						1/*entity*/,
						0/*CADFile*/
					);
				}
			}
		}

		public IEnumerable<EntityID>
		EntitiesIsSelectedOrIsAnyChildsSelectedEnum()
			=> EntitiesIsSelectedOrIsAnyChildsSelectedEnum(default);

		public IEnumerable<EntityID>
		EntitiesIsSelectedOrIsAnyChildsSelectedEnum(EntityID entityID) {
			// Because this method is an iterator, Wait() runs only when enumeration starts, not
			// when the method is called.
			Wait();

			if (entityID.IsEmpty) {
				foreach (var childrenID in Children) {
					if (
						GetIsSelected(childrenID) ||
						GetIsAnyChildsSelected(childrenID)
					) {
						yield return childrenID;
					}
				}

				yield break;
			}
			else if (entitiesFactories[entityID.FactoryId] is {} factory) {
				// A non-empty id is resolved through its factory; an id whose factory slot is null
				// yields nothing.
				foreach (var childrenID in factory.EntityChildrenIsSelectedOrIsAnyChildsSelected(
					entityID
				)) {
					yield return childrenID;
				}
			}
		}


		//	Support Flash
		public
		IEnumerable<KeyValuePair<int,ArrayStates>>
		GetStatesModels()
				{
			//	FACTORIES: 
			foreach (var factory in entitiesFactories) {
				// Only CAD factories that have optimized data contribute. Each is paired with its
				// id and with its states intersected with the delayed-hide selection.
				if (factory is EntitiesFactoryCad EntitiesFactoryCad) {
					var optimized = EntitiesFactoryCad.GetOptimized();
					if (optimized is not null) {
						yield return new (
							EntitiesFactoryCad.EntitiesFactoryId,
							optimized.objStates.GetArrayIntersectDelayableSelection(
								optimized.delayHide_SelectedElements
							)
						);
					}
				}
			}
		}
	}
}
