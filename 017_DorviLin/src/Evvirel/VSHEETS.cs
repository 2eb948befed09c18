/*
 * Builds sheet records for export from JSON strings and registers them with the plans exporter.
 * AddSheet reads the name, number, guid, PDF file name and target folder, requests a preview if
 * the PDF exists, then adds the sheet. Revision, outline and viewports are read in separate try
 * blocks, so a bad part is logged and the sheet stays added. OpenSheetInCAD forwards a sheet to
 * the CAD side through the bridge callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LitJson;
using amazon.lib;
using DorviLin;
using vim;
using ralveto;
using static vimexp.SSheetExtensions;

namespace Evvirel
{
    class VSHEETS : ralveto.PlansExporter
    {
        public override string SheetCategoryName { get { return "Sheet"; } }
        /// <summary>
        /// The setter discards assignments, so this always reads ".pdf".
        /// </summary>
        public override string SheetExt { get { return ".pdf"; } protected set { } }
        /// <summary>
        /// Returns -1 for null or blank input without calling the bridge; otherwise returns the
        /// callback's result.
        /// </summary>
        public static Int32 OpenSheetInCAD(String sheet_for_open)
        {
            if (!String.IsNullOrWhiteSpace(sheet_for_open))
            {
                Log.Write("Try open sheet: {0} ", sheet_for_open);
                return BridgeVIM5.openSheetCallback(sheet_for_open);
            }
            return -1;
        }

        public VSHEETS(vimexp.Project vibProject) :
            base(vibProject)
        {

        }

        /// <summary>
        /// Missing name, number, guid or pfd_path makes the initializer throw before anything is
        /// added.
        /// </summary>
        public void AddSheet(String jstring, UInt64 docId, string scene_name, Export export, bool isLinkOnly)
        {
            IsSheetBindingOnly = isLinkOnly;
            var sheet_json = JsonMapper.ToObject(jstring);
            // id is the hash of the number string, so sheets with the same number share an id.
            vim.SSheetImport _sheet = new vim.SSheetImport()
            {
                name = sheet_json["name"].GetString(),
                number = sheet_json["number"].GetString(),
                id = sheet_json["number"].GetString().GetHashCode(),
                guid = sheet_json["guid"].GetString(),
                desc = new ObjectDescripData()
                {
                    descriptions = new System.Collections.Generic.List<EntryStringString>(0)
                },
                viewPorts = new System.Collections.Generic.List<SViewPort>(1),
                OwningFilename = Path.GetFileNameWithoutExtension(scene_name),
                TempFilePath = Path.Combine(((ralveto.Project)export.project).GetSheetFolderPath(), Path.GetFileName(sheet_json["pfd_path"].GetString())),
                cad_creator = 11,
                dir = BridgeVIM5.Instance.GetSheetDIR(sheet_json["guid"].GetString(), null)

            };

            // The PDF is looked up in the project's sheet folder under the file name from
            // pfd_path; when absent TempFilePath becomes null and no preview is requested.
            if (File.Exists(_sheet.TempFilePath))
                (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdRequestPreview(_sheet.TempFilePath);
            else
                _sheet.TempFilePath = null;
            // Any error reading the revision is logged and the sheet is kept without it.
            try
            {
                var revNum = sheet_json["revision"].GetString();
                if (!String.IsNullOrEmpty(revNum))
                {
                    _sheet.desc.descriptions.Add(new EntryStringString()
                    {
                        key = "Revision Number",
                        value = revNum
                    });
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("On AddSheet (revision) exception occurred: {0}", ex);
            }
            // Binds the sheet to the current scene part's data.
            _sheet.SetBindingData(Export.CurrentScenePart.BindData);

            // Added before outline and viewports are read, so failures below still leave the sheet
            // registered.
            Add(_sheet);
            // Outline comes from the 2D bb_min and bb_max pairs; on error it stays unset.
            try
            {
                _sheet.outline = new vim.BoundingBox2()
                {
                    maxPt = new vim.Vector2d()
                    {
                        x = sheet_json["bb_max"][0].GetDouble(),
                        y = sheet_json["bb_max"][1].GetDouble()
                    },
                    minPt = new vim.Vector2d()
                    {
                        x = sheet_json["bb_min"][0].GetDouble(),
                        y = sheet_json["bb_min"][1].GetDouble()
                    },
                };
            }
            catch (Exception ex)
            {
                Log.WriteError("On AddSheet (outline) exception occurred: {0}", ex);
            }

            // An error in one viewport stops the loop: earlier viewports stay added, later ones
            // and the "Added sheet" log are skipped.
            try
            {
                for (int vp_index = 0; vp_index < sheet_json["ports"].Count; ++vp_index)
                {
                    var vp = sheet_json["ports"][vp_index];

                    var captureTarget_max = new vim.Vector3d()
                    {
                        x = vp["max_pt"][0].GetDouble(),
                        y = vp["max_pt"][1].GetDouble(),
                        z = vp["max_pt"][2].GetDouble()
                    };
                    var captureTarget_min = new vim.Vector3d()
                    {
                        x = vp["min_pt"][0].GetDouble(),
                        y = vp["min_pt"][1].GetDouble(),
                        z = vp["min_pt"][2].GetDouble()
                    };

                    var transform_t = new vim.Transform_d()
                    {
                        BasisX = new vim.Vector3d()
                        {
                            x = vp["BX"][0].GetDouble(),
                            y = vp["BX"][1].GetDouble(),
                            z = vp["BX"][2].GetDouble()
                        },
                        BasisY = new vim.Vector3d()
                        {
                            x = vp["BY"][0].GetDouble(),
                            y = vp["BY"][1].GetDouble(),
                            z = vp["BY"][2].GetDouble()
                        },
                        BasisZ = new vim.Vector3d()
                        {
                            x = vp["BZ"][0].GetDouble(),
                            y = vp["BZ"][1].GetDouble(),
                            z = vp["BZ"][2].GetDouble()
                        },
                        Orig = new vim.Vector3d()
                        {
                            x = vp["origin"][0].GetDouble(),
                            y = vp["origin"][1].GetDouble(),
                            z = vp["origin"][2].GetDouble()
                        }
                    };
                    // The crop box uses the 3D min_pt and max_pt in the BX, BY, BZ and origin
                    // frame; boxMin and boxMax take x and y only, with z fixed at 0.
                    var _viewPort = new vim.SViewPort()
                    {
                        Id = vp["svp_id"].GetString(),
                        cropBox = new vim.BoundingBoxXYZ
                        {
                            minPt = captureTarget_min,
                            maxPt = captureTarget_max,
                            transform = transform_t
                        },
                        boxMax = new Vector3()
                        {
                            x = (float)vp["box_Max"][0].GetDouble(),
                            y = (float)vp["box_Max"][1].GetDouble(),
                            z = 0
                        },
                        boxMin = new Vector3()
                        {
                            x = (float)vp["box_Min"][0].GetDouble(),
                            y = (float)vp["box_Min"][1].GetDouble(),
                            z = 0
                        },
                        cropBoxScale = (float)vp["scale"].GetDouble(),
                    };

                    _sheet.viewPorts.Add(_viewPort);
                }
                Log.Write("Added  sheet {0} {1}", _sheet.number, _sheet.name);
            }
            catch (Exception ex)
            {
                Log.Write("On AddSheet (ports) exception occurred: {0}", ex);
            }
        }
    }
}
