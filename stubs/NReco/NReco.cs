// Stand-in for NReco.VideoConverter (a commercial wrapper of ffmpeg that no package registry serves), with
// only the members the storage node's preview code calls. It hands on to Debian's ffmpeg program.
// The license key is taken as given and not evaluated.
using System;
using System.Diagnostics;
using System.IO;

namespace NReco.VideoConverter
{
    public static class License
    {
        public static string Owner, Key;
        public static void SetLicenseKey(string LicenseOwner, string LicenseKey) { Owner = LicenseOwner; Key = LicenseKey; }
    }

    public class FFMpegConverter
    {
        /// <summary>
        /// Writes the first frame of the video at the URL or path to the stream as a JPEG.
        /// </summary>
        public void GetVideoThumbnail(string InputFile, Stream OutputStream)
        {
            ProcessStartInfo start = new ProcessStartInfo("ffmpeg", "-v error -i \"" + InputFile + "\" -frames:v 1 -f image2 -c:v mjpeg pipe:1")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process p = Process.Start(start))
            {
                p.StandardOutput.BaseStream.CopyTo(OutputStream);
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new Exception("ffmpeg exited with " + p.ExitCode);
            }
        }
    }
}
