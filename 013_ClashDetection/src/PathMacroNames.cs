using build;
using Crosstales.FB;
using ClusterEngine;
using iGUI;
using iGUI.iGUIconfigurationControls;
using NVorbis.OggVorbisEncoder.Cbooks;
using NVorbis.OggVorbisEncoder.Setup;
using RESTBase_SDK;
using System;
using paramDataFiles;
using static vim.Marker;
using UnityEngine;
using UnityEngine.Assertions;

using BCFV3 = BCFapi.V3;
using BCFV2 = BCFapi.V2;
using RTLTMPro;
using UI;
using BCFapi.V2_Extended.DataModel;


public enum PathMacroNames
{
    /// <summary>
    /// Takes its values from Environment.SpecialFolder so a value can be cast straight back to that
    /// enum.
    /// </summary>
    Desktop = (int)Environment.SpecialFolder.Desktop,
    MyDocuments = (int)Environment.SpecialFolder.MyDocuments,
    /// <summary>
    /// Set to 100 so it stays clear of the SpecialFolder values used above.
    /// </summary>
    CurrentProjectFolder = 100,
}
