/*
 * Holds the state and decision logic of a link-export wizard that joins the host CAD model to a
 * project. The project's import-only cads are searched for one whose import path matches the
 * stored link record. If one is found, a switchback record is built that points at the scene node
 * for the linked file. Otherwise a stored SwitchbackLinkLocal row is read from the project
 * database, or a model-positioning step is requested. ExportContext and LinkContext carry per-run
 * data between those steps, and ExecStateMachine keeps the wizard's progress across its awaited
 * dialogs.
 */
using amazon.lib;
using BribeRo.Positioning;
using BribeRo.Tabs;
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ralveto;
using ralveto.db;
using static ralveto.Utils;
using vim.Rpc;
using vim.ViewerRpc;
using Result = DorviLin.RPC.Result;
using Rpc = vim.Rpc;

namespace BribeRo
{
	public partial class AppShareGUIMaster : DorviLin.AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter
	{


		internal partial class ExportLink : ExportBase
		{
			/// <summary>
			/// Outcome of the wizard; the public constructors allow either a result with no link,
			/// or a link paired with an Ok result.
			/// </summary>
			internal readonly struct ResultExport
			{
				public readonly App.ResultExt resExt;

				public readonly vim.SwitchbackLink switchbackLink;

				/// <summary>
				/// Success depends only on resExt, so a result built from a link always reports ok.
				/// </summary>
				public bool IsOk => resExt.IsOk;

				public ResultExport(App.ResultExt resExt)
					: this(resExt, null)
				{
				}

				public ResultExport(vim.SwitchbackLink switchbackLink)
					: this(new App.ResultExt(Result.Ok), switchbackLink)
				{
				}

				private ResultExport(App.ResultExt resExt, vim.SwitchbackLink switchbackLink)
				{
					this.resExt = resExt;
					this.switchbackLink = switchbackLink;
				}
			}


			private State state;

			public int OpenedViewerPeerId { get; set; } = -1;


			private ralveto.ProjectReference projectReference;

			/// <summary>
			/// Its cad_file_path is the value that ties imported cads and stored switchback rows to
			/// this export.
			/// </summary>
			private ProjectLink dbProjectLinkRec = null;

			private ProgressAsyncInterface lockDBProgress = null;

			private ralveto.Project project = null;

			/// <summary>
			/// Row read from the project database; its serialized SwitchbackLinkLocalRecord text is
			/// deserialized into switchbackLinkLocalRecord.
			/// </summary>
			private SwitchbackLinkLocal switchbackLinkLocal = null;

			private vim.SwitchbackLinkLocalRecord switchbackLinkLocalRecord = null;

			private List<ralveto.Project.Cad> Cads;

			private vim.PositioningType positioningType;

			/// <summary>
			/// Written by ResolveLinkMode and by the static helpers, which receive it by ref.
			/// </summary>
			private Tabs.LinkTab.Mode Mode;

			internal ExportLink(AppShareGUIMaster THIS, DorviLin.AppCadMirrorClient appCad)
				: base(THIS, appCad)
			{
			}

			/// <summary>
			/// The pending lock request is cancelled before the reference is dropped, so it is not
			/// left running after the wizard releases its resources.
			/// </summary>
			public override void freeResources(bool keepBranch = false)
			{
				if (project != null)
				{
					project.Dispose();
				}

				if (lockDBProgress != null)
				{
					lockDBProgress.CancelRequest();
					lockDBProgress = null;
				}
			}


			/// <summary>
			/// The link wizard (ExecLink).
			/// </summary>
			internal Task<ResultExport> Exec(bool collectSwitchbackLink)
			{
				// collectSwitchbackLink decides whether a missing stored record sends the wizard
				// to model positioning or leaves Mode at None.
				return ExecLink(collectSwitchbackLink);
			}

			/// <summary>
			/// Finds the cad whose UUID hash, cast to int, equals the record's cad_id. A match
			/// aligns with that model and names the scene from its node; otherwise the stored
			/// positioning is used, and sceneFileName is left unchanged.
			/// </summary>
			private static void GetModelPositioningFromSwitchbackLink(IEnumerable<ralveto.Project.Cad> cads, vim.SwitchbackLinkLocalRecord switchbackLinkLocalRecord, ref Tabs.LinkTab.Mode mode, ref string sceneFileName, ref vim.PositioningType positioningType)
			{
				ralveto.Project.Cad cad = cads.FirstOrDefault((ralveto.Project.Cad candidate) => (int)vim.Hash.Int(candidate.UUID) == switchbackLinkLocalRecord.LIIL.cad_id);
				if (cad != null)
				{
					mode = Tabs.LinkTab.Mode.AlignWithExistingModel;
					sceneFileName = GetLinkFileName(switchbackLinkLocalRecord.LIIL, cad);
				}
				else
				{
					mode = Tabs.LinkTab.Mode.UseThisModelsCoordinates;
					positioningType = (vim.PositioningType)switchbackLinkLocalRecord.Positioning;
				}
			}

