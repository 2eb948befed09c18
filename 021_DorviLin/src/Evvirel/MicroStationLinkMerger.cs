/*
 * Gathers the reference tree of the active model into merge data for the link merger, and turns
 * element symbology into hashed scene materials. GetMergeData starts a traversal at the active
 * model. Each node pushes its scene name on enter and pops it on leave. When the traverser asks
 * for a node's children, the node is recorded with the current path, reversed so it reads root
 * first. Children are point clouds found among a model's graphic elements, then displayed
 * attachments. A shared static name set keeps any scene from being taken twice. Each material
 * constructor fills color, transparency or texture data and then derives the id from those values.
 */
using DorviLin;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using Bentley.DgnDisplayNET;
using ralveto;
using vim;
using vimexp;
using Guid = System.Guid;
using Level = Bentley.Interop.MicroStationDGN.Level;
using Cell = Bentley.Interop.MicroStationDGN.Cell;
using Element = Bentley.DgnPlatformNET.Elements.Element;
using Image = System.Drawing.Image;
using System.Security.Cryptography;
using SurfaceDef = vimexp.SurfaceDef;
using Project = vimexp.Project;

namespace Evvirel
{
    /// <summary>
    /// Names one scene: a model together with the attachment it was reached through, which is null
    /// for the root and for point clouds. When pq is set, the pair stands for a point cloud inside
    /// model, and GetNameForPath uses the point cloud naming instead.
    /// </summary>
    public class DGNPair
    {
        public DgnModel model;
        public DgnAttachment attach;
        public PointCloudQuery pq;

        public DGNPair(DgnModel _model, DgnAttachment _attach, PointCloudQuery _pq = null)
        {
            this.model = _model;
            this.attach = _attach;
            pq = _pq;
        }
    }

    public sealed class MicroStationLinkMergerFactory : ILinkMergerFactory
    {
        public ILinkMerger CreateLinkMerger(CadMergeData data)
        {
            return new MicroStationLinkMerger(data);
        }
    }

    /// <summary>
    /// Merge data is keyed by path: GetModelName joins the path, and FindMergeDataByTag matches a
    /// tag only when its path equals a stored one element by element.
    /// </summary>
    public sealed unsafe class MicroStationLinkMerger : vimexp.LinkMergerBase
    {
        public MicroStationLinkMerger(CadMergeData data) : base(data) { }
        protected override string GetModelName(CadModelMergeData md) 
        {
            return md.path.ToPathString();
        }

        public override void UpdateLink(CadModelMergeData modelTag, VimedTreeNode link, out ulong evvirelId)
        {
            // A null tag skips the base merge logic and looks the id up from the link's source id
            // instead.
            if (modelTag == null)
            {
                evvirelId = Project.GetEvvirelIdFromSceneId(link.source_id);
            }
            else
                base.UpdateLink(modelTag, link, out evvirelId);
        }

        public static string GetNameForPath(DGNPair dgn_pair)
        {
            return dgn_pair.pq == null ? Export.GetSceneName(dgn_pair.model, dgn_pair.attach) :
                Export.GetPointCloudSceneName(dgn_pair.model, dgn_pair.pq);
        }

        public static CadModelMergeData GetLeafModelMergeData(DGNPair dgn_pair, IEnumerable<string> path, bool hidden)
        {
            return GetModelMergeData(dgn_pair, path, hidden);
        }

        static CadModelMergeData GetModelMergeData(DGNPair dgn_pair, IEnumerable<string> path, bool hidden)
        {
            // The path arrives as a stack, which enumerates newest first; reversing gives
            // root-to-node order. For example, pushes of root, A and then B enumerate as B, A,
            // root and are stored as [root, A, B].
            var md = new CadModelMergeData
            {
                name = GetNameForPath(dgn_pair),
                path = new List<string>(path.Reverse()),
                sourceFileName = dgn_pair.model.GetDgnFile().GetFileName(),
                hidden = hidden,
                cadModelId = null
            };
            return md;
        }

        protected override void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link)
        {
        }

        protected override CadModelMergeData FindMergeDataByTag(CadModelMergeData modelTag)
        {
            // Returns null when MergeData is null or when no stored path matches.
            return MergeData?.models.Find(link =>
                link.path.SequenceEqual(modelTag.path));
        }

        public static CadMergeData GetMergeData()
        {
            var md = new CadMergeData();
            
            // The root pair has no attachment, so its scene name comes from the active model
            // alone.
            var mdc = new MergeDataCollector(new DGNPair(Session.Instance.GetActiveDgnModel(), null));
            return mdc.Collect();
        }

        class MergeDataCollector
        {
            private readonly ModelTraverser _modelTraverser;
            private readonly CadMergeData _mergeData = new CadMergeData { models = new List<CadModelMergeData>() };
            private readonly Stack<string> _path = new Stack<string>(32);
            private readonly Stack<bool> _hidden = new Stack<bool>(32);

