using System;
using System.IO;
using System.Diagnostics;

namespace VelteZo
{
    public class OldFilePreviewer
    {
        /// <summary>
        /// Deletes a folder with everything in it; a failure leaves what is left.
        /// </summary>
        public static void RecurDeleteFolder(string FolderPath)
        {
            try
            {
                Directory.Delete(FolderPath, true);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[RecurDeleteFolder]" + FolderPath + "," + ex.Message);
            }
        }
    }
}
