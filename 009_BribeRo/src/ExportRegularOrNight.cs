/*
 * Runs a regular or scheduled night export as a state machine. Exec starts at RestoreLogin and
 * loops, logging each stage, handling one state per pass and usually awaiting one dialog or
 * service call, until a stage returns a ResultExport. Login leads to choosing or creating a
 * project, then region and lock checks, then an update that opens the latest main revision. A
 * scene is then picked and merged, and OpenOptions sends the flow either to export options and the
 * export itself or to the night-export dialog. Fields such as project, projectReference,
 * dbProjectLinkRec, cadScene, moveImportToViewerArgs and lockDBProgress are set by earlier stages
 * and read by later ones, so the order of stages matters.
 */
using amazon.lib;
using LocResources;
using DorviLin;
using static DorviLin.RPC;
using SQLite;
using ssg = BribeRo;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using ralveto;
using ralveto.db;
using vim;
using vim.Rpc;
using ProgressAsync = DorviLin.RPC.ProgressAsync;

namespace BribeRo
{
	public partial class AppShareGUIMaster
	{
		internal partial class ExportRegularOrNight : ExportBase
		{
			/// <summary>
			/// Result returned by Exec. The wrapped ResultExt decides success, and viewer_peer_id
			/// carries the peer id of a viewer started by the PostExport stage.
			/// </summary>
			internal struct ResultExport
			{
				public App.ResultExt resExt;
				/// <summary>
				/// Set to -1 by the constructor, to a peer id or -1 by the object initializers
				/// below, and left at 0 by the parameterless form.
				/// </summary>
				public Int32 viewer_peer_id;

				public Boolean IsOk { get { return resExt.IsOk; } }

				public ResultExport(App.ResultExt resExt)
				{
					this.resExt = resExt;
					// Paths that build their result through this constructor report -1, meaning no
					// viewer peer.
					this.viewer_peer_id = -1;
				}
			}

