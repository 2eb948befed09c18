/*
 * Exports the sheet models of the active MicroStation design file to PDF through the print and
 * publish API, and records each printed sheet, with its viewports, in a VSHEETS collection.
 * ExportSheets is the entry point: it sizes the progress bar, prints each selected sheet of the
 * current file through PrintSheet, and can also walk every .dgn/.dwg file under the active file's
 * folder, opening each one in turn. PrintSheet picks a printer form, publishes one PDF per sheet
 * and, when that file exists, asks for a preview and fills in viewport geometry through
 * InsertViewportsToSheet. Selection strings take the form "full path|sheet name". Opening other
 * files changes the session's active file, so paths and models are always read back from the
 * session after a switch, and Setup3D_Model runs last to put a 3D model and a view group back in
 * place.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using vimexp;
using ralveto;


namespace Evvirel
{
    /// <summary>
    /// Holds two pieces of shared state: the model that was active at construction and the progress
    /// bar that every print step reports to. Methods that open other design files change the
    /// session's active file without updating m_model; only Setup3D_Model reassigns it.
    /// </summary>
    class BenlteySheets
    {
        // Dll functions
        [System.Runtime.InteropServices.DllImport("EvvirelTools5.dll", SetLastError = false, CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = false, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern void GetModelRefRange(IntPtr model_ref, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.Out] double[] pResult);

        /// <summary>
        /// Its file supplies the sheet list in ExportSheets and InitProgressBar, and Setup3D_Model
        /// replaces it with the model it restores.
        /// </summary>
        Bentley.DgnPlatformNET.DgnModel m_model;
        /// <summary>
        /// isCanceled is polled between files and models. When PerformStep returns true, PrintSheet
        /// stops the current sheet.
        /// </summary>
        ProgressBar m_progressBar;
        public BenlteySheets(ProgressBar pb)
        {
            m_progressBar = pb;
            // Captured once, so later changes to the session's active model do not reach m_model.
            m_model = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModel();
        }

        /// <summary>
        /// Lists only the sheet models of the active file itself, not those of its attachments.
        /// Each sheet carries the full file path both in TempFilePath and in a "filePath"
        /// description. Any exception is logged and the container built so far is returned, so
        /// callers may receive an empty or partial list rather than an exception.
        /// </summary>
        public static SheetContainer GetSheetList()
        {
            SheetContainer sheet_container = new SheetContainer("Root");
            try
            {                
                Bentley.DgnPlatformNET.DgnFile activeDgnFile = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnFile();
                string dgn_name = activeDgnFile.GetFileName();

                foreach (var mi in activeDgnFile.GetModelIndexCollection())
                {
                    if (mi.ModelType == Bentley.DgnPlatformNET.DgnModelType.Sheet)
                    {
                        vim.ObjectDescripData desc = new vim.ObjectDescripData();
                        desc.descriptions = new List<vim.EntryStringString>();
                        desc.descriptions.Add(new vim.EntryStringString() { key = "filePath", value = dgn_name });
                        // The id is a hash of sheet name plus full file path, cast to int, so two
                        // sheets with the same name in different files get different hash inputs.
                        vim.SSheet _sheet = new vim.SSheet(mi.Name, (int)vim.Hash.Int(mi.Name.ToString() + dgn_name.ToString()));
                        _sheet.TempFilePath = dgn_name;
                        _sheet.desc = desc;
                        sheet_container.Add(_sheet);
                    }
                }
                DorviLin.SLog.Write("GetSheetList where sheets found: {0}", sheet_container.m_sheets.Count);
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write("On GetSheetList exception occurred: {0}", ex.ToString());
            }
            return sheet_container;
        }

        /// <summary>
        /// Appends every sheet model of the model's file to sts, then recurses into its
        /// attachments. Recursion runs only when files.Add returns true, so a file reached through
        /// several attachments, or through a cycle of attachments, is entered once. The root file
        /// is keyed by bare file name, while attachments are keyed by AttachFileName.
        /// </summary>
        void SearchSheetsInAttachment(Bentley.DgnPlatformNET.DgnModelRef model, List<vim.SSheet> sts, HashSet<string> files)
        {        
            if (model == null)
                return;
            // Attachments are loaded before they are listed so that att.GetDgnModel can return a
            // model for the recursion. A null model stops that branch at the check above.
            model.ReadAndLoadDgnAttachments(new Bentley.DgnPlatformNET.DgnAttachmentLoadOptions(true, true, false));
            var attachments = model.GetDgnAttachments();
            
            var model_s = model.GetDgnFile();
            string dgn_name = model_s.GetFileName();
            files.Add(Path.GetFileName(model_s.GetFileName()));
            foreach (var mi in model_s.GetModelIndexCollection())
            {
                if (mi.ModelType == Bentley.DgnPlatformNET.DgnModelType.Sheet)
                {
                    vim.SSheet _sheet = new vim.SSheet(mi.Name, (int)vim.Hash.Int(mi.Name.ToString() + dgn_name.ToString()));
                    sts.Add(_sheet);
                }
            }

            foreach (var att in attachments)
            {
                // Missing attachment files are skipped before they are added to the set.
                if (!att.IsMissingFile && files.Add(att.AttachFileName))               
                    SearchSheetsInAttachment(att.GetDgnModel(), sts, files);
            }
        }

        /// <summary>
        /// Returns the active file's full name with its directory prefix removed, so the leading
        /// separator is kept. For example, "C:\proj\a.dgn" has a directory of length 7, which gives
        /// "\a.dgn". The result follows whatever file is active at the moment of the call, so it
        /// changes after another file is opened.
        /// </summary>
        public static string GetRelativePath()
        {
            string app_root_folder = Path.GetDirectoryName(Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnFile().GetFileName());
            Bentley.DgnPlatformNET.DgnFile project_file = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnFile();
            string dgn_name = project_file.GetFileName();
            return dgn_name.Substring(app_root_folder.Length);
        }

        /// <summary>
        /// The file list is built once from the active file's folder and all its subfolders.
        /// Extensions are compared exactly against the list, so only lowercase ".dgn" and ".dwg"
        /// match. Each file that passes ShouldFileBeOpen is opened, and its selected sheets are
        /// activated and printed one by one.
        /// </summary>
        public void PrintSheetsFromDirectory(VSHEETS vsheets, vim.ExportParams export_params)
        {
            // Kept so the base file can be skipped in the loop, since ExportSheets has already
            // printed it, and reopened once the loop ends.
            string fnBase = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnFile().GetFileName();
            var e = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;

            string app_root_folder = Path.GetDirectoryName(Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnFile().GetFileName()); // get path for root folder 
            List<string> extensions = new List<string> { ".dgn", ".dwg" };
            var files = Directory.GetFiles(app_root_folder, "*.*", SearchOption.AllDirectories).Where(f => extensions.IndexOf(Path.GetExtension(f)) >= 0).ToArray();
            foreach (var fn in files)
            {
                // Cancelling stops the scan, but the base file is still reopened after the loop.
                if (m_progressBar.isCanceled)
                    break;
                if (ShouldFileBeOpen(export_params, fn))
                {
                    if (fnBase == fn)
                        continue;
                    // Opening through the COM application replaces the session's active file. That
                    // is why the next line reads the file from the session rather than from dgn.
                    var dgn = e.OpenDesignFile(fn, true, Bentley.Interop.MicroStationDGN.MsdV7Action.AskUser);
                    
                    var file = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnFile();
                    Bentley.DgnPlatformNET.DgnModel model = null;
                    foreach (var mi in file.GetModelIndexCollection())
                    {
                        if (m_progressBar.isCanceled)
                            break;
                        if (mi.ModelType == Bentley.DgnPlatformNET.DgnModelType.Sheet)
                        {
                            // fn is the full path from the directory scan, so a selection string
                            // must hold that exact path to match.
                            if (mustBePrinted(export_params, mi, fn))
                            {
                                // The sheet is activated first so that the following
                                // GetActiveDgnModel returns a model of this file for PrintSheet.
                                dgn.Models[mi.Name].Activate();

                                model = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModel();
                                // GetRelativePath now reflects the newly opened file, which keeps
                                // hashes and owning names distinct per file.
                                PrintSheet(model, vsheets, mi, GetRelativePath());
                            }
                        }
                    }
                }
            }
            // Reopens the base file after the loop ends normally or on cancellation.
            Bentley.MstnPlatformNET.Session.Instance.NewDesignFile(fnBase);
        }

        /// <summary>
        /// Prints the selected sheets of model's file and then recurses through its attachments,
        /// using files to visit each attachment file once. It returns true if any file had to be
        /// opened along the way, which tells the caller that the active file has changed. sceneId
        /// is only passed down the recursion.
        /// </summary>
        bool ScanLinkedSheetForPrint(VSHEETS vsheets, ulong sceneId, Bentley.DgnPlatformNET.DgnModel model, HashSet<string> files, vim.ExportParams export_params)
        {
            bool wasDgnOpen = false;
            var e = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;

            // The existing note covers unloaded references; in that case nothing is added to
            // files.
            if (model == null) // refference could be unloaded, do nothing for this control
                return wasDgnOpen;

            Bentley.DgnPlatformNET.DgnFile file = model.GetDgnFile();

            string currentFile = file.GetFileName();
            string sceneName = Path.GetFileNameWithoutExtension(file.GetFileName());
            // The root is keyed by bare file name, while the attachment loop below adds
            // AttachFileName values.
            files.Add(Path.GetFileName(file.GetFileName())); // relationship main file

            foreach (var mi in file.GetModelIndexCollection())
            {
                if (mustBePrinted(export_params, mi, currentFile))
                {
                    // When the file is not open, it is opened, the sheet is activated and printed,
                    // the file is closed, and currentFile is opened again. currentFile is this
                    // same file's name, so model and file are then re-read from the session for
                    // the attachment walk below.
                    if (!file.IsOpen)
                    {
                        DorviLin.SLog.Write("Open linked file for print: {0}, model activate: {1}", file.GetFileName(), mi.Name);
                        var dgn = e.OpenDesignFile(file.GetFileName(), true, Bentley.Interop.MicroStationDGN.MsdV7Action.AskUser);

                        dgn.Models[mi.Name].Activate();
                        model = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModel();
                        PrintSheet(model, vsheets, mi, GetRelativePath());

                        dgn.Close();
                        dgn = e.OpenDesignFile(currentFile, true, Bentley.Interop.MicroStationDGN.MsdV7Action.AskUser);
                        model = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModel();
                        file = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnFile();

                        wasDgnOpen = true;
                    }
                    else
                    {
                        // Here the sheet is activated through the COM active design file, but
                        // model is passed as it stands. PrintSheet reloads the sheet by mi.Id from
                        // model's file, so model only needs to supply the right file.
                        e.ActiveDesignFile.Models[mi.Name].Activate();
                        PrintSheet(model, vsheets, mi, GetRelativePath());
                    }
                }
            }

            // Loads attachments so each att.GetDgnModel can return a model for the recursion.
            model.ReadAndLoadDgnAttachments(new Bentley.DgnPlatformNET.DgnAttachmentLoadOptions(true, true, false));
            var attachmetns = model.GetDgnAttachments();

            // The count is taken once. If the list is replaced below, the loop still uses this
            // original count as its bound.
            int attCount = attachmetns.Count();
            for (int i = 0; i < attCount; i++)
            {
                var att = attachmetns.ElementAt(i);
                if (att.IsMissingFile)
                    continue;
                if (files.Add(att.AttachFileName)) // added new file
                {
                    // |= keeps the flag true once any branch has opened a file, so every later new
                    // attachment also triggers the restore below.
                    wasDgnOpen |= ScanLinkedSheetForPrint(vsheets, sceneId, att.GetDgnModel(), files, export_params);

                    // After a branch opens another file, currentFile is made active again, and
                    // model, file and the attachment list are read back from the session.
                    if (wasDgnOpen) // restore active file after changing
                    {
                        Bentley.MstnPlatformNET.Session.Instance.NewDesignFile(currentFile);
                        model = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModel();
                        file = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnFile();
                        attachmetns = model.GetDgnAttachments(); // Reload the list to track new attachments
                    }
                }
            }
            
            return wasDgnOpen;
        }
        
        /// <summary>
        /// Returns false for any model that is not a sheet, and true for every sheet when
        /// all_sheets is set. Otherwise a selection string must split on '|' into exactly two
        /// parts: a file part equal to fn and a sheet part equal to mi.Name, both compared
        /// case-sensitively. For example, "C:\p\a.dgn|Sheet 1" matches sheet "Sheet 1" only when fn
        /// is "C:\p\a.dgn". A sheet name that contains '|' splits into three parts and can never
        /// match.
        /// </summary>
        bool mustBePrinted(vim.ExportParams export_params, Bentley.DgnPlatformNET.ModelIndex mi, string fn)
        {
            char[] separator = { '|' };
            if (mi.ModelType == Bentley.DgnPlatformNET.DgnModelType.Sheet)
            {
                if (export_params.all_sheets)
                    return true;
                foreach (string str_sheet in export_params.string_sheets)
                {

                    string[] sn = str_sheet.Split(separator);
                    if (sn.Count() == 2 && sn[0] == fn && sn[1] == mi.Name)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets two steps per sheet, matching the two PerformStep calls in PrintSheet, or four per
        /// sheet when model3d is set. For example, 5 sheets give a maximum of 10, or 20 with
        /// model3d. With all_sheets, only the sheets of m_model's file are counted, not those of
        /// files found by the directory scan.
        /// </summary>
        void InitProgressBar(vim.ExportParams export_params)
        {
            if (export_params.all_sheets)
            {

                Bentley.DgnPlatformNET.DgnFile file = m_model.GetDgnFile();
                int sheet_count = 0;
                foreach (var mi in file.GetModelIndexCollection())
                {
                    if (mi.ModelType == Bentley.DgnPlatformNET.DgnModelType.Sheet)
                        sheet_count++;
                }
                m_progressBar.Maximum = export_params.model3d ? sheet_count * 4 : sheet_count * 2;
            }
            else
                m_progressBar.Maximum = export_params.model3d ? export_params.string_sheets.Count * 4 : export_params.string_sheets.Count * 2;
        }

        /// <summary>
        /// Leaves things as they are when the active model is already 3D. Otherwise it loads the
        /// file's last active model or searches the model index for a 3D one, stores the result in
        /// m_model, and makes the file's first view group active.
        /// </summary>
        void Setup3D_Model()
        {
            // Kept as the result if the index loop below finds no models.
            var m = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModel();

            if (Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModel().TreatAs3d)
                return;

            try
            {
                Bentley.DgnPlatformNET.StatusInt stat;
                Bentley.DgnPlatformNET.DgnFile file = m_model.GetDgnFile();
                // A negative id after the cast to int means no last active model is recorded.
                if ((int)file.LastActiveModelId >= 0) // restore the last active model
                    m = file.LoadRootModelById(out stat, file.LastActiveModelId);

                else // we have most probably only sheets where user was, search for 3d
                    foreach (var mi in file.GetModelIndexCollection())
                    {
                        // If no model is 3D, m ends up as the last model in the index.
                        m = file.LoadRootModelById(out stat, (Bentley.DgnPlatformNET.ModelId)mi.Id);
                        if (m.TreatAs3d)
                            break;
                    }

                m_model = m;
                Bentley.DgnPlatformNET.ViewGroupCollection viewGroups = file.GetViewGroups();
                foreach (Bentley.DgnPlatformNET.ViewGroup vg in viewGroups)
                {
                    viewGroups.MakeActive(vg, true);
                    // The break limits activation to the first view group in the collection.
                    break;
                }

            }
            catch (Exception ex)
            {
                // After an exception, m_model keeps whatever value it had before.
                DorviLin.SLog.Write("During Setup3D_Model exception occurred {0}", ex);
            }
        }

        /// <summary>
        /// Entry point for an export run. Sheets of m_model's file that pass mustBePrinted are
        /// printed first, then linked directory files when sheets_from_linked_docs is set.
        /// Exceptions are logged rather than rethrown. Setup3D_Model runs in finally, so it follows
        /// success, cancellation and failure alike.
        /// </summary>
        public void ExportSheets(VSHEETS vsheets, vim.ExportParams export_params)
        {
            DorviLin.SLog.Write("ExportSheets started as all_sheets = {0}, sheet_count = {1}",
                                        export_params.all_sheets, export_params.string_sheets.Count());
             // Must run before any PrintSheet call so that the steps taken fit within the maximum.
             InitProgressBar(export_params);
            if (vsheets != null)
                vsheets.PrepareSheetsFolders();
            try
            {
                Bentley.DgnPlatformNET.DgnFile file = m_model.GetDgnFile();
                // The full path is what mustBePrinted compares against the file part of each
                // selection string.
                string currentFile = file.GetFileName();
                string sceneName = Path.GetFileNameWithoutExtension(file.GetFileName());
                foreach (var mi in file.GetModelIndexCollection())
                {                    
                    if (mustBePrinted(export_params, mi, currentFile))
                    {
                        PrintSheet(m_model, vsheets, mi, GetRelativePath ());
                    }
                }

                if (export_params.sheets_from_linked_docs)
                    PrintSheetsFromDirectory(vsheets, export_params);

            }
            catch (Exception e)
            {
                DorviLin.SLog.Write("On ExportSheets exception occurred: {0}", e.ToString());
            }
            finally
            {
                Setup3D_Model();
            }
        }

        /// <summary>
        /// Only the file part of each "path|sheet" string is compared, so a file is opened if any
        /// selection names it, and mustBePrinted then filters its sheets. With all_sheets, every
        /// scanned file is opened.
        /// </summary>
        bool ShouldFileBeOpen(vim.ExportParams exportParams, string fn)
        {
            if (exportParams.all_sheets)
                return true;

            char[] separator = { '|' };
            // Check in the form of dgn_name|sheet_name
            foreach (var str in exportParams.string_sheets)
            {
                string[] s = str.Split(separator);
                if (s.Count() == 2) // should be of the form "filename|sheet_name"
                    if (s[0] == fn)
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Prints one sheet model to a PDF at the path VSHEETS gives and, when that file appears,
        /// records the sheet with its viewports. The sheet is skipped without any progress step
        /// when its model fails to load or when no view group shows only this model.
        /// </summary>
        void PrintSheet(Bentley.DgnPlatformNET.DgnModel model, VSHEETS vsheets, Bentley.DgnPlatformNET.ModelIndex mi, string relative_path)
        {     
            DorviLin.SLog.Write("Print sheets {0} started.", mi.Name);
            Bentley.DgnPlatformNET.DgnFile file = model.GetDgnFile();
            vim.SSheetImport sheet = new vim.SSheetImport
            {
                name = mi.Name,
                number = ralveto.Utils.GetValidFileName(mi.Id.ToString()),
                id = mi.Id,
                guid = vim.Hash.Int(mi.Name.ToString() + relative_path).ToString(),

                desc = new vim.ObjectDescripData() { descriptions = new List<vim.EntryStringString>(0) },
                viewPorts = new List<vim.SViewPort>(1),
                OwningFilename = Path.GetFileNameWithoutExtension(relative_path),
                cad_creator = 23,
            };
            sheet.SetBindingData(Export.GetScene().BindData);          

            // The output path depends on the sheet fields set above, so it is computed after they
            // are filled in.
            string fnSheetPath = vsheets.MakeSheetFilePath(sheet);
            // This form name is used when the sheet model loads with a status other than Success.
            string paperSize = "ANSI A";
            Bentley.DgnPlatformNET.StatusInt ret;
            Bentley.DgnPlatformNET.DgnModel sheetModel = (Bentley.DgnPlatformNET.DgnModel)file.LoadRootModelById(out ret, (Bentley.DgnPlatformNET.ModelId)mi.Id);
            if (sheetModel == null)
                return;
            Bentley.DgnPlatformNET.SheetDefinition sheetDef = null;
            Bentley.DgnPlatformNET.ModelInfo modelInfo = null;

            if (ret == Bentley.DgnPlatformNET.StatusInt.Success)
            {
                modelInfo = sheetModel.GetModelInfo();
                sheetDef = modelInfo.GetSheetDefinition();
                paperSize = sheetDef.FormName;
                DorviLin.SLog.Write("Paper size selected: {0}", paperSize);
            }

            Bentley.DgnPlatformNET.ViewGroupCollection viewGroups = file.GetViewGroups();
            string viewGroupName = null;
            foreach (Bentley.DgnPlatformNET.ViewGroup vf in viewGroups)
            {
                Bentley.DgnPlatformNET.ModelId mid;
                // The first view group whose views all show this sheet model supplies the name the
                // print definitions use.
                if (vf.AllViewsOneModel(out mid) && mid == (Bentley.DgnPlatformNET.ModelId)mi.Id)
                {
                    viewGroupName = vf.Name;
                    break;
                }
            }
            if (string.IsNullOrEmpty(viewGroupName))  // do not print the sheet with no viewgroup
                return;

            Bentley.MstnPlatformNET.Print.IPrintManager printManager = Bentley.MstnPlatformNET.Print.PrintManagerProxy.GetLocalPrintManager();
            Bentley.MstnPlatformNET.Print.IPrinter printer = printManager.CreatePrinter();
            printer.InitializeFromPltcfgFile(new Bentley.MstnPlatformNET.Print.FileSpec("pdf.pltcfg")); // hard coded pdf

            // Forms are tried in order: the sheet's form name, then a form matching the sheet size
            // (FindIFormBySize may resize the printer's first form), then "ANSI A". If none is
            // found, the sheet is abandoned and logged.
            Bentley.MstnPlatformNET.Print.IPrinterForm printerForm = printer.FindFormByName(paperSize);
            if (printerForm == null)
            {
                printerForm = FindIFormBySize(printer, sheetDef, modelInfo);
                if (printerForm == null)
                {
                    printerForm = printer.FindFormByName("ANSI A");
                    if (printerForm == null)
                    {
                        DorviLin.SLog.Write("Print sheets finished. Can not find any IPrinterForm");
                        return;
                    }
                }
            }

            // A true result from PerformStep ends the sheet here, before anything is published.
            if (m_progressBar.PerformStep(string.Format("Sheet loading: {0}", mi.Name)))
                return;

            Bentley.MstnPlatformNET.Print.IPrintSet printSet = printManager.CreatePrintSet();
            printSet.UseWorkerMicroStation = false;
            printSet.InitializeFromPrinter(printer);

            // Each print definition created for the file is bound to the chosen view group and
            // form, then maximized to fill the form.
            Bentley.MstnPlatformNET.Print.IPrintDefinition[] defs = printSet.CreatePrintDefinitions(new Bentley.MstnPlatformNET.Print.FileSpec(file.GetFileName()), null);
            foreach (Bentley.MstnPlatformNET.Print.IPrintDefinition def in defs)
            {
                Bentley.MstnPlatformNET.Print.ICadPrintDefinition cadDef = def as Bentley.MstnPlatformNET.Print.ICadPrintDefinition;
                cadDef.ViewGroupName = viewGroupName;
                cadDef.PrinterForm = printerForm;
                cadDef.Maximize();
            }

            Bentley.MstnPlatformNET.Print.IFolder ifol = printSet.CreateFolder("EvvirelSheets");
            printSet.Items.Add(ifol);
            ifol.Items.AddRange(defs);

            if (m_progressBar.PerformStep(string.Format("Sheet printing: {0}", mi.Name)))
                return;
            Bentley.MstnPlatformNET.Print.PublishingParams pparams = new Bentley.MstnPlatformNET.Print.PublishingParams();
            // With separate jobs turned off, everything goes to the single output file given in
            // OutputFspec.
            pparams.UseSeparateJobs = false;
            pparams.OutputFspec = new Bentley.MstnPlatformNET.Print.FileSpec(fnSheetPath, true);
            printSet.Publish(pparams);
            DorviLin.SLog.Write("SheetPath for printing: {0}", fnSheetPath);
            // The existence of the PDF is the only success test. Only then is a preview requested,
            // viewports computed and the sheet added to vsheets; otherwise the failure is logged
            // and the sheet is left out.
            if (File.Exists(fnSheetPath))
            {
                (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdRequestPreview(fnSheetPath);
   
                InsertViewportsToSheet(sheet, printerForm, sheetModel);
                vsheets.Add(sheet);

                DorviLin.SLog.Write("Print sheets {0} finished.", mi.Name);
            }
            else { DorviLin.SLog.Write("Printing of sheet: {0} has failed, file is absent", mi.Name); }
            printSet.Close();
            printer.Release();
        }

        /// <summary>
        /// Looks for a printer form whose total size equals the sheet size divided by paperCoef, in
        /// ten-thousandths of a meter, in either orientation. For example, a sheet of 2100000 by
        /// 2970000 with paperCoef 1000 expects 2100 by 2970, and a form reporting 2970 by 2100 also
        /// matches. The comparison is exact double equality. A zero dimension returns the first
        /// form. When nothing matches, the first form is resized to the sheet size, both total and
        /// printable, and returned.
        /// </summary>
        Bentley.MstnPlatformNET.Print.IPrinterForm FindIFormBySize(Bentley.MstnPlatformNET.Print.IPrinter printer, Bentley.DgnPlatformNET.SheetDefinition sheetDef, Bentley.DgnPlatformNET.ModelInfo mInfo)
        {
            // The default coefficient is UOR per storage unit. The branch below changes it to
            // UorPerMeter divided by the unit numerator.
            double paperCoef = mInfo.UorPerStorage;
            if ((int)sheetDef.GetUnits().IsStandardUnit == 2125) //we have a metric unit
            {
                paperCoef = mInfo.UorPerMeter / sheetDef.GetUnits().Numerator;
            }

            if (sheetDef != null)
            {
                double sheetWidthMeter = 0, sheetHeightMeter = 0;
                sheetDef.GetSize(out sheetWidthMeter, out sheetHeightMeter);
                if (sheetWidthMeter == 0 || sheetHeightMeter == 0)
                    return printer.Forms.First();
                foreach (var printerForm in printer.Forms)
                {
                    Bentley.GeometryNET.DPoint2d totSize = printerForm.GetTotalSize(Bentley.MstnPlatformNET.Print.Units.TenThousandthsOfMeter);
                    if ((totSize.X == sheetWidthMeter / paperCoef && totSize.Y == sheetHeightMeter / paperCoef) ||
                                totSize.Y == sheetWidthMeter / paperCoef && totSize.X == sheetHeightMeter / paperCoef)
                    {
                        DorviLin.SLog.Write("Printer form found x size = {0}, y size = {1}", totSize.X.ToString(), totSize.Y.ToString());
                        return printerForm;
                    }
                }
                Bentley.MstnPlatformNET.Print.IPrinterForm printForm = printer.Forms.First();
                printForm.SetTotalSize(new Bentley.GeometryNET.DPoint2d(sheetWidthMeter / paperCoef, sheetHeightMeter / paperCoef), Bentley.MstnPlatformNET.Print.Units.TenThousandthsOfMeter);
                printForm.SetPrintableSize(new Bentley.GeometryNET.DPoint2d(sheetWidthMeter / paperCoef, sheetHeightMeter / paperCoef), Bentley.MstnPlatformNET.Print.Units.TenThousandthsOfMeter);
                var  tmpOut = printForm.GetTotalSize(Bentley.MstnPlatformNET.Print.Units.TenThousandthsOfMeter);
                DorviLin.SLog.Write("Printer form setup custom x size = {0}, y size = {1}", tmpOut.X.ToString(), tmpOut.Y.ToString());
                return printForm;
            }
            else
                return null;
        }                      

        /// <summary>
        /// Sets the sheet outline to the form's paper size, anchored at 0,0. Then, for each
        /// displayed attachment that has a loaded model, it builds a viewport from the attachment's
        /// rotation, its boundary or clip range expressed relative to the sheet origin, and an
        /// origin offset. Attachments whose range has no extent are skipped.
        /// </summary>
        void InsertViewportsToSheet(vim.SSheet sheet, Bentley.MstnPlatformNET.Print.IPrinterForm printerForm, Bentley.DgnPlatformNET.DgnModel model_sheet)
        {
            Bentley.DgnPlatformNET.UnitDefinition unitDef = model_sheet.GetModelInfo().GetStorageUnit();
            Bentley.GeometryNET.DPoint3d sheetModelOrigin = (Bentley.GeometryNET.DPoint3d)model_sheet.GetModelInfo().GetSheetDefinition().Origin;
            double sheetModelAnnScale = model_sheet.GetDgnModel().GetModelInfo().AnnotationScaleFactor;
            // UOR per millimetre, multiplied by the annotation scale when that scale is on. For
            // example, UorPerMeter 10000 gives 10, or 20 with an annotation scale of 2.
            double uor = model_sheet.GetDgnModel().GetModelInfo().IsUseAnnotationScaleOn ? 
                model_sheet.GetDgnModel().GetModelInfo().UorPerMeter * 0.001 * sheetModelAnnScale : model_sheet.GetDgnModel().GetModelInfo().UorPerMeter * 0.001;
            // Divided by the annotation scale when that scale is on; a scale of 2 gives 152.4.
            double uorToMeter = model_sheet.GetDgnModel().GetModelInfo().IsUseAnnotationScaleOn ? 304.8 / sheetModelAnnScale : 304.8;

            Bentley.GeometryNET.DPoint2d paperSize = printerForm.GetTotalSize(Bentley.MstnPlatformNET.Print.Units.TenThousandthsOfMeter);
            sheet.outline = new vim.BoundingBox2() { maxPt = new vim.Vector2d() { x = paperSize.X, y = paperSize.Y }, minPt = new vim.Vector2d() { x = 0, y = 0 } };

            Bentley.DgnPlatformNET.DgnAttachment current_attachment = null;
            foreach (Bentley.DgnPlatformNET.DgnAttachment att in model_sheet.GetDgnAttachments())
            {
                double[] matrix = new double[6];
                if (att.IsDisplayed)
                {
                    if (att.GetDgnModel() == null)
                        continue;
                    current_attachment = att;
                    Bentley.GeometryNET.DTransform3d att2sheetTrans = new Bentley.GeometryNET.DTransform3d();
                    // Both start as identity and change only when a 3D child is found below. The
                    // IsIdentity test later depends on this.
                    Bentley.GeometryNET.DTransform3d att2sheetTransSpatial = new Bentley.GeometryNET.DTransform3d( 1, 0, 0, 0, 1, 0,0, 0, 1);
                    Bentley.GeometryNET.DMatrix3d att2sheetSpatialRot = new Bentley.GeometryNET.DMatrix3d(1, 0, 0, 0, 1, 0,0, 0, 1);
                    Bentley.GeometryNET.DPoint3d att2sheetGlobalOrigin = att.GetModelInfo().GlobalOrigin;
                    Bentley.GeometryNET.DPoint3d att2sheetRooMasterOrigin = new Bentley.GeometryNET.DPoint3d();

                    att.GetTransformToParent(out att2sheetTrans, false);                    

                    // For a 2D attachment, the first 3D attachment inside it supplies the spatial
                    // transform, rotation and root master origin; later 3D children are ignored.
                    if (!att.Is3d) // label
                    {
                        Bentley.DgnPlatformNET.DgnAttachmentCollection child_att = att.GetDgnModel().GetDgnAttachments();
                        foreach(Bentley.DgnPlatformNET.DgnAttachment child in child_att)
                        {
                            if (child.Is3d) //if label has reference to spatial geometry
                            {
                                child.GetTransformToParent(out att2sheetTransSpatial, false);
                                // RefOrigin is scaled by 1 / UorPerStorage, putting it in storage
                                // units.
                                att2sheetRooMasterOrigin = child.GetRefOrigin() * (1.0 / child.GetModelInfo().UorPerStorage);
                                att2sheetSpatialRot = child.GetRotation();
                                break;
                            }
                        }
                    }

                    // Combines the attachment rotation with the spatial rotation found above,
                    // which stays identity when there is no 3D child.
                    vim.Transform_d transform = Utils.BentleyTansformToVIM_Transform2(att.GetRotation() * att2sheetSpatialRot, att.GetDgnModel(), uorToMeter * uor, att.GetRefOrigin()); // need multiplication of DMatrix

                    // A "Drawing Boundary" element on the sheet gives the range when one exists;
                    // otherwise the clip points or the model range are used.
                    Bentley.DgnPlatformNET.Elements.Type2Element elemOriginal = FindBoundary(model_sheet, att);
                    Bentley.GeometryNET.DRange3d range;
                    if (elemOriginal != null)
                        elemOriginal.CalcElementRange(out range);
                    else
                        range = CalculateRangeByPoints(att);
                  
                    Bentley.GeometryNET.DRange3d viewportRange = new Bentley.GeometryNET.DRange3d();

                    Bentley.GeometryNET.DPoint3d viewPortLow = new Bentley.GeometryNET.DPoint3d();
                    Bentley.GeometryNET.DPoint3d viewPortHigh = new Bentley.GeometryNET.DPoint3d();
                    Bentley.GeometryNET.DTransform3d invtr;

                    (att2sheetTrans * att2sheetTransSpatial).TryInvert(out invtr);
                    invtr.Multiply(out viewPortLow, range.Low);
                    invtr.Multiply(out viewPortHigh, range.High);

                    // Sheet X becomes x and sheet Y becomes z, with y fixed at 0. For example,
                    // range.Low.X 1500, origin X 500 and uor 10 give min.x 100.
                    vim.Vector3d min = new vim.Vector3d() { x = (range.Low.X - sheetModelOrigin.X) / uor, y = 0, z = (range.Low.Y - sheetModelOrigin.Y) / uor };
                    vim.Vector3d max = new vim.Vector3d() { x = (range.High.X - sheetModelOrigin.X) / uor, y = 0, z = (range.High.Y - sheetModelOrigin.Y) / uor };
  
                    // Y and Z are swapped on output, with Z taken as a sum where X and Y are
                    // differences, then divided by both uorToMeter and uor.
                    transform.Orig = new vim.Vector3d((att2sheetGlobalOrigin.X - viewPortLow.X) / uorToMeter / uor, (att2sheetGlobalOrigin.Z + viewPortLow.Z) / uorToMeter / uor, (att2sheetGlobalOrigin.Y - viewPortLow.Y) / uorToMeter / uor);
                    // Only when a 3D child was found: one Orig component is replaced or offset
                    // from the root master origin, chosen by whichever axis invtr.ColumnZ lies
                    // along to within 0.01.
                    if (!att2sheetTransSpatial.IsIdentity())
                    {
                        if ((invtr.ColumnZ - new Bentley.GeometryNET.DVector3d(1, 0, 0)).Magnitude < 0.01)
                            transform.Orig.x = -att2sheetRooMasterOrigin.X / uorToMeter / sheetModelAnnScale;
                        else if ((invtr.ColumnZ - new Bentley.GeometryNET.DVector3d(0, 0, 1)).Magnitude < 0.01)
                            transform.Orig.y += att2sheetRooMasterOrigin.Z / uorToMeter / sheetModelAnnScale;
                        else if ((invtr.ColumnZ - new Bentley.GeometryNET.DVector3d(0, 1, 0)).Magnitude < 0.01)
                            transform.Orig.z = -att2sheetRooMasterOrigin.Y / uorToMeter / sheetModelAnnScale;

                    }

                    vim.BoundingBoxXYZ cropBox = new vim.BoundingBoxXYZ()
                    {
                        minPt = new vim.Vector3d(0, 0, 0),
                        maxPt = new vim.Vector3d(Math.Abs(max.x - min.x), 0, Math.Abs(max.z - min.z)),
                        transform = transform
                    };
                    // Because y is 0 in both min and max, this reduces to x and z being equal. The
                    // crop box built above is then discarded.
                    if ((max.x == min.x && max.y == min.y && max.z == min.z))
                    {
                            continue;
                    }
                    vim.SViewPort vp = new vim.SViewPort()
                    {
                        Id = att.LogicalName,
                        cropBox = cropBox,
                        boxMax = new vim.Vector3() { x = (float)max.x, y = (float)max.z, z = 0 },
                        boxMin = new vim.Vector3() { x = (float)min.x, y = (float)min.z, z = 0 },
                        cropBoxScale = (float)(1.0 / uorToMeter / att.StoredScale)
                    };
                    DorviLin.SLog.Write("ViewPort added: id= {0}\ncropBox minPt = {1}\ncropBox.maxPt = {2}\ncropBoxScale =  {3}\nboxMin = {4}\nboxMax = {5}\ntransform = {6}\n",
                        vp.Id, cropBox.minPt, cropBox.maxPt, vp.cropBoxScale, vp.boxMin, vp.boxMax, vp.cropBox.transform); 

                    sheet.viewPorts.Add(vp);
                }
            }
        }

        /// <summary>
        /// With clip points, returns their bounding rectangle offset by the attachment's master
        /// origin, skipping points of infinite magnitude. Without clip points, it returns the range
        /// of the attached model.
        /// </summary>
        static Bentley.GeometryNET.DRange3d CalculateRangeByPoints(Bentley.DgnPlatformNET.DgnAttachment att)
        {
            Bentley.GeometryNET.DRange3d returnRange = new Bentley.GeometryNET.DRange3d();
            Bentley.GeometryNET.DPoint3d origin = new Bentley.GeometryNET.DPoint3d();
            Bentley.GeometryNET.DMatrix3d rotation = att.GetClipRotMatrix();
            if (att.ClipPointCount != 0)
            {
                Bentley.GeometryNET.DPoint2d[] clipPnts = att.GetClipPoints();
                att.GetMasterOrigin(ref origin);
                // min and max both start from the first clip point before the loop widens them.
                Bentley.GeometryNET.DPoint2d min = clipPnts[0];
                Bentley.GeometryNET.DPoint2d max = clipPnts[0];
                foreach (Bentley.GeometryNET.DPoint2d pnt in clipPnts)
                {
                    if (Double.IsInfinity(pnt.Magnitude))
                    {
                        continue;
                    }
                    min.X = min.X > pnt.X ? pnt.X : min.X;
                    min.Y = min.Y > pnt.Y ? pnt.Y : min.Y;

                    max.X = max.X < pnt.X ? pnt.X : max.X;
                    max.Y = max.Y < pnt.Y ? pnt.Y : max.Y;
                }
                returnRange.Low = origin + (Bentley.GeometryNET.DPoint3d)min;
                returnRange.High = origin + (Bentley.GeometryNET.DPoint3d)max;
            }
            else
            {
                Bentley.DgnPlatformNET.StatusInt stat = att.GetDgnModel().GetRange(out returnRange);
            }
            return returnRange;

        }
        /// <summary>
        /// Returns the first Type2Element on the sheet whose TypeName is "Drawing Boundary" and
        /// whose Description contains the attachment's logical name, or null if there is none. This
        /// is a case-sensitive substring test, so a logical name "A1" also matches a description
        /// that contains "A10".
        /// </summary>
        static Bentley.DgnPlatformNET.Elements.Type2Element FindBoundary(Bentley.DgnPlatformNET.DgnModel model_sheet, Bentley.DgnPlatformNET.DgnAttachment att)
        {

            var elems = model_sheet.GetElements().Where(e => e is Bentley.DgnPlatformNET.Elements.Type2Element);
            foreach (Bentley.DgnPlatformNET.Elements.Type2Element el in elems)
                if (el.TypeName == "Drawing Boundary" && el.Description.Contains(att.LogicalName))
                    return el;
            return null;
        }
    }
}
