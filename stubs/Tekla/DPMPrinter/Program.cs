// Stand-in for Tekla's drawing printer DPMPrinterCommand.exe (no Tekla here): prints the active drawing to a
// PDF as the command line asks (printActive:true printer:pdf paper:Auto out:"file" settingsFile:"file").
// The drawing comes from the Tekla stand-in that started it (Tekla.Structures.Drawing's DrawingHandler hands the
// active drawing on in TEKLA_ACTIVE_DRAWING: its title, its sheet's size and its views' frames, in mm); the PDF
// has one page of the sheet's size (paper:Auto) with the sheet's and the views' frames and the title.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DPMPrinter
{
    static class Program
    {
        const double PointsPerMm = 72 / 25.4;

        static int Main(string[] args)
        {
            var options = args.Select(a => a.Split(new[] { ':' }, 2)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1].Trim('"'));
            string drawing = Environment.GetEnvironmentVariable("TEKLA_ACTIVE_DRAWING");
            if (!options.TryGetValue("out", out string output) || string.IsNullOrEmpty(drawing))
            {
                Console.Error.WriteLine("DPMPrinterCommand: no active drawing or no out:");
                return 1;
            }
            if (options.TryGetValue("settingsFile", out string settings) && !File.Exists(settings))
            {
                Console.Error.WriteLine("DPMPrinterCommand: settings file not found: " + settings);
                return 1;
            }

            // first line: title, sheet width, height; then one line per view: x, y, width, height
            var lines = drawing.Split('\n');
            var sheet = lines[0].Split('\t');
            double width = Mm(sheet[1]), height = Mm(sheet[2]);
            var content = new StringBuilder("0.5 w\n");
            content.AppendFormat(CultureInfo.InvariantCulture, "0 0 {0:0.###} {1:0.###} re S\n", width, height);
            foreach (var view in lines.Skip(1).Select(l => l.Split('\t')).Where(v => v.Length == 4))
                content.AppendFormat(CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.###} {3:0.###} re S\n", Mm(view[0]), Mm(view[1]), Mm(view[2]), Mm(view[3]));
            content.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 10 Tf {0:0.###} 14 Td ({1}) Tj ET\n", width / 2, sheet[0].Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)"));

            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.###} {1:0.###}] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>", width, height),
                string.Format("<< /Length {0} >>\nstream\n{1}endstream", content.Length, content),
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Count + 1);
            foreach (int offset in offsets)
                pdf.AppendFormat("{0:D10} 00000 n \n", offset);
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Count + 1, xref);
            File.WriteAllBytes(output, Encoding.ASCII.GetBytes(pdf.ToString()));
            return 0;
        }

        static double Mm(string value) => double.Parse(value, CultureInfo.InvariantCulture) * PointsPerMm;
    }
}
