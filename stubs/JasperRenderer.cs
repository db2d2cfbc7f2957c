// Stand-in for the Jasper report engine, which can't run here: writes a one-page PDF naming the template and listing the fields.
using System;
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace WeighbridgeModule.JasperPrinting
{
    /// <summary>
    /// Fills a Jasper template with fields into a PDF file.
    /// </summary>
    internal static class JasperRenderer
    {
        private static readonly string LogSource = "JasperRenderer";

        /// <summary>
        /// Writes the template filled with the fields (in order) to pdfPath; returns null, else why it could not.
        /// </summary>
        public static string Render(string template, IList<KeyValuePair<string, string>> fields, string pdfPath)
        {
            if (string.IsNullOrWhiteSpace(template))
            {
                return "No Jasper template was given.";
            }
            if (Type.GetType("Mono.Runtime") != null && GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
            }

            using (var document = new PdfDocument())
            {
                // Uncompressed, so the text can be read back from the file.
                document.Options.CompressContentStreams = false;
                var page = document.AddPage();
                using (var gfx = XGraphics.FromPdfPage(page))
                {
                    var font = new XFont("Arial", 10);
                    double y = 40;
                    gfx.DrawString("Template: " + template, font, XBrushes.Black, 40, y);
                    foreach (var field in fields)
                    {
                        y += 14;
                        gfx.DrawString(field.Key + ": " + field.Value, font, XBrushes.Black, 40, y);
                    }
                }
                document.Save(pdfPath);
            }
            GenLib.Utils.Logger.Info(LogSource, string.Format("\"{0}\" rendered into {1}.", template, pdfPath));
            return null;
        }
    }
}