            /// <summary>
            /// Static and reset by every constructor, so each collector starts with a fresh set,
            /// and the nested traverser reads this same set.
            /// </summary>
            public static HashSet<string> model_names;

            public MergeDataCollector(DGNPair root_pair)
            {
                model_names = new HashSet<string>();
                // The root's name is added first, so an attachment that leads back to the root
                // model is later skipped by the plain scene name check.
                model_names.Add(Export.GetSceneName(root_pair.model, root_pair.attach));

                _modelTraverser = new ModelTraverser(new List<DGNPair> { root_pair });
                _modelTraverser.OnNodeEnter += OnNodeEnter;
                _modelTraverser.OnNodeLeave += OnNodeLeave;
                _modelTraverser.OnGetModelChildren += OnGetModelChildren;
            }

            public CadMergeData Collect()
            {
                _modelTraverser.Traverse();
                return _mergeData;
            }

            /// <summary>
            /// Every node is pushed as not hidden, so each record's hidden flag ends up false.
            /// </summary>
            bool OnNodeEnter(DGNPair dgn_pair)
            {
                _path.Push(GetNameForPath(dgn_pair));
                var hidden = false;
                _hidden.Push(hidden);
                return true;
            }

            void OnNodeLeave()
            {
                _path.Pop();
                _hidden.Pop();
            }

            /// <summary>
            /// Records the node and reports whether to descend; GetLeafModelMergeData always
            /// returns a new object, so this returns true.
            /// </summary>
            bool OnGetModelChildren(DGNPair dgn_pair)
            {
                var md = GetLeafModelMergeData(dgn_pair, _path, _hidden.Peek());
                if (md != null) _mergeData.models.Add(md);
                return md != null;
            }

            class ModelTraverser : TreeTraverser<DGNPair>
            {
                public ModelTraverser(IEnumerable<DGNPair> root_pair) : base(root_pair) { }
                /// <summary>
                /// An iterator: the callback and the attachment loading run only once the traverser
                /// starts enumerating it. It yields point clouds first, then attachments.
                /// </summary>
                protected override IEnumerable<DGNPair> GetChildren(DGNPair dgn_pair)
                {
                    bool processChildren = true;
                    if (OnGetModelChildren != null) processChildren = OnGetModelChildren(dgn_pair);
                    // A point cloud's pair carries its parent model, whose attachments are the parent's children.
                    if (dgn_pair.pq != null) yield break;

                    dgn_pair.model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, true));

                    // Point cloud pairs reuse this model and are told apart by their query; a name
                    // already in model_names skips that cloud.
                    var pc_elements = dgn_pair.model.GetGraphicElements().Where(elem => elem is PointCloudElement);
                    foreach (var pc_element in pc_elements)
                    {
                        var pq = PointCloudQuery.GetAsPointCloudQuery(pc_element);
                        if (pq != null)
                        {
                            if (!model_names.Add(Export.GetPointCloudSceneName(dgn_pair.model, pq)))
                                continue;

                            yield return new DGNPair(dgn_pair.model, null, pq);
                        }
                    }
                    
                    foreach (var child in dgn_pair.model.GetDgnAttachments())
                    {
                        // Attachments with no loaded model, or not displayed, are left out
                        // together with their whole subtree.
                        if (child.GetDgnModel() == null || !child.IsDisplayed)
                            continue;
                        // Two name checks apply. The plain scene name skips a model already
                        // reached without an attachment, such as the root. The Add with the
                        // attachment takes each attachment-specific name only once.
                        if (model_names.Contains(Export.GetSceneName(child.GetDgnModel(), null)))
                            continue;
                        if (!model_names.Add(Export.GetSceneName(child.GetDgnModel(), child)))
                            continue;
                        
                        yield return new DGNPair(child.GetDgnModel(), child);
                    }
                }

