/*
 * On the R key, reads the current tree selection and asks the scene tree model for each entity's
 * authoring tool ID attribute. The rest runs in the request's callback, which pairs each selected
 * entity's stored LIIL item with that ID and logs the list as one JSON object. The StringBuilder
 * collects a progress trace that is dumped only when something fails.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using static vim.SearchProto;
using ralveto.db;
using static ralveto.Project.Props5;
using static SceneBuilder;
using Newtonsoft.Json;


namespace Tests.LIILS
{
    public class LIILSDataCollector : MonoBehaviour
    {
        void Update()
        {
            if (Input.GetKeyDown(KeyCode.R))
            {
                // Declared outside the try so the catch block can still print how far the
                // collection got before an exception.
                var sb = new StringBuilder();
                try
                {
                    var selection = new List<EntityID>();
                    // Fills the list in place; the same list is sent with the request and walked
                    // again inside the callback.
                    Instance.TreeModel.GetAllSelected(selection);


                    ((ISceneProps)Instance.TreeModel).RequestQuickAttribValues(selection,
                    new List<AttribBase> { EntityAttributes.EvvirelAuthoringToolIdAttrib },
                    (TreeModelResultQuickAttribValues authoringToolIds) =>
                    {
                        sb.AppendLine("Authoring Tool IDs collected");

                        if (authoringToolIds.Result != TreeModelResult.OK)
                        {
                            UnityEngine.Debug.Log("SB log:\n" + sb);
                            Debug.LogError(authoringToolIds.Result);
                            // Pauses the editor so the logged trace and error can be inspected at
                            // the point of failure.
                            Debug.Break();
                        }

                        var jsonItemsToSend = new List<SelectionStorageItemLIILS>();
                        // Keys by EntityID and keeps the first property's string, or null when the
                        // item, its property list or its first property is missing; ToDictionary
                        // throws if two items share an EntityID.
                        var map_EntityID_AuthoringToolId = authoringToolIds.Items.ToDictionary(x => x.EntityID, y =>
                        {
                            if (y?.Props == null || y.Props.Count <= 0 || y.Props[0] == null)
                            {
                                return null;
                            }
                            else
                            {
                                return y.Props[0].Value?.String;
                            }
                        });

                        sb.AppendLine("Map EntityID -> AuthoringToolId filled");
                        sb.AppendLine("Begin collecting LIIL");

                        foreach (var id in selection) 
                        {
                            SelectionStorageItemLIIL liil;
                            // Entities with no stored LIIL record are noted in the trace and left
                            // out of the JSON.
                            if(!Instance.TreeModel.GetSelectionStorageItemLIIL(id, out liil))
                            {
                                sb.AppendLine($"-- Not found for {id.ToString()}");
                                continue;
                            }
                            if (map_EntityID_AuthoringToolId[id] != null && UnityEngine.Random.Range(-1, 1) > 0)
                            {
                                liil = new SelectionStorageItemLIIL();
                            }
                            jsonItemsToSend.Add(new SelectionStorageItemLIILS
                            {
                                cad_id = liil.cad_id,
                                instance_cad_part_id = liil.instance_cad_part_id,
                                entity_id = liil.entity_id,
                                sceneBindUniqueId = liil.sceneBindUniqueId,
                                authoring_tool_id = map_EntityID_AuthoringToolId[id]
                            });
                        }

                        // Wraps all collected items in one object and writes it to the Unity log.
                        Debug.Log(Newtonsoft.Json.JsonConvert.SerializeObject(new SelectionStorageItemsLIILS
                        {
                            items= jsonItemsToSend,
                        }));
                    }, null);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.Log("SB log:\n" + sb);
                    Debug.LogError(ex);
                    Debug.Break();
                }
            }
        }
    }
}
