using Amazon.Runtime;
using BCFapi;
using iGUI;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using RTLTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using BCFapi.V2;
using vim;
using static vim.Marker;
using BCFapi.V2_Extended;
using iGUI.iGUIconfigurationControls;
using JsonFx2.Json;
using Debug = UnityEngine.Debug;
using Object = System.Object;
using JsonFx.Json;
using Newtonsoft.Json;
using Rect = UnityEngine.Rect;
using ResponseJson = ISSUE_1.ResponseJson;
using UnityEngine.UI;

using File = System.IO.File;
using DB.Bridge;
using BCFapi.V2_Extended.DataModel;
using markup;
using static iGUIViewHelpers;

#pragma warning disable 0219
#pragma warning disable 0162
#pragma warning disable 0649

using BCFV3 = BCFapi.V3;
using BCFV2 = BCFapi.V2;
using System.Linq.Expressions;

using IdType = System.Int64;

public interface IHasIssueTemplate
{
    /// <summary>
    /// lastSize may be null when no earlier size exists.
    /// </summary>
    NN<IssueTemplateData> CreateIssueTemplate(float? lastSize = null);
}
