/*
 * Exports attribute values of chosen entities to a CSV file. The extension methods collect the
 * entity ids, which are given, selected or post-selected. They then hand the ids to a helper that
 * fetches the values asynchronously, builds a SelectionTable, shows a save dialog and writes the
 * file in the dialog callback. Exceptions are logged rather than thrown to callers. EnumExtensions
 * adds bit-flag helpers that work through int casts.
 */
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static SceneBuilder;
using UnityEngine;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5;

public static class SelectionExportExtensions
{
    public static async Task ExportEntitiesToCsv(this ITreeModel treeModel, List<EntityID> entityIds, List<AttribBase> attributes)
    {
        try {
            var helper = new SelectionExportHelper(treeModel);
            await helper.ExportToCsv(entityIds, attributes, "ExportToCsv");
        }
        catch (Exception e) {
            Debug.LogException(e);
        }
    }

    public static async Task ExportSelectedEntitiesToCsv(this ITreeModel treeModel, List<AttribBase> attributes)
    {
        try {
            var entityIds = new List<EntityID>();
            treeModel.GetAllSelected(entityIds);
            var helper = new SelectionExportHelper(treeModel);
            await helper.ExportToCsv(entityIds, attributes, "ExportSelectedToCsv");
        }
        catch (Exception e) {
            Debug.LogException(e);
        }
    }

    public static async Task ExportPostSelectedToCsv(this ITreeModel treeModel, List<AttribBase> attributes)
    {
        try {
            var entityIds = new List<EntityID>();
            treeModel.GetAllPostSelected(entityIds);
            var helper = new SelectionExportHelper(treeModel);
            await helper.ExportToCsv(entityIds, attributes, nameof(ExportPostSelectedToCsv));
        }
        catch (Exception e) {
            Debug.LogException(e);
        }
    }

    private class SelectionExportHelper
    {
        private ITreeModel treeModel;

        public SelectionExportHelper(ITreeModel treeModel)
        {
            this.treeModel = treeModel;
        }

        public async Task ExportToCsv(List<EntityID> entityIds, List<AttribBase> attributes, string methodName)
        {
            Debug.Log($"Begin {methodName} at {DateTime.Now}");

            // Casting the tree model to ISceneProps throws if the model does not implement it; the
            // calling extension method catches and logs that exception.
            var result = await ((ISceneProps) treeModel).GetQuickAttribValuesAsync(entityIds, attributes);
            var table = new SelectionTable(attributes, result.Items);

            var extensionString = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter("csv", "csv"));
            NativeDialogs.ShowSaveFileDialog(
                callback: (success, filepath) =>
                {
                    if (!success) {
                        Debug.Log("Export was canceled");
                        return;
                    }

                    try {
                        // Write failures are caught here, inside the callback, because they happen
                        // outside the surrounding try of the caller.
                        table.ToCsv(filepath);
                        filepath.TryShowPathInExplorer();
                    }
                    catch ( Exception e ) {
                        Debug.LogException( e );
                    }

                },
                defaultFileName: $"exported_{DateTime.Now:HH-mm-ss}",
                filter: extensionString);

            Debug.Log($"Finish {methodName} at {DateTime.Now}");
        }
    }
}

public class SelectionTable
{
    public List<AttribBase> Headers { get; }
    public List<TreeModelResultQuickAttribValues.Item> Data { get; }
    /// <summary>
    /// The default separator follows the current culture, for example "," in en-US and ";" in many
    /// European cultures.
    /// </summary>
    public string Separator { get; private set; } = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
    public string LineBreak { get; private set; } = Environment.NewLine;

    public static readonly Func<AttribBase.ValueType, DoubleLongUnion, string> Format = UnitsConverter.FormatDoubleLongToString;

    private const string Quotes = "\"";
    private const string DoubleQuotes = "\"\"";

    public SelectionTable(List<AttribBase> headers, List<TreeModelResultQuickAttribValues.Item> data)
    {
        Headers = headers;
        Data = data;
    }

    /// <summary>
    /// Returns the same instance so that calls can be chained before ToCsv.
    /// </summary>
    public SelectionTable WithCsvSeparator(string separator)
    {
        Separator = separator;
        return this;
    }

    public SelectionTable WithLineBreak(string lineBreak)
    {
        LineBreak = lineBreak;
        return this;
    }

