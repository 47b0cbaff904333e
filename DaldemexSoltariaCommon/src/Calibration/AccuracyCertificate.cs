/*
 * Draws a one-page PDF certificate with PDFsharp and saves it to fileName. The page has a frame, a
 * large title, two-column label and value rows for the device, serial number, fixed time reference
 * and test conditions, deviation and date, a blank signature line, and the logo beside a fixed
 * contact block. All rows reuse one rectangle: its X switches between the label and value columns
 * and its Y grows by a fixed step. Any exception is logged and replaced by
 * CertificateGenerationException. PrintCertificate only hands an already written file to the
 * shell's "print" verb.
 */
using System;
using System.Diagnostics;
using Daldemex.SoltaRia.Utils;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Daldemex.Soltaria.Common.Calibration
{
    /// <summary>
    /// Class for creating the acuraccy certificate and for printing it
    /// </summary>
    public class AccuracyCertificate
    {
        /// <summary>
        /// Creates the certificate as pdf document and saves it to the specified file
        /// </summary>
        /// <param name="deviceType">Device type</param>
        /// <param name="serialNumber">SerialNumber of device</param>
        /// <param name="deviation">Deviation since factory calibration</param>
        /// <param name="calibrationYear">Date of last factory calibration</param>
        /// <param name="logo">Path to logo</param>
        /// <param name="fileName">Path to certificate pdf</param>
        public static void CreateCertificate(string deviceType, string serialNumber, string deviation, string calibrationYear, string logo, string fileName)
        {
            // Font setup, drawing and saving all sit inside this try, so callers only ever see
            // CertificateGenerationException.
            try
            {
                // PDFsharp finds no fonts by itself; a resolver that the caller has set is kept.
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new CertificateFontResolver();

                PdfDocument document = new PdfDocument();
                document.Info.Title = "Accuracy Certificate";
                PdfPage page = document.AddPage();
                XGraphics gfx = XGraphics.FromPdfPage(page);
                // Regular and bold 14 pt are for values and labels, 36 pt is for the title; all
                // three are resolved through the font resolver set above.
                var font = new XFont("Verdana", 14, XFontStyleEx.Regular);
                var font2 = new XFont("Verdana", 14, XFontStyleEx.Bold);
                var font3 = new XFont("Verdana", 36, XFontStyleEx.Regular);
                // Layout in points: the frame is inset 40 on every side, labels start at x 60,
                // values start at half the page width (297 on a 595-point-wide page), and each row
                // is 60 below the last.
                int border = 40;
                int lineheight = 60;
                int textStartX = border + 20;
                int textStartX2 = (int)page.Width / 2;

                XPen pen = new XPen(XColors.Black, 1);
                gfx.DrawRectangle(pen, border, border, page.Width - (border * 2), page.Height - (border * 2));
                // One 300 by 300 box is reused for every text and only moved; its width is where
                // XTextFormatter wraps long values.
                XRect rect = new XRect(textStartX, border + 20, 300, 300);
                // XTextFormatter breaks lines at "\n" and wraps within the box, which the
                // multi-line test-condition and contact texts rely on.
                XTextFormatter tf = new XTextFormatter(gfx);

                gfx.DrawString("Accuracy Certificate", font3, XBrushes.Black, rect, XStringFormats.TopLeft);

                rect.X = textStartX;
                // Rows start at a fixed Y of 200 and then run 260, 320, 380, 440, 500 and 560,
                // with the logo at 620.
                rect.Y = 200;                
                tf.DrawString("Device:", font2, XBrushes.Black, rect, XStringFormats.TopLeft);

                rect.X = textStartX2;
                tf.DrawString(deviceType, font, XBrushes.Black, rect, XStringFormats.TopLeft);

                rect.X = textStartX;
                rect.Y += lineheight;
                tf.DrawString("Serial Number:", font2, XBrushes.Black, rect, XStringFormats.TopLeft);
                rect.X = textStartX2;
                tf.DrawString(serialNumber, font, XBrushes.Black, rect, XStringFormats.TopLeft);

                rect.X = textStartX;
                rect.Y += lineheight;
                tf.DrawString("Time reference:", font2, XBrushes.Black, rect, XStringFormats.TopLeft);
                rect.X = textStartX2;
                tf.DrawString("CS frequency standard", font, XBrushes.Black, rect, XStringFormats.TopLeft);

                rect.X = textStartX;
                rect.Y += lineheight;
                gfx.DrawString("Accuracy Test:", font2, XBrushes.Black, rect, XStringFormats.TopLeft);
                rect.X = textStartX2;
                tf.DrawString("24 hours at 25°C\nallowance +- 0.001 sec./hour", font, XBrushes.Black, rect, XStringFormats.TopLeft);

                rect.X = textStartX;
                rect.Y += lineheight;
                tf.DrawString("Deviation:", font2, XBrushes.Black, rect, XStringFormats.TopLeft);
                rect.X = textStartX2;
                tf.DrawString(deviation, font, XBrushes.Black, rect, XStringFormats.TopLeft);

                rect.X = textStartX;
                rect.Y += lineheight;
                tf.DrawString("Date:", font2, XBrushes.Black, rect, XStringFormats.TopLeft);
                rect.X = textStartX2;
                tf.DrawString(calibrationYear, font, XBrushes.Black, rect, XStringFormats.TopLeft);

                rect.X = textStartX;
                rect.Y += lineheight;
                tf.DrawString("Adjusted by:", font2, XBrushes.Black, rect, XStringFormats.TopLeft);
                rect.X = textStartX2;
                // The signature line starts in the value column, one bold-font height below the
                // row top, and is 200 points long.
                gfx.DrawLine(pen, rect.X, rect.Y + font2.Height, rect.X + 200, rect.Y + font2.Height);

                rect.X = textStartX;
                rect.Y += lineheight;
                // A missing or unreadable logo path throws here, which ends as
                // CertificateGenerationException with no file saved.
                XImage companyLogo = XImage.FromFile(logo);
                gfx.DrawImage(companyLogo, rect.X, rect.Y, 200, 100);
                rect.X = textStartX2;
                tf.DrawString("Example Company GmbH\nSample Street 1\n1000 Sampletown\nCountry\nTel: +00-0000-00000\nFax: +00-0000-00000-0\nEmail: office@company.example\nwww.company.example", font, XBrushes.Black, rect, XStringFormats.TopLeft);

                // Nothing is written to disk before this call, so a failure in an earlier step
                // leaves no file.
                document.Save(fileName);
            }
            catch(Exception exGeneral)
            {
                // The original exception reaches only the log; the thrown exception carries no
                // message or inner exception.
                Logging.Error("Exception on generating certificate. Exception=" + exGeneral);
                throw new CertificateGenerationException();
            }
        }

        /// <summary>
        /// Prints the certificate
        /// </summary>
        /// <param name="file">file to print</param>
        public static void PrintCertificate(string file)
        {
            // Starts whatever the shell associates with printing this file type and returns
            // without waiting for printing to finish.
            var info = new ProcessStartInfo() { Verb = "print", FileName = file, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            Process.Start(info);
        }

        /// <summary>
        /// Exception thrown if the certificate generation fails
        /// </summary>
        public class CertificateGenerationException : Exception
        {
            /// <summary>
            /// Instantiates a new CertificateGenerationException
            /// </summary>
            public CertificateGenerationException()
            {
            }
        }
    }
}