                /// <summary>
                /// Raised once per node, from GetChildren, before any child of that node is
                /// produced.
                /// </summary>
                public event Func<DGNPair, bool> OnGetModelChildren;
            }
        }
    }

    class MaterialLinker : vim.Vimexp2.vMaterialLinker
    {
    }

    /// <summary>
    /// Id stays Guid.Empty and path stays unset when the file does not exist. Otherwise the id
    /// comes from the hash code of the bare file name, so files with the same name in different
    /// folders get the same id.
    /// </summary>
    public class TextureDesc : vim.Vimexp2.SceneTexture
    {
        public TextureDesc(string texture_path)
        {
            Id = Guid.Empty;
            if (File.Exists(texture_path))
            {
                path = texture_path;
                Id = vimexp.Utils.IntToGUID((uint)Path.GetFileName(path).GetHashCode());
            }
        }
    }

    /// <summary>
    /// Every constructor ends in GuidCalculate, so Id reflects the data set before that call; data
    /// changed later needs another GuidCalculate call.
    /// </summary>
    public class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CheckMaterial(IntPtr matSymb);

        public TextureDesc m_textureDesc { get; private set; }
        /// <summary>
        /// A fixed light gray, highly glossy material with a placeholder name.
        /// </summary>
        public MaterialDesc()
        {
            data.name = $"test material";
            data.diffuse_color = new Vector3 { x = 0.8f, y = 0.8f, z = 0.8f };
            data.glossness = 0.9f;
            GuidCalculate();
        }

        /// <summary>
        /// Transparency is the fourth color byte over 255; a value of 0 falls back to the
        /// transparency of the element's level, if that level is found.
        /// </summary>
        public MaterialDesc( ElementDisplayParameters displayParams, Element element)
        {
            // TBGR holds red in the lowest byte, then green and blue, and transparency in the
            // highest byte.
            var bytes = displayParams.IsLineColorTBGR ? BitConverter.GetBytes(displayParams.LineColorTBGR) :
                BitConverter.GetBytes(displayParams.LineColor);
            // Each byte is scaled to 0..1, so bytes 255, 128, 0 give 1.0, about 0.502 and 0.
            data.diffuse_color = new vim.Vector3 { x = bytes[0] / 255f, y = bytes[1] / 255f, z = bytes[2] / 255f }; //r g b
            data.transparency = bytes[3] / 255f;
            if (data.transparency == 0)
            {
                LevelHandle level = element.DgnModel.GetFileLevelCache().GetLevel(displayParams.Level, false);
                if (level != null)
                    data.transparency = (float)level.Transparency;
            }
            GuidCalculate();
        }

        /// <summary>
        /// Only computes the id from the default data values.
        /// </summary>
        public MaterialDesc(Element element)
        {
            GuidCalculate();
        }

        /// <summary>
        /// A raster frame whose Description names an existing file uses that file as the diffuse
        /// texture and keeps the default color. Any other element takes its color from the fill
        /// color. In both cases transparency comes from the fill color's fourth byte, and the
        /// texture scale is set to 1 by 1.
        /// </summary>
        public MaterialDesc(ElementMatSymbology matSymb, Element element)
        {
            
            var displayableElement = element as Bentley.DgnPlatformNET.Elements.DisplayableElement;
            if (displayableElement != null)
            {
                Bentley.DgnPlatformNET.Elements.MaterialPropertiesExtension materials = displayableElement.
                    GetAsMaterialPropertiesExtension();
                if (materials != null)
                {
                    Bentley.DgnPlatformNET.ProjectionAttachmentType projectionAttachmentType = materials.FindMaterialProjection();
                    Bentley.DgnPlatformNET.Material material = materials.FindMaterialAttachment(element.DgnModelRef);
                    Bentley.DgnPlatformNET.MaterialProjectionParameters projectionParameters;
                    materials.GetMaterialProjectionParameters(projectionAttachmentType,
                        Bentley.DgnPlatformNET.MapUnits.Feet, out projectionParameters);
                }
            }

            var rasterFrameElement = element as Bentley.DgnPlatformNET.Elements.RasterFrameElement;

            // Fill color bytes are read in forward order here, as in the line color constructor,
            // and the fourth byte is the transparency.
            var fillColor = BitConverter.GetBytes(matSymb.FillColor);
            if (rasterFrameElement != null)
            {
                // Description is used as a texture path only when a file exists there.
                if (rasterFrameElement.Description != null && File.Exists(rasterFrameElement.Description))
                {
                    var texture = new TextureDesc(rasterFrameElement.Description);
                    data.diffuse_map_id = texture.Id;
                    m_textureDesc = texture;
                }
            }
            else
            {
                data.diffuse_color = new Vector3
                { x = fillColor[0] / 255f, y = fillColor[1] / 255f, z = fillColor[2] / 255f };
            }

            data.transparency = fillColor[3] / 255f;
            data.scale.x = data.scale.y = 1f;
          GuidCalculate();
        }

        /// <summary>
        /// Appends color, diffuse map id, scale, glossiness, transparency and bump map id as text
        /// with no separator, then hashes the string into a Guid. Materials with equal values
        /// therefore share an Id, while the name and other data fields play no part.
        /// </summary>
        public void GuidCalculate()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(data.diffuse_color.x);
            builder.Append(data.diffuse_color.y);
            builder.Append(data.diffuse_color.z);
            builder.Append(data.diffuse_map_id);
            builder.Append(data.scale.x);
            builder.Append(data.scale.y);
            builder.Append(data.glossness);
            builder.Append(data.transparency);
            builder.Append(data.bump_map_id);
            Id = (vimexp.Guid)vimexp.Utils.IntToGUID(vim.Hash.Int(builder.ToString()));
        }
    }

    /// <summary>
    /// Surface definition that keeps the material it was created with.
    /// </summary>
    class VSurface : SurfaceDef
    {
        public MaterialDesc m_mat { get; private set; }
        public VSurface(MaterialDesc mat)
        {
            m_mat = mat;
        }
    }
}