			/// <summary>
			/// Picks the first editable cad whose model name equals modelName; when none is found,
			/// sceneFileName is untouched and false is returned.
			/// </summary>
			private static bool TryGetCadFromImportLocal(IEnumerable<ralveto.Project.Cad> cads, ralveto.Project project, string modelName, ref Tabs.LinkTab.Mode mode, ref string sceneFileName)
			{
				ralveto.Project.Cad cad = cads.FirstOrDefault((ralveto.Project.Cad candidate) => project.IsEnableEdit(candidate) && candidate.GetModelName() == modelName);
				if (cad == null)
				{
					mode = Tabs.LinkTab.Mode.UseThisModelsCoordinates;
					return false;
				}

				mode = Tabs.LinkTab.Mode.AlignWithExistingModel;
				sceneFileName = cad.GetModelName();
				return true;
			}

			/// <summary>
			/// Returning false from the callback stops the walk at the first node that matches all
			/// three ids; with no match the model name is returned.
			/// </summary>
			private static string GetLinkFileName(vim.SearchProto.SelectionStorageItemLIIL liil, ralveto.Project.Cad cad)
			{
				string linkFileName = cad.GetModelName();
				cad.link.traverseNodes(delegate (vim.VimedTreeNode node)
				{
					ulong unique_id = node.unique_id;
					ulong evvirelId = node.EvvirelId;
					// The low 32 bits of EvvirelId are taken as the instance part id; the full
					// value is kept as entity_id. For example 0x0000000500000007 gives part id 7.
					ulong num = evvirelId & 0xFFFFFFFFu;
					// All three ids must agree, so a node that only shares the entity id with
					// another node is not taken.
					if ((long)evvirelId == liil.entity_id && (int)num == liil.instance_cad_part_id && (long)unique_id == liil.sceneBindUniqueId)
					{
						linkFileName = node.UserName ?? node.DisplayName ?? cad.GetModelName();
						return false;
					}

					return true;
				}, 99999);
				return linkFileName;
			}
			/// <summary>
			/// Per-run data for ResolveLinkMode; its two delegate fields are filled on first use so
			/// each method group is wrapped only once.
			/// </summary>
			internal sealed class ExportContext
			{
				public ExportLink owner;

				public bool collectSwitchbackLink;

				public System.Action cancelAction;

				public Func<ralveto.Project.Cad, bool> isLinkedCadPredicate;

				public Func<SQLiteConnection, ResultInfo> loadSwitchbackLinkLocalFunc;

				internal void Cancel()
				{
					owner.cancelSource.Cancel();
				}

				/// <summary>
				/// Only cads that can be edited or used for 2D creation qualify; the paths are
				/// compared exactly, case included, and two null paths compare equal.
				/// </summary>
				internal bool IsLinkedCad(ralveto.Project.Cad cad)
				{
					if (owner.project.IsEnableEdit(cad) || owner.project.IsEnableCreate2d(cad))
					{
						return cad?.import_local?.cad_file_path == owner.dbProjectLinkRec?.cad_file_path;
					}

					return false;
				}

				/// <summary>
				/// A missing table gives no columns, so the field stays unchanged; the method
				/// reports Ok whether or not a row was found.
				/// </summary>
				internal ResultInfo LoadSwitchbackLinkLocal(SQLiteConnection sqlc)
				{
					if (sqlc.GetTableInfo("SwitchbackLinkLocal").Count > 0)
					{
						owner.switchbackLinkLocal = (from x in sqlc.Table<SwitchbackLinkLocal>()
												   where x.CadFilePath == owner.dbProjectLinkRec.cad_file_path
												   select x).FirstOrDefault();
					}

					return ResultInfo.Ok;
				}
			}

			/// <summary>
			/// Carries the scene name, preview bitmap and host id chosen for one run.
			/// </summary>
			internal sealed class LinkContext
			{
				public vim.HostApp.Id cadHostId;

