/*
 * Pairs a result status with a list of visual operations; the list defaults to null, so a caller
 * can report just a status.
 */
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using RTL;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using Json = JsonFx.Json;
using iGUI;
using vim;
using System.Web;
using static ralveto.Project;
using Newtonsoft.Json.Linq;


public sealed partial class SceneBuilder
{
    public struct GetVisualOpsResult
    {
        public ResultInfo resInfo;
        public List<VisualOperation> visual_operations;
        public GetVisualOpsResult(ResultInfo resInfo, List<VisualOperation> visual_operations = null)
        {
            this.resInfo = resInfo;
            this.visual_operations = visual_operations;
        }
    }
}
