/*
 * Prints selected Inventor drawing sheets to PDF one sheet at a time and records each printed
 * sheet, with its properties and viewports, in a VSHEETS collection. Export collects the sheet
 * identifiers, sets up the progress bar and parses each identifier into a drawing file and a sheet
 * name. ExportSingleSheet opens that drawing, finds the sheet by display name, describes it
 * through ExportSheetProperies and saves a one-sheet PDF through the PDF translator add-in. Each
 * PDF that is actually written is sent for preview and added to the collection; failures are
 * logged and skipped.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using System;
using vim;
using Inventor;
using System.Windows.Forms;
using amazon.lib;
using System.Drawing.Printing;
using DorviLin;
using System.Windows.Controls;
using ralveto;
using SceneInfo = vimexp.Project.SceneStorageDesc;
using vimexp;
using System.Linq;
using Vector3d = vim.Vector3d;
using BoundingBoxXYZ = vim.BoundingBoxXYZ;

namespace Evvirel
{
    partial class SheetsInv
    {

        Inventor.ApplicationAddInSite m_appSite; 
        private VSHEETS m_vsheets;
        /// <summary>
        /// Export uses it without a null check, so a progress bar must be passed to the constructor
        /// before Export is called.
        /// </summary>
        private ProgressBar m_pb;

        public SheetsInv(Inventor.ApplicationAddInSite appSite, ProgressBar progressBar = null)
        {
            m_appSite = appSite;
            m_pb = progressBar;
        }

        /// <summary>
        /// Returns a fresh container named Root with no sheets and no children.
        /// </summary>
        public SheetContainer GetListOfSheets()
        {
            return new SheetContainer("Root");
        }
        public void Export(vim.ExportParams exportParams, VSHEETS _vsheets)
        {
            System.Collections.Generic.List<string> sheetString = new System.Collections.Generic.List<string>();
            m_vsheets = _vsheets;

            if (exportParams.all_sheets)
            {
                var sContainer = GetListOfSheets();
                foreach (var sheet in sContainer.m_sheets)
                {
                    sheetString.Add(sheet.guid);
                }
            }            
            // Explicitly requested sheets are appended after any from the all-sheets list, and
            // duplicates are skipped by exact string match.
            foreach(var sheet in exportParams.string_sheets)
            {
                if (!sheetString.Contains(sheet))
                {
                    sheetString.Add(sheet);
                }
            }
            // After a 3D model export the bar continues from 80. Maximum adds one step per sheet,
            // so three sheets after a model give a range that ends at 83.
            m_pb.Value =  exportParams.model3d ? 80 : 0;
            m_pb.Maximum = m_pb.Value + sheetString.Count;
            m_pb.Begin("Start export of sheets");
            foreach (var sString in sheetString)
            {
                var fileIdx = sString.Split('|');
                // An identifier with exactly one '|' is taken as file|sheet. Anything else is
                // split at the first SheetsWindow.separator, and that form is exported only if the
                // file part names an existing file.
                if (fileIdx.Length == 2)
                {
                    ExportSingleSheet(fileIdx[0], fileIdx[1]);
                }
                else
                {
                    if (sString.Contains(SheetsWindow.separator))
                    {
                        var idx = sString.IndexOf(SheetsWindow.separator, StringComparison.Ordinal);
                        var fileName = sString.Substring(0, idx);
                        var sheetGuid = sString.Substring(idx + SheetsWindow.separator.Length);
                        if (System.IO.File.Exists(fileName))
                        {
                            ExportSingleSheet(fileName, sheetGuid);
                        }
                    }
                }
            }
        }
        private void ExportSingleSheet(string file_name, string sheet_name)
        {
            Log.Write("Printing file: {0}, sheet: {1} ", file_name, sheet_name);
            // An active document is required. This line runs before the try block, so without one
            // the exception reaches the caller. Path.Combine below keeps an already rooted file
            // name unchanged.
            string file_path = System.IO.Path.GetDirectoryName(m_appSite.Application.ActiveDocument.FullDocumentName);
            Inventor.DrawingDocument drawDoc = null;
            bool wasOpen = false;
            try
            {
                file_name = System.IO.Path.Combine(file_path, file_name);
                // wasOpen is set when any open document's full file name equals the resolved path,
                // ignoring case.
                foreach (Inventor.Document openDoc in m_appSite.Application.Documents)
                {
                    if (string.Equals(openDoc.FullFileName, file_name, StringComparison.OrdinalIgnoreCase))
                    {
                        wasOpen = true;
                    }
                }
                // Opened without showing it, and closed without saving in the finally block unless it was already open.
                drawDoc = m_appSite.Application.Documents.Open(file_name, false) as Inventor.DrawingDocument;
                // Create the translator AddIn  
                Inventor.TranslatorAddIn oPDFAddIn;
                // Setup the context in which the translation will happen.
                Inventor.TranslationContext oContext;
                // This holds the options for the translation.
                Inventor.NameValueMap oOptions;
                // This holds the info about the data to be translated and the destination.
                Inventor.DataMedium oDataMedium;

                // Get the PDF AddIn.
                string PDFAddInCLSID = "{0AC6FD96-2F4D-42CE-8BE0-8AEA580399E4}";
                oPDFAddIn = (Inventor.TranslatorAddIn)m_appSite.Application.ApplicationAddIns.get_ItemById(PDFAddInCLSID);
                // Without the PDF add-in, or when it reports no SaveCopyAs options, the drawing is
                // opened and closed and nothing is printed.
                if (oPDFAddIn != null)
                {
                    // Create the translation context and set it's type.
                    oContext = m_appSite.Application.TransientObjects.CreateTranslationContext();
                    oContext.Type = Inventor.IOMechanismEnum.kFileBrowseIOMechanism;
                    // Create and set up the Name-Value map for the options.
                    oOptions = m_appSite.Application.TransientObjects.CreateNameValueMap();
                    // Create the data object.
                    oDataMedium = m_appSite.Application.TransientObjects.CreateDataMedium();
                    // Check whether the translator has 'SaveCopyAs' options
                    if (oPDFAddIn.HasSaveCopyAsOptions[drawDoc, oContext, oOptions])
                    {
                        int nCount = drawDoc.Sheets.Count;
                        // Inventor sheet indexes start at 1. Only the first sheet whose display
                        // name matches is printed, because every path through a match ends in
                        // break.
                        for (int i = 1; i <= nCount; i++)
                        {
                            Inventor.Sheet sheet = drawDoc.Sheets[i];
                            if(sheet._DisplayName == sheet_name)
                            {
                                
                                m_pb.PerformStep(string.Format("Export sheet: {0}", sheet._DisplayName));
                                // The guid hashes the file name plus the sheet name, so the same
                                // sheet of the same drawing gets the same guid on every export.
                                SSheetImport r_sheet = new SSheetImport
                                {
                                    name =  ralveto.Utils.GetValidFileName(string.Format("{0}", sheet._DisplayName)),
                                    number = i.ToString(),
                                    id = sheet._DisplayName.GetHashCode(),
                                    guid = vim.Hash.Long(System.IO.Path.GetFileName(file_name) + sheet._DisplayName).ToString(),
                                    desc = new ObjectDescripData { descriptions = new System.Collections.Generic.List<EntryStringString> { } },
                                    viewPorts = new System.Collections.Generic.List<SViewPort>(),
                                    OwningFilename = System.IO.Path.GetFileName(file_name)
                                };
                                r_sheet.SetBindingData(Evvirel.Export.GetScene().BindData);
                                var outFile = m_vsheets.MakeSheetFilePath(r_sheet);
                                ExportSheetProperies(sheet, r_sheet);
                                // Setting both the begin and the end sheet to i limits the PDF to
                                // this one sheet.
                                oOptions.Value["Sheet_Range"] = PrintRangeEnum.kPrintSheetRange;
                                oOptions.Value["Custom_Begin_Sheet"] = i;
                                oOptions.Value["Custom_End_Sheet"] = i;
                                oDataMedium.FileName = outFile;
                                oPDFAddIn.SaveCopyAs(drawDoc, oContext, oOptions, oDataMedium);
                                // If File.Exists, than OK.
                                if (!System.IO.File.Exists(outFile))
                                {
                                    // A missing output file ends the search without a preview
                                    // request and without adding the sheet.
                                    break;
                                }
                                Log.Write("Printing success...");
                                // communication with Evvirel agent
                                (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdRequestPreview(outFile);
                                // The sheet is added only after its PDF exists, so the collection
                                // lists only printed sheets.
                                m_vsheets.Add(r_sheet);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("During ExportSingleSheet exception occurred: ", e.ToString());
            }
            finally
            {
                if (drawDoc != null && !wasOpen)
                {
                    drawDoc.Close(false);
                }
            }
        }

        /// <summary>
        /// Fills in the sheet's revision, its outline from (0, 0) to its width and height, and one
        /// viewport per non-isometric drawing view. An exception stops at that view and keeps the
        /// viewports already added.
        /// </summary>
        private void ExportSheetProperies(Inventor.Sheet sheet, SSheet evvirel_sheet)
        {
            try
            {
                evvirel_sheet.desc.descriptions.Add(new EntryStringString { key = "Revision Revizion Number", value = sheet.Revision });

                evvirel_sheet.outline = new BoundingBox2 { maxPt = new Vector2d { x = sheet.Width, y = sheet.Height }, minPt = new Vector2d { x = 0, y = 0 } };
                
                foreach (DrawingView dw in sheet.DrawingViews)
                {
                    if (!isViewIsometric(dw))
                    {
                        // left-bottom
                        Vector3d ptMin = new Vector3d { x = dw.Center.X - (dw.Width / 2.0), y = 0, z = dw.Center.Y - (dw.Height / 2.0) };
                        Vector3d ptMax = new Vector3d { x = dw.Center.X + (dw.Width / 2.0), y = 0, z = dw.Center.Y + (dw.Height / 2.0) };
                        var tr = new BoundingBoxXYZ { minPt = ptMin, maxPt = ptMax, transform = CalculateTransformForViewport(dw) };
                        // boxMin and boxMax map the same corners back to sheet x, y with z = 0, so
                        // the example gives (8, 7, 0) and (12, 9, 0). cropBoxScale divides the
                        // inverse view scale by SceneDesc.m_scale: scale 0.5 with m_scale 30.48
                        // gives 2 / 30.48 ≈ 0.066.
                        SViewPort vp = new SViewPort
                        {
                            Id = dw.Name,
                            cropBox = tr,
                            boxMax = new vim.Vector3 { x = (float)ptMax.x, y = (float)ptMax.z, z = 0 },
                            boxMin = new Vector3 { x = (float)ptMin.x, y = (float)ptMin.z, z = 0 },
                            cropBoxScale = (float)((1.0 / (dw.Scale))/SceneDesc.m_scale)
                        };
                        evvirel_sheet.viewPorts.Add(vp);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("During ExportSheetProperies exception occurred: ", e.ToString());
            }
        }
    }
}
