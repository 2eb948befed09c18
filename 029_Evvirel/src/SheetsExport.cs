/*
 * Collects drawing sheets from AutoCAD sheet sets, the current Plant 3D project or an AEC project
 * into a SheetContainer tree. When a list of wanted sheets is given, it also opens each matching
 * drawing, plots its layout to a file, records its viewports and adds it to a VSHEETS collection.
 * GetSheetsLit is the entry point: it stores the progress bar in a static field that the sheet
 * loops poll for steps and cancellation, then walks Plant 3D drawings and each open sheet set
 * database recursively through its subsets. Sheets are matched by name or by an int hash of their
 * handle or logical path, and the same hash is used later to find them again. The Identify methods
 * build a marker from the active drawing and layout, and the OpenSheet_ methods take such a
 * marker, reopen its drawing and restore its layout. GetSheetSetBasePath and OpentSheetSets
 * likewise save and reload the paths of open sheet sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using vimexp;


namespace Evvirel
{
	partial class SheetsExport
    {
        private const string CLSID_AcSmSheetSetMgr = "5E7291E1-0D0D-4489-A8A0-9A1A1892E5CF";

        /// <summary>
        /// Set by each GetSheetsLit call and left set afterwards. The sheet loops call PerformStep
        /// on it and stop early once isCanceled is true; null means no progress reporting and no
        /// cancellation.
        /// </summary>
        private static ProgressBar m_progressBar = null;
        /// <summary>
        /// Path of the last sheet set database that OpentSheetSets opened. GetSheetsLit reopens it
        /// when the sheet set manager reports no open database, so a sheet set restored earlier can
        /// still be enumerated.
        /// </summary>
        private static string sheet_set_night_path = null;

        /// <summary>
        /// Depth-first search for a sheet by id: the container's own sheets are checked first, then
        /// each child container in order, so the first match in that order wins. Returns null when
        /// nothing in the tree holds the id. Ids made by ProcessSheetEnumerator are hashes of sheet
        /// handles, so this finds sheets listed there.
        /// </summary>
        public static vim.SSheet SearchIdInsideSSheets(SheetContainer sheet_cont, int id )
        {
            vim.SSheet rez = sheet_cont.m_sheets.Find(sh => sh.id == id);
            if (rez != null)
            {
                return rez;
            }
            foreach (SheetContainer child_cont in sheet_cont.m_childs)
            {
                rez = SearchIdInsideSSheets(child_cont, id);
                if (rez != null)
                {
                    return rez;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the file paths of every sheet set database the manager has open, keyed
        /// SHEETSET_0, SHEETSET_1 and so on in enumeration order. Keys come from the running count,
        /// so they never collide. On an exception the error is logged and the entries gathered so
        /// far are returned, possibly none. OpentSheetSets looks for keys containing SHEETSET, the
        /// same pattern.
        /// </summary>
        public static Dictionary<string, string> GetSheetSetBasePath()
        {

            Dictionary<string, string> sheetSets = new Dictionary<string, string>();

            try
            {
                ACSMCOMPONENTS23Lib.AcSmSheetSetMgr sheetSetMgr = new ACSMCOMPONENTS23Lib.AcSmSheetSetMgr();

                ACSMCOMPONENTS23Lib.IAcSmEnumDatabase iter = sheetSetMgr.GetDatabaseEnumerator();
                for (ACSMCOMPONENTS23Lib.AcSmDatabase database = iter.Next(); database != null; database = iter.Next())
                {
                    sheetSets.Add("SHEETSET_" + sheetSets.Count.ToString(), database.GetFileName());
                }
            }
            catch(Exception exc)
            {
                amazon.lib.Log.Write("During GetSheetSetBasePath Exception occured: {0}", exc.ToString());
            }
            return sheetSets;
        }

        /// <summary>
        /// Loads the Plant 3D project whose file path is in vss.value and makes it current, unless
        /// DefaultProject already equals that value. Nothing happens when LoadProject returns null.
        /// </summary>
        private static void ActivatePlantšDproject( vim.EntryStringString vss )
        {
            if( Autodesk.ProcessPower.ProjectManager.PlantProject.DefaultProject != vss.value )
            {
                Autodesk.ProcessPower.ProjectManager.PlantProject pproj = Autodesk.ProcessPower.ProjectManager.PlantProject.LoadProject(vss.value, true);
                if ( pproj != null )
                {
                    amazon.lib.Log.Write( "Plant3d project opened: {0}", vss.value );
                    Autodesk.ProcessPower.PlantInstance.PlantApplication.SetCurrentProject( pproj );
                }
            }
        }

        /// <summary>
        /// Restores state saved in a description list. Each entry whose key contains SHEETSET and
        /// whose file exists is opened in the sheet set manager, unless Utils.IsSheetSetLoaded
        /// reports it as already loaded. Inside Plant 3D, an entry whose key contains
        /// PLAN3D_PROJECT_PATH and whose file exists activates that project. A null argument does
        /// nothing, and the first exception ends the loop and is logged, so later entries are
        /// skipped.
        /// </summary>
        public static void OpentSheetSets(vim.ObjectDescripData vdescrip)
        {
            if (vdescrip != null)
            {
                try
                {
                    foreach (vim.EntryStringString item in vdescrip.descriptions )
                    {
                        if( item.key.Contains( "SHEETSET" )  )
                        {
                            if ( File.Exists( item.value ))
                            {
                                if( !Utils.IsSheetSetLoaded( item.value ) )
                                {
                                    ACSMCOMPONENTS23Lib.AcSmSheetSetMgr sheetSetMgr = new ACSMCOMPONENTS23Lib.AcSmSheetSetMgr();
                                    sheetSetMgr.OpenDatabase(item.value, true);
                                    // When several sheet sets are restored, only the last path is
                                    // kept here, and it is the one GetSheetsLit falls back to.
                                    sheet_set_night_path = item.value;

                                    amazon.lib.Log.Write( "SheetSet opened: {0}", item.value );
                                }
                            }
                        }
                        if ( Utils.IsPlant3DApp() && item.key.Contains("PLAN3D_PROJECT_PATH") && File.Exists(item.value))
                        {
                            ActivatePlantšDproject(item);
                        }
                    }
                }
                catch (System.Exception exc)
                {
                    amazon.lib.Log.Write("During OpentSheetSets Exception occured: {0}", exc.ToString());
                }
            }

        }

        /// <summary>
        /// Builds the sheet tree and, in export mode, plots sheets. With sheets null the call only
        /// lists: Plant 3D drawings, sheet sets and the current document go into the returned tree.
        /// With a list, OpenSheet and the Plant 3D code export each matching drawing into vsheets,
        /// and ExportCurrentViewAsSheet is called instead of adding the current document. Returns
        /// null if anything throws.
        /// </summary>
        public static SheetContainer GetSheetsLit(VSHEETS vsheets, bool is_all_sheets, List<vim.SSheet> sheets, ProgressBar _exportProgress)
        {
            // Stored in the static field so ProcessSheetEnumerator, OpenSheet,
            // TryOpenPlant3DProject and GetAecSheetsContaner can report steps and react to
            // cancellation without passing it down.
            m_progressBar = _exportProgress;

            if ( vsheets != null)
            {
                vsheets.PrepareSheetsFolders();
            }

            List<string> sheet_set_names = new List<string>();
            try
            {
				Autodesk.AutoCAD.DatabaseServices.Database database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
				Autodesk.AutoCAD.DatabaseServices.LayoutManager acLayoutMgr =Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current;

				// Saved so the user's layout can be put back after sheet plotting has switched the
				// current layout.
				string activeLayout = acLayoutMgr.CurrentLayout;

                SheetContainer root_cont = new SheetContainer("Root");
                // Plant 3D drawings are collected only inside that host. An empty container is
                // dropped so the tree holds no blank branch.
                if (Utils.IsPlant3DApp())
                {
					SheetContainer plant_cont = TryOpenPlant3DProject( vsheets, sheets, is_all_sheets );
					if (plant_cont != null && !plant_cont.isEmpty())
					{
						root_cont.Add( plant_cont );
					}
                }

				ACSMCOMPONENTS23Lib.AcSmSheetSetMgr sheetSetMgr = new ACSMCOMPONENTS23Lib.AcSmSheetSetMgr();

				ACSMCOMPONENTS23Lib.IAcSmEnumDatabase iter = sheetSetMgr.GetDatabaseEnumerator();
				iter.Reset();

				ACSMCOMPONENTS23Lib.AcSmDatabase database_sh = iter.Next();
				// If no sheet set is open and OpentSheetSets remembered a path that still exists,
				// that database is reopened and a fresh enumerator is taken so the loop below sees
				// it. Otherwise database_sh stays null and the sheet set branch is skipped.
				if ( database_sh == null)
				{
					amazon.lib.Log.Write("Opened SheetSet wasn't found");
					if (sheet_set_night_path != null && File.Exists(sheet_set_night_path))
					{
						sheetSetMgr.OpenDatabase(sheet_set_night_path, true);
						iter = sheetSetMgr.GetDatabaseEnumerator();
						iter.Reset();
						database_sh = iter.Next();
						amazon.lib.Log.Write("ReOpened SheetSet: {0}", sheet_set_night_path);
					}
				} else { 
					// Logs the sheet set's name, or its file name when the name is empty.
					amazon.lib.Log.Write("Opened SheetSet was found: {0}", (
						(string.IsNullOrEmpty(database_sh.GetName())) ? database_sh.GetFileName() : database_sh.GetName())
						);
				}

				SheetContainer sheet_set_cont = new SheetContainer("SheetSets");
				// Each open database becomes one child container named after its sheet set and is
				// filled recursively. The sheet set name serves as the folder name for sheets at
				// its top level.
				while ( database_sh != null )
				{
					ACSMCOMPONENTS23Lib.AcSmSheetSet sheetSet_sh = database_sh.GetSheetSet();
					amazon.lib.Log.Write( "Sheets == null2 :{0}", sheets == null );
                    SheetContainer sheets_cont = new SheetContainer(sheetSet_sh.GetName());
                    sheet_set_cont.Add(sheets_cont);
                    ProcessSheetEnumerator(sheetSet_sh.GetSheetEnumerator(), sheets_cont, vsheets, sheets, sheetSet_sh.GetName() );
                    database_sh = iter.Next();
				}
                if( !sheet_set_cont.isEmpty() )
                {
                    root_cont.Add(sheet_set_cont);
                }

				// Restores the layout saved above, because DWF_Plot makes each plotted layout
				// current.
				acLayoutMgr.CurrentLayout = activeLayout;

				// In listing mode the current document is added as its own container when that
				// container is not empty. In export mode the active document's current view goes
				// to ExportCurrentViewAsSheet instead.
				if ( sheets == null )
				{
					SheetContainer reckon_sheet_cont = ReckonCurrentDocumentAsSheet(); 
					if( !reckon_sheet_cont.isEmpty())
					{
                        root_cont.Add(reckon_sheet_cont);
                    }
				}
				else
				{
					ExportCurrentViewAsSheet(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, vsheets, sheets);
				}

                return root_cont;
            }
            catch (System.Exception exc)
            {
                amazon.lib.Log.Write("During GetSheetsList Exception occured: {0}", exc.ToString());
            }
            return null;
        }

        /// <summary>
        /// Walks one level of a sheet set enumerator and recurses into subsets, mirroring the sheet
        /// set hierarchy as nested containers. Each sheet gets an SSheet with its name and an id
        /// hashed from its handle, and is passed to OpenSheet, which exports it only when a wanted
        /// list is given. folder_name is the nearest enclosing subset name, or the sheet set name
        /// at the top level. Cancellation is checked after every component, so a cancelled run
        /// returns a partly filled tree.
        /// </summary>
        private static void ProcessSheetEnumerator(ACSMCOMPONENTS23Lib.IAcSmEnumComponent iter, 
            SheetContainer sheet_cont, VSHEETS vsheets, List<vim.SSheet> sheets, string folder_name)
        {
            for (ACSMCOMPONENTS23Lib.IAcSmComponent component_sh = iter.Next(); component_sh != null; component_sh = iter.Next())
            {
                string type = component_sh.GetTypeName();
                if (type == "AcSmSubset")
                {
                    ACSMCOMPONENTS23Lib.AcSmSubset subset_sh = (ACSMCOMPONENTS23Lib.AcSmSubset)component_sh;

                    string subset_name = subset_sh.GetName();
					// A subset with an empty name is skipped together with every sheet and subset
					// inside it.
					if (!string.IsNullOrEmpty(subset_name))
					{
						SheetContainer sheets_cont = new SheetContainer(subset_name);
						sheet_cont.Add(sheets_cont);
						ProcessSheetEnumerator(subset_sh.GetSheetEnumerator(), sheets_cont, vsheets, sheets, subset_name);
					}
                }
                else if (type == "AcSmSheet")
                {
                    ACSMCOMPONENTS23Lib.AcSmSheet sheet_sh = (ACSMCOMPONENTS23Lib.AcSmSheet)component_sh;
                    // The handle string is hashed with second argument 0 and cast to int.
                    // OpenSheet, SearchIdInsideSSheets and the Identify methods compare against
                    // ids made the same way.
                    int id = (int)vim.Hash.Int(sheet_sh.GetObjectId().GetHandle(), 0);
                    vim.SSheet sheet = new vim.SSheet( sheet_sh.GetName(), id );
                    sheet_cont.Add(sheet);

                    OpenSheet(sheet_sh, vsheets, sheets, folder_name);
                }
                if( m_progressBar != null && m_progressBar.isCanceled )
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Exports one sheet set sheet if it appears in the wanted list, matched by name or by the
        /// hashed handle. On the first match whose drawing file exists, the drawing is opened
        /// read-only, an SSheetImport is filled, the layout is plotted, the result is added to
        /// vsheets and the drawing is closed without saving, and the loop ends. A match whose file
        /// is missing does not end the loop, so a later entry can still match. A null list means
        /// listing mode and returns at once.
        /// </summary>
        private static void OpenSheet(ACSMCOMPONENTS23Lib.AcSmSheet asheet, VSHEETS vsheets, List<vim.SSheet> sheets, string folder_name)
		{
            if (sheets == null)
            {
				return;
            }

			string asheetName = asheet.GetName();
			string asheetGuid = asheet.GetObjectId().GetHandle();
			string asheetLayout = asheet.GetLayout().GetName();

            amazon.lib.Log.Write("OpenSheet: {0}, guid: {1}, layout Name: {2}", asheetName, asheetGuid, asheetLayout);
			foreach (vim.SSheet sheet in sheets)
			{
				if (m_progressBar != null && m_progressBar.isCanceled)
				{
					return;
				}

				if (sheet.name == asheetName || sheet.id == (int)vim.Hash.Int(asheetGuid, 0))
				{
					// The progress step is counted for each match, including one whose drawing
					// file then turns out to be missing.
					if (m_progressBar != null)
					{
						m_progressBar.PerformStep(sheet.name);
					}
					FileInfo fi = new FileInfo(asheet.GetLayout().GetFileName());
					string act_layout = asheetLayout;
					if (System.IO.File.Exists(fi.FullName))
					{
						Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager,
							fi.FullName, true);

						// The sheet name is stored as number, and OwningFilename is the enclosing
						// subset or sheet set name, falling back to the active project's file name
						// when folder_name is empty. The viewport list starts empty and is filled
						// by ExportViewports inside DWF_Plot.
						vim.SSheetImport export_sheet = new vim.SSheetImport
						{
							name = "",
							number = asheetName,
							id = (int)vim.Hash.Int(asheetGuid, 0),
							guid = asheetGuid,
							desc = new vim.ObjectDescripData { descriptions = new List<vim.EntryStringString>(0) },
							cad_creator = (int)vim.HostApp.Id.Autocad,
							viewPorts = new List<vim.SViewPort>(1),
							OwningFilename = (string.IsNullOrEmpty(folder_name))?
								System.IO.Path.GetFileName(Export.m_active_project_name) : folder_name,
						};
						export_sheet.SetBindingData( Export.GetScene().BindData );

						// The drawing's revision number is recorded as a description only when it
						// is set.
						if (!string.IsNullOrEmpty(doc.Database.SummaryInfo.RevisionNumber))
						{
							export_sheet.desc.descriptions.Add(new vim.EntryStringString
							{
								key = "Revision Number",
								value = doc.Database.SummaryInfo.RevisionNumber
							}
							);
						}

						if (vsheets != null)
						{
							string dwf_path_file = vsheets.MakeSheetFilePath(export_sheet);
							// DWF_Plot returns false when plotting throws, and DWF_Export then
							// publishes the same layout to the same path through a DSD job. The
							// sheet is added to vsheets in either case.
							if (!DWF_Plot(doc, dwf_path_file, vsheets.GetThumbPath(dwf_path_file), act_layout, export_sheet ))
							{
								DWF_Export(doc, dwf_path_file, vsheets.GetThumbPath(dwf_path_file), act_layout);
							}
							vsheets.Add(export_sheet);
						}

						try
						{
							string docName = doc.Name;

							// Closing discards changes. A failure here is logged and does not undo
							// the export, whose output is already written.
							doc.CloseAndDiscard();
							amazon.lib.Log.Write("DWG was close: {0}", docName);
						}
						catch (Exception exc)
						{
							amazon.lib.Log.WriteError("Exception: Can't close opened DWG: {0}", exc);
						}

						// Stops after the first exported match, so a sheet listed twice is
						// exported once.
						break;
					}
				}
			}
		}

		/// <summary>
		/// Handles the current Plant 3D project and returns null when none is current. In listing
		/// mode every drawing of every project part becomes an SSheet with its name and Id. In
		/// export mode each drawing is compared with every wanted entry by name or Id. Each match
		/// is opened read-only, plotted on the layout named like the drawing, added to vsheets and
		/// closed, and the returned container stays empty. A cancel returns what was built so far.
		/// </summary>
		private static SheetContainer TryOpenPlant3DProject(VSHEETS vsheets, List<vim.SSheet> sheets, bool is_all_sheets)
		{
			SheetContainer ret_sheets = null;
			try
			{
				Autodesk.ProcessPower.ProjectManager.PlantProject ppp = 
					Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
				if (ppp != null)
				{
					ret_sheets = new SheetContainer ( ppp.Name );
					foreach (Autodesk.ProcessPower.ProjectManager.Project pr in ppp.ProjectParts)
					{
						List<Autodesk.ProcessPower.ProjectManager.PnPProjectDrawing> pnpDrawings = pr.GetPnPDrawingFiles();


						if (sheets != null)
						{
							foreach (Autodesk.ProcessPower.ProjectManager.PnPProjectDrawing pnpdraw in pnpDrawings)
							{
								foreach (vim.SSheet sheet in sheets)
								{
									if( m_progressBar != null && m_progressBar.isCanceled)
									{
										return ret_sheets;
									}
									// There is no break after a match, so a drawing that matches
									// several wanted entries is opened and exported once per
									// entry.
									if (sheet.name == pnpdraw.Name || sheet.id == pnpdraw.Id )
									{
										if (m_progressBar != null)
										{
											m_progressBar.PerformStep(sheet.name);
										}
										vim.SSheetImport export_sheet = new vim.SSheetImport
										{
											name = "",
											number = pnpdraw.Name,
											id = pnpdraw.Id,
											guid = pnpdraw.Guid,
											desc = new vim.ObjectDescripData { descriptions = new List<vim.EntryStringString>(0) },
											viewPorts = new List<vim.SViewPort>(1),
											OwningFilename = ( string.IsNullOrEmpty( ppp.Name ) )? Path.GetFileName(Export.m_active_project_name): ppp.Name
										};
										export_sheet.SetBindingData( Export.GetScene().BindData );

										string sheet_path = System.IO.Path.Combine( ppp.ProjectFolderPath, pnpdraw.RelativeFileName );
										// Drawing files are stored relative to ProjectFolderPath,
										// so the full path is rebuilt before opening the drawing
										// read-only.
										Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager,
											System.IO.Path.Combine( ppp.ProjectFolderPath, pnpdraw.RelativeFileName), true);

										if( !string.IsNullOrEmpty(doc.Database.SummaryInfo.RevisionNumber))
										{
											export_sheet.desc.descriptions.Add(new vim.EntryStringString
											{
												key = "Revision Number",
												value = doc.Database.SummaryInfo.RevisionNumber
											}
											);
										}

										if (vsheets != null)
										{
											string dwf_path = vsheets.MakeSheetFilePath(export_sheet);
											// The layout name passed is the drawing name. When no
											// layout has that name, DWF_Plot falls back to the
											// first layout other than Model. Unlike OpenSheet, a
											// false result is not followed by DWF_Export.
											DWF_Plot(doc, dwf_path, vsheets.GetThumbPath(dwf_path), pnpdraw.Name, export_sheet);
											vsheets.Add(export_sheet);
										}

										try
										{
											doc.CloseAndDiscard();
										}
										catch (Exception exc)
										{
											amazon.lib.Log.WriteError("Exception: Can't close opened DWG: {0}", exc);
										}

									}
								}
							}
						}
						else
						{
							foreach (Autodesk.ProcessPower.ProjectManager.PnPProjectDrawing pnpdraw in pnpDrawings)
							{
								vim.SSheet sheet = new vim.SSheet(pnpdraw.Name, pnpdraw.Id);
								ret_sheets.Add( sheet );
							}
						}
					}
				}
			}
			catch (System.Exception exc)
			{
				amazon.lib.Log.Write("During TryOpenPlant3DProject Exception occured: {0}", exc.ToString());
			}

			return ret_sheets;
		}

		/// <summary>
		/// Opens the current AEC project read-only and gathers its sheet files through
		/// GetAecSheetsContaner. Returns the filled list, which stays empty in export mode, or null
		/// when no project is current or anything throws.
		/// </summary>
		private static List<vim.SSheet> TryOpenAECProject(VSHEETS vsheets, List<vim.SSheet> sheets, bool is_all_sheets)
		{
			List<vim.SSheet> sheetsComponents = null;
			try
			{
				Autodesk.Aec.Project.ProjectBaseManager pbm = Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager;
				if (pbm.HasCurrentProject)
				{
					var proj = pbm.OpenProject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, pbm.CurrentProjectFileName.Path);
					sheetsComponents = new List<vim.SSheet>();
					Autodesk.Aec.Project.ProjectFile[] pfiles = proj.GetSheets();
					GetAecSheetsContaner(sheetsComponents, vsheets, sheets, pfiles, is_all_sheets );
					return sheetsComponents;
				}
			}
			catch (System.Exception exc)
			{
				sheetsComponents = null;
				amazon.lib.Log.Write("During TryOpenAECProject Exception occured: {0}", exc.ToString());
			}

			return sheetsComponents;
		}

		/// <summary>
		/// Processes the sheet files of an AEC project, skipping entries without a drawing and
		/// category nodes. With no wanted list, every file becomes an SSheet whose id is the int
		/// hash of its logical path. With a list, each file is compared with the entries in order.
		/// The first entry that matches by name or by that hash, or any entry when si_all_sheets is
		/// set, causes the drawing to be opened read-only, plotted with the DSD fallback, added to
		/// vsheets and closed. Cancellation is checked once per file.
		/// </summary>
		private static void GetAecSheetsContaner(List<vim.SSheet> sheetsComponents, VSHEETS vsheets, List<vim.SSheet> sheets, Autodesk.Aec.Project.ProjectFile[] pfiles, bool si_all_sheets )
		{
			foreach (Autodesk.Aec.Project.ProjectFile pfile in pfiles)
			{
				if (m_progressBar != null && m_progressBar.isCanceled)
				{
					return;
				}

				if (pfile.DwgExists == false || pfile.IsCategory)
				{
					continue;
				}

				if (sheets != null)
				{
					foreach (vim.SSheet sheet in sheets)
					{
						// The step is performed for every entry compared, before the match test,
						// so the bar advances per comparison rather than per exported sheet.
						if (m_progressBar != null)
						{
							m_progressBar.PerformStep(sheet.name);
						}

						// With si_all_sheets true the first entry always matches, so each drawing
						// file is exported exactly once.
						if ( si_all_sheets || sheet.name == pfile.Key.Name  || sheet.id == (int)vim.Hash.Int(pfile.FileLogicalPath.ToString(), 0) )
						{
							Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager,
								pfile.DrawingFullPath, true);


							vim.SSheetImport export_sheet = new vim.SSheetImport
							{
								name = "",
								number = pfile.Key.Name,
								id = (int)vim.Hash.Int(pfile.FileLogicalPath.ToString(), 0),
								guid = pfile.Key.Name,
								desc = new vim.ObjectDescripData { descriptions = new List<vim.EntryStringString>(0) },
								viewPorts = new List<vim.SViewPort>(1)
							};
							export_sheet.SetBindingData( Export.GetScene().BindData );

							if( !string.IsNullOrEmpty( doc.Database.SummaryInfo.RevisionNumber) )
							{
								export_sheet.desc.descriptions.Add(new vim.EntryStringString
								{
									key = "Revision Number",
									value = doc.Database.SummaryInfo.RevisionNumber
								}
								);
							}

							if (vsheets != null)
							{
								string dwf_path = vsheets.MakeSheetFilePath(export_sheet);
								if (!DWF_Plot(doc, dwf_path, vsheets.GetThumbPath(dwf_path), pfile.Key.Name, export_sheet ))
								{
									DWF_Export(doc, dwf_path, vsheets.GetThumbPath(dwf_path), pfile.Key.Name);
								}
								vsheets.Add(export_sheet);
							}

							// Both branches break, so a file is exported at most once even when
							// closing it fails.
							try
							{
								doc.CloseAndDiscard();
								break;
							}
							catch (Exception)
							{
								break;
							}
						}
					}
				}
				else
				{
					vim.SSheet comp = new vim.SSheet( pfile.Key.Name, (int)vim.Hash.Int(pfile.FileLogicalPath.ToString(), 0) );
					sheetsComponents.Add(comp);
				}
			}
			return;
		}

		/// <summary>
		/// Returns the first codec in the list whose FormatID equals the format's Guid, or null
		/// when none does.
		/// </summary>
		private static System.Drawing.Imaging.ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
		{
			var codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders();
			foreach (var codec in codecs)
				if (codec.FormatID == format.Guid)
					return codec;
			
			return null;
		}

		/// <summary>
		/// Fallback output path that publishes one layout of acDoc through a temporary DSD file.
		/// The layout is the one named layout_name, or the first layout when the name is empty, or
		/// else the first layout other than Model; if there is no such layout, nothing is written.
		/// Output goes to file_path, and preview images are then requested for it.
		/// </summary>
		private static void DWF_Export(Autodesk.AutoCAD.ApplicationServices.Document acDoc, string file_path, string path_thumb, string layout_name)
        {
			// file_path is split into the output file name and its folder, and the folder becomes
			// the DSD project path.
			string outfile = Path.GetFileName(file_path);
			file_path = Path.GetDirectoryName(file_path);

			Autodesk.AutoCAD.PlottingServices.DsdEntry dsdEntry = null;

			// BACKGROUNDPLOT is set to 0 so publishing runs in the foreground and the output
			// already exists when the rename below looks for it.
			short bgPlot = (short)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BACKGROUNDPLOT");
			Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", 0);

			List<Autodesk.AutoCAD.DatabaseServices.ObjectId> layoutIds = GetLayoutIds(acDoc.Database);

			string fileNameWoExtension = Path.GetFileName(acDoc.Name);
			string path = Path.GetDirectoryName(acDoc.Name);
			using (Autodesk.AutoCAD.DatabaseServices.Transaction t = acDoc.Database.TransactionManager.StartTransaction())
			{
				Autodesk.AutoCAD.PlottingServices.DsdEntryCollection collection =
					new Autodesk.AutoCAD.PlottingServices.DsdEntryCollection();
				bool bCreateSheetlist = false;

				foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId layoutId in layoutIds)
				{
					Autodesk.AutoCAD.DatabaseServices.Layout layout = t.GetObject(layoutId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Layout;
					// && binds tighter than ||, so a layout qualifies when its name equals
					// layout_name; when layout_name is empty, the first layout found qualifies.
					if (layout != null && !string.IsNullOrEmpty( layout_name) && layout.LayoutName == layout_name || layout != null && string.IsNullOrEmpty(layout_name) )
					{
						dsdEntry = new Autodesk.AutoCAD.PlottingServices.DsdEntry();
						dsdEntry.DwgName = acDoc.Name;
						dsdEntry.Layout = layout.LayoutName;
						dsdEntry.Title = outfile;
						dsdEntry.NpsSourceDwg = dsdEntry.DwgName;
						dsdEntry.Nps = "Setup1";
						collection.Add(dsdEntry);

						bCreateSheetlist = true;
						break;
					}
				}
				// If no layout matched the name, the first layout not named Model is used instead.
				if (!bCreateSheetlist)
				{
					foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId layoutId in layoutIds)
					{
						Autodesk.AutoCAD.DatabaseServices.Layout layout = t.GetObject(layoutId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Layout;
						if (!(layout.LayoutName == "Model"))
						{
							bCreateSheetlist = true;
							dsdEntry = new Autodesk.AutoCAD.PlottingServices.DsdEntry();
							dsdEntry.DwgName = acDoc.Name;
							dsdEntry.Layout = layout.LayoutName;
							dsdEntry.Title = outfile;
							dsdEntry.NpsSourceDwg = dsdEntry.DwgName;
							dsdEntry.Nps = "Setup1";
							collection.Add(dsdEntry);
							bCreateSheetlist = true;
							break;
						}
					}
				}

				if (bCreateSheetlist)
				{
					// The DSD file is named after the drawing, so for a drawing A-101.dwg it is
					// A-101.dsd in the output folder. It is deleted once it has been read back.
					fileNameWoExtension = Path.GetFileNameWithoutExtension(fileNameWoExtension);

					Autodesk.AutoCAD.PlottingServices.DsdData dsdData = new Autodesk.AutoCAD.PlottingServices.DsdData();
					dsdData.SheetType = Autodesk.AutoCAD.PlottingServices.SheetType.SinglePdf;
					dsdData.ProjectPath = file_path;
					dsdData.DestinationName = outfile;
					if (File.Exists(dsdData.DestinationName))
					{
						File.Delete(dsdData.DestinationName);
					}

					dsdData.SetDsdEntryCollection(collection);
					dsdData.PromptForDwfName = false;
					string dsdpath = Path.Combine(dsdData.ProjectPath, fileNameWoExtension + ".dsd");
					dsdData.WriteDsd(dsdpath);

					StreamReader sr = new StreamReader(dsdpath);
					string sData = sr.ReadToEnd();
					sr.Close();
					// After WriteDsd, a text rewrite turns the PromptForDwfName flag off in the
					// file, and ReadDsd loads the edited job back, so publishing does not ask for
					// an output name.
					sData = sData.Replace("PromptForDwfName=TRUE", "PromptForDwfName=FALSE");
					StreamWriter sw = new StreamWriter(dsdpath);
					sw.Write(sData);
					sw.Close();
					dsdData.ReadDsd(dsdpath);
					System.IO.File.Delete(dsdpath);

					// The plotter configuration is looked up in each folder of the
					// PrinterConfigPath preference, a semicolon-separated list read through
					// late-bound COM calls on the application object, and the first folder holding
					// the file wins. If none holds it, or the lookup throws, the bare file name is
					// used.
					string printerAutoCAD = "DWG To PDF.pc3";
	                try
					{
						Type apptype = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication.GetType();
						object preferences = apptype.InvokeMember("Preferences", BindingFlags.GetProperty, null, Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication, null);
						object files = preferences.GetType().InvokeMember("Files", BindingFlags.GetProperty, null, preferences, null);
						string printerPath = (string)files.GetType().InvokeMember("PrinterConfigPath", BindingFlags.GetProperty, null, files, null);
						if (!string.IsNullOrEmpty(printerPath))
						{
							string[] subs = printerPath.Split(';');
							for (int i = 0; i < subs.Length; i++)
							{
								if (File.Exists(Path.Combine(subs[i], printerAutoCAD)))
								{
									printerAutoCAD = Path.Combine(subs[i], printerAutoCAD);
									break;
								}
							}
						}
					}
					catch (System.Exception exc)
					{
						amazon.lib.Log.Write("By getting PrinterConfigPath Exception occured: {0}", exc.ToString());
					}

					Autodesk.AutoCAD.PlottingServices.PlotConfig plotConfig = Autodesk.AutoCAD.PlottingServices.PlotConfigManager.SetCurrentConfig(printerAutoCAD);
					Autodesk.AutoCAD.ApplicationServices.Core.Application.Publisher.PublishExecute(dsdData, plotConfig);

					// Publishing may append .pdf to the requested name, and such a file is renamed
					// to the exact path chosen by vsheets. For example, for a path ending in S1
					// the output S1.pdf becomes S1.
					string outFile = Path.Combine(file_path, outfile);
					if (File.Exists(outFile + ".pdf"))
					{
						File.Move(outFile + ".pdf", outFile);
					}

					MarkersApp.Instance.Previews_Request(outFile, path_thumb);
				}
			}
		}


        /// <summary>
        /// Primary output path: records the layout's viewports on sheet, then plots one layout of
        /// acDoc to file_path with the DWG To PDF plotter and the layout's own media. The layout is
        /// chosen as in DWF_Export. Returns false only when an exception is thrown, which makes
        /// OpenSheet and GetAecSheetsContaner try DWF_Export. It returns true even when no layout
        /// qualifies or a plot is already running, and in those cases no plot is made.
        /// </summary>
        private static bool DWF_Plot(Autodesk.AutoCAD.ApplicationServices.Document acDoc, string file_path, string path_thumb, string layout_name, vim.SSheetImport sheet)
        {
            string outfile = Path.GetFileName(file_path);
            file_path = Path.GetDirectoryName(file_path);

            short bgPlot = (short)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BACKGROUNDPLOT");
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("BACKGROUNDPLOT", 0);

            List<Autodesk.AutoCAD.DatabaseServices.ObjectId> layoutIds = GetLayoutIds(acDoc.Database);

            string fileNameWoExtension = Path.GetFileName(acDoc.Name);
            string path = Path.GetDirectoryName(acDoc.Name);
            try
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction t = acDoc.Database.TransactionManager.StartTransaction())
                {
                    // dsdpath holds the full output file path, which is passed to BeginDocument as
                    // the plot-to-file target.
                    string dsdpath = Path.Combine(file_path, outfile);
                    Autodesk.AutoCAD.PlottingServices.DsdEntryCollection collection = new Autodesk.AutoCAD.PlottingServices.DsdEntryCollection();

                    // layout keeps the last object read, so after the loops it holds the chosen
                    // layout whenever bCreateSheetlist is true.
                    Autodesk.AutoCAD.DatabaseServices.Layout layout = null;
                    bool bCreateSheetlist = false;

                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId layoutId in layoutIds)
                    {
                        layout = t.GetObject(layoutId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Layout;
                        if (layout != null && !string.IsNullOrEmpty(layout_name) && layout.LayoutName == layout_name || layout != null && string.IsNullOrEmpty(layout_name))
                        {
                            bCreateSheetlist = true;
                            break;
                        }
                    }
                    if (!bCreateSheetlist)
                    {
                        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId layoutId in layoutIds)
                        {
                            layout = t.GetObject(layoutId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Layout;
                            if (!(layout.LayoutName == "Model"))
                            {
                                bCreateSheetlist = true;
                                break;
                            }
                        }
                    }
                    if (bCreateSheetlist)
                    {
                        // Viewports are recorded before plotting, while layout still refers to the
                        // chosen layout.
                        ExportViewports(layout, sheet);

						fileNameWoExtension = Path.GetFileNameWithoutExtension(fileNameWoExtension);
                        Autodesk.AutoCAD.DatabaseServices.LayoutManager layoutMgr = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current;
                        // The chosen layout is made current in the active document before
                        // plotting. GetSheetsLit restores the original layout afterwards.
                        if (layoutMgr.CurrentLayout != layout.LayoutName)
                        {
                            layoutMgr.CurrentLayout = layout.LayoutName;
                        }

                        Autodesk.AutoCAD.PlottingServices.PlotInfo plotInfo = new Autodesk.AutoCAD.PlottingServices.PlotInfo();
						plotInfo.Layout = layout.Id;
                        // The layout's plot settings are copied into an override so the layout
                        // itself is not changed. Plot type, standard scale and the plotter with
                        // the layout's canonical media name are set on the copy, and the
                        // validator's MatchEnabled policy lets the media be matched when the name
                        // does not fit exactly.
                        Autodesk.AutoCAD.DatabaseServices.PlotSettings ps = new Autodesk.AutoCAD.DatabaseServices.PlotSettings(layout.ModelType);
                        ps.CopyFrom(layout);
                        Autodesk.AutoCAD.DatabaseServices.PlotSettingsValidator psv = Autodesk.AutoCAD.DatabaseServices.PlotSettingsValidator.Current;
                        psv.SetPlotType(ps, Autodesk.AutoCAD.DatabaseServices.PlotType.Layout);
                        psv.SetUseStandardScale(ps, true);
                        psv.SetUseStandardScale(ps, true);
                        amazon.lib.Log.Write("Set Media name: {0}",layout.CanonicalMediaName);
                        psv.SetPlotConfigurationName(ps, "DWG To PDF.pc3", layout.CanonicalMediaName );
                        plotInfo.OverrideSettings = ps;
                        Autodesk.AutoCAD.PlottingServices.PlotInfoValidator plotInfoValidator = new Autodesk.AutoCAD.PlottingServices.PlotInfoValidator();
                        plotInfoValidator.MediaMatchingPolicy = Autodesk.AutoCAD.PlottingServices.MatchingPolicy.MatchEnabled;
                        plotInfoValidator.Validate(plotInfo);


                        // A plot engine runs only when no other plot is in progress; otherwise
                        // this step is skipped. The Begin and End calls must nest in this order:
                        // plot, document, page, graphics, then closed in reverse.
                        if (Autodesk.AutoCAD.PlottingServices.PlotFactory.ProcessPlotState == Autodesk.AutoCAD.PlottingServices.ProcessPlotState.NotPlotting)
                        {
                            using (Autodesk.AutoCAD.PlottingServices.PlotEngine pe = Autodesk.AutoCAD.PlottingServices.PlotFactory.CreatePublishEngine())
                            {
                                // Progress dialog for a non-preview plot of one sheet, with a
                                // cancel sheet button.
                                using (Autodesk.AutoCAD.PlottingServices.PlotProgressDialog ppd = new Autodesk.AutoCAD.PlottingServices.PlotProgressDialog(false, 1, true))
                                {
                                    pe.BeginPlot(ppd, null);
                                    // The fifth argument true plots to file, written to dsdpath,
                                    // and one copy is made.
                                    pe.BeginDocument(plotInfo, acDoc.Name, null, 1, true, dsdpath);
                                    Autodesk.AutoCAD.PlottingServices.PlotPageInfo ppi = new Autodesk.AutoCAD.PlottingServices.PlotPageInfo();
                                    pe.BeginPage(ppi, plotInfo, true, null);
                                    pe.BeginGenerateGraphics(null);
                                    pe.EndGenerateGraphics(null);
                                    pe.EndPage(null);
                                    pe.EndDocument(null);
                                    pe.EndPlot(null);
                                }
                            }
                        }

                        {
                            string outFile = Path.Combine(file_path, outfile);
                            if (File.Exists(outFile + ".pdf"))
                            {
                                File.Move(outFile + ".pdf", outFile);
                            }
                            MarkersApp.Instance.Previews_Request(outFile, path_thumb);
                        }
                    }
                    // The transaction only read objects, and committing ends it.
                    t.Commit();
                }
            }
            catch (System.Exception exc)
            {
                amazon.lib.Log.Write("Durign ploting a sheet Exception occured: {0}", exc.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Records the viewports of a layout on sheet for later mapping between paper and model
        /// space. Conversion factors from the active document's INSUNITS to feet and to millimetres
        /// are computed once. The first viewport id is skipped, since in AutoCAD it is the layout's
        /// own paper space viewport, and each further viewport adds one SViewPort. Any exception is
        /// logged and keeps the viewports recorded so far.
        /// </summary>
        private static void ExportViewports(Autodesk.AutoCAD.DatabaseServices.Layout layout, vim.SSheet sheet )
        {
            try
            {
                int count = 0;
                sheet.cad_creator = (int)vim.HostApp.Id.Autocad;

                Autodesk.AutoCAD.ApplicationServices.Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                double conv_to_ft = Autodesk.AutoCAD.DatabaseServices.UnitsConverter.GetConversionFactor(acDoc.Database.Insunits, Autodesk.AutoCAD.DatabaseServices.UnitsValue.Feet);
                double conv_to_mm = Autodesk.AutoCAD.DatabaseServices.UnitsConverter.GetConversionFactor(acDoc.Database.Insunits, Autodesk.AutoCAD.DatabaseServices.UnitsValue.Millimeters);
                using (Autodesk.AutoCAD.DatabaseServices.Transaction t = acDoc.Database.TransactionManager.StartTransaction())
                {
                    foreach (var viewPortId in layout.GetViewports())
                    {
                        count++;

                        if (count == 1)
                            continue;
                        Autodesk.AutoCAD.DatabaseServices.Viewport viewPort = t.GetObject((Autodesk.AutoCAD.DatabaseServices.ObjectId)viewPortId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Viewport;

                        // Paper size is in millimetres and is divided by the millimetre factor to
                        // get drawing units, with width and height swapped for 90 or 270 degree
                        // rotation. For example, a 420 x 297 mm sheet rotated 90 degrees in a
                        // millimetre drawing gives a maximum of 297 x 420.
                        sheet.outline = new vim.BoundingBox2
                        {
                            minPt = new vim.Vector2d { x = 0, y = 0 },
                            maxPt = new vim.Vector2d
                            {
                                x = (layout.PlotRotation != Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees000 && 
                                    layout.PlotRotation != Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees180)? layout.PlotPaperSize.Y / conv_to_mm : layout.PlotPaperSize.X / conv_to_mm,
                                y = (layout.PlotRotation != Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees000 &&
                                    layout.PlotRotation != Autodesk.AutoCAD.DatabaseServices.PlotRotation.Degrees180) ? layout.PlotPaperSize.X / conv_to_mm : layout.PlotPaperSize.Y / conv_to_mm
                            }
                        };

                        {
                            // The outline is then replaced by the layout limits as they stand in
                            // paper space units, so the paper size value above does not survive.
                            vim.BoundingBox2  bbx = sheet.outline;
                            vim.Vector2d minp = new vim.Vector2d();
                            minp.x = layout.Limits.MinPoint.X;  minp.y = layout.Limits.MinPoint.Y;
                            bbx.minPt = minp;
                            vim.Vector2d maxp = new vim.Vector2d();
                            maxp.x = layout.Limits.MaxPoint.X;
                            maxp.y = layout.Limits.MaxPoint.Y;
                            bbx.maxPt = maxp;
                            sheet.outline = bbx;
                        }

                        // The viewport's paper space rectangle comes from its center and size,
                        // with paper Y stored in z. For example, center (100, 50), width 40 and
                        // height 20 give min (80, 0, 40) and max (120, 0, 60).
                        Autodesk.AutoCAD.Geometry.Point3d viewcenter = viewPort.CenterPoint;
                        vim.Vector3d minp3 = new vim.Vector3d { x = viewcenter.X - viewPort.Width / 2.0, y = 0.0, z = viewcenter.Y - viewPort.Height / 2.0 };
                        vim.Vector3d maxp3 = new vim.Vector3d { x = viewcenter.X + viewPort.Width / 2.0, y = 0.0, z = viewcenter.Y + viewPort.Height / 2.0 };

                        Autodesk.AutoCAD.Geometry.Vector3d viewDirection = viewPort.ViewDirection;
                        Autodesk.AutoCAD.Geometry.Point3d viewTarget = viewPort.ViewTarget;
                        // Builds the display-to-world matrix: the plane normal to the view
                        // direction is moved to the view target, then turned by minus the twist
                        // angle around the view direction through the target. PreMultiplyBy
                        // applies each new matrix after the ones already in it.
                        Autodesk.AutoCAD.Geometry.Matrix3d dcsToWcs = Autodesk.AutoCAD.Geometry.Matrix3d.PlaneToWorld(viewDirection);
                        dcsToWcs = dcsToWcs.PreMultiplyBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(viewTarget - Autodesk.AutoCAD.Geometry.Point3d.Origin));
                        dcsToWcs = dcsToWcs.PreMultiplyBy(Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(-viewPort.TwistAngle, viewDirection, viewTarget));

                        {
                            // The crop box spans the viewport's width and height from zero, so in
                            // the example above its maximum is (40, 0, 20). Its transform is
                            // converted from the matrix using the feet factor.
                            vim.BoundingBoxXYZ cropBox = new vim.BoundingBoxXYZ
                            {
                                minPt = new vim.Vector3d(0.0, 0.0, 0.0),
                                maxPt = new vim.Vector3d(Math.Abs(maxp3.x - minp3.x), 0.0, Math.Abs(maxp3.z - minp3.z)),
                                transform = Utils.ToTransformD(dcsToWcs, conv_to_ft)
                            };

                            // The origin height is the middle of the drawing extents in Z,
                            // converted to feet.
                            var izmer = conv_to_ft * 0.5 * (acDoc.Database.Extmin.Z + acDoc.Database.Extmax.Z);
                            // Origin X and Y in feet: the model space view center is offset by the
                            // paper center divided by the viewport scale, and the lower paper
                            // corner divided by the scale is subtracted. In feet units with
                            // CustomScale 0.5, minp3.x 80 gives mpx -160, and a view center X of
                            // 300 with paper center X 100 gives -(300 - 200) - 160 = -260.
                            var mpx = -1 * minp3.x * conv_to_ft / viewPort.CustomScale;
                            var mpy = -1 * minp3.z * conv_to_ft / viewPort.CustomScale;
                            cropBox.transform.Orig = new vim.Vector3d(
                                -(viewPort.ViewCenter.X - viewcenter.X / viewPort.CustomScale) * conv_to_ft + mpx,
                                izmer,
                                -(viewPort.ViewCenter.Y - viewcenter.Y / viewPort.CustomScale) * conv_to_ft + mpy
                            );
                            // cropBoxScale turns paper length into model length in feet. For a
                            // millimetre drawing, whose factor is about 0.00328, a CustomScale of
                            // 0.01 gives about 0.328.
                            sheet.viewPorts.Add( new vim.SViewPort
                            {
                                Id = viewPort.Id.Handle.ToString(),
                                cropBox = cropBox,
                                boxMax = new vim.Vector3 { x = (float)maxp3.x, y = (float)maxp3.z, z = 0.0f },
                                boxMin = new vim.Vector3 { x = (float)minp3.x, y = (float)minp3.z, z = 0.0f },
                                cropBoxScale = (float)(conv_to_ft / viewPort.CustomScale)
                            }
                                );
                            DorviLin.SLog.Write("ViewPort added: id= {0}\ncropBox minPt = {1}\ncropBox.maxPt = {2}\ncropBoxScale =  {3}\nboxMin = {4}\nboxMax = {5}\ntransform = {6}\n",
                                sheet.viewPorts[sheet.viewPorts.Count - 1].Id,
                                sheet.viewPorts[sheet.viewPorts.Count - 1].cropBox.minPt,
                                sheet.viewPorts[sheet.viewPorts.Count - 1].cropBox.maxPt,
                                sheet.viewPorts[sheet.viewPorts.Count - 1].cropBoxScale,
                                sheet.viewPorts[sheet.viewPorts.Count - 1].boxMin,
                                sheet.viewPorts[sheet.viewPorts.Count - 1].boxMax,
                                sheet.viewPorts[sheet.viewPorts.Count - 1].cropBox.transform
                            );
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                amazon.lib.Log.Write("Durign ExportViewports Exception occured: {0}", exc.ToString());
            }
        }

        /// <summary>
        /// Captures two images of acDoc and saves them with .png appended to file_path and
        /// thumb_path. One is a preview at twice the device-independent display size, and the other
        /// is a 248 x 176 thumbnail. For example, an 1200 x 800 display gives a 2400 x 1600
        /// preview.
        /// </summary>
        public static void PNG_export(Autodesk.AutoCAD.ApplicationServices.Document acDoc, string file_path, string thumb_path)
        {
            Bitmap Preview = acDoc.CapturePreviewImage(
                (uint)acDoc.GraphicsManager.DeviceIndependentDisplaySize.Width * 2,
                (uint)acDoc.GraphicsManager.DeviceIndependentDisplaySize.Height * 2);

            Bitmap Thumbnail = acDoc.CapturePreviewImage(248, 176);
            var codecPng = GetEncoder(System.Drawing.Imaging.ImageFormat.Png);
            Preview.Save(file_path + ".png");
            Thumbnail.Save(thumb_path + ".png");
        }

        /// <summary>
        /// Finds the sheet set sheet shown in active_doc by searching each open sheet set for a
        /// sheet whose drawing file name without extension equals the document's and whose layout
        /// is the current layout. Returns the first hit as a marker with name, number, hashed
        /// handle id and the handle as guid, or null when there is none.
        /// </summary>
        public static vim.SMarker.Sheet IdentifyWith_AcSmSheet(Autodesk.AutoCAD.ApplicationServices.Document active_doc)
		{
			vim.SMarker.Sheet identified_sheet = null;
			string layout_name = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout;
			ACSMCOMPONENTS23Lib.AcSmSheetSetMgr sheetSetMgr = new ACSMCOMPONENTS23Lib.AcSmSheetSetMgr();

			ACSMCOMPONENTS23Lib.IAcSmEnumDatabase iter = sheetSetMgr.GetDatabaseEnumerator();
			for (ACSMCOMPONENTS23Lib.AcSmDatabase database = iter.Next(); database != null; database = iter.Next())
			{
				ACSMCOMPONENTS23Lib.AcSmSheetSet sset = database.GetSheetSet();
				identified_sheet = TryGetSheetAs_AcSmSheet(sset.GetSheetEnumerator(),
					Path.GetFileNameWithoutExtension(active_doc.Name), layout_name);
				if (identified_sheet != null)
				{
					break;
				}
			}
			return identified_sheet;
		}

		/// <summary>
		/// Recursive search through a sheet set enumerator. Subsets with empty names are skipped,
		/// and a match inside a subset ends the whole search.
		/// </summary>
		private static vim.SMarker.Sheet TryGetSheetAs_AcSmSheet(ACSMCOMPONENTS23Lib.IAcSmEnumComponent iter, string fname, string current_layout)
		{
			for (ACSMCOMPONENTS23Lib.IAcSmComponent component = iter.Next(); component != null ; component = iter.Next() )
			{
				string type = component.GetTypeName();
				switch(type)
				{
					case "AcSmSubset":
					ACSMCOMPONENTS23Lib.AcSmSubset subset = (ACSMCOMPONENTS23Lib.AcSmSubset)component;
					{
						string subset_name = subset.GetName();
						if( string.IsNullOrEmpty( subset_name ) )
						{
							// continue inside the switch moves to the next component of the
							// enclosing for loop.
							continue;
						}
						vim.SMarker.Sheet identified_mark = TryGetSheetAs_AcSmSheet(subset.GetSheetEnumerator(), fname, current_layout);
						if (identified_mark != null)
						{
							return identified_mark;
						}
					}
                    break;

					case "AcSmSheet":
					{
						ACSMCOMPONENTS23Lib.AcSmSheet sheet = (ACSMCOMPONENTS23Lib.AcSmSheet)component;
			            System.IO.FileInfo fi = new System.IO.FileInfo(sheet.GetLayout().GetFileName());
						// Only file names without folder are compared, so drawings with the same
						// name in different folders compare equal.
						if ( fi != null && System.IO.Path.GetFileNameWithoutExtension( fi.FullName ) == fname && sheet.GetLayout().GetName() == current_layout)
						{
							vim.SMarker.Sheet identified_mark = new vim.SMarker.Sheet()
							{
								name = sheet.GetName(),
								number = sheet.GetNumber(),
								id = (int)vim.Hash.Int(sheet.GetObjectId().GetHandle(), 0),
								guid = sheet.GetObjectId().GetHandle()
							};
							return identified_mark;
						}
					}
                    break;
				}
			}
			return null;
		}


		/// <summary>
		/// Finds the AEC project sheet whose drawing file name without extension equals the active
		/// document's. The marker's number is the sheet key's Id, which OpenSheet_AecSheet compares
		/// against later. Returns null when there is no current project or no match.
		/// </summary>
		public static vim.SMarker.Sheet IdentifyWith_AecSheet(Autodesk.AutoCAD.ApplicationServices.Document active_doc)
		{
			vim.SMarker.Sheet identifed_mark = null;
			string fname = Path.GetFileNameWithoutExtension(active_doc.Name);

			Autodesk.Aec.Project.ProjectBaseManager pbm = Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager;
			if (pbm.HasCurrentProject)
			{
				var proj = pbm.OpenProject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, pbm.CurrentProjectFileName.Path);
				Autodesk.Aec.Project.ProjectFile[] pfiles = proj.GetSheets();
			    foreach (Autodesk.Aec.Project.ProjectFile pfile in pfiles)
				{
					if (pfile.DwgExists == false ||pfile.IsCategory)
					{
						continue;
					}
					
					if (Path.GetFileNameWithoutExtension(pfile.FileFullPath) == fname)
					{
						identifed_mark = new vim.SMarker.Sheet()
						{
							name = pfile.Key.Name,
							number = pfile.Key.Id.ToString(),
							id = (int)vim.Hash.Int(pfile.FileLogicalPath.ToString(), 0),
							guid = pfile.Key.Name
						};
						break;
					}
				}
			}
			return identifed_mark;
		}

		/// <summary>
		/// Marker for a drawing outside any sheet set or project: name and guid are the file name
		/// without extension, number is 0, and id is the hash of the current layout name. For
		/// example, Plan.dwg on Layout1 gives name Plan and an id hashed from Layout1. With no
		/// layout manager the empty string is hashed, and an unnamed document is named unnamed.
		/// </summary>
		public static vim.SMarker.Sheet IdentifyWith_OpenedSheet(Autodesk.AutoCAD.ApplicationServices.Document active_doc)
		{
			string lname = (Autodesk.AutoCAD.Runtime.RXObject)Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current == null ?
				"" : Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout;

			string fname = Path.GetFileNameWithoutExtension((string.IsNullOrEmpty( active_doc.Name)) ? "unnamed":active_doc.Name);
			vim.SMarker.Sheet identifed_mark = new vim.SMarker.Sheet()
			{
				name = fname,
				number = "0",
				id = (int)vim.Hash.Int(lname, 0),
				guid = fname
			};

			return identifed_mark;
		}

		/// <summary>
		/// Reopens the AEC sheet described by a marker from IdentifyWith_AecSheet, matching on key
		/// name and key Id. The drawing is opened read-only unless it is already the active
		/// document, and then true is returned. Returns false when no project is current, nothing
		/// matches or opening throws.
		/// </summary>
		public static bool OpenSheet_AecSheet(vim.SMarker.Sheet mar)
		{
			Autodesk.Aec.Project.ProjectBaseManager pbm = Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager;
			if (pbm.HasCurrentProject)
			{
				var proj = pbm.OpenProject(Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, pbm.CurrentProjectFileName.Path);
				Autodesk.Aec.Project.ProjectFile[] pfiles = proj.GetSheets();
				foreach (Autodesk.Aec.Project.ProjectFile pfile in pfiles)
				{
					if (pfile.DwgExists == false || pfile.IsCategory)
					{
						continue;
					}

					if( pfile.Key.Name != mar.name)
					{
						continue;
					}

					if ( pfile.Key.Id.ToString() == mar.number)
					{
						try
						{
							if (pfile.DrawingFullPath != Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name)
							{
								Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(
									Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, pfile.DrawingFullPath, true);
							}
							return true;
						}
						catch (Exception)
						{
							return false;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Reopens a sheet set sheet described by a marker from IdentifyWith_AcSmSheet by searching
		/// every open sheet set. Returns true once a sheet is found and its layout is made current.
		/// </summary>
		public static bool OpenSheet_AcSmSheet(vim.SMarker.Sheet mar)
		{
			ACSMCOMPONENTS23Lib.AcSmSheetSetMgr sheetSetMgr = new ACSMCOMPONENTS23Lib.AcSmSheetSetMgr();
			string my_acLayoutMgr = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout;
			ACSMCOMPONENTS23Lib.IAcSmEnumDatabase iter = sheetSetMgr.GetDatabaseEnumerator();
			for (ACSMCOMPONENTS23Lib.AcSmDatabase database = iter.Next(); database != null; database = iter.Next())
			{
				ACSMCOMPONENTS23Lib.AcSmSheetSet sset = database.GetSheetSet();
				if (TryFind_AcSmSheet(sset.GetSheetEnumerator(), mar))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Matches on sheet name and number, skipping subsets with empty names. The drawing is
		/// opened when it is not the active document, and then its layout is made current. A failed
		/// layout switch returns false and stops the search.
		/// </summary>
		private static bool TryFind_AcSmSheet(ACSMCOMPONENTS23Lib.IAcSmEnumComponent iter, vim.SMarker.Sheet mar)
		{
			for (ACSMCOMPONENTS23Lib.IAcSmComponent component = iter.Next(); component != null; component = iter.Next())
			{
				string type = component.GetTypeName();

				if(type == "AcSmSubset")
				{
					ACSMCOMPONENTS23Lib.AcSmSubset subset = (ACSMCOMPONENTS23Lib.AcSmSubset)component;
						string subset_name = subset.GetName();
						if (string.IsNullOrEmpty(subset_name))
						{
							continue;
						}

					if (TryFind_AcSmSheet(subset.GetSheetEnumerator(), mar))
					{
						return true;
					}
				}
				else if (type == "AcSmSheet")
				{
					ACSMCOMPONENTS23Lib.AcSmSheet sheet = (ACSMCOMPONENTS23Lib.AcSmSheet)component;
                    System.IO.FileInfo fi = new System.IO.FileInfo(sheet.GetLayout().GetFileName());
					if (sheet.GetName() == mar.name && sheet.GetNumber() == mar.number)
					{
						if (fi.FullName != Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name)
						{
							Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, fi.FullName, true);
						}
                        // The active document is locked because the layout is changed from outside
                        // a command.
                        using (
							Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument()
						)
						{
							Autodesk.AutoCAD.DatabaseServices.LayoutManager lmgr = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current;
							try
							{
								lmgr.CurrentLayout = sheet.GetLayout().GetName();
							}
							catch (Exception)
							{
								return false;
							}
						}
						return true;
					}
				}
			}

			return false;
		}


        /// <summary>
        /// Flattens the tree in pre-order: a node's own sheets come first, then each child's.
        /// Appends to the given list and returns it, and a null node adds nothing.
        /// </summary>
        public static List<vim.SSheet> GetAllSheetsRecurse(SheetContainer node, List<vim.SSheet> sheets)
        {
            if (node != null)
            {
                foreach (vim.SSheet sh in node.m_sheets)
                {
                    sheets.Add(sh);
                }
                foreach (SheetContainer child in node.m_childs)
                {
                    sheets = GetAllSheetsRecurse(child,  sheets);
                }
            }
            return sheets;
        }

    }
}
