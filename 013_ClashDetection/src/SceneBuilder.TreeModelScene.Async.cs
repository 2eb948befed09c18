/*
 * Maps BCF components to scene entities and reads one attribute value for each entity in a list,
 * going through the tree model's connections. BcfEntitiesByComponetsAsync first gathers components
 * from every connection. It then asks each connection again, once per component, for the entities
 * that component matches. IfcGuidAsync and StructClassIfcAsync only configure AttribValuesAsync,
 * which fetches one attribute through GetQuickAttribValuesAsync and turns the items into an
 * entity-to-string dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using ralveto.db;
using static ralveto.Project.Props5;
using System.Collections.Concurrent;		//	ConcurrentDictionary

#pragma warning disable 219	//	variable assigned but never used
#pragma warning disable 162	//	Unreachable code detected

partial class SceneBuilder {
	partial class TreeModelScene {
		public
		Task<TreeModelResult> RequestCancel_async(
			Action<double> updateProgress,
			Action onComplete
		) {
			// Cancellation is requested synchronously, and the returned task is already completed
			// with OK whatever RequestCancel did.
			RequestCancel(null);
			return Task.FromResult(TreeModelResult.OK);
		}
		//
		public async
		Task<Dictionary<EntityID, Bcf_Components>> BcfEntitiesByComponetsAsync(
		) {
			// Because keys are compared case-insensitively, component ids that differ only in
			// letter case collapse into one entry.
			var componetsMap = new ConcurrentDictionary<string, bcf.Component>(
				StringComparer.OrdinalIgnoreCase
			);
			await ForEachConnectionAsync(
				(obj)=>(obj as DBConnection)?.FillBCFComponetsBySelection(componetsMap));

			var dc = new Dictionary<EntityID, Bcf_Components>();

			foreach (var item in componetsMap) {
				// Components with a null or empty IFC id are logged and left out of the result.
				if (item.Value?.IfcGuid is not null and not "") {
					var list_entities = new List<EntityID>();
					var componets = new bcf.Component[]{item.Value};
					// Every connection is queried for this single component, and the call waits
					// for all of them. The lock guards the shared list in case the callback runs
					// on several threads at once.
					ForEachConnectionWait(
						(obj)=> {
							var entities = (obj as DBConnection)?.EntitiesByBCFComponets(componets);
							if (entities is not null) {
								lock (list_entities) {
									list_entities.AddRange(entities);
								}
							}
						}
					);

					if (list_entities.Count > 0) {
						// Only the first matching entity becomes the key. A second component
						// resolving to the same first entity is added to that entity's components.
						if (dc.TryGetValue(list_entities[0], out var components))
							components.Items.Add(item.Value);
						else
							dc.Add(list_entities[0], Bcf_Components.New(item.Value));
					}
				}
				else {
					Log.Write($"{item.Key}: undefiend IFC");
				}
			}

			return dc;
		}


		async Task<(ResultInfo, Dictionary<EntityID,string>)>
		AttribValuesAsync(
			List<EntityID>				entityIds,
			AttribBase					attrib,
			bool						cached,
			AttribBase.FlagsEnum		flags,
			bool						Internal,
			string						component,
			Func<
				TreeModelResultQuickAttribValues.Item,
				string
			>							elementSelector
		) {
			var result = await GetQuickAttribValuesAsync(
				entityIds,
				new List<AttribBase> {attrib},
				cached,
				flags,
				default,
				default,
				Internal
			);


			// Any result other than OK is logged and converted, and the dictionary half of the
			// returned tuple is null.
			if (result.Result != TreeModelResult.OK) {
				Log.Write($"{component}: error '{result.Result}' on getting {attrib.name} stage");
				return (TreeModelResult2ResultInfo(result.Result), default);
			}

			try {
				// ToDictionary throws on a duplicate EntityID or on an exception from
				// elementSelector. Either case lands in the catch, which returns an Error result
				// with a null dictionary.
				var dc = result.Items.ToDictionary(
					item => item.EntityID,
					elementSelector
				);
				return (ResultInfo.Ok, dc);
			}
			catch (Exception e) {
				Log.Write($"{component}: unexpcted error on preparing {attrib.name} data: {e.Message}");
				return (new ResultInfo(amazon.lib.Result.Error, null, null), default);
			}
		}


		public Task<(
			ResultInfo,
			Dictionary<EntityID,string>
		)> IfcGuidAsync(
			List<EntityID>				entityIds
		) {
			// Only one attribute is requested, so Props[0] in the selector is that attribute's
			// value. Without FastLoad the values are loaded and prepared for view; with FastLoad
			// loading is skipped.
			return AttribValuesAsync(
				entityIds,
				EntityAttributes.EvvirelIfcGuidAttrib,
				cached:			true,
				flags:			!THIS.project.FastLoad
					? AttribBase.FlagsEnum.LoadPrepareForView
					: AttribBase.FlagsEnum.Skip,
				Internal:		true,
				component:		nameof(IfcGuidAsync),
				elementSelector: (item) => {
					return item.Props[0].Value.ToString();
				}
			);
		}

		public Task<(
			ResultInfo,
			Dictionary<EntityID,string>
		)> StructClassIfcAsync(
			List<EntityID>				entityIds
		) {
			// Unlike IfcGuidAsync, the flags here are always Skip, whatever FastLoad is set to.
			return AttribValuesAsync(
				entityIds,
				vim.BimAttributes.Revit.classificationStructureByMember.Standard.THIS,
				cached:			true,
				flags:			AttribBase.FlagsEnum.Skip,
				Internal:		true,
				component:		nameof(StructClassIfcAsync),
				elementSelector: (item) => {
					return item.Props[0].Value.ToString();
				}
			);
		}
	}
}
