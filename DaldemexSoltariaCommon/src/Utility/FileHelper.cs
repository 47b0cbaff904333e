using System.Diagnostics;

namespace Daldemex.Soltaria.Common.Utility
{
    /// <summary>
    /// Class containing methods to open and print a file in the OS shell
    /// </summary>
    public class FileHelper
    {
        /// <summary>
        /// Prints a file using the OS shell
        /// </summary>
        /// <param name="path">absolute path to the file</param>
        /// <param name="showWindow">flag indicating if a print window should be shown</param>
        public static void PrintFile(string path, bool showWindow)
        {
            var startInfo = new ProcessStartInfo();
            // The "print" verb hands the file to whatever application the shell registers for
            // printing that file type.
            startInfo.Verb = "print";
            startInfo.FileName = path;
            //Application cannot print without window being present
            //Therefore we only show a window if sepcified
            if (showWindow)
            {
                startInfo.CreateNoWindow = false;
                startInfo.WindowStyle = ProcessWindowStyle.Normal;
            }
            else
            {
                // Hidden only asks the application to stay out of sight; some print handlers still
                // show a window.
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            }
            // Returns at once without waiting for printing to finish.
            Process.Start(startInfo);
        }

        /// <summary>
        /// opens a file using the OS shell
        /// </summary>
        public static void OpenFile(string path)
        {
            var startInfo = new ProcessStartInfo();
            startInfo.Verb = "open";
            startInfo.FileName = path;
            startInfo.CreateNoWindow = false;
            startInfo.WindowStyle = ProcessWindowStyle.Normal;

            Process.Start(startInfo);
        }
    }
}
