/*
 * Turns a JSON list of sheets into SSheetImport objects and adds them to this exporter. When
 * IsSheetBindingOnly is set, each sheet's outline is sized by matching its declared width and
 * height against a fixed table of page sizes. Otherwise the size is read from the first page of
 * the sheet's PDF through a native plugin. Every entry in a sheet's PORTS array becomes an
 * SViewPort, built one way for Plan2D ports and another, from a view matrix and box edges, for the
 * rest. IsSheetBindingOnly is an exporter-wide property that AddSheet overwrites for each sheet
 * before sizing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

using vib=ralveto;
using vim;
using vimexp;
using System.IO;
using LitJson;
using amazon.lib;

using DorviLin;

using Vector3d = vim.Vector3d;
using BoundingBoxXYZ = vim.BoundingBoxXYZ;

namespace Evvirel
{
    internal class VSHEETS : vib.PlansExporter
    {
        /// <summary>
        /// Entry points into the native PDF plugin; GetPdfSize treats a return value of 0 as
        /// success and skips the next step otherwise.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_Init")]
        private static extern int Lib_Init(int previewWidth, int previewHeight, GetClockTickDelegate unused, ConvertRTLDelegate unused2, LogFuncDelegate logFunc);

        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_OpenPage")]
        private static extern int Lib_OpenPage(IntPtr handle, int pageNumber, ref IntPtr pageHandle);

        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_CloseDocument")]
        private static extern int Lib_CloseDocument(IntPtr handle);

        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_Parse_CStr")]
        private static extern int Lib_Parse_CStr(IntPtr pathStrHandle, ref IntPtr handle, ref int pagesCount, ref int test);

        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_GetPageExtents")]
        private static extern int Lib_GetPageExtents(IntPtr pageHandle, ref float width, ref float height);

        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_Deinit")]
        private static extern int Lib_Deinit();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetDllDirectory(string lpPathName);

        private const string PDFRenderPlugin = "PDFRenderPlugin.dll";

        // Kept for the life of the process because native code holds these callbacks.
        private static readonly GetClockTickDelegate clockTickCallback = new GetClockTickDelegate(Dummy);
        private static readonly LogFuncDelegate logCallback = new LogFuncDelegate(Log);

        /// <summary>
        /// Candidate page sizes as (x, y) pairs with x the longer side; GuessPageSize picks among
        /// them, and the last entry is its fallback when no pair fits.
        /// </summary>
        List<Vector2> page_sizes = new List<Vector2>()
        {
            new Vector2() { x = 279.4f, y = 215.9f},
            new Vector2() { x = 431.8f, y = 279.4f},
            new Vector2() { x = 558.8f, y = 431.8f},
            new Vector2() { x = 863.6f, y = 558.8f},
            new Vector2() { x = 1117.6f, y =  863.6f},
            new Vector2() { x = 1016.0f, y =  711.2f},
            new Vector2() { x = 304.8f, y =  229.0f},
            new Vector2() { x = 457.2f, y =  304.8f},
            new Vector2() { x = 609.6f, y =  457.2f},
            new Vector2() { x = 914.4f, y =  609.6f},
            new Vector2() { x = 1219.2f, y =  914.4f},
            new Vector2() { x = 1066.8f, y =  762.0f},
            new Vector2() { x = 210f, y =  148f},
            new Vector2() { x = 297f, y =  210f},
            new Vector2() { x = 420f, y =  297f},
            new Vector2() { x = 594f, y =  420f},
            new Vector2() { x = 841f, y =  594f},
            new Vector2() { x = 1189f, y =  841f}
        };

        public VSHEETS(vimexp.Project vibProject) : base(vibProject)
        {
        }

        public override string SheetCategoryName { get { return "Sheet"; } }

        /// <summary>
        /// The setter ignores its value, so the extension is always .pdf.
        /// </summary>
        public override string SheetExt { get { return ".pdf"; } protected set { } }

        /// <summary>
        /// Expects an object whose SHEETS member is an array; each element goes to AddSheet in
        /// order. Errors reading the outer object are not caught here, unlike most errors inside
        /// AddSheet.
        /// </summary>
        public void AddSheets(string jstr, VSHEETS vsheets, ulong sceneId, Export export)
        {
            JsonData sheetsData = JsonMapper.ToObject(jstr);
            JsonData jsons = sheetsData["SHEETS"];
            foreach (JsonData item in jsons)
            {
                AddSheet(item, vsheets, sceneId, export);
            }
        }

        /// <summary>
        /// Returns the smallest-area table entry that holds the sheet in either orientation. For a
        /// 300 x 200 sheet, (297, 210) fails both ways and (304.8, 229.0) fits with area 69,799.2,
        /// smaller than any other fit, so it is chosen. A sheet larger than every entry gets the
        /// last one.
        /// </summary>
        private Vector2 GuessPageSize(double sheet_width, double sheet_height)
        {
            Vector2 resPoints = page_sizes.Last();
            // Starts above the largest table area, 1219.2 x 914.4, so the first fitting entry
            // always replaces it; the strict less-than keeps the earlier entry on a tie.
            double resArea = 9.9999999E7;
            foreach (Vector2 pointPair in page_sizes)
            {
                if (pointPair.x >= sheet_width && pointPair.y >= sheet_height || pointPair.y >= sheet_width && pointPair.x >= sheet_height)
                {
                    if (pointPair.x * pointPair.y < resArea)
                    {
                        resArea = pointPair.x * pointPair.y;
                        resPoints = pointPair;
                    }
                }
            }
            return resPoints;
        }

        /// <summary>
        /// IsSheetBindingOnly is read before the try, so a missing or non-boolean flag throws out
        /// to the caller instead of being logged.
        /// </summary>
        public void AddSheet(JsonData jd, VSHEETS vsheets, ulong sceneId, Export export)
        {
            IsSheetBindingOnly = (bool)jd["IsSheetBindingOnly"];

            try
            {
                SSheetImport sheet = new SSheetImport();
                sheet.name = (string)jd["NAME"];
                sheet.number = (string)jd["NUMBER"];
                // id comes from the hash of the ID string, so different IDs can share an id; guid
                // keeps the full string.
                sheet.id = ((string)jd["ID"]).GetHashCode();
                sheet.guid = (string)jd["ID"];
                sheet.desc = new ObjectDescripData();
                sheet.desc.descriptions = new List<EntryStringString>(0);
                sheet.viewPorts = new List<SViewPort>(1);
                sheet.cad_creator = 22;
                sheet.sceneBindUniqueId = sceneId;

                // Only the file name of PATH is kept and joined onto the project's sheet folder,
                // so GetPdfSize and the preview request read the file from there.
                sheet.TempFilePath = Path.Combine(((vib.Project)export.project).GetSheetFolderPath(), Path.GetFileName((string)jd["PATH"]));
                BindingData bindata = Export.CurrentScenePart.BindData;
                sheet.SetBindingData(bindata);
                // LitJson's double cast needs a value stored as a double, so a number read as an
                // integer here makes the cast throw and the sheet is skipped.
                double sheet_width = (double)(double)jd["WIDTH"];
                double sheet_height = (double)(double)jd["HEIGTH"];
                // GetPdfSize returns (0, 0) when the file is missing or the plugin fails, which
                // leaves the outline with zero size.
                Vector2 page_size = IsSheetBindingOnly ? GuessPageSize(sheet_width, sheet_height) : GetPdfSize(sheet.TempFilePath);
                sheet.outline = new BoundingBox2 { maxPt = new Vector2d { x = page_size.x, y = page_size.y }, minPt = new Vector2d { x = 0, y = 0 } };
                bool isNotAligned = true;
                foreach (JsonData port in jd["PORTS"])
                {
                    // A Plan2D port's crop box spans the full page width on x and its height on z,
                    // and its origin is the negated PLEFT and PBOTTOM with ELEVATION on y, each
                    // divided by SceneDesc.m_scale.
                    if ((bool)port["ISPLAN2D"])
                    {
                        amazon.lib.Log.Write("It is Plan2D's port");
                        Vector3d minPt = new Vector3d { x = 0, y = 0, z = 0 };
                        Vector3d maxPt = new Vector3d { x = page_size.x, y = 0, z = page_size.y };
                        Transform_d viewTransform = Transform_d.CreateIdentity();
                        viewTransform.Orig = new Vector3d
                        {
                            x = -(double)(double)port["PLEFT"] / SceneDesc.m_scale,
                            y = (double)(double)port["ELEVATION"] / SceneDesc.m_scale,
                            z = -(double)(double)port["PBOTTOM"] / SceneDesc.m_scale
                        };
                        BoundingBoxXYZ boundingBox = new BoundingBoxXYZ { minPt = new Vector3d { }, maxPt = maxPt - minPt, transform = viewTransform };
                        // Half the gap between page and sheet, which centres the sheet on the
                        // page; overheadY comes from the widths and is added to x. A 304.8 page
                        // with a 300 sheet gives 2.4.
                        float overheadY = (float)(page_size.x - sheet_width) / 2;
                        float overheadX = (float)(page_size.y - sheet_height) / 2;
                        double scale = (double)(double)port["PSCALE"];
                        // cropBoxScale is PSCALE divided by SceneDesc.m_scale.
                        SViewPort viewPort = new SViewPort
                        {
                            Id = (string)port["PNAME"],
                            cropBox = boundingBox,
                            boxMax = new Vector3 { x = (float)maxPt.x + overheadY, y = (float)maxPt.z + overheadX, z = (float)0 },
                            boxMin = new Vector3 { x = (float)minPt.x + overheadY, y = (float)minPt.z + overheadX, z = (float)0 },
                            cropBoxScale = (float)(scale / SceneDesc.m_scale)
                        };
                        sheet.viewPorts.Add(viewPort);
                    }
                    else
                    {
                        // With the flag false from here on, minPt comes from MIN_PTX and MIN_PTY,
                        // and maxPt adds the PRIGHT minus PLEFT and PTOP minus PBOTTOM spans. For
                        // example, MIN_PTX 10, PLEFT 5 and PRIGHT 105 give x from 10 to 110.
                        isNotAligned = false;
                        Vector3d minPt = new Vector3d { 
                            x = isNotAligned ? (double)(double)port["PLEFT"] + page_size.x / 2 : (double)(double)port["MIN_PTX"], 
                            y = 0, 
                            z = isNotAligned ? (double)(double)port["PBOTTOM"] + page_size.y / 2 : (double)(double)port["MIN_PTY"]
                        };
                        Vector3d maxPt = new Vector3d
                        {
                            x = isNotAligned ? (double)(double)port["PRIGHT"] + page_size.x / 2 : minPt.x + ((double)(double)port["PRIGHT"] - (double)(double)port["PLEFT"]),
                            y = 0,
                            z = isNotAligned ? (double)(double)port["PTOP"] + page_size.y / 2 : minPt.z + ((double)(double)port["PTOP"] - (double)(double)port["PBOTTOM"])
                        };

                        // MATRIX must hold at least 12 numbers, read as consecutive triples at
                        // indices 0–2, 3–5, 6–8 and 9–11.
                        JsonData view_matrix = port["MATRIX"];
                        vimexp.Vector3d basisX = new vimexp.Vector3d { x = (double)(double)view_matrix[0], y = (double)(double)view_matrix[1], z = (double)(double)view_matrix[2] }; ;
                        vimexp.Vector3d orig = new vimexp.Vector3d
                        {
                            x = (double)(double)view_matrix[3],
                            y = (double)(double)view_matrix[4],
                            z = (double)(double)view_matrix[5]
                        };
                        vimexp.Vector3d basisZ = new vimexp.Vector3d
                        {
                            x = (double)(double)view_matrix[6],
                            y = (double)(double)view_matrix[7],
                            z = (double)(double)view_matrix[8]
                        };
                        vimexp.Vector3d sViewPortOrig = new vimexp.Vector3d
                        {
                            x = (double)(double)view_matrix[9],
                            y = (double)(double)view_matrix[10],
                            z = (double)(double)view_matrix[11]
                        };
                        Transform_d viewTransform = Transform_d.CreateIdentity();
                        // Each basis row takes one component from basisX, basisZ and orig in turn.
                        // It uses the x components for BasisX, the z components for BasisY and the
                        // y components for BasisZ, with the signs flipped where shown.
                        viewTransform.BasisX = new Vector3d(basisX.x, basisZ.x, orig.x);
                        viewTransform.BasisY = new Vector3d(-basisX.z, basisZ.z, -orig.z);
                        viewTransform.BasisZ = new Vector3d(basisX.y, -basisZ.y, orig.y);

                        BoundingBoxXYZ boundingBox = new BoundingBoxXYZ { minPt = new Vector3d { }, maxPt = maxPt - minPt, transform = viewTransform };

                        // The sign of basisX.x picks BOX_LEFT or BOX_RIGHT, and the sign of
                        // basisX.z picks BOX_BOTTOM or BOX_TOP. When the axis points negative, the
                        // opposite box edge becomes the origin; each value is negated and divided
                        // by SceneDesc.m_scale.
                        Vector3d viewOrigin = new Vector3d
                        {
                            x = basisX.x >= 0 ? -(double)(double)port["BOX_LEFT"] / SceneDesc.m_scale : -(double)(double)port["BOX_RIGHT"] / SceneDesc.m_scale,
                            y = (double)(double)port["BOX_BACK"] / SceneDesc.m_scale,
                            z = (basisX.z >= 0 ? -(double)(double)port["BOX_BOTTOM"] / SceneDesc.m_scale : -(double)(double)port["BOX_TOP"] / SceneDesc.m_scale)
                        };
                        // Replaces the identity origin; ELEVATION is scaled the same way and added
                        // to the box-back depth on y.
                        boundingBox.transform.Orig = new Vector3d
                        {
                            x = viewOrigin.x,
                            y = viewOrigin.y + (double)(double)port["ELEVATION"] / SceneDesc.m_scale,
                            z = viewOrigin.z
                        };
                        double scale = (double)(double)port["PSCALE"];
                        float overheadY; float overheadX;
                        // With the flag false, this takes the else path and centres the sheet
                        // exactly as in the Plan2D branch.
                        if (isNotAligned)
                        {
                            overheadY = page_size.x - sheet_width > 9 ? 4 : 0;
                            overheadX = 0;
                        }
                        else
                        {
                            overheadY = (float)(page_size.x - sheet_width) / 2;
                            overheadX = (float)(page_size.y - sheet_height) / 2;
                        }
                        SViewPort viewPort = new SViewPort
                        {
                            Id = (string)port["PNAME"],
                            cropBox = boundingBox,
                            boxMax = new Vector3 { x = (float)maxPt.x + overheadY, y = (float)maxPt.z + overheadX, z = (float)0 },
                            boxMin = new Vector3 { x = (float)minPt.x + overheadY, y = (float)minPt.z + overheadX, z = (float)0 },
                            cropBoxScale = (float)(scale / SceneDesc.m_scale)
                        };
                        sheet.viewPorts.Add(viewPort);
                    }
                }

                (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdRequestPreview(sheet.TempFilePath);
                // Reached only if every cast and the preview request succeed; any exception in the
                // block is logged below and that sheet is not added.
                vsheets.Add(sheet);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("On AddSheet exception occurred: {0}", ex);
            }
        }

        // Callback from native code
        private static void Log(bool error, IntPtr pStr)
        {
        }

        /// <summary>
        /// Checks that the file exists and initialises the plugin with a 224 x 175 preview size and
        /// the kept callbacks. It then passes the path as a NUL-terminated UTF-8 string, opens page
        /// 0 and reads that page's extents. Only the first page is measured, and any failure leaves
        /// the result at (0, 0).
        /// </summary>
        private static Vector2 GetPdfSize(string sheetPath)
        {
            Vector2 result;
            result = new Vector2();
            IntPtr handle = IntPtr.Zero;
            float pageWidth = 0;
            float pageHeight = 0;

            // Shared with MarshalStringToNative, whose limit must match these 32000 bytes; the
            // finally block frees the buffer.
            var handleStringBuffer = Marshal.AllocHGlobal(32000);
            try
            {
                if (File.Exists(sheetPath))
                {
                    var rendererPathEnv = Path.Combine(Utils.GetEvvirelLocation(), @"Viewer\Evvirel_Data\Plugins\");
                    int num1 = 0;
                    int num2 = 0;
                    Lib_Init(224, 175, clockTickCallback, null, logCallback);
                    if (Lib_Parse_CStr(MarshalStringToNative(sheetPath, handleStringBuffer), ref handle, ref num1, ref num2) == 0)
                    {
                        IntPtr pageHandle = IntPtr.Zero;
                        if (Lib_OpenPage(handle, 0, ref pageHandle) == 0)
                        {
                            if (Lib_GetPageExtents(pageHandle, ref pageWidth, ref pageHeight) == 0)
                            {
                                // The division applies only when the extents call succeeds.
                                pageWidth = pageWidth / 2.834645f;
                                pageHeight = pageHeight / 2.834645f;
                            }
                            // Closes the document only when page 0 opened.
                            Lib_CloseDocument(handle);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SLog.Write("PDFRenderPlugin path as : {0}", PDFRenderPlugin);
                SLog.Write("On GettingSizeFromPDF_File exception occurred: {0}", ex.ToString());
            }
            finally
            {
                // Lib_Deinit runs only when parsing has set a document handle.
                if (handle != IntPtr.Zero)
                    Lib_Deinit();

                if (handleStringBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(handleStringBuffer);
            }

            result.x = pageWidth;
            result.y = pageHeight;
            return result;
        }

        /// <summary>
        /// Serves as the clock-tick callback and always reports 0.
        /// </summary>
        private static int Dummy()
        {
            return 0;
        }

        /// <summary>
        /// Encodes str as UTF-8 and accepts at most 31999 bytes, which leaves room for the
        /// terminating zero. For a path of 8 bytes, bytes 0–7 are copied and byte 8 is set to 0;
        /// the same buffer pointer is returned.
        /// </summary>
        private static IntPtr MarshalStringToNative(string str, IntPtr handleStringBuffer)
        {
            int bufferSize = 32000;
            if (str == null)
            {
                throw new ArgumentNullException();
            }

            byte[] utf8Str = Encoding.UTF8.GetBytes(str);
            if (utf8Str.Length > bufferSize - 1)
            {
                throw new Exception("String size is too large");
            }

            Marshal.Copy(utf8Str, 0, handleStringBuffer, utf8Str.Length);

            Marshal.WriteByte(handleStringBuffer + utf8Str.Length, 0);
            return handleStringBuffer;
        }

        /// <summary>
        /// These signatures must match what the native plugin calls back with, since Lib_Init
        /// receives them as function pointers.
        /// </summary>
        private delegate int ConvertRTLDelegate(IntPtr pSrcBytes, ref int dataBytesLen);

        private delegate int GetClockTickDelegate();

        private delegate void LogFuncDelegate(bool error, IntPtr pStr);
    }

}