			/// <summary>
			/// Drives the whole export dialog flow. A non-null arg_projectReference skips the
			/// stored link and the new-or-existing choice. Any failed or cancelled step returns at
			/// once with its ResultExt.
			/// </summary>
			internal async Task<ResultExport> Exec(ExportType exportType, ProjectReference arg_projectReference)
			{
				// Kept in a field so that ReadProjectLink, which may be reached again after a
				// renew, can still see the caller's project.
				this.arg_projectReference = arg_projectReference;
				// Night exports always use the night title. Otherwise an import-plugin host gets
				// the import title and any other host gets the export title.
				string title = exportType == ExportType.Night ? Resources.NightExport : HostApp.IsImportPlugin(_hostAppId) ? Resources.ImportToEvvirel : Resources.ExportToEvvirel;

				// If setup fails, Exec returns its result before any stage runs.
				App.ResultExt tmpRes = InitializeServiceGUI(exportType, title);
				if(!tmpRes.IsOk)
				{
					return new ResultExport(tmpRes);
				}

				state = State.RestoreLogin;
				// Each pass handles one state. A stage either assigns the next state and breaks
				// out of the switch, or returns a result that ends Exec.
				while(state != State.End)
				{
					SLog.Write($"Exec{exportType}.Stage: {state}");
					switch(state)
					{
					case State.RestoreLogin:
						{
							// Passing cancelSource.Cancel lets the wait view cancel the shared
							// token that every later awaited dialog receives.
							App.THIS.markersWindow.show_wait(cancelSource.Cancel, MarkersWindow.WaitMessageId.RestoreLogin, true);

							ResultRestoreLogin res = await RestoreLogin(cancelSource.Token);
							if(!res.resExt.IsOk)
							{
								return new ResultExport(res.resExt);
							}

							// A full login continues to the project, a temporary login only opens
							// the viewer, and anything else asks for credentials.
							if(UserInfo.IsLogin)
							{
								state = State.ReadProjectLink;
							}
							else if(UserInfo.IsLoginTemporaty)
							{
								// The viewer is opened with an empty project reference, and the
								// export ends as a user cancel.
								await THIS.launchViewerAsync(cancelSource.Token, new ProjectReference(string.Empty), null);
								return new ResultExport(App.ResultExt.UserCancel);
							}
							else
							{
								state = State.Login;
							}
						}
						break;
					case State.Login:
						{
							var res = await App.THIS.markersWindow.show_loginAsync(cancelSource.Token);
							if(res.resExt.IsOk)
							{
								state = State.ReadProjectLink;
							}
							else
							{
								// An explicit Cancel from the login dialog opens the viewer the
								// same way as a temporary login. Any other failure is returned
								// unchanged.
								if(res.resExt.resInfo.res == amazon.lib.Result.Cancel)
								{
									await THIS.launchViewerAsync(cancelSource.Token, new ProjectReference(string.Empty), null);
									return new ResultExport(App.ResultExt.UserCancel);
								}
								else
								{
									return new ResultExport(res.resExt);
								}
							}
						}
						break;
					case State.ReadProjectLink:
						{
							App.THIS.markersWindow.updateSignControl();

							// A project named by the caller goes straight to the region check and
							// leaves dbProjectLinkRec for UpdateProject to fill.
							if(this.arg_projectReference != null)
							{
								projectReference = this.arg_projectReference;
								state = State.CheckRegion;
							}
							else
							{
								// With no caller project, the link stored for this model decides:
								// without one, the user must choose a project.
								ralveto.db.ProjectLink link = getProjectLink();
								if(link == null)
								{
									state = State.SelectProjectNewOrExist;
								}
								else
								{
									// The stored bucket and folder rebuild the reference. The link
									// record is kept because SelectScene reads its cad_id and
									// cad_file_path.
									projectReference = new ProjectReference(link.bucketName, ProjectReference.MakeFilePath(link.folderName), null);
									dbProjectLinkRec = link;
									state = State.CheckRegion;
								}
							}
						}
						break;
					case State.SelectProjectNewOrExist:
						{
							// This state is re-entered from several back and renew paths, so
							// resources are freed before the user chooses again.
							freeResources(false);

							var res = await App.THIS.markersWindow.show_new_or_existAsync(cancelSource.Token);
							if(!res.resExt.IsOk)
							{
								return new ResultExport(res.resExt);
							}

							// Only New and Exist move on; any other answer ends as a user cancel.
							switch(res.answer)
							{
							case MarkersWindow.ResultNewOrExist.Answer.New: state = State.CreateProject; break;
							case MarkersWindow.ResultNewOrExist.Answer.Exist: state = State.SelectProjectExist; break;
							default: return new ResultExport(App.ResultExt.UserCancel);
							}
						}
						break;
					case State.CreateProject:
						{
							// Falls back to the fixed title if reading the model name throws. For
							// a model name "C:\models\Plant.dwg" the proposed title is "Plant".
							var defaultTitle = "New Project";
							try
							{
								defaultTitle = Path.GetFileNameWithoutExtension(appCad.ModelName);
							}
							catch { }

							var res = await THIS.CreateProjectAsync(cancelSource.Token, defaultTitle);
							if(!res.resExt.IsOk)
							{
								return new ResultExport(res.resExt);
							}

							// Back returns to the new-or-existing choice, and a null project
							// without back counts as a cancel.
							if(res.back)
							{
								state = State.SelectProjectNewOrExist;
							}
							else if(res.project == null)
							{
								SLog.Write("CreateNewProject cancel");
								return new ResultExport(App.ResultExt.UserCancel);
							}
							else
							{
								SLog.Write($"  title: '{res.project.Title}'");

								project = res.project;

								// Points the model's link record at the new project's bucket and
								// folder. The changed flag is not used here.
								dbProjectLinkRec = THIS.updateCadLink(project.GetProjectReference().BucketName, project.GetProjectReference().FolderName, appCad, out bool? changed);

								// The lock progress is kept in lockDBProgress so that NightOk or a
								// re-authentication can cancel it later.
								var resLockDB = await THIS.lockDBAsync(cancelSource.Token, project.GetProjectReference());
								if(!resLockDB.resExt.IsOk)
								{
									return new ResultExport(resLockDB.resExt);
								}

								lockDBProgress = resLockDB.progress;

								project.Prj4_selectViewerRevision();

								// Fills moveImportToViewerArgs, which the Export and NightOk
								// stages use later.
								ResultInfo ri = TryCreateNewImportBranch(project, out moveImportToViewerArgs);
								if(!ri.IsOk)
								{
									return new ResultExport(new App.ResultExt(ri));
								}

								// A new project has no scene to pick, so the CAD scene is created
								// directly. The flow then skips the region, lock, update, scene
								// and merge stages and goes to positioning.
								ResultInfo risc = TryCreateCadScene(appCad.config.type, dbProjectLinkRec.cad_id, dbProjectLinkRec.cad_file_path, appCad.ModelName, out cadScene);
								if(!risc.IsOk)
								{
									return new ResultExport(new App.ResultExt(risc));
								}

								amazon.lib.Statistic.Add(StatActionType.CreateProject);

								state = State.SelectExportModelPositioning;
							}
						}
						break;
					case State.SelectExportModelPositioning:
						{
							// The positioning dialog appears only when the host supports
							// positioning and the project allows it. With 0 or 1 items there is
							// nothing to choose, so the stage is logged and skipped.
							if(HostApp.IsPluginSupportPositioning(_hostAppId) && IsEnabledPositioning(project))
							{
								var items = await ssg.Positioning.PositioningHelper.GetPositioningComboBoxItemsAsync(_hostAppId, appCad);
								if(items != null && items.Count > 1)
								{
									ssg.Tabs.ExportPositioningTab.ShowArgs showArgs = new Tabs.ExportPositioningTab.ShowArgs(items, HostApp.IsImportPlugin(_hostAppId));
									var resExportPositioning = await App.THIS.markersWindow.ShowExportPositioningTabAsync(cancelSource.Token, showArgs);
									var resExt = resExportPositioning.ResultExt;
									if(!resExt.IsOk)
									{
										return new ResultExport(resExportPositioning.ResultExt);
									}

									// Stored in fields for later stages. They keep their previous
									// values when the dialog is skipped.
									_selectedPositioningType = resExportPositioning.PositioningType;
									_selectedPositioningName = resExportPositioning.PositioningName;
								}
								else
								{
									amazon.lib.Log.Write($"Found less than 2 positionings, skip SelectExportModelPositioning stage");
								}
							}
							// Positioning always hands over to OpenOptions, which picks the
							// options state from the export type.
							ResultExport exportOptionsResult = OpenOptions(exportType, ref state);
							if(!exportOptionsResult.IsOk)
							{
								return exportOptionsResult;
							}
						}
						break;
					case State.SelectProjectExist:
						{
							var res = await THIS.SelectProjectAsync(cancelSource.Token);
							if(!res.resExt.IsOk)
							{
								return new ResultExport(res.resExt);
							}

							switch(res.answer)
							{
							case ResultSelectProject.Answer.Ok:
								{
									// Choosing an existing project goes through the region and
									// lock checks before it is updated.
									projectReference = res.projectItem.Reference;
									SLog.Write($"  title: '{res.projectItem.Title}'");
									state = State.CheckRegion;
								}
								break;
							case ResultSelectProject.Answer.Back: state = State.SelectProjectNewOrExist; break;
							default: return new ResultExport(App.ResultExt.UserCancel);
							}
						}
						break;
					case State.CheckRegion:
						{
							// An empty project region skips the check. A mismatch is only raised
							// when the current user's region id is known; for example, a project
							// region "eu" against a user region "us" shows the region dialog.
							string projectRegion = THIS.projectRegion(projectReference);
							if(!string.IsNullOrEmpty(projectRegion))
							{
								if(UserInfo.CurrentUser?.ServerRegion?.id != null && string.Compare(projectRegion, UserInfo.CurrentUser.ServerRegion.id) != 0)
								{
									var res = await App.THIS.markersWindow.show_regionAsync(cancelSource.Token, projectRegion, UserInfo.CurrentUser.ServerRegion.id);
									if(!res.resExt.IsOk)
									{
										return new ResultExport(res.resExt);
									}

									// Renew sends the user back to choose a project, and this
									// break leaves only the switch. Declining ends as a cancel.
									if(res.renew)
									{
										state = State.SelectProjectNewOrExist;
										break;
									}

									return new ResultExport(App.ResultExt.UserCancel);
								}
							}

							state = State.CheckLock;
						}
						break;
					case State.CheckLock:
						{
							// When the project folder is locked by another host, the user may
							// continue anyway or cancel.
							if(THIS.appShare.IsLockHost("LockHostDB", THIS.projectFolder(projectReference)))
							{
								var res = await App.THIS.markersWindow.show_lockAsync(cancelSource.Token, projectReference, "LockHostDB");
								if(!res.resExt.IsOk)
								{
									return new ResultExport(res.resExt);
								}

								if(res.next)
								{
									state = State.UpdateProject;
								}
								else
								{
									return new ResultExport(App.ResultExt.UserCancel);
								}
							}
							else
							{
								state = State.UpdateProject;
							}
						}
						break;
					case State.UpdateProject:
						{
							// The progress returned here replaces lockDBProgress, whether or not
							// the update produced a project.
							var res = await THIS.tryUpdateAsync(cancelSource.Token, projectReference, false);
							lockDBProgress = res.progress;
							if(res.project != null)
							{
								project = res.project;

								SLog.Write($"  projectPath: '{res.project.Prj4_FolderPath()}'");

								int lastRevision = project.Prj4_QueryLastRevision(ProjectBranchType.Main);

								// A last revision of 0 means the project has no main revision yet,
								// so a main branch is created instead of being selected.
								if(lastRevision != 0)
								{
									project.Prj4_SelectRevisonById(lastRevision, true);
								}
								else
								{
									project.CreateRevisionBranch(ProjectBranchType.Main, true, true);
								}

								project.UserProps.Open(project, null);

								// Refreshes the link record for the chosen project, so SelectScene
								// reads current cad_id and cad_file_path values.
								dbProjectLinkRec = THIS.updateCadLink(projectReference.BucketName, projectReference.FolderName, appCad, out bool? changed);

								state = State.SelectScene;
							}
							else
							{
								// A null project with an OK result means the update was cancelled
								// rather than failed.
								if(res.resExt.IsOk)
								{
									SLog.Write("RequestExport.Stage: updateProject cancel");
									return new ResultExport(App.ResultExt.UserCancel);
								}

								var err = $"rpc: {res.resExt.rpcRes.ToString()}, result: {res.resExt.resInfo}";
								SLog.Write("RequestExport.tryUpdate: error: {0}", err);

								// Without the markers window no recovery dialog can be shown, so
								// the failure ends as a cancel.
								if(App.THIS.markersWindow == null)
								{
									return new ResultExport(App.ResultExt.UserCancel);
								}

								// Classifies the update error. The checks that follow run in
								// order: re-authenticate, renew, error with renew, then a plain
								// error message.
								if(!doUpdateProjectErrorRenew(projectReference, res.resExt, out string showErr, out bool markersShowError, out bool showReNew, out bool showReAuth))
								{
									return new ResultExport(App.ResultExt.UserCancel);
								}

								if(showReAuth)
								{
									var resShowReAuth = await App.THIS.markersWindow.show_reauthAsync(cancelSource.Token);
									if(!resShowReAuth.resExt.IsOk)
									{
										return new ResultExport(res.resExt);
									}

									switch(resShowReAuth.next)
									{
									case MarkersWindow.ResultShowReauth.Code.Auth:
										var resShowAuth = await App.THIS.markersWindow.show_authAsync(cancelSource.Token);
										if(!resShowAuth.resExt.IsOk)
										{
											return new ResultExport(res.resExt);
										}

										if(resShowAuth.next)
										{
											// The earlier lock progress is cancelled and cleared
											// before UpdateProject runs again and assigns a new
											// one.
											if(lockDBProgress != null)
											{
												lockDBProgress.CancelRequest();
												lockDBProgress = null;
											}
											state = State.UpdateProject;
										}
										else
										{
											return new ResultExport(App.ResultExt.UserCancel);
										}
										break;
									case MarkersWindow.ResultShowReauth.Code.ReNew:
										{
											state = State.SelectProjectNewOrExist;
										}
										break;
									case MarkersWindow.ResultShowReauth.Code.Cancel:
										return new ResultExport(App.ResultExt.UserCancel);
									}
								}
								else if(showReNew)
								{
									var resShowReNew = await App.THIS.markersWindow.show_renewAsync(cancelSource.Token, showErr);
									if(!resShowReNew.resExt.IsOk)
									{
										return new ResultExport(res.resExt);
									}

									if(resShowReNew.next)
									{
										state = State.SelectProjectNewOrExist;
									}
									else
									{
										return new ResultExport(App.ResultExt.UserCancel);
									}
								}
								else if(markersShowError)
								{
									var resShowErrorReNew = await App.THIS.markersWindow.show_error_renewAsync(cancelSource.Token, showErr);
									if(!resShowErrorReNew.resExt.IsOk)
									{
										return new ResultExport(res.resExt);
									}

									if(resShowErrorReNew.next)
									{
										state = State.SelectProjectNewOrExist;
									}
									else
									{
										return new ResultExport(App.ResultExt.UserCancel);
									}
								}
								else
								{
									App.THIS.markersWindow.show_error(showErr);
									return new ResultExport(App.ResultExt.UserCancel);
								}
							}
						}

						break;
					case State.SelectScene:
						{
							// The import branch is created before the scene is chosen, so
							// moveImportToViewerArgs is ready for the export.
							ResultInfo ri = TryCreateNewImportBranch(project, out moveImportToViewerArgs);
							if(!ri.IsOk)
							{
								return new ResultExport(new App.ResultExt(ri));
							}

							var res = await SelectSceneAsync(cancelSource.Token, appCad.config.type, dbProjectLinkRec.cad_id, dbProjectLinkRec.cad_file_path, appCad.ModelName);
							if(!res.resExt.IsOk)
							{
								return new ResultExport(res.resExt);
							}

							// Relink returns to project choice. A new CAD scene goes to
							// positioning and skips merging, while an existing scene is merged
							// first. A null scene counts as a cancel.
							if(res.relink)
							{
								state = State.SelectProjectNewOrExist;
							}
							else if(res.cad != null)
							{
								cadScene = res.cad;

								if(res.newCad)
								{
									state = State.SelectExportModelPositioning;
								}
								else
								{
									state = State.MergeScenes;
								}
							}
							else
							{
								SLog.Write("RequestExport.Stage: selectScene cancel");
								return new ResultExport(App.ResultExt.UserCancel);
							}
						}
						break;
					case State.MergeScenes:
						{
							var res = await MergeScenesAsync(cancelSource.Token);
							if(!res.resExt.IsOk)
							{
								return new ResultExport(res.resExt);
							}

							state = State.SelectRegularOrNight;
						}
						break;
					case State.SelectRegularOrNight:
						{
							// Reached after merging. OpenOptions picks ExportOptions for a regular
							// export or NightExport for a night export.
							ResultExport exportOptionsResult = OpenOptions(exportType, ref state);
							if(!exportOptionsResult.IsOk)
							{
								return exportOptionsResult;
							}
						}
						break;
					case State.ExportOptions:
						{
							// next_step has three outcomes. True continues toward the export,
							// false cancels, and null saves the local import settings and the link
							// before ending as a cancel.
							var res = await ExportOptionsAsync(cancelSource.Token);
							if(!res.resExt.IsOk)
							{
								return new ResultExport(res.resExt);
							}
							else if(res.renew)
							{
								state = State.SelectProjectNewOrExist;
							}
							else if(res.next_step == true)
							{
								THIS.updateCadLink(dbProjectLinkRec);

								// Two checks run in order: first whether to export only the
								// selection, then how to treat unsaved changes. Back from the
								// second check reopens the options.
								var resOnlySelected = await checkExportOnlySelectedAsync(cancelSource.Token, moveImportToViewerArgs.import_local.export_params);
								if(!resOnlySelected.resExt.IsOk)
								{
									return new ResultExport(resOnlySelected.resExt);
								}

								if(resOnlySelected.next)
								{
									var resSave = await checkBeforeExportAsync(cancelSource.Token, moveImportToViewerArgs.import_local.export_params);
									if(!resSave.resExt.IsOk)
									{
										return new ResultExport(resSave.resExt);
									}

									switch(resSave.saveChanges)
									{
									case CheckRes.Back: state = State.ExportOptions; break;
									case CheckRes.Continue:
										// The only-selected choice is stored only once both checks
										// agree to continue.
										export_only_selected = resOnlySelected.only_selected;
										state = State.Export;
										break;
									default:
										SLog.Write("RequestExport.Stage: export check unsaved changes cancel");

										return new ResultExport(App.ResultExt.UserCancel);
									}
								}
								else
								{
									SLog.Write("RequestExport.Stage: export only select cancel");
									return new ResultExport(App.ResultExt.UserCancel);
								}
							}
							else if(res.next_step == false)
							{
								return new ResultExport(App.ResultExt.UserCancel);
							}
							else
							{
								cadScene.ImportLocalUpdate(moveImportToViewerArgs.import_local);
								THIS.updateCadLink(dbProjectLinkRec);
								return new ResultExport(App.ResultExt.UserCancel);
							}
						}
						break;
					case State.Export:
						{
							// Registering the progress on the shared token makes any cancel also
							// cancel the download and export that report through it.
							var progress = new ProgressAsync();
							cancelSource.Token.Register(progress.CancelRequest);
							if(App.THIS.markersWindow != null)
							{
								App.THIS.markersWindow.show_progress(progress, HostApp.IsImportPlugin(_hostAppId));
								App.THIS.markersWindow.set_progress(0, 0.5f);
							}
							// A true result means the settings request was cancelled, and the
							// export ends as a user cancel.
							if(await TryDownloadESettingsV4(project, progress))
							{
								SLog.Write("RequestExport.Stage: request e_settings canceled");
								return new ResultExport(App.ResultExt.UserCancel);
							}
							ResultInfo clearLinkTable = project.ClearSwitchbackLinkLocalTable();
							if(!clearLinkTable.IsOk)
							{
								return new ResultExport(new App.ResultExt(clearLinkTable));
							}
							// Without the markers window, unsaved changes are not saved.
							bool saveChanges = App.THIS.markersWindow?.isSaveChanges ?? false;
							// Stored in a field because PostExport reads its exportParams.
							ExportResult = await ExportAsync(cancelSource.Token, progress, export_only_selected, saveChanges);
							if(!ExportResult.resExt.IsOk)
							{
								return new ResultExport(ExportResult.resExt);
							}
							SLog.Write("RequestExport.Stage: exportOk");
							cadScene.ImportLocalUpdate(moveImportToViewerArgs.import_local);
							// When direct-import paths are pending, the scene is not reloaded
							// here, because DirectImport runs next.
							moveImportToViewerArgs.DoNotReloadScene = THIS.PathsToImport?.Count > 0;
							var resMove = await THIS.moveImportToViewerAsync(cancelSource.Token, project, moveImportToViewerArgs);
							if(!resMove.resExt.IsOk)
							{
								return new ResultExport(resMove.resExt);
							}

							state = State.DirectImport;
						}
						break;
					case State.DirectImport:
						{
							List<Model> pathsToImport = THIS.PathsToImport;
							// A UserCancel or Error status ends the export. An Error, or any
							// exception, is reported as DirectImportFailed with the message, while
							// the RPC part stays ok. Other statuses continue to PostExport.
							if(pathsToImport?.Count > 0)
							{
								MultipleImportHandler multipleImporter = new MultipleImportHandler(THIS, pathsToImport, project);
								try
								{
									Response response = await multipleImporter.Exec();

									switch(response.Status)
									{
									case ResultStatus.UserCancel:
										return new ResultExport(App.ResultExt.UserCancel);
									case ResultStatus.Error:
										return new ResultExport(new App.ResultExt(DorviLin.RPC.Result.ok, new ResultInfo(amazon.lib.Result.DirectImportFailed, response.Message), response.Message));
									}
								}
								catch(Exception ex)
								{
									amazon.lib.Log.WriteError("DirectImport", ex);

									return new ResultExport(new App.ResultExt(DorviLin.RPC.Result.ok, new ResultInfo(amazon.lib.Result.DirectImportFailed, ex.Message), ex.Message));
								}
							}

							state = State.PostExport;
						}
						break;
					case State.PostExport:
						{
							// actionActivateImportSheduler
							THIS.appShare?.rpc.action("rpcActionActivateImportSheduler", null, THIS.appShare);

							// The markers window is closed before deciding whether to launch the
							// viewer.
							App.THIS.markersWindow?.close();
							// When the editor is to be shown, no viewer is launched and the result
							// is a user cancel.
							if(ExportResult.exportParams.show_editor)
							{
								return new ResultExport(App.ResultExt.UserCancel);
							}
							else
							{
								string cmdline = null;

								// model3d takes precedence over sheets. If neither is set, the
								// viewer starts with no command line.
								if(ExportResult.exportParams.model3d)
								{
									cmdline = "afterLoadingSceneMode=Mode3d";
								}
								else if(ExportResult.exportParams.sheets)
								{
									cmdline = "afterLoadingSceneMode=Mode2d";
								}

								var resLaunch = await THIS.launchViewerAsync(cancelSource.Token, project.GetProjectReference(), cmdline);
								// A launch without a client ends as a cancel, since no peer can be
								// reported.
								if(resLaunch.client == null)
								{
									return new ResultExport(App.ResultExt.UserCancel);
								}

								// Sends the CAD side's peer id to the launched viewer, serialized
								// as an integer argument.
								resLaunch.client.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(new MsgArg
								{
									asInt = new MsgArgInt
									{
										val = appCad.PeerID
									}
								}), resLaunch.client);
								// The success result carries the viewer's peer id for the caller.
								return new ResultExport
								{
									viewer_peer_id = resLaunch.client.PeerID
								};
							}
						}
					case State.NightExport:
						{
							var res = await NightExportAsync(cancelSource.Token);
							if(!res.resExt.IsOk)
							{
								return new ResultExport(res.resExt);
							}

							// Relink returns to project choice. Only an explicit false cancels,
							// while both true and a closed dialog (null) go on to NightOk.
							if(res.relink)
							{
								state = State.SelectProjectNewOrExist;
							}
							else
							{
								if(res.ok == false)
								{
									SLog.Write("RequestExport.Stage: export night options cancel");
									return new ResultExport(App.ResultExt.UserCancel);
								}
								else if(res.ok == true)
								{
									state = State.NightOk;
								}
								else
								{
									SLog.Write("RequestExport.Stage: export night options close");
									state = State.NightOk;
								}
							}
						}
						break;
					case State.NightOk:
						{
							// Saves the scheduler settings first; a failure returns before the
							// lock progress is released.
							ResultInfo saveSchedulerSettings = THIS.saveSchedulerSettings(project, moveImportToViewerArgs);
							if(!saveSchedulerSettings.IsOk)
							{
								return new ResultExport(new App.ResultExt(saveSchedulerSettings));
							}

							if(lockDBProgress != null)
							{
								lockDBProgress.CancelRequest();
								lockDBProgress = null;
							}

							// actionActivateImportSheduler
							THIS.appShare?.rpc.action("rpcActionActivateImportSheduler", null, THIS.appShare);

							// Night exports launch no viewer, so the result reports -1.
							return new ResultExport
							{
								viewer_peer_id = -1
							};
						}
					default:
						// Logs a state this switch does not handle, then breaks out of the switch
						// without changing it.
						SLog.Write($"Exec{exportType}: unsupported state: {state}");
						break;
					}
				}

				// Reached only when a stage sets the End state.
				return new ResultExport();
			}

			/// <summary>
			/// Maps the export type to its options state through the ref argument. An unknown type
			/// is logged and returned as a cancel, and the caller continues only when the returned
			/// result's IsOk holds.
			/// </summary>
			private static ResultExport OpenOptions(ExportType exportType, ref State state)
			{
				switch(exportType)
				{
				case ExportType.Export:
					state = State.ExportOptions;
					break;
				case ExportType.Night:
					state = State.NightExport;
					break;
				default:
					SLog.Write($"ExportRegularOrNight: unsupported type: {exportType}");
					return new ResultExport(App.ResultExt.UserCancel);
				}
				return new ResultExport();
			}

			/// <summary>
			/// The host application id comes from the CAD configuration type and decides the title,
			/// the positioning support and the progress display.
			/// </summary>
			internal ExportRegularOrNight(AppShareGUIMaster THIS, DorviLin.AppCadMirrorClient appCad) : base(THIS, appCad) => _hostAppId = HostAppId(appCad.config.type);
		}
	}
}
