// Stand-in for Telerik.Reporting, the report renderer (not rebuilt): only the members the EB225
// report uses. It lays the report's items out top to bottom on A4 pages and writes a real PDF
// with PdfPig (NuGet): text boxes as text lines (<br> in HTML text breaks lines), picture boxes
// as PNG or JPEG images.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Telerik.Reporting
{
    public abstract class ReportItemBase
    {
    }

    public class TextBox : ReportItemBase
    {
        public string Value { get; set; }
        public double FontSize { get; set; } = 11;
    }

    public class HtmlTextBox : TextBox
    {
    }

    public class PictureBox : ReportItemBase
    {
        public byte[] Value { get; set; }
    }

    public class Report
    {
        public List<ReportItemBase> Items { get; } = new List<ReportItemBase>();
    }

    public abstract class ReportSource
    {
    }

    public class InstanceReportSource : ReportSource
    {
        public Report ReportDocument { get; set; }
    }
}

namespace Telerik.Reporting.Processing
{
    public class RenderingResult
    {
        public byte[] DocumentBytes { get; set; }
    }

    public class ReportProcessor
    {
        private const double Margem = 50, Largura = 495;
        private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        /// <summary>
        /// The format and deviceInfo arguments are ignored, so the result is always a PDF, where
        /// Telerik renders the format named.
        /// </summary>
        public RenderingResult RenderReport(string format, ReportSource source, Hashtable deviceInfo)
        {
            var report = ((InstanceReportSource)source).ReportDocument;
            var builder = new PdfDocumentBuilder();
            // Debian's DejaVu Sans (fonts-dejavu-core) holds accented letters; without it Helvetica
            // is used and letters it lacks lose their accents.
            bool dejaVu = File.Exists(DejaVuSans);
            var font = dejaVu ? builder.AddTrueTypeFont(File.ReadAllBytes(DejaVuSans)) : builder.AddStandard14Font(Standard14Font.Helvetica);
            var page = builder.AddPage(PageSize.A4);
            double y = 792;

            foreach (var item in report.Items)
            {
                if (item is TextBox text)
                {
                    var value = text.Value ?? "";
                    // Only <br> becomes a line break; other tags stay as literal text, unlike
                    // Telerik's HtmlTextBox, which renders a subset of HTML formatting.
                    if (item is HtmlTextBox) value = value.Replace("<br>", "\n");
                    if (!dejaVu) value = new string(value.Normalize(NormalizationForm.FormD).Where(c => c < 128).ToArray());
                    foreach (var line in value.Split('\n').SelectMany(l => Wrap(l, (int)(Largura / (text.FontSize * 0.5)))))
                    {
                        if (y < Margem + text.FontSize) { page = builder.AddPage(PageSize.A4); y = 792; }
                        y -= text.FontSize * 1.4;
                        page.AddText(line, text.FontSize, new PdfPoint(Margem, y), font);
                    }
                }
                else if (item is PictureBox picture && picture.Value != null)
                {
                    const double altura = 250;
                    if (y - altura < Margem) { page = builder.AddPage(PageSize.A4); y = 792; }
                    y -= altura + 10;
                    var area = new PdfRectangle(Margem, y, Margem + Largura, y + altura);
                    bool png = picture.Value.Length > 4 && picture.Value[0] == 0x89 && picture.Value[1] == (byte)'P';
                    if (png) page.AddPng(picture.Value, area); else page.AddJpeg(picture.Value, area);
                }
            }

            return new RenderingResult { DocumentBytes = builder.Build() };
        }

        private static IEnumerable<string> Wrap(string line, int max)
        {
            var current = "";
            foreach (var word in line.Split(' '))
            {
                if (current.Length > 0 && current.Length + word.Length + 1 > max) { yield return current; current = ""; }
                current = current.Length == 0 ? word : current + " " + word;
            }
            yield return current;
        }
    }
}
