// Stand-in for GhostscriptSharp (a wrapper of the Windows gsdll that no package registry serves for this
// platform), with only the member the storage node's preview code calls. It hands on to Debian's gs program.
using System;
using System.Diagnostics;

namespace GhostscriptSharp
{
    public class GhostscriptWrapper
    {
        /// <summary>
        /// Renders pages FirstPage to LastPage of the PDF as JPEGs at the given resolution; OutputPath holds
        /// %d for the page number.
        /// </summary>
        public static void GeneratePageThumbs(string InputPath, string OutputPath, int FirstPage, int LastPage, int DpiX, int DpiY, int Width, int Height)
        {
            string args = "-q -dSAFER -dBATCH -dNOPAUSE -sDEVICE=jpeg -dFirstPage=" + FirstPage + " -dLastPage=" + LastPage
                + " -r" + DpiX + "x" + DpiY + " -sOutputFile=\"" + OutputPath + "\" \"" + InputPath + "\"";
            using (Process p = Process.Start(new ProcessStartInfo("gs", args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new Exception("gs exited with " + p.ExitCode);
            }
        }
    }
}