				public string sceneFileName;

				public BitmapImage bitmapImage;

				public ExportContext context;

				/// <summary>
				/// Results go out through the refs: state1 is set when the positioning step is
				/// needed, and result is set only when reading the database fails.
				/// </summary>
				private void ResolveLinkMode(ref State? state1, ref ResultExport? result)
				{
					// Hosts without switchback support skip the cad search and the stored record
					// entirely.
					if (!vim.HostApp.IsPluginSupportSwitchbackLink(cadHostId))
					{
						context.owner.Mode = Tabs.LinkTab.Mode.LinkedScene;
						return;
					}

					using (new LogStopwatch("NEW LINKING LOGIC"))
					{
						context.owner.Cads = context.owner.project.Prj5_GetCadsImportOnly();
						Log.Write("Search for valid cad");
						ralveto.Project.Cad validCad = context.owner.Cads?.FirstOrDefault(context.isLinkedCadPredicate ?? (context.isLinkedCadPredicate = context.IsLinkedCad));
						Log.Write($"validCad?.link != null: {validCad?.link != null}");

						// A linked cad with a loaded link wins over any stored record.
						if (validCad?.link != null)
						{
							validCad.LoadSceneHierarchyImportOnly();
							Log.Write("Hierarchy loaded");
							context.owner.Mode = Tabs.LinkTab.Mode.LinkedScene;

							// Created here so SetLIIL below always has a target.
							if (context.owner.switchbackLinkLocalRecord == null)
							{
								context.owner.switchbackLinkLocalRecord = new vim.SwitchbackLinkLocalRecord();
							}

							vim.SearchProto.SelectionStorageItemLIIL liil = default(vim.SearchProto.SelectionStorageItemLIIL);

							sceneFileName = validCad.GetModelName();
							// Both sides are lowercased, so matching ignores case:
							// "C:\Models\Pump.STEP" becomes "pump", and a node with source_name
							// "Pump.step" matches it.
							string linkedCadFilePath = context.owner.dbProjectLinkRec?.cad_file_path?.ToLowerInvariant() ?? "";
							Log.Write($"Linked file path {linkedCadFilePath}");
							string linkedCadFileName = Path.GetFileNameWithoutExtension(linkedCadFilePath);

							// The first matching node overwrites sceneFileName and fixes the ids;
							// its EvvirelId is split the same way as in GetLinkFileName.
							validCad.link.traverseNodes(delegate (vim.VimedTreeNode node)
							{
								if(!string.IsNullOrWhiteSpace(node.source_name) && Path.GetFileNameWithoutExtension(node.source_name.ToLowerInvariant()) == linkedCadFileName)
								{
									this.sceneFileName = node.UserName ?? node.DisplayName ?? validCad.GetModelName();

									ulong unique_id = node.unique_id;
									ulong evvirelId = node.EvvirelId;
									ulong num = evvirelId & 0xFFFFFFFFu;

									liil = new vim.SearchProto.SelectionStorageItemLIIL
									{
										cad_id = (int)vim.Hash.Int(validCad.UUID),
										entity_id = (long)evvirelId,
										instance_cad_part_id = (int)num,
										sceneBindUniqueId = (long)unique_id
									};
									return false;
								}

								return true;
							}, 99999);

							// No node matched, so liil still has its default fields; it falls back
							// to the root entity with zero part and unique ids.
							if (liil.cad_id == 0 && 
								liil.entity_id == 0 && 
								liil.instance_cad_part_id == 0 && 
								liil.sceneBindUniqueId == 0)
							{
								Log.Write($"liil is default; rootId = {validCad.link.root?.EvvirelId}");
								liil = new vim.SearchProto.SelectionStorageItemLIIL
								{
									cad_id = (int)vim.Hash.Int(validCad.UUID),
									entity_id = (long)(validCad.link.root?.EvvirelId ?? 0),
									instance_cad_part_id = 0,
									sceneBindUniqueId = 0,
								};
							}

							Log.Write($"Set SwitchbackLink {context.owner.switchbackLinkLocalRecord != null}");
							context.owner.switchbackLinkLocalRecord.SetLIIL(liil);
							return;
						}

						// The row is read only once, inside try_transaction_rollback; a failure
						// ends the method with an error result.
						if (context.owner.switchbackLinkLocal == null)
						{
							ResultInfo resultInfo = context.owner.project.try_transaction_rollback(context.loadSwitchbackLinkLocalFunc ?? (context.loadSwitchbackLinkLocalFunc = context.LoadSwitchbackLinkLocal));
							if (!resultInfo.IsOk)
							{
								result = new ResultExport(new App.ResultExt(resultInfo));
								return;
							}
						}

						// With no stored record and collecting enabled, the mode is chosen from
						// the host model name and the positioning step is requested.
						if (context.owner.switchbackLinkLocal?.SwitchbackLinkLocalRecord == null)
						{
							if (context.collectSwitchbackLink)
							{
								TryGetCadFromImportLocal(context.owner.Cads, context.owner.project, context.owner.appCad.ModelName, ref context.owner.Mode, ref sceneFileName);
								state1 = State.SelectModelPositioning;
								return;
							}

							context.owner.Mode = Tabs.LinkTab.Mode.None;
						}
						else
						{
							// The stored record replaces any record already held and decides mode
							// and positioning.
							context.owner.switchbackLinkLocalRecord =
							vim.SwitchbackLinkLocalRecord.Deserialize(context.owner.switchbackLinkLocal.SwitchbackLinkLocalRecord);
							GetModelPositioningFromSwitchbackLink(context.owner.Cads, context.owner.switchbackLinkLocalRecord, ref context.owner.Mode, ref sceneFileName, ref context.owner.positioningType);
						}
					}
				}

