/*
 * Desktop and MyDocuments reuse Environment.SpecialFolder values, so casting them back yields
 * those folders; CurrentProjectFolder uses its own value of 100.
 */
using iGUI;
using System;
using static vim.Marker;
using UnityEngine;

using RTLTMPro;


public enum PathMacroNames
{
    Desktop = (int)Environment.SpecialFolder.Desktop,
    MyDocuments = (int)Environment.SpecialFolder.MyDocuments,
    CurrentProjectFolder = 100,
}
