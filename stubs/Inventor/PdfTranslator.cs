// Stand-in for Inventor's own PDF translator add-in (class id {0AC6FD96-2F4D-42CE-8BE0-8AEA580399E4}), which the
// application holds from its start. No drawing renderer is here: each printed sheet becomes a page of the sheet's
// size (centimetres to points) that carries the sheet's name, written as a plain PDF file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Inventor
{
    public class PdfTranslatorAddIn : TranslatorAddIn
    {
        public const string ClassId = "{0AC6FD96-2F4D-42CE-8BE0-8AEA580399E4}";

        public PdfTranslatorAddIn() { ClassIdString = ClassId; }

        protected override bool FillSaveCopyAsOptions(object source, NameValueMap options)
        {
            if (!(source is DrawingDocument)) return false;
            options.Value["Sheet_Range"] = PrintRangeEnum.kPrintAllSheets;
            return true;
        }

        /// <summary>Prints the drawing's sheets (all, or Custom_Begin_Sheet..Custom_End_Sheet for a sheet range) into TargetData.FileName.</summary>
        public override void SaveCopyAs(object SourceObject, TranslationContext Context, NameValueMap Options, DataMedium TargetData)
        {
            var drawing = (DrawingDocument)SourceObject;
            int first = 1, last = drawing.Sheets.Count;
            // Only kPrintSheetRange narrows the pages; any other Sheet_Range value, the current
            // sheet included, prints every sheet here. Context and all other options, such as
            // colour, line weight or resolution, are ignored in this stub, unlike Inventor's
            // translator, which honours them.
            if (Options.Value["Sheet_Range"] is PrintRangeEnum range && range == PrintRangeEnum.kPrintSheetRange)
            {
                first = Convert.ToInt32(Options.Value["Custom_Begin_Sheet"]);
                last = Convert.ToInt32(Options.Value["Custom_End_Sheet"]);
            }
            var pages = new List<Sheet>();
            for (int i = first; i <= last; i++) pages.Add(drawing.Sheets[i]);
            File.WriteAllBytes(TargetData.FileName, WritePdf(pages));
        }

        static byte[] WritePdf(List<Sheet> sheets)
        {
            var inv = CultureInfo.InvariantCulture;
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                null, // the page tree, once the pages are numbered
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var kids = new List<string>();
            foreach (var sheet in sheets)
            {
                double w = sheet.Width / 2.54 * 72, h = sheet.Height / 2.54 * 72;
                string text = (sheet._DisplayName ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                string content = string.Format(inv, "BT /F1 12 Tf 20 {0:0.##} Td ({1}) Tj ET", h - 30, text);
                objects.Add(string.Format("<< /Length {0} >>\nstream\n{1}\nendstream", content.Length, content));
                objects.Add(string.Format(inv, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Contents {2} 0 R /Resources << /Font << /F1 3 0 R >> >> >>",
                    w, h, objects.Count));
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = string.Format("<< /Type /Pages /Kids [{0}] /Count {1} >>", string.Join(" ", kids), kids.Count);

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Count + 1);
            foreach (var o in offsets) pdf.AppendFormat("{0:D10} 00000 n \n", o);
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Count + 1, xref);
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