    public void ToCsv(string filepath)
    {
        // PrepareCells is lazy, and each row is built while the file is being written.
        // FileMode.Create overwrites any existing file, and Encoding.UTF8 makes the writer emit a
        // byte-order mark.
        var cells = PrepareCells(Data);
        using (var fs = new FileStream(filepath, FileMode.Create, FileAccess.Write))
        using (var sw = new StreamWriter(fs, Encoding.UTF8)) {
            // Headers
            sw.WriteLine(string.Join(Separator, PrepareHeaders(Headers)));

            // Cells
            foreach (var line in cells) {
                sw.WriteLine(string.Join(Separator, line));
            }
        }
    }

    private IEnumerable<string> PrepareHeaders(IEnumerable<AttribBase> attribs)
    {
        return Headers.Select(PrepareHeader).Select(PrepareValue);
    }

    private string PrepareHeader(AttribBase x)
    {
        // If either name is missing, the header is an empty cell.
        if(x?.category_display_name is null || x?.display_name is null)
            return string.Empty;

        // The suffix comes from the current units for the attribute's value type. For example,
        // "Dimensions", "Length" and "m" give "Dimensions\r\r\nLength m". Because that text
        // contains the line break, PrepareValue then wraps it in quotes.
        if (!TryGetUnitsSuffix(out string suffix))
            return x.category_display_name + "\r\r\n" + x.display_name;

        return x.category_display_name + "\r\r\n" + x.display_name + " " + suffix;

        bool TryGetUnitsSuffix(out string unitsSuffix)
        {
            unitsSuffix = UnitsConverter.GetCurrentUnitsSuffix((AttribBase.ValueType)x.value_type);
            return !string.IsNullOrEmpty(unitsSuffix);
        }
    }

    /// <summary>
    /// Each row has one cell per header, in header order. A cell holds the first property whose
    /// Attrib equals that header, and an empty string if there is none.
    /// </summary>
    private IEnumerable<IEnumerable<string>> PrepareCells(IEnumerable<TreeModelResultQuickAttribValues.Item> data)
    {
        foreach (var item in data) {
            yield return
                Headers
                    .Select(attrib => item?.Props?.FirstOrDefault(attribute => attribute.Attrib.equals(attrib)))
                    .Select(attribValue => attribValue?.Value is null ? string.Empty : UnitsConverter.FormatValueToInputString(attribValue.Value))
                    .Select(PrepareValue)
                    .ToList();
        }
    }

    private string PrepareValue(string value)
    {
        if (value is null)
            return string.Empty;

        // Embedded quotes are doubled and force quoting. For example, 5" pipe becomes "5"" pipe".
        var hasQuotes = value.Contains(Quotes);
        if (hasQuotes)
            value = value.Replace(Quotes, DoubleQuotes);

        // Values without a quote, the separator or the line break are written unquoted.
        if (!hasQuotes && !value.Contains(Separator) && !value.Contains(LineBreak))
            return value;

        return Quotes + value + Quotes;
    }
}

/// <summary>
/// These helpers unbox both operands to int. For enums not backed by int the cast throws, and the
/// catch blocks return a fallback.
/// </summary>
public static class EnumExtensions
{
    public static bool Has<T>(this Enum type, T value)
    {
        try
        {
            // Returns true when every bit of value is set. For example, 0b0110 & 0b0100 == 0b0100
            // gives true. A zero value always gives true.
            return (((int)(object)type & (int)(object)value) == (int)(object)value);
        }
        catch
        {
            return false;
        }
    }

    public static bool Is<T>(this Enum type, T value)
    {
        try
        {
            return (int)(object)type == (int)(object)value;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sets the bits of value. For example, 0b0001 | 0b0100 gives 0b0101. On failure, the original
    /// type is returned cast to T.
    /// </summary>
    public static T Add<T>(this System.Enum type, T value)
    {
        try
        {
            return (T)(object)((int)(object)type | (int)(object)value);
        }
        catch( Exception e)
        {
            Debug.Log(string.Format("Could not append value from enumerated type '{0}'.", typeof(T).Name));
            return (T)(object)type;
        }
    }

    public static T Remove<T>(this System.Enum type, T value)
    {
        try
        {
            // Clears the bits of value. For example, 0b0101 & ~0b0100 gives 0b0001.
            return (T)(object)((int)(object)type & ~(int)(object)value);
        }
        catch(Exception e)
        {
            Debug.Log(string.Format("Could not remove value from enumerated type '{0}'.", typeof(T).Name));
            return (T)(object)type;
        }
    }
}
