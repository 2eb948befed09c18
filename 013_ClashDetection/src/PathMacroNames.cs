using Crosstales.FB;
using iGUI;
using iGUI.iGUIconfigurationControls;
using NVorbis.OggVorbisEncoder.Cbooks;
using NVorbis.OggVorbisEncoder.Setup;
using System;
using static vim.Marker;
using UnityEngine;

using BCFV3 = BCFapi.V3;
using BCFV2 = BCFapi.V2;
using RTLTMPro;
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
