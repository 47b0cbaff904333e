/*
 * Generates an accuracy certificate PDF into a unique temp file and inspects the raw bytes. It
 * also checks that a missing logo raises CertificateGenerationException without leaving an output
 * file behind.
 */
using System.IO;
using System.Text;
using Daldemex.Soltaria.Common.Calibration;
using Xunit;

namespace Soltaria.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void CertificateIsWrittenAsPdf()
        {
            string pdf = Path.Combine(Path.GetTempPath(), "certificate_" + Path.GetRandomFileName() + ".pdf");

            AccuracyCertificate.CreateCertificate("MT1", "230312045", "+0.00012", "24-05-17", TestData.File("logo.png"), pdf);

            // The file is read in full and deleted before the asserts run, so a failing assert
            // still leaves nothing in the temp folder.
            byte[] content = File.ReadAllBytes(pdf);
            File.Delete(pdf);
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(content, 0, 5));
            // /FontFile2 is the PDF key for an embedded TrueType font program, so this checks that
            // the font was embedded rather than only referenced.
            Assert.Contains("/FontFile2", Encoding.ASCII.GetString(content));
        }

        [Fact]
        public void MissingLogoThrowsAndWritesNoFile()
        {
            string pdf = Path.Combine(Path.GetTempPath(), "certificate_" + Path.GetRandomFileName() + ".pdf");

            Assert.Throws<AccuracyCertificate.CertificateGenerationException>(() =>
                AccuracyCertificate.CreateCertificate("MT1", "230312045", "+0.00012", "24-05-17", TestData.File("no_logo.png"), pdf));
            Assert.False(File.Exists(pdf));
        }
    }
}
