/*
 * Runs a thread, started by the constructor, that sweeps the "glad_temp" folder under the system
 * temp path every ten minutes. Files whose names begin with "glad" are deleted whatever their age,
 * and other files are kept. Subfolders are removed recursively once their LastModified time is
 * more than 60 minutes old. A failure in one sweep is traced and the loop tries again on the next
 * cycle, while ThreadAbortException ends the thread.
 */
using System;
using System.Diagnostics;
using user;
using System.IO;
using System.Threading;

namespace VelteZo
{
    public class TempFilePurge
    {
        Thread m_Thread = null;

        public TempFilePurge()
        {
            ThreadStart ts = new ThreadStart(PurgeWorkFunc);
            // The thread is not marked as a background thread.
            m_Thread = new Thread(ts);
            m_Thread.Start();
        }

        public void PurgeWorkFunc()
        {
            string strTempFolder = "";
            try
            {
                // GetTempPath ends with a directory separator, so plain concatenation yields a
                // path ending in glad_temp.
                strTempFolder = Path.GetTempPath() + "glad_temp";
            }
            catch (Exception ex)
            {
            }

            Trace.WriteLine("[PurgeWorkFunc]" + strTempFolder);
            if (string.IsNullOrEmpty(strTempFolder))
                return;
            while (true)
            {
                try
                {
                    // The wait comes first, so the first sweep runs ten minutes after start.
                    System.Threading.Thread.Sleep(10 * 60 * 1000);

                    DirResult ret = FileSys.ListDirEx(strTempFolder);
                    if (ret == null || ret.Success == false)
                    {
                        Trace.WriteLine("[PurgeWorkFunc], failed to list temp" + strTempFolder);
                        continue;
                    }

                    foreach (FileNode node in ret.Contents)
                    {
                        Trace.WriteLine("[PurgeWorkFunc]check:" + strTempFolder + ","+ node.Key);

                        if (!node.IsFolder)
                        {
                            if (!node.Key.StartsWith("glad"))
                            {
                                continue;
                            }

                            FileSys.DelFile(Path.Combine(strTempFolder, node.Key));
                            Trace.WriteLine("[PurgeWorkFunc]del:" + strTempFolder + "," + node.Key);
                            continue;
                        }

                        DateTime dt1 = DateTime.Now;
                        // An unparsable date throws and ends this sweep; the remaining entries
                        // wait for the next cycle.
                        DateTime mydt = DateTime.Parse(node.LastModified);

                        System.TimeSpan diffResult = dt1.Subtract(mydt);
                        // A folder modified 45 minutes ago is kept, while one modified 61 minutes
                        // ago is deleted.
                        if (diffResult.TotalMinutes <= 60) //in 60 minutes
                            continue;

                        OldFilePreviewer.RecurDeleteFolder(Path.Combine(strTempFolder, node.Key));
                        Trace.WriteLine("[PurgeWorkFunc]delete:" + strTempFolder + "," + node.Key);
                    }
                }
                catch (System.Threading.ThreadAbortException ex)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[PurgeWorkFunc]excep:" + strTempFolder + "," + ex.Message);
                }

            }
        }
    }
}
