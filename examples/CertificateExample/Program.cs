/*
 * Turns two device answers given on the command line into an accuracy certificate PDF. It parses
 * the serial number and the calibration record first, refuses a device that is not calibrated, and
 * only then writes the certificate from the record's deviation and date. Exit code 0 means the
 * certificate was written; 1 means a parse failed, the device is uncalibrated or generation
 * failed; 2 means the argument count was wrong.
 */
using System;
using Daldemex.Soltaria.Common.Calibration;
using Daldemex.Soltaria.Common.Protocol.ASCII;

namespace CertificateExample
{
    /// <summary>
    /// Makes an accuracy certificate the way a calibration station would, from the device's
    /// answers to the serial-number query (DEVNR?) and the calibration query (ABGL?).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("Usage: CertificateExample.exe <output.pdf> <logo.png> <device type> <DEVNR answer> <ABGL answer>");
                Console.Error.WriteLine("e.g.   CertificateExample.exe certificate.pdf logo.png MT1 DEVNR230312045 \"ABGL24-05-17,+0.00012,VCO = 32768\"");
                return 2;
            }
            string pdf = args[0], logo = args[1], deviceType = args[2];

            string serialNumber = DevNrCommand.TryParse(args[3]);
            var calibration = CalibrationInfoCommand.TryParse(args[4]);
            // Either parse failing stops here, before the certificate is attempted.
            if (string.IsNullOrEmpty(serialNumber) || calibration == null)
            {
                Console.Error.WriteLine("The device's answers could not be read.");
                return 1;
            }
            if (!calibration.IsCalibrated())
            {
                Console.Error.WriteLine("Device " + serialNumber + " is not calibrated: no certificate.");
                return 1;
            }

            try
            {
                // Only the certificate's own exception becomes exit code 1; any other exception
                // from this call leaves Main unhandled.
                AccuracyCertificate.CreateCertificate(deviceType, serialNumber, calibration.Deviation, calibration.Date, logo, pdf);
            }
            catch (AccuracyCertificate.CertificateGenerationException)
            {
                Console.Error.WriteLine("The certificate could not be made (is the logo " + logo + " there?).");
                return 1;
            }
            Console.WriteLine("Certificate written to " + pdf);
            return 0;
        }
    }
}