				/// <summary>
				/// Keeps the bitmap and shows it in the link tab when the markers window exists.
				/// </summary>
				internal void OnPreviewLoaded(BitmapImage bitmap)
				{
					bitmapImage = bitmap;
					App.THIS?.markersWindow?.LinkTab.SetPreview(bitmap);
				}
			}

			[StructLayout(LayoutKind.Auto)]
			internal partial struct ExecStateMachine
			{

				/// <summary>
				/// Stores the wizard's progress between awaits: stateIndex records where to resume,
				/// and builder completes the Task&lt;ResultExport&gt; that Exec returns.
				/// </summary>
				public int stateIndex;

				public AsyncTaskMethodBuilder<ResultExport> builder;

				public ExportLink owner;

				public bool collectSwitchbackLink;

				private ExportContext exportContext;

				private LinkContext linkContext;

				/// <summary>
				/// Each awaited step keeps its own awaiter field, covering login restore, viewer
				/// launch, the dialogs, project create or select, update, positioning items and
				/// project preview.
				/// </summary>
				private TaskAwaiter<ResultRestoreLogin> restoreLoginAwaiter;

				private TaskAwaiter<ResultLaunchViewer> launchViewerAwaiter;

				private TaskAwaiter<MarkersWindow.ResultShowLogin> showLoginAwaiter;

				private TaskAwaiter<MarkersWindow.ResultEmptyLink> emptyLinkAwaiter;

				private TaskAwaiter<MarkersWindow.ResultNewOrExist> newOrExistAwaiter;

				private TaskAwaiter<ResultCreateProject> createProjectAwaiter;

				private TaskAwaiter<ResultSelectProject> selectProjectAwaiter;

				private TaskAwaiter<MarkersWindow.ResultShowRegion> showRegionAwaiter;

				private TaskAwaiter<MarkersWindow.ResultShowLock> showLockAwaiter;

				/// <summary>
				/// Stores the update result so later steps can still read it after its awaiter is
				/// done.
				/// </summary>
				private ResultTryUpdate tryUpdateResult;

				private TaskAwaiter<ResultTryUpdate> tryUpdateAwaiter;

				private TaskAwaiter<MarkersWindow.ResultShowReauth> showReauthAwaiter;

				private TaskAwaiter<MarkersWindow.ResultShowAuth> showAuthAwaiter;

				private TaskAwaiter<MarkersWindow.ResultShowRenew> showRenewAwaiter;

				private TaskAwaiter<MarkersWindow.ResultShowErrorRenew> showErrorRenewAwaiter;

				private TaskAwaiter<List<PositioningComboBoxItem>> positioningItemsAwaiter;

				private TaskAwaiter<MarkersWindow.ResultShowModelPositioning> showModelPositioningAwaiter;

				private TaskAwaiter<ResultGetProjectTitleAndPreview> projectTitleAndPreviewAwaiter;

				private TaskAwaiter<MarkersWindow.ResultShowLink> showLinkAwaiter;

				private TaskAwaiter<DorviLin.AppViewerMirrorClient> viewerClientAwaiter;
			}
		}
	}
}
