/*
 * Declares the single contract for objects that can build issue template data, which is returned
 * wrapped in NN.
 */
using iGUI;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using RTLTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using vim;
using static vim.Marker;
using Debug = UnityEngine.Debug;
using Object = System.Object;
using JsonFx.Json;
using Newtonsoft.Json;
using Rect = UnityEngine.Rect;
using UnityEngine.UI;

using File = System.IO.File;
using markup;

#pragma warning disable 0219
#pragma warning disable 0162
#pragma warning disable 0649

using System.Linq.Expressions;

using IdType = System.Int64;

public interface IHasIssueTemplate
{
    /// <summary>
    /// lastSize is optional, and omitting it passes null, so implementations must handle having no
    /// size.
    /// </summary>
    NN<IssueTemplateData> CreateIssueTemplate(float? lastSize = null);
}
