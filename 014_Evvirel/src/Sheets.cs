/*
 * Exports the open model's drawings as sheet records with viewports. Each drawing is printed to a
 * PDF by an external printer command, and the PDF's page size is read back through a native
 * library. Export walks the drawings and keeps those that are requested. For each one, PringSheet
 * prints it, takes the paper size from the PDF or else from a paper table, and builds a crop box
 * and transform for every view. The sheet is added to the shared VSHEETS container only when its
 * PDF file exists. Paper sizes and margins come from text files found relative to the XS_PROFDB
 * folder.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Dialog.UIControls;
using Tekla.Structures.Dialog;
using Tekla.Structures.Drawing;
using System;
using Tekla.Structures.Catalogs;
using ralveto;
using System.IO;
using vim;
using System.Runtime.InteropServices;
using CoordinateSystem = Tekla.Structures.Geometry3d.CoordinateSystem;

namespace Evvirel
{
    /// <summary>
    /// Holds the target sheet container and binding data given at construction, and one
    /// DrawingHandler that is used both to enumerate drawings and to activate and close each
    /// drawing while it is printed.
    /// </summary>
    public class Sheets
    { 
        /// <summary>
        /// Shared by Export (enumeration), UsePrintAsExternalProcess (update and activation) and
        /// PringSheet (CloseActiveDrawing after each sheet), so all three act on the same
        /// active-drawing state.
        /// </summary>
        public DrawingHandler m_DrawingHandler = new DrawingHandler();
        /// <summary>
        /// Attached to every exported sheet through SetBindingData before the sheet's file path is
        /// built.
        /// </summary>
        private vimexp.BindingData bindData;
        /// <summary>
        /// Every native entry point below is resolved from this library name, so the DLL has to be
        /// loadable when GettingSizeFromPDF_File first calls Lib_Init.
        /// </summary>
        private const string PDFRenderPlugin = "PDFRenderPlugin.dll";
        /// <summary>
        /// Takes a preview size and three callbacks; this file passes getClockTick, a null convert
        /// callback and log.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_Init")]
        private static extern int Lib_Init(int previewWidth, int previewHeight, GetClockTickDelegate unused, ConvertRTLDelegate unused2, LogFuncDelegate logFunc);

        /// <summary>
        /// Opens a page of a parsed document into pageHandle; GettingSizeFromPDF_File opens page 0
        /// and treats a return of 0 as success.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_OpenPage")]
        private static extern int Lib_OpenPage(IntPtr handle, int pageNumber, [In, Out] ref IntPtr pageHandle);
        /// <summary>
        /// Takes the document handle filled by Lib_Parse_CStr, not a page handle.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_CloseDocument")]
        private static extern int Lib_CloseDocument(IntPtr handle);

        /// <summary>
        /// Reads a pointer to a zero-terminated UTF-8 path built by MarshalStringToNative, then
        /// fills the document handle, page count and a second count; 0 is treated as success.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_Parse_CStr")]
        private static extern int Lib_Parse_CStr(IntPtr pathStrHandle, [In, Out] ref IntPtr handle, [In, Out] ref int pagesCount, [In, Out] ref int test);

        /// <summary>
        /// Fills the page width and height, which GettingSizeFromPDF_File converts from points to
        /// millimetres.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_GetPageExtents")]
        private static extern int Lib_GetPageExtents(IntPtr pageHandle, [In, Out] ref float width, [In, Out] ref float height);

        /// <summary>
        /// Called from the finally block of GettingSizeFromPDF_File only when parsing produced a
        /// non-zero document handle.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_Deinit")]
        private static extern int Lib_Deinit();

        /// <summary>
        /// Fills the number of viewports on an opened page; each index up to that count can be
        /// passed to Lib_GetViewportData.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_GetViewportsCount")]
        private static extern int Lib_GetViewportsCount(IntPtr hPage, [In, Out] ref int count);

        /// <summary>
        /// Copies viewport idx of a page into a DocumentViewport passed by reference.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_GetViewportData")]
        private static extern int Lib_GetViewportData(IntPtr hPage, int idx, [In, Out] ref DocumentViewport documentViewportDataPtr);

        /// <summary>
        /// C# structs default to sequential layout, so the field order and types here (two doubles,
        /// then four floats) have to match the native struct that Lib_GetViewportData writes.
        /// </summary>
        public struct DocumentViewport
        {
            public double scaleX;
            public double scaleY;
            public float minX;
            public float minY;
            public float maxX;
            public float maxY;
        };

        /// <summary>
        /// Signatures of the callbacks handed to Lib_Init; a mismatch with the native declarations
        /// would corrupt the stack when native code calls back.
        /// </summary>
        private delegate int GetClockTickDelegate();
        /// <summary>
        /// Declared only so Lib_Init has a parameter type; GettingSizeFromPDF_File passes null for
        /// it.
        /// </summary>
        private delegate int ConvertRTLDelegate(IntPtr pSrcBytes, [In, Out] ref int dataBytesLen);
        private delegate void LogFuncDelegate(bool error, IntPtr pStr);

        // Kept for the life of the process because native code holds these callbacks.
        private static readonly GetClockTickDelegate getClockTick = Dummy;
        private static readonly LogFuncDelegate log = Log;

        /// <summary>
        /// Builds each sheet's output file path and receives every sheet whose PDF was written;
        /// Export returns this same instance.
        /// </summary>
        private VSHEETS m_vsheets;
        public Sheets(VSHEETS vsheets, vimexp.BindingData bindData)
        {
            m_vsheets = vsheets;
            this.bindData = bindData;
        }

        /// <summary>
        /// Returns the name of the first catalog printer whose lower-cased name contains "pdf". It
        /// returns null when the catalog has no connection or no printer matches, and when several
        /// match, the enumeration order decides which one is returned.
        /// </summary>
        private string TryGetPDF_printerInstance()
        {
            string toRetString = null;
            CatalogHandler catalogHandler = new CatalogHandler();
            if (catalogHandler.GetConnectionStatus())
            {
                PrinterItemEnumerator printerItems = catalogHandler.GetPrinterItems();

                while (printerItems.MoveNext())
                {
                    // Save the printeritem to variable
                    PrinterItem p = printerItems.Current;

                    if (p.Name.ToLower().Contains ("pdf"))
                    {
                        toRetString = p.Name;
                        break;
                    }                 
                }
            }

            return toRetString;

        }

        /// <summary>
        /// Linear search over all drawings that compares the argument with each drawing's Mark,
        /// which GetListSheets stores as the sheet guid. The first match wins when marks repeat.
        /// Null is returned when nothing matches or when enumeration throws, in which case the
        /// exception is only traced.
        /// </summary>
        public static Drawing GetSheetByGUID(string guid, DrawingHandler handler)
        {           
            try
            {
                DrawingEnumerator drawingEnumerator = handler.GetDrawings();
                while (drawingEnumerator.MoveNext())
                {
                    Drawing drw = drawingEnumerator.Current;
                    if (guid == drw.Mark)
                        return drw;
                }
            }
            catch (Exception exc )
            {
                Trace.Write(string.Format("On GetSheetByGUIDs: {0}, stack: {1}", exc.Message, exc.StackTrace));
            }
            return null;
        }

        /// <summary>
        /// Lists every drawing with a non-zero sheet size as an SSheet named "mark-name-title1".
        /// For example, mark "C1", name "Plan" and title "Level 2" give "C1-Plan-Level 2". It uses
        /// its own DrawingHandler because the method is static. If enumeration throws, the sheets
        /// added so far are still returned.
        /// </summary>
        public static SheetContainer GetListSheets()
        {
            var sheetContainer = new SheetContainer("Project");

            var drawingHandler = new DrawingHandler();
            try
            {
                DrawingEnumerator drawingEnumerator = drawingHandler.GetDrawings();
                while (drawingEnumerator.MoveNext())
                {
                    Drawing drw = drawingEnumerator.Current;
                    // Same condition PringSheet checks, so a listed drawing is one that export
                    // will also process.
                    if (drw != null && drw.GetSheet() != null && drw.GetSheet().Height != 0.0 && drw.GetSheet().Width != 0.0)
                    {
                        var sheet = new vim.SSheet(null)
                        {
                            name = string.Format("{0}-{1}-{2}", drw.Mark, drw.Name, drw.Title1),
                            guid = drw.Mark,
                        };

                        sheetContainer.Add(sheet);                        
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.Write(string.Format("On GetListSheets: {0}, stack: {1}", exc.Message, exc.StackTrace));
            }
            return sheetContainer;
        }

        public VSHEETS Export(vim.ExportParams export_params, bool was3DExport)
        {
            // The paper table is read once per export and shared by every sheet; an empty table
            // still leaves GetPaperSize its built-in default size.
            var paperTable = this.GetPaperFormatTable();

            
            DrawingEnumerator drawingEnumerator = m_DrawingHandler.GetDrawings();
            // Divisor for all view coordinates and origins computed in PringSheet and
            // CalculateOriginValue.
            double scale = SceneDesc.GetScale();

            // After a 3D export, the bar continues from 80 instead of 0. The maximum is the start
            // value plus one step per drawing: with a 3D export and 20 drawings, it runs from 80
            // to 100. The step is taken before the selection test, so drawings that are not
            // selected still advance the bar.
            MarkersApp.exportProgress.Value = was3DExport ? 80 : 0;
            MarkersApp.exportProgress.Maximum = MarkersApp.exportProgress.Value + drawingEnumerator.GetSize();
            MarkersApp.exportProgress.Begin("Start export of sheets");



            while (drawingEnumerator.MoveNext())
            {
                Drawing drw = drawingEnumerator.Current;
                // Cancellation is checked before each drawing; sheets already added to m_vsheets
                // stay there and are returned.
                if (MarkersApp.exportProgress.isCanceled)
                    break;
                MarkersApp.exportProgress.PerformStep(string.Format("Export sheet: {0}", string.Format("{0} - {1}", drw.Name, drw.Title1)));
                if (export_params.all_sheets)
                {
                    this.PringSheet(drw, scale, paperTable);                    
                }
                else
                {
                    // Requested entries are drawing marks, the same value GetListSheets puts in
                    // guid; the break means a mark listed twice still prints its drawing once.
                    foreach (var sheetGuid in export_params.string_sheets)
                    {
                        if (sheetGuid == drw.Mark)
                        {
                            this.PringSheet(drw, scale, paperTable);
                            break;
                        }
                    }
                }
            }

            return m_vsheets;
        }

     
       
        private void AddProprsForSheet(Drawing drawing, vim.SSheetImport sheet)
        {
        }

        /// <summary>
        /// Exports one drawing and silently skips it when the drawing is null or has no sheet or a
        /// zero-sized sheet. The PDF is printed first, then the paper size and margins are found,
        /// then every View gets a viewport with a crop box and transform. The sheet goes into
        /// m_vsheets only if the PDF file exists, and the active drawing is closed in either case.
        /// </summary>
        private void PringSheet(Drawing drawing, double scale, Dictionary<string, Vector> papers)
        {
            if(drawing != null && drawing.GetSheet() != null && drawing.GetSheet().Height != 0.0 && drawing.GetSheet().Width != 0.0)
            {
                // Name and number pass through GetValidFileName while guid keeps the raw mark; id
                // is the hash code of this Drawing object, not a value stored in the model.
                var sheet = new vim.SSheetImport()
                {
                    name = ralveto.Utils.GetValidFileName(string.Format("{0} - {1}", drawing.Name, drawing.Title1)),
                    number = ralveto.Utils.GetValidFileName(drawing.Mark),
                    id = drawing.GetHashCode(),
                    guid = drawing.Mark,
                    desc = new vim.ObjectDescripData() { descriptions = new List<vim.EntryStringString>(0) },
                    viewPorts = new List<vim.SViewPort>(1),
                    OwningFilename = Path.GetFileName(Utils.GetModelPath())
                };
             
                // Binding data is set before MakeSheetFilePath is called, which receives the
                // complete sheet.
                vimexp.SSheetExtensions.SetBindingData(sheet, this.bindData);
                this.AddProprsForSheet(drawing, sheet);

                string sheetPath = this.m_vsheets.MakeSheetFilePath(sheet);

                // Size is in millimetres from the printed PDF; it is a zero vector when printing
                // tools are missing, printing throws or the PDF cannot be read.
                Vector printSize = UsePrintAsExternalProcess(drawing, sheetPath);
            
                ContainerView entityGroup = drawing.GetSheet();
                RectangleBoundingBox rbbox = entityGroup.GetAxisAlignedBoundingBox();

                // Margin files are read again for every sheet, so edits to them between sheets
                // take effect.
                var envMargins = this.GetEnvMargins();
                
                // Only when the PDF gave no usable size does the paper table decide, using the
                // sheet's bounding box, the margins and the drawing's auto-size option.
                if(printSize.X <= 0.0 || printSize.Y <= 0.0)                
                    printSize = this.GetPaperSize(papers, rbbox, envMargins, drawing.Layout.AutoSizeOptions);
                
                DorviLin.SLog.Write("Selected paper size: {0} x {1}", printSize.X, printSize.Y);
                DorviLin.SLog.Write("rbbox.Width {0} rbbox.Height {1}", rbbox.Width, rbbox.Height);
            
                sheet.outline = new vim.BoundingBox2() { maxPt = new vim.Vector2d() { x = printSize.X, y = printSize.Y }, minPt = new vim.Vector2d() { x = 0.0, y = 0.0 } };
            
                // Calculation of Origin Point. 1) Get points of drawing's center.


                var objectEnum = entityGroup.GetAllViews();

                Tekla.Structures.Geometry3d.Point sumCentersPoint = new Tekla.Structures.Geometry3d.Point();

                // Shift added to view origins for the internal margin. It is dropped on any axis
                // where the sheet box plus the margin is larger than the paper. For example, with
                // a margin of 5 and paper 841 wide, a box 838 wide gives 843 > 841 and a shift of
                // 0, while a box 800 wide keeps 5.
                double delatX = envMargins["internal"];
                double delatY = envMargins["internal"];

                if(rbbox.Width + envMargins["internal"] > printSize.X)
                {
                    delatX = 0.0;
                }

                if (rbbox.Height + envMargins["internal"] > printSize.Y)
                {
                    delatY = 0.0;
                }

                // Adds up the origins of all ContainerView children of the sheet; the sum is later
                // subtracted from every crop box corner.
                while (objectEnum.MoveNext())
                {
                    ContainerView pview = objectEnum.Current as ContainerView;
                    if (pview != null)
                    {
                        sumCentersPoint +=  pview.Origin;
                    }
                }
            
                // The same enumerator is walked a second time, so it has to be reset after the
                // summing pass.
                objectEnum.Reset();
                // Setting for Views
                while (objectEnum.MoveNext())
                {
                    var viewItem = objectEnum.Current as View;
                    if (viewItem != null)
                    {
                        double viewScale = viewItem.Attributes.Scale;

                        // Sheet position of the view is its origin plus its frame origin. A
                        // negative coordinate is clamped to 0 in the minimum corner only, and the
                        // margin shift is added only to the minimum corner, while the maximum
                        // corner is the unclamped origin plus the view width and height.
                        var origin = viewItem.Origin + (Tekla.Structures.Geometry3d.Point)viewItem.FrameOrigin;

                        Vector viewOrigin = new Vector()
                        {
                            X = origin.X < 0.0 ? 0.0 : origin.X + delatX,
                            Y = origin.Y < 0.0 ? 0.0 : origin.Y + delatY,
                            Z = 0.0,
                        };

                        Vector viewLastOrigin = new Vector()
                        {
                            X = origin.X + viewItem.Width,
                            Y = origin.Y + viewItem.Height,
                            Z = 0.0,
                        };

                        // Sheet X stays in x and sheet Y moves to z with y fixed at 0, so the view
                        // rectangle lies in the XZ plane.
                        vim.Vector3d minPt = new vim.Vector3d()
                        {
                            x = viewOrigin.X,
                            y = 0.0,
                            z = viewOrigin.Y
                        };
                        vim.Vector3d maxPt = new vim.Vector3d()
                        {
                            x = viewLastOrigin.X,
                            y = 0.0,
                            z = viewLastOrigin.Y
                        };


                        // True when the paper matches the sheet box in either orientation after
                        // truncation to whole units. For example, paper 841 x 594 against a box of
                        // 841.4 x 594.2 compares 841 = 841 and 594 = 594.
                        bool isEqual = ((int)printSize.X == (int)rbbox.Width && (int)printSize.Y == (int)rbbox.Height) ||
                                           ((int)printSize.Y == (int)rbbox.Width && printSize.X == (int)rbbox.Height);

                        vim.Transform_d originTransform = this.CalculateOriginValue(viewItem, scale, viewScale, envMargins, isEqual);
                        // Id is the view's ExtremaCenter as text. Both crop box corners are moved
                        // by minus the summed container origins and minus the margin shift, while
                        // boxMin and boxMax keep sheet coordinates as floats. cropBoxScale is the
                        // view scale divided by the scene scale; for example, 20 / 0.5 gives 40.
                        vim.SViewPort viewPort = new vim.SViewPort()
                        {
                            Id = viewItem.ExtremaCenter.ToString(),
                            cropBox = new BoundingBoxXYZ
                                      {
                                         minPt = new vim.Vector3d() { x = minPt.x - sumCentersPoint.X - delatX, y = 0.0, z = minPt.z - sumCentersPoint.Y - delatY },
                                         maxPt = new vim.Vector3d() { x = maxPt.x - sumCentersPoint.X - delatX, y = 0.0, z = maxPt.z - sumCentersPoint.Y - delatY },
                                         transform = originTransform,
                                      },
                            boxMax = new Vector3()
                                     {
                                         x = (float)(viewLastOrigin.X),
                                         y = (float)(viewLastOrigin.Y),
                                         z = 0.0f
                                     },
                            boxMin = new Vector3()
                                     {
                                         x = (float)(viewOrigin.X),
                                         y = (float)(viewOrigin.Y),
                                         z = 0.0f
                                     },
                            cropBoxScale = (float)(viewScale / scale)
                        };

                        sheet.viewPorts.Add(viewPort);
                    }

                }

                // A preview is requested and the sheet is registered only when the printer
                // actually wrote the file, so failed prints leave no entry.
                if (File.Exists(sheetPath))
                {
                    ((DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)).CmdRequestPreview(sheetPath);
                    this.m_vsheets.Add(sheet);
                }

                // UsePrintAsExternalProcess made this drawing active; closing it here runs whether
                // or not the PDF was produced.
                m_DrawingHandler.CloseActiveDrawing();
            }
        }

        /// <summary>
        /// Picks a paper size for a sheet box. The default is 841 x 594 when nothing fits and the
        /// table is empty. Papers that fit the box plus external margins, either upright or
        /// rotated, compete on leftover area (width slack times height slack) and on width plus
        /// height. Because of the combined test, a later paper replaces the current choice only
        /// when neither value is larger, so dictionary order can decide ties.
        /// </summary>
        private Vector GetPaperSize(Dictionary<string, Vector> papers, Tekla.Structures.Drawing.RectangleBoundingBox rbbox, Dictionary<string, double> margins, AutoSizeOptions asop)
        {
            Vector retVect = new Vector(841.0, 594.0, 0.0);
            bool isFound = false;
           

            double paperSquare = double.MaxValue;
            double paperPerimeter = double.MaxValue;
            foreach (KeyValuePair<string, Vector> pair in papers)
            {
                // With standard-sizes-only auto sizing, or when a second frame set "second" to
                // exactly 5, a paper equal to the box in either orientation is taken at once. It
                // is oriented landscape or portrait to follow the box, and the loop stops.
                if(asop == AutoSizeOptions.AutoSizeWithStandardPaperSizesOnly || margins["second"] == 5.0)
                {
                    if (pair.Value.X == rbbox.Width && pair.Value.Y == rbbox.Height ||
                       pair.Value.Y == rbbox.Width && pair.Value.X == rbbox.Height)
                    {
                        isFound = true;
                        retVect = rbbox.Width > rbbox.Height ? new Vector(pair.Value.X, pair.Value.Y, 0.0) : new Vector(pair.Value.Y, pair.Value.X, 0.0);
                        break;
                    }
                }

                // Example with zero margins and a 400 x 280 box: paper 420 x 297 leaves 20 x 17 =
                // 340 with a sum of 717, and paper 594 x 420 leaves 194 x 140 = 27160, so 420 x
                // 297 is kept.
                if (pair.Value.X >= rbbox.Width + margins["ext_left"] + margins["ext_right"] &&
                    pair.Value.Y >= rbbox.Height + margins["ext_up"] + margins["ext_down"])
                {
                    double curX = pair.Value.X - rbbox.Width - margins["ext_left"] - margins["ext_right"];
                    double curY = pair.Value.Y - rbbox.Height - margins["ext_up"] - margins["ext_down"];

                    double summ = pair.Value.X + pair.Value.Y;
                    if (paperSquare >= curX * curY && summ <= paperPerimeter)
                    {
                        paperSquare = curX * curY;
                        paperPerimeter = summ;
                        isFound = true;
                        retVect = new Vector(pair.Value.X, pair.Value.Y, 0.0);
                    }
                }
                else if (pair.Value.Y >= rbbox.Width + margins["ext_left"] + margins["ext_right"] &&
                         pair.Value.X >= rbbox.Height + margins["ext_up"] + margins["ext_down"])
                {
                    double curX = pair.Value.Y - rbbox.Width - margins["ext_left"] - margins["ext_right"];
                    double curY = pair.Value.X - rbbox.Height - margins["ext_up"] - margins["ext_down"];

                    double summ = pair.Value.X + pair.Value.Y;
                    if (paperSquare >= curX * curY && summ <= paperPerimeter)
                    {
                        paperSquare = curX * curY;
                        paperPerimeter = summ;
                        isFound = true;
                        retVect = new Vector(pair.Value.Y, pair.Value.X, 0.0);

                    }
                }

            }

            // When no paper fits, the largest-area paper is used and oriented by the box: its
            // stored order when the box is wider than tall, swapped otherwise. For example, papers
            // 420 x 297 and 841 x 594 with a tall box give 594 x 841.
            if (!isFound)
            {
                paperSquare = 0.0;
                foreach (KeyValuePair<string, Vector> pair in papers)
                {
                    if (paperSquare < pair.Value.X * pair.Value.Y)
                    {
                        if (rbbox.Width > rbbox.Height)
                        {
                            retVect = new Vector(pair.Value.X, pair.Value.Y, 0.0);
                        }
                        else
                        {
                            retVect = new Vector(pair.Value.Y, pair.Value.X, 0.0);
                        }
                        paperSquare = pair.Value.X * pair.Value.Y;
                    }
                }

            }
        
            return retVect;
        }

        /// <summary>
        /// Builds the viewport transform from the view's coordinate systems. One 4x4 matrix is
        /// picked, conjugated by an axis-swap matrix to get the basis, and its rotation is applied
        /// to the scaled view origin to get Orig. The suit_to_paper argument is accepted, but
        /// nothing below reads it.
        /// </summary>
        private vim.Transform_d CalculateOriginValue(Tekla.Structures.Drawing.View view, double scale, double rate, Dictionary<string, double> margins, bool suit_to_paper)
        {
           
            vim.Transform_d res = new vim.Transform_d();
            // Axis-swap matrix: starting from axes (-1,0,0) and (0,0,1), the third row is then set
            // to (0,-1,0). Multiplying by it and by its transpose below maps the view matrix into
            // the y-up/z-depth convention used by the crop boxes.
            var scale4x4 = MatrixFactory.FromCoordinateSystem(new CoordinateSystem(new Tekla.Structures.Geometry3d.Point(), new Vector(-1.0, 0.0, 0.0), new Vector(0.0, 0.0, 1.0)));
            
            scale4x4[2, 0] = 0.0;
            scale4x4[2, 1] = -1.0;
            scale4x4[2, 2] = 0.0;
            var invScale4x4 = scale4x4.GetTranspose();
            Matrix view44 = MatrixFactory.FromCoordinateSystem(view.DisplayCoordinateSystem);
            Matrix v44 = MatrixFactory.FromCoordinateSystem(view.ViewCoordinateSystem);
            var cur44 = v44;
            // A translation counts as zero when each of its three components is below 0.001 in
            // absolute value.
            double epsilon = 1.0E-3;
            
            // The fourth row is treated as the translation. When the view system's translation is
            // zero, the display system's translation is used in its place.
            if (Math.Abs(cur44[3, 0]) < epsilon && Math.Abs(cur44[3, 1]) < epsilon && Math.Abs(cur44[3, 2]) < epsilon)
            {
                cur44[3, 0] = view44[3, 0];
                cur44[3, 1] = view44[3, 1];
                cur44[3, 2] = view44[3, 2];

            }
           
           
            // For a view whose axes are exactly world X and Y, the display coordinate system is
            // used instead, and it borrows the view system's translation when its own is zero.
            if ((Tekla.Structures.Geometry3d.Point)view.ViewCoordinateSystem.AxisX == (Tekla.Structures.Geometry3d.Point)new Vector(1.0, 0.0, 0.0) && (Tekla.Structures.Geometry3d.Point)view.ViewCoordinateSystem.AxisY == (Tekla.Structures.Geometry3d.Point)new Vector(0.0, 1.0, 0.0))
            {
                cur44 = view44;
                if (Math.Abs(cur44[3, 0]) < epsilon && Math.Abs(cur44[3, 1]) < epsilon && Math.Abs(cur44[3, 2]) < epsilon)
                {
                    
                    cur44[3, 0] = v44[3, 0];
                    cur44[3, 1] = v44[3, 1];
                    cur44[3, 2] = v44[3, 2];                    

                }
            }
                
            var current44 = cur44;

            // Basis vectors are read row by row from the conjugated matrix, so BasisX, BasisY and
            // BasisZ are rows 0, 1 and 2.
            Matrix curTrfMat = ((scale4x4 * current44) * invScale4x4);
            res.BasisX = new vim.Vector3d()
            {
                x = curTrfMat[0, 0],
                y = curTrfMat[0, 1],
                z = curTrfMat[0, 2],
            };

            res.BasisY = new vim.Vector3d()
            {
                x = curTrfMat[1, 0],
                y = curTrfMat[1, 1],
                z = curTrfMat[1, 2],
            };

            res.BasisZ = new vim.Vector3d()
            {
                x = curTrfMat[2, 0],
                y = curTrfMat[2, 1],
                z = curTrfMat[2, 2],
            };

            // Translation is cleared so the Transform call below applies only the rotation to the
            // origin.
            current44[3, 0] = current44[3, 1] = current44[3, 2] = 0.0;

            // The view origin is multiplied by the view scale (rate), rotated, and then divided by
            // the scene scale.
            Tekla.Structures.Geometry3d.Point portD = (current44).Transform(new Tekla.Structures.Geometry3d.Point(view.Origin.X * rate, view.Origin.Y * rate, view.Origin.Z * rate));
            Vector porte = new Vector(portD) * (1.0 / scale);

            // Components are swapped into the target convention and offset by the display origin.
            // For example, porte (10, 4, 2) with a zero display origin and scale 1 gives Orig (10,
            // -2, 4).
            res.Orig = new vim.Vector3d()
            {
                x = porte.X - (view.DisplayCoordinateSystem.Origin.X / scale),
                y = -porte.Z + (view.DisplayCoordinateSystem.Origin.Z / scale),
                z = porte.Y - (view.DisplayCoordinateSystem.Origin.Y / scale)
            };

            // When the height is exactly 0 for a view whose axes round to world X and Y, the
            // height is taken from the restriction box top when the view origin Z is under 0.1,
            // and from the view origin Z otherwise, divided by scale in both cases.
            if (res.Orig.y == 0 && Math.Round(((Tekla.Structures.Geometry3d.Point)view.ViewCoordinateSystem.AxisX).X) == 1.0 && Math.Round((double)view.ViewCoordinateSystem.AxisY.Y) == 1.0)
            {
                res.Orig.y =  Math.Abs(view.ViewCoordinateSystem.Origin.Z) < 0.1 ? view.RestrictionBox.MaxPoint.Z/scale : view.ViewCoordinateSystem.Origin.Z/scale;
            }

            return res;
        }

        /// <summary>
        /// Writes a transform into t directly from axis vectors instead of matrices. For
        /// world-aligned views, the display axes replace the view axes and are written with swapped
        /// and negated components. Orig uses the view origin scaled by rate / scale, offset by the
        /// view origin when the display origin is zero and by the display origin otherwise.
        /// </summary>
        private void CalculateOriginValue2(vim.Transform_d t, Tekla.Structures.Drawing.View view, double scale, double rate)
        {
            var axisx = view.ViewCoordinateSystem.AxisX;
            var axisy = view.ViewCoordinateSystem.AxisY;
            var cross = axisx.Cross(axisy);

            if ((Tekla.Structures.Geometry3d.Point)view.ViewCoordinateSystem.AxisX == (Tekla.Structures.Geometry3d.Point)new Vector(1.0, 0.0, 0.0) && (Tekla.Structures.Geometry3d.Point)view.ViewCoordinateSystem.AxisY == (Tekla.Structures.Geometry3d.Point)new Vector(0.0, 1.0, 0.0))
            {
                axisx = view.DisplayCoordinateSystem.AxisX;
                axisy = view.DisplayCoordinateSystem.AxisY;
                cross = axisx.Cross(axisy);

                t.BasisX = new vim.Vector3d() { x = -((Tekla.Structures.Geometry3d.Point)axisx).X, y = (double)((Tekla.Structures.Geometry3d.Point)axisx).Z, z = -((Tekla.Structures.Geometry3d.Point)axisx).Y };
                t.BasisY = new vim.Vector3d() { x = -((Tekla.Structures.Geometry3d.Point)cross).X, y = (double)((Tekla.Structures.Geometry3d.Point)cross).Z, z = -((Tekla.Structures.Geometry3d.Point)cross).Y };
                t.BasisZ = new vim.Vector3d() { x = (double)((Tekla.Structures.Geometry3d.Point)axisy).X, y = -((Tekla.Structures.Geometry3d.Point)axisy).Z, z = (double)((Tekla.Structures.Geometry3d.Point)axisy).Y };
            }

            if (view.DisplayCoordinateSystem.Origin == new Tekla.Structures.Geometry3d.Point())
            {
                t.Orig.x = (double)((Tekla.Structures.Geometry3d.Point)axisx).X * (double)view.Origin.X * rate / scale + (double)((Tekla.Structures.Geometry3d.Point)axisx).Z * (double)view.Origin.Y * rate / scale - (double)((Tekla.Structures.Geometry3d.Point)axisx).Y * view.ViewCoordinateSystem.Origin.X / scale;
                t.Orig.y = (double)((Tekla.Structures.Geometry3d.Point)axisy).X * (double)view.Origin.X * rate / scale + (double)((Tekla.Structures.Geometry3d.Point)axisy).Y * view.ViewCoordinateSystem.Origin.Z / scale - (double)((Tekla.Structures.Geometry3d.Point)axisy).Z * (double)view.Origin.Y * rate / scale;
                t.Orig.z = (double)((Tekla.Structures.Geometry3d.Point)cross).X * (double)view.Origin.X * rate / scale - (double)((Tekla.Structures.Geometry3d.Point)cross).Y * view.ViewCoordinateSystem.Origin.Y / scale + (double)((Tekla.Structures.Geometry3d.Point)cross).Z * (double)view.Origin.Y * rate / scale;
            }
            else
            {
                t.Orig.x = (double)((Tekla.Structures.Geometry3d.Point)axisx).X * (double)view.Origin.X * rate / scale + (double)((Tekla.Structures.Geometry3d.Point)axisx).Z * (double)view.Origin.Y * rate / scale - view.DisplayCoordinateSystem.Origin.X / scale;
                t.Orig.y = (double)((Tekla.Structures.Geometry3d.Point)axisy).X * (double)view.Origin.X * rate / scale + view.DisplayCoordinateSystem.Origin.Z / scale - (double)((Tekla.Structures.Geometry3d.Point)axisy).Z * (double)view.Origin.Y * rate / scale;
                t.Orig.z = (double)((Tekla.Structures.Geometry3d.Point)cross).X * (double)view.Origin.X * rate / scale - view.DisplayCoordinateSystem.Origin.Y / scale + (double)((Tekla.Structures.Geometry3d.Point)cross).Z * (double)view.Origin.Y * rate / scale;
            }
        }



        /// <summary>
        /// Returns six margins that all start at 0: four external frame margins, an internal margin
        /// and "second". They are filled from standard.fms frame settings, from the environment
        /// path and from DrawingSizes.dat. If anything throws, including a bad number in either
        /// file, the exception is traced and the values set so far are returned.
        /// </summary>
        private Dictionary<string, double> GetEnvMargins()
        {
            Dictionary<string, double> margins = new Dictionary<string, double>();
            margins.Add("ext_left", 0.0);
            margins.Add("ext_right", 0.0);
            margins.Add("ext_up", 0.0);
            margins.Add("ext_down", 0.0);
            margins.Add("internal", 0.0);
            margins.Add("second", 0.0);

            bool isDR0 = false;
            bool isDR1 = false;
            
            try
            {
                // The environment variable is tried first and the advanced option is the fallback;
                // env may stay empty.
                string env = EnvironmentVariables.GetEnvironmentVariable("XS_PROFDB");
                if(string.IsNullOrEmpty(env))
                {
                    Tekla.Structures.TeklaStructuresSettings.GetAdvancedOption("XS_PROFDB", ref env);
                }

                if (!string.IsNullOrEmpty(env))
                {                    
                    // standard.fms is looked for one folder above the environment's folder, then
                    // in common\system two levels up.
                    string stdFMSpath = Path.GetFullPath(Path.Combine(env, @"..\system\standard.fms"));
                    if(!File.Exists(stdFMSpath))
                    {
                        // check path both local and common env
                        stdFMSpath = Path.GetFullPath(Path.Combine(env, @"..\..\common\system\standard.fms"));
                    }

                    if(File.Exists(stdFMSpath))
                    {
                        using (StreamReader sr = new StreamReader(stdFMSpath))
                        {
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                line = line.Trim();
                                if (line.Length == 0 || line.StartsWith(@"//"))
                                    continue;

                                // Lines are "key value" split on spaces. The enable flags are
                                // evaluated as lines are read, so a coordinate line that comes
                                // before its enable line is ignored. With frame 1 enabled, x1 = 10
                                // and x2 = 5, and frame 2 enabled with x1_2 = 3, the result is
                                // ext_left 13 and ext_right 5.
                                string[] seqs = line.Split(' ');

                                if (seqs.Length > 1)
                                {
                                    if (seqs[0] == "dia_drframe.drframe1_en")
                                        isDR0 = seqs[1] == "1";
                                    else if (seqs[0] == "dia_drframe.drframe2_en")
                                        isDR1 = seqs[1] == "1";
                                    else if (seqs[0] == "dia_drframe.x1" & isDR0)
                                        margins["ext_left"] = double.Parse(seqs[1], CultureInfo.InvariantCulture);
                                    else if (seqs[0] == "dia_drframe.y1" & isDR0)
                                        margins["ext_up"] = double.Parse(seqs[1], CultureInfo.InvariantCulture);
                                    else if (seqs[0] == "dia_drframe.x2" & isDR0)
                                        margins["ext_right"] += double.Parse(seqs[1], CultureInfo.InvariantCulture);
                                    else if (seqs[0] == "dia_drframe.y2" & isDR0)
                                        margins["ext_down"] += double.Parse(seqs[1], CultureInfo.InvariantCulture);
                                    else if (seqs[0] == "dia_drframe.x1_2" & isDR1)
                                        margins["ext_left"] += double.Parse(seqs[1], CultureInfo.InvariantCulture);
                                    else if (seqs[0] == "dia_drframe.y1_2" & isDR1)
                                        margins["ext_up"] += double.Parse(seqs[1], CultureInfo.InvariantCulture);
                                    else if (seqs[0] == "dia_drframe.x2_2" & isDR1)
                                        margins["ext_right"] += double.Parse(seqs[1], CultureInfo.InvariantCulture);
                                    else if (seqs[0] == "dia_drframe.y2_2" & isDR1)
                                        margins["ext_down"] += double.Parse(seqs[1], CultureInfo.InvariantCulture);
                                }
                            }
                        }
                    }

                }
                else if(EnvironmentVariables.GetEnvironmentVariable("XS_DRIVER").ToLower().Contains("usa\\"))
                {
                    margins["internal"] = 12.7;
                }

                // Path-based internal margins: 12.7 mm for USA, 5 mm for UK and Switzerland. A
                // <DEFAULT> line in DrawingSizes.dat can still override them below.
                if (env.ToLower().Contains("usa\\"))
                {
                    margins["internal"] = 12.7;
                    DorviLin.SLog.Write("USA environment is using. Setup margins = 12.7 mm");
                }
                else if (env.ToLower().Contains("uk\\"))
                {
                    margins["internal"] = 5.0;
                    DorviLin.SLog.Write("UK environment is using. Setup margins = 5.0 mm");
                }
                else if (env.ToLower().Contains(@"\switzerland"))
                {
                    margins["internal"] = 5.0;
                    DorviLin.SLog.Write("Switzerland environment is using. Setup margins = 5 mm");
                }
                

                // DrawingSizes.dat is looked for in system. If it is missing there and the path
                // contains "default", the margin becomes 5 and no other place is searched;
                // otherwise common\system and then drawing_settings are tried.
                string pathDrawingSizes = Path.GetFullPath(Path.Combine(env, @"..\system\DrawingSizes.dat"));
                
                if (!File.Exists(pathDrawingSizes) && pathDrawingSizes.Contains("default"))
                {
                    margins["internal"] = 5.0;
                    DorviLin.SLog.Write("Drawing sizes not found. Setup margins as defautl = 5 mm");

                }
                else if (!File.Exists(pathDrawingSizes))
                {
                   // check path both local and common env
                    pathDrawingSizes = Path.GetFullPath(Path.Combine(env, @"..\..\common\system\DrawingSizes.dat"));
                    if (!File.Exists(pathDrawingSizes))
                        pathDrawingSizes = Path.GetFullPath(Path.Combine(env, @"..\drawing_settings\DrawingSizes.dat"));
                }

                if (File.Exists(pathDrawingSizes))
                {
                    DorviLin.SLog.Write("DrawingSizes.dat found: {0}", pathDrawingSizes);
                    using (StreamReader sr = new StreamReader(pathDrawingSizes))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            line = line.Trim();
                            if (line.Length == 0 || line.StartsWith(@"//"))
                                continue;

                            // Comma-separated lines need at least four fields, and the value is
                            // the fourth field. <DEFAULT> sets the internal margin.
                            string[] seqs = line.Split(',');

                            if (seqs.Length > 3)
                            {
                                if (seqs[0] == "<DEFAULT>")
                                {
                                    margins["internal"] = double.Parse(seqs[3], CultureInfo.InvariantCulture);
                                }
                                else if (seqs[0] == "<PAPERDEFAULT>")
                                {
                                    // <PAPERDEFAULT> sets all four external margins to its value
                                    // when frame 1 gave no left or right margin and frame 2 is
                                    // off. With frame 2 on, the value is added to each margin and
                                    // stored as "second": ext_left 13 with a value of 5 becomes
                                    // 18.
                                    double addVal = double.Parse(seqs[3], CultureInfo.InvariantCulture);
                                    if (margins["ext_left"] == 0 && margins["ext_right"] == 0 && !isDR1)
                                    {
                                        margins["ext_left"] = margins["ext_right"] = margins["ext_up"] = margins["ext_down"] = addVal;
                                    }

                                    if (isDR1)
                                    {
                                        margins["ext_left"] += addVal;
                                        margins["ext_right"] += addVal;
                                        margins["ext_up"] += addVal;
                                        margins["ext_down"] += addVal;
                                        margins["second"] = addVal;
                                    }
                                    // Reading stops at the first <PAPERDEFAULT>, so a <DEFAULT>
                                    // line after it is never read.
                                    break;
                                }

                            }
                        }
                    }
                }

            }
            catch (Exception exc)
            {
                Trace.Write(string.Format("On GetEnvMargins: {0}, stack: {1}", exc.Message, exc.StackTrace));
            }
            return margins;
        }

        /// <summary>
        /// Maps paper names to width and height from PaperSizesForDrawings.dat; a line "P1,420,297"
        /// adds P1 with (420, 297). Lines with fewer than three fields, an empty name or unparsable
        /// numbers are skipped. A repeated name makes Dictionary.Add throw, which ends reading but
        /// keeps the earlier entries.
        /// </summary>
        private Dictionary<string, Vector> GetPaperFormatTable()
        {
            Dictionary<string, Vector> paperDataTable = new Dictionary<string, Vector>();

            try
            {
                string env = EnvironmentVariables.GetEnvironmentVariable("XS_PROFDB");
                if (string.IsNullOrEmpty(env))
                {
                    Tekla.Structures.TeklaStructuresSettings.GetAdvancedOption("XS_PROFDB", ref env);
                }

                string iniPaperSizeFileName = Path.GetFullPath(Path.Combine(env, @"..\system\PaperSizesForDrawings.dat"));
                // The file is searched for in system, then, for paths containing "default", in the
                // concrete contractor folder, then in common\system.
                if (!File.Exists(iniPaperSizeFileName) && iniPaperSizeFileName.Contains("default"))
                    iniPaperSizeFileName = Path.GetFullPath(Path.Combine(env, @"..\system\concrete\CIP\contractor\PaperSizesForDrawings.dat"));

                if (!File.Exists(iniPaperSizeFileName))
                    iniPaperSizeFileName = Path.GetFullPath(Path.Combine(env, @"..\..\common\system\PaperSizesForDrawings.dat"));

                Trace.Write(string.Format("current_env: {0}, ini_file: {1}", env, iniPaperSizeFileName));

                if (File.Exists(iniPaperSizeFileName))
                {
                    using (StreamReader sr = new StreamReader(iniPaperSizeFileName))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            line = line.Trim();
                            if (line.Length == 0 || line.StartsWith(@"//"))
                                continue;

                            string[] seqs = line.Split(',');

                            if (seqs.Length > 2)
                            {
                                if (!string.IsNullOrEmpty(seqs[0]))
                                {
                                    double w;
                                    double h;
                                    if (double.TryParse(seqs[1], NumberStyles.Any, CultureInfo.InvariantCulture, out w) && double.TryParse(seqs[2], NumberStyles.Any, CultureInfo.InvariantCulture, out h))
                                    {
                                        paperDataTable.Add(seqs[0], new Vector(w, h, 0.0));
                                        Trace.Write(string.Format("paper added W: {0}, h: {1}", w.ToString(), h.ToString()));
                                    }
                                }
                            }
                        }

                    }
                }

            }
            catch (Exception exc)
            {
                Trace.Write(string.Format("On GetPaperFormatTable: {0}, stack: {1}", exc.Message, exc.StackTrace));
            }

            return paperDataTable;
        }

        /// <summary>
        /// Prints the drawing to sheetPath and returns the PDF page size in millimetres. The
        /// drawing is updated if it is out of date and then made active, because the printer
        /// command is told to print the active drawing. A zero vector is returned when the printer
        /// tool or PdfPrintOptions.xml is missing or any step throws.
        /// </summary>
        private Vector UsePrintAsExternalProcess(Drawing drawing, string sheetPath)
        {
            Vector psize = new Vector();
            try
            {
                if (drawing.UpToDateStatus != DrawingUpToDateStatus.DrawingIsUpToDate)
                    m_DrawingHandler.UpdateDrawing(drawing);

                m_DrawingHandler.SetActiveDrawing(drawing, false);

                string evvirelPath = Utils.GetEvvirelLocation();
                string printOptPath = Path.Combine(evvirelPath, @"Bin\PdfPrintOptions.xml");

                string pathToDPMPrinterCommand = Path.Combine(StructuresInstallation.BinFolder, @"applications\Tekla\Model\DPMPrinter\DPMPrinterCommand.exe");
                if (File.Exists(pathToDPMPrinterCommand) && File.Exists(printOptPath))
                {
                    // Output path and settings file are quoted so paths containing spaces stay
                    // single arguments; paper:Auto leaves the size to the printer, which is why
                    // the size is read back from the file.
                    string args = string.Format("printActive:true printer:pdf paper:Auto out:\"{0}\" settingsFile:\"{1}\"", sheetPath, printOptPath);

                    var process = Process.Start(new ProcessStartInfo()
                    {
                        FileName = pathToDPMPrinterCommand,
                        Arguments = args
                    }
                    );

                    
                    // Waits without a timeout, because the PDF has to be complete before its size
                    // is read on the next line; a hung printer process blocks the export.
                    process.WaitForExit();

                    psize = GettingSizeFromPDF_File(sheetPath);

                }
                else
                    Trace.Write(string.Format("Warning! Can't find DPMPrinterCommand.exe in path: {0} or PdfPrintOptions.xml: {1}", pathToDPMPrinterCommand, printOptPath));
                
            }
            catch (Exception exc)
            {
                Trace.Write(string.Format("On UsePrintAsExternalProcess: {0}, stack: {1}", exc.Message, exc.StackTrace));
            }

            return psize;
        }

        /// <summary>
        /// Native log callback; the messages it receives are not used.
        /// </summary>
        private static void Log(bool error, IntPtr pStr)
        {
        }

        /// <summary>
        /// Reads the first page's size from a PDF in millimetres, returning (0, 0) when the file is
        /// missing or the parse, open-page or extents call fails. A 32000-byte unmanaged buffer
        /// holds the path and is always freed in finally. For example, 2383.94 x 1683.78 points
        /// gives about 841 x 594 mm.
        /// </summary>
        private Vector GettingSizeFromPDF_File(string sheetPath)
        {
            IntPtr handle = IntPtr.Zero;
            float width = 0;
            float height = 0;

            IntPtr handleStringBuffer = Marshal.AllocHGlobal(32000);
            try
            {

                if (File.Exists(sheetPath))
                {
                    // Preview size required by Lib_Init; only the page extents are used here.
                    int previewWidth = 224;
                    int previewHeight = 175;
                   
                    ConvertRTLDelegate convertRTL_UTF8_ANSI = null;
                    Lib_Init(previewWidth, previewHeight, getClockTick, convertRTL_UTF8_ANSI, log);

                    int pageCount = 0;
                    int cropsCount = 0;
                    IntPtr handle_ = MarshalStringToNative(sheetPath, handleStringBuffer);

                    if (Lib_Parse_CStr(handle_, ref handle, ref pageCount, ref cropsCount) == 0)
                    {
                        IntPtr pHpage = new IntPtr();

                        if (Lib_OpenPage(handle, /*page_num*/ 0, ref pHpage) == 0)
                        {
                            if (Lib_GetPageExtents(pHpage, ref width, ref height) == 0)
                            {
                                // points to millimetres: 1 mm = 2.834645 pt
                                width = width / 2.834645f;
                                height = height / 2.834645f;
                            }

                            // The document handle is closed before Lib_Deinit runs in finally.
                            Lib_CloseDocument(handle);
                        }

                    }

                }

            }
            catch(Exception exc)
            {
                DorviLin.SLog.Write("On GettingSizeFromPDF_File exception occurred: {0}", exc.ToString());
            }
            finally
            {
                if (handle != IntPtr.Zero)
                    Lib_Deinit();

                if (handleStringBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(handleStringBuffer);
            }

            return new Vector(width, height, 0.0);
        }
        /// <summary>
        /// Clock-tick callback for the native library; it always reports 0.
        /// </summary>
        private static int Dummy()
        {
            return 0;
        }

        /// <summary>
        /// Copies str into the caller's buffer as UTF-8 followed by one zero byte and returns that
        /// same buffer. The limit is in bytes, not characters, so non-ASCII paths reach it sooner.
        /// At most 31999 bytes are accepted to leave room for the terminator, and the 32000 here
        /// has to match the size allocated in GettingSizeFromPDF_File. For example, an 8-byte path
        /// fills bytes 0 to 7 and puts the zero at 8.
        /// </summary>
        private IntPtr MarshalStringToNative(string str, IntPtr handleStringBuffer)
        {
            const int c_JWnStringSize = 32000;
            if (str == null)
                throw new ArgumentNullException();

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
            if (bytes.Length > (c_JWnStringSize - 1))
                throw new Exception("String size is too large");


            Marshal.Copy(bytes, 0, handleStringBuffer, bytes.Length);

            // Setting termination byte (0x00)
            Marshal.WriteByte(handleStringBuffer + bytes.Length, 0);

            return handleStringBuffer;
        }

    }
}
