using System;
using System.IO;
using PdfSharp.Fonts;

namespace Daldemex.Soltaria.Common.Calibration
{
    /// <summary>
    /// Finds the certificate's typefaces, Verdana regular and bold: Verdana from the system's font
    /// folder where it is installed (C:\Windows\Fonts on Windows), else DejaVu Sans, PDFsharp's own
    /// substitute for Verdana (Debian's fonts-dejavu-core).
    /// </summary>
    public class CertificateFontResolver : IFontResolver
    {
        private const string FAMILY = "Verdana";
        private const string BOLD_FACE = "Verdana#b";
        private const string DEJAVU_FOLDER = "/usr/share/fonts/truetype/dejavu";

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            if (!string.Equals(familyName, FAMILY, StringComparison.OrdinalIgnoreCase))
                return null;

            return new FontResolverInfo(bold ? BOLD_FACE : FAMILY);
        }

        public byte[] GetFont(string faceName)
        {
            bool bold = faceName == BOLD_FACE;
            string systemFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string[] candidates =
            {
                string.IsNullOrEmpty(systemFonts) ? null : Path.Combine(systemFonts, bold ? "verdanab.ttf" : "verdana.ttf"),
                Path.Combine(DEJAVU_FOLDER, bold ? "DejaVuSans-Bold.ttf" : "DejaVuSans.ttf")
            };
            foreach (var file in candidates)
            {
                if (file != null && File.Exists(file))
                    return File.ReadAllBytes(file);
            }
            return null;
        }
    }
}
