/*
 * Prints Revit sheets to PDF through one of four Windows PDF printers chosen from the export
 * flags. The constructor resolves the printer name, or falls back to DWFx flags when that
 * printer's settings are missing, and caches the printer's named paper sizes in millimetres. For
 * each sheet, DoExportToPdf selects the printer, builds a one-sheet view set and applies a shared
 * print setting. It then picks the paper that matches the title block, primes the printer-specific
 * settings so no dialog appears, submits the print and waits for the output file. The temporary
 * view set and the Bluebeam and Bullzip overrides are undone in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using amazon.lib;
using Autodesk.Revit.DB;
using vim;
using System.Threading;
using System.Linq;
using PaperSize = System.Drawing.Printing.PaperSize;
using PrintRange = Autodesk.Revit.DB.PrintRange;

namespace RevitToBeldelin.Sheets.Printers
{
    /// <summary>
    /// System.Drawing paper sizes are in hundredths of an inch, so 25.4 * x / 100 gives
    /// millimetres: a width of 850 becomes 215.9 mm and 1100 becomes 279.4 mm.
    /// </summary>
    internal class PrinterPage
    {
        public PrinterPage(PaperSize paperSize)
        {
            Width  = 25.4 * Convert.ToInt32(paperSize.Width) / 100;
            Height = 25.4 * Convert.ToInt32(paperSize.Height) / 100;
        }

        public double Width { get; }

        public double Height { get; }
    }

    internal class PrinterManager
    {
        private const string EvvirelPrinterSettings = "Evvirel Settings";
        private readonly string _printerName;

        /// <summary>
        /// Maps paper name to size in millimetres for the selected printer. Filled once by
        /// GetAvailablePrinterPaper and read by FindPaper, it is empty when no printer was resolved
        /// or the printer is not installed.
        /// </summary>
        private readonly Dictionary<string, PrinterPage> _pagesSupport = new Dictionary<string, PrinterPage>();

        public PrinterManager(ExportParams.ExportFlags exportFlags)
        {
            (string printerName, ExportParams.ExportFlags flags) = GetPrinterNameOrFlags(exportFlags);

            _printerName = printerName;
            ExportFlags = flags;

            if (_printerName != null)
            {
                GetAvailablePrinterPaper(_printerName);
            }
        }

        /// <summary>
        /// May differ from the flags passed in: it becomes Dwfx alone when the requested PDF
        /// printer is not set up.
        /// </summary>
        public ExportParams.ExportFlags ExportFlags { get; }

        /// <summary>
        /// Every sheet in vs prints to the same folder/fileName.pdf, and the old file is deleted
        /// first. The return value therefore reports only whether the last sheet's file exists, and
        /// any exception makes it false.
        /// </summary>
        public bool DoExportToPdf(Document docForExport, string folder, string fileName, ViewSet vs)
        {
            ViewSheetSetting tmpViewSheetSetting = null;
            _resLastPrint = false;
            var pm = docForExport.PrintManager;

            // Constructed before printing so that the Bluebeam snapshot holds the user's own
            // settings, which Restore puts back in finally.
            var blueBeamSettings = new BluebeamSettings();
            var bullZipPdfSettings = new BullZipPdfSettings();

            var cutePdfSettings = new CutePdfSettings();
            var adobePdfSettings = new AdobePdfSettings();

            try
            {
                var cmpViewSheetSetting = "EvvirelExportViewSet";

                foreach (ViewSheet viewSheet in vs)
                {
                    var docTitle = Path.GetFileNameWithoutExtension(docForExport.PathName);
                    var sheetNumber = viewSheet.SheetNumber;

                    pm.SelectNewPrintDriver(_printerName);
                    pm.Apply();

                    pm.PrintRange = PrintRange.Select;
                    // The view set saved in the previous iteration is deleted before a new one is
                    // saved under the same name.
                    if (tmpViewSheetSetting != null)
                    {
                        tmpViewSheetSetting.Delete();
                    }
                    tmpViewSheetSetting = pm.ViewSheetSetting;
                    // Holding only the current sheet makes each print produce one file for that
                    // sheet.
                    ViewSet vs2 = new ViewSet();
                    vs2.Insert(viewSheet);
                    tmpViewSheetSetting.CurrentViewSheetSet.Views = vs2;
                    tmpViewSheetSetting.SaveAs(cmpViewSheetSetting);

                    //Set to 'Combine multiple selection into a single PDF file'
                    pm.CombinedFile = true;

                    // The named setting is created from the current setup the first time and
                    // reused afterwards, so every sheet starts from the same stored setting before
                    // its paper and placement are changed.
                    PrintSetting evvirelSettings = GetEvvirelSettings(docForExport, EvvirelPrinterSettings) as PrintSetting;
                    if (evvirelSettings == null)
                    {
                        pm.PrintSetup.SaveAs(EvvirelPrinterSettings);
                    }
                    else
                    {
                        pm.PrintSetup.CurrentPrintSetting = evvirelSettings;
                    }

                    pm.Apply();

                    string fileNameExt = $"{fileName}.pdf";

                    pm.PrintToFileName = Path.Combine(folder, fileNameExt);

                    // When no paper matches, the setting's existing paper size stays in effect.
                    FindPaper(pm, viewSheet);

                    // Lower-left placement, no margin and 100% zoom print the sheet at true scale
                    // onto the chosen paper.
                    pm.PrintSetup.CurrentPrintSetting.PrintParameters.PaperPlacement = PaperPlacementType.LowerLeft;
                    pm.PrintSetup.CurrentPrintSetting.PrintParameters.MarginType = MarginType.NoMargin;

                    pm.PrintSetup.CurrentPrintSetting.PrintParameters.ZoomType = ZoomType.Zoom;
                    pm.PrintSetup.CurrentPrintSetting.PrintParameters.Zoom = 100;

                    pm.Apply();

                    try
                    {
                        // Saves the modified setup under a fresh unique name; a failure here is
                        // only logged, and the print still goes ahead.
                        pm.PrintSetup.SaveAs(Guid.NewGuid().ToString());
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Exception : can't save PrinterManager Setup {0}", ex);
                    }

                    // Deleted so that the existence check after printing reflects this print
                    // rather than an earlier file.
                    if (File.Exists(pm.PrintToFileName))
                    {
                        File.Delete(pm.PrintToFileName);
                    }

                    //start print attempt
                    if (_printerName.Contains("Adobe PDF"))
                    {
                        AdobePdfSettings.SuppressAdobeDialogAndSaveFilePath(pm.PrintToFileName);
                    }
                    else if (_printerName.Contains("Bluebeam PDF"))
                    {
                        // Bluebeam receives only the folder; the file name comes from the
                        // PrintToFileName set above.
                        BluebeamSettings.SuppressBluebeamDialogAndSaveFilePath(folder);
                    }
                    else if (_printerName.Contains("CutePDF"))
                    {
                        CutePdfSettings.SuppressCutePdfDialogAndSaveFilePath(pm.PrintToFileName);
                    }
                    else if (_printerName.Contains("Bullzip PDF Printer"))
                    {
                        bullZipPdfSettings.SuppressBullZipPdf(pm.PrintToFileName);
                    }

                    pm.SubmitPrint();

                    // Waits up to about 20 seconds for the file to become readable, then checks
                    // that it exists.
                    WaitForPrinted(pm.PrintToFileName);
                    _resLastPrint = File.Exists(pm.PrintToFileName);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred during ExportToPDF: {0}", ex);
                _resLastPrint = false;
            }
            finally
            {
                // Only the Bullzip and Bluebeam overrides are undone here; the Adobe and CutePDF
                // registry values stay as they were set.
                if (tmpViewSheetSetting != null)
                {
                    tmpViewSheetSetting.Delete();
                }

                if (_printerName.Contains("Bullzip PDF Printer"))
                {
                    bullZipPdfSettings.RemoveBullZipPdfGlobal();
                }
                else if (_printerName.Contains("Bluebeam PDF"))
                {
                    blueBeamSettings.Restore();
                }
            }

            return _resLastPrint;
        }

        /// <summary>
        /// Returns as soon as the file can be opened for reading. Each failed open, whether the
        /// file is missing or still locked by the printer, costs one second, for at most 20 tries,
        /// and the method never reports failure itself.
        /// </summary>
        private static void WaitForPrinted(string sFilename)
        {
            var attempts = 20;
            while (attempts > 0)
            {
                try
                {
                    using (StreamReader sr = new StreamReader(sFilename))
                    {
                        break;
                    }
                }
                catch
                {
                    Thread.Sleep(1000);
                    attempts--;
                }
            }
        }

        /// <summary>
        /// Returns the first print setting whose name matches exactly, or null when none does.
        /// </summary>
        private static Element GetEvvirelSettings(Document doc, string evvirelPrinterSettings)
        {
            var ret = doc.GetPrintSettingIds();
            foreach (var id in ret)
            {
                var elem = doc.GetElement(id);
                if (elem.Name == evvirelPrinterSettings)
                {
                    return elem;
                }
            }

            return null;
        }

        /// <summary>
        /// Takes the sheet size from the first title block on the sheet and converts it from
        /// Revit's internal feet to millimetres (1 ft = 304.8 mm). A cached paper matches when both
        /// sides are within 2 mm in either orientation, so a 420 x 297 title block matches a 297 x
        /// 420 paper. That paper is then looked up by name in Revit's paper list. Returns false and
        /// leaves the paper unchanged when the sheet has no title block or no name matches.
        /// </summary>
        private bool FindPaper(PrintManager pm, ViewSheet vs)
        {
            var currentPaper = pm.PrintSetup.CurrentPrintSetting.PrintParameters.PaperSize;
            Element viewSheetElem = new FilteredElementCollector(vs.Document, vs.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
            if (viewSheetElem != null)
            {
                var sheetWidth = 304.8 * viewSheetElem.get_Parameter(BuiltInParameter.SHEET_WIDTH).AsDouble();
                var sheetHeight = 304.8 * viewSheetElem.get_Parameter(BuiltInParameter.SHEET_HEIGHT).AsDouble();

                Log.Write("ViewSheet size is: {0} x {1}", sheetWidth, sheetHeight);
                foreach (var supported in _pagesSupport)
                {
                    if (Math.Abs(supported.Value.Width - sheetWidth) < 2 && Math.Abs(supported.Value.Height - sheetHeight) < 2 ||
                        Math.Abs(supported.Value.Width - sheetHeight) < 2 && Math.Abs(supported.Value.Height - sheetWidth) < 2)
                    {
                        Log.Write("Appropriate paper was found {0}", supported.Key);
                        foreach (Autodesk.Revit.DB.PaperSize papr in pm.PaperSizes)
                        {
                            if (papr.Name == supported.Key)
                            {
                                pm.PrintSetup.CurrentPrintSetting.PrintParameters.PaperSize = papr;
                                Log.Write("Paper {0} was setted up", supported.Key);
                                return true;
                            }
                        }
                    }
                }
            }

            Log.Write("Appropriate paper was not found");
            return false;
        }

        /// <summary>
        /// Looks for an installed printer whose name equals printerName exactly and records each of
        /// its paper sizes that has a name. A repeated paper name would make Dictionary.Add throw
        /// out of the constructor.
        /// </summary>
        private void GetAvailablePrinterPaper(string printerName)
        {
            var isFound = false;
            foreach (var printer in PrinterSettings.InstalledPrinters)
            {
                if (printer.ToString() == printerName)
                {
                    Log.Write("Printer: {0} Found ", printerName);
                    isFound = true;
                    var prtSettings = new PrinterSettings
                    {
                        PrinterName = printerName
                    };

                    foreach (var paperSize in prtSettings.PaperSizes)
                    {
                        if (String.IsNullOrEmpty(((PaperSize)paperSize).PaperName))
                        {
                            continue;
                        }

                        var pp = new PrinterPage(paperSize as PaperSize);
                        _pagesSupport.Add(((PaperSize)paperSize).PaperName, pp);
                    }
                    break;
                }
            }

            if (!isFound)
            {
                Log.Write("Printer: {0}  Not Found ", printerName);
            }
        }

        /// <summary>
        /// Result of the most recent DoExportToPdf call; it is reset to false at the start of that
        /// method.
        /// </summary>
        private bool _resLastPrint;

        /// <summary>
        /// Masks the flags down to the export-format bits, so a case matches only when exactly one
        /// printer flag and no other format bit is set. Any other combination, or none, returns no
        /// printer and the flags unchanged. When the chosen printer's settings are not found, the
        /// result is no printer and Dwfx alone, which drops every other flag.
        /// </summary>
        private static (string, ExportParams.ExportFlags) GetPrinterNameOrFlags(ExportParams.ExportFlags exportFlags)
        {
            switch (exportFlags & (ExportParams.ExportFlags.UseDwfConverter | ExportParams.ExportFlags.Dwfx
                                   | ExportParams.ExportFlags.AdobePdfPrinter | ExportParams.ExportFlags.BluebeamPdf
                                   | ExportParams.ExportFlags.CutePdf | ExportParams.ExportFlags.BullZipPdf
                                   | ExportParams.ExportFlags.PdfMultiCad))
            {
                case ExportParams.ExportFlags.AdobePdfPrinter:
                    var adobeSettings = new AdobePdfSettings();
                    if (adobeSettings.Exists)
                    {
                        return ("Adobe PDF", exportFlags);
                    }

                    Log.Write("WARNING: Adobe PDF settings was not found. Set up printer format as DWFx");
                    return (null, ExportParams.ExportFlags.Dwfx);
                case ExportParams.ExportFlags.BluebeamPdf:
                    var blueBeamSettings = new BluebeamSettings();
                    if (blueBeamSettings.Exists)
                    {
                        return ("Bluebeam PDF", exportFlags);
                    }

                    Log.Write("WARNING: Bluebeam PDF settings was not found. Set up printer format as DWFx");
                    return (null, ExportParams.ExportFlags.Dwfx);
                case ExportParams.ExportFlags.CutePdf:
                    var cutePdfSettings = new CutePdfSettings();
                    if (cutePdfSettings.Exists)
                    {
                        return ("CutePDF Writer", exportFlags);
                    }

                    Log.Write("WARNING: CutePDF PDF settings was not found. Set up printer format as DWFx");
                    return (null, ExportParams.ExportFlags.Dwfx);
                case ExportParams.ExportFlags.BullZipPdf:
                    var bullZipPdfSettings = new BullZipPdfSettings();
                    if (bullZipPdfSettings.Exists)
                    {
                        return ("Bullzip PDF Printer", exportFlags);
                    }

                    Log.Write("WARNING: Bullzip PDF settings was not found. Set up printer format as DWFx");
                    return (null, ExportParams.ExportFlags.Dwfx);
                default:
                    return (null, exportFlags);
            }
        }
    }
}
