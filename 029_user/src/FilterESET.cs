/*
 * Scans a transfer with an external command-line scanner. StartSession creates a temp file, and
 * OnData appends each block to it. EndSession closes the file, runs the configured scanner on it
 * through RunCmd and maps the returned number to a pass, a detection or a failure. The temp file
 * is deleted in EndSession whatever the outcome. Initialize and VerifyConfiuration both require
 * the scanner path to lie under a Program Files folder and to contain no "..", and only
 * VerifyConfiuration also checks that the file exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace user
{
    public class FilterESET : IGladFilterInterface
    {
        GladFilterStack mFilterStack;
        public bool CanAddToFilterStack(GladFilterStack gfi)
        {
            mFilterStack = gfi;

            // Accepts the same target types as the other filter: upload, download and antivirus.
            if (gfi.mTargetType == GladFilterMgr.TYPE_UPLOAD || gfi.mTargetType == GladFilterMgr.TYPE_DOWNLOAD || gfi.mTargetType == GladFilterMgr.TYPE_ANTIVIRUS)
                return true;

            return false;
        }

        /// <summary>
        /// Computed once when the type is first used, and shared by all instances.
        /// </summary>
        public static string TempRoot = GetTempRoot();
        /// <summary>
        /// Uses an eset_temp subfolder of the system temp path, returned with a trailing backslash
        /// so file names can be appended directly. If creating the folder throws, the plain temp
        /// path is used, which already ends in a separator.
        /// </summary>
        private static string GetTempRoot()
        {
            try
            {
                string temproot = System.IO.Path.GetTempPath() + @"eset_temp";
                FileSys.EnsureDirExist(temproot);
                return temproot + "\\";
            }
            catch (Exception)
            {
            }
            return System.IO.Path.GetTempPath();
        }

        /// <summary>
        /// Set once StartSession has created the file, so OnData creates it only on the first
        /// block.
        /// </summary>
        bool mHashStarted = false;
        /// <summary>
        /// Path of this session's temp file; EndSession scans it and then deletes it.
        /// </summary>
        string m_File = null;
        FileStream m_FileStream = null;
        string m_CommandLine = null;

        public bool Initialize(GladFilterStack gfi)
        {
            try
            {
                m_CommandLine = ClusterSettings.GetSingleSetting("ESETLocation", "group_policy");
                if (String.IsNullOrEmpty(m_CommandLine))
                {
                    Trace.WriteLine("[Filter][ESET]Initialize failed");
                    return false;
                }

                // The comparison is case-insensitive through ToLower, so "C:\Program
                // Files\Scanner\cmd.exe" passes and "D:\tools\cmd.exe" fails.
                if (!m_CommandLine.ToLower().Contains(@":\program files\") && !m_CommandLine.ToLower().Contains(@":\program files (x86)\"))
                {

                    Trace.WriteLine("[Filter][ESET]Initialize failed, bad location");
                    return false;
                }

                if (m_CommandLine.Contains(@".."))
                    return false;

                return true;
            }
            catch (Exception exp)
            {
                Trace.WriteLine("[Filter][ESET]Initialize excep:" + exp.Message);
            }

            return false;
        }
        /// <summary>
        /// The name is TempRoot + "ESET" + SessionId + ext. With the 32-hex-digit GUID from
        /// StartSession and ".av", that gives a file like TempRoot\ESET&lt;guid&gt;.av.
        /// </summary>
        public string GetTempLocation(string SessionId, string Path, string ext)
        {
            string root = TempRoot;
            string v = SessionId + "_" + Path;
            return root + "ESET" + SessionId + ext;
        }

        public bool StartSession()
        {
            Trace.WriteLine("[Filter][ESET]start session");
            // A new GUID keeps concurrent sessions in this process from sharing a temp file name.
            m_File = GetTempLocation(Guid.NewGuid().ToString("N"), System.DateTime.Now.Millisecond.ToString(), ".av");

            // The file stays on disk after the handle closes so the scanner can read it; EndSession
            // deletes it afterwards.
            m_FileStream = File.Create(m_File, 8192);
            if (m_FileStream == null)
            {
                throw new Exception("Failed to start scan session");
            }

            mHashStarted = true;

            return true;
        }

        public bool OnData(byte[] data, long offset, long size)
        {
            try
            {
                if (!mHashStarted)
                    StartSession();

                // Blocks are appended in arrival order, so the file holds the stream's bytes as
                // delivered. Offset and size are cast to int.
                m_FileStream.Write(data, (int)offset, (int)size);
                return true;
            }
            catch (Exception esm)
            {
                Trace.WriteLine("[Filter][ESET]On data:" + esm.Message);
                throw new Exception("ESET Protecion Engin:On Data:"+esm.Message);
            }
        }

        public bool EndSession()
        {
            Trace.WriteLine("[Filter][ESET]end session:" + m_File + "," + m_CommandLine);
            try
            {
                // The stream is closed before the scan so buffered data reaches the disk and the
                // handle is released for the scanner.
                m_FileStream.Close();
                m_FileStream.Dispose();

                string retval = TallanorCloud.RunCmd(m_CommandLine, m_File);

                Trace.WriteLine("[Filter][ESET]end session:" + m_File + "," + retval);

                // RunCmd's returned text must parse as an integer. Otherwise int.Parse throws, the
                // catch rethrows it wrapped, and the finally still deletes the file.
                int iretVal = int.Parse(retval); 

                // 0 and 1 pass. 50 throws a detection that the catch wraps. Any other number is
                // logged and falls through to return false.
                if (iretVal == 0 || iretVal == 1)
                {
                    return true;
                }

                if (iretVal == 50)
                {
                    throw new Exception("Virus detected");
                }


                Trace.WriteLine("[Filter][ESET]end session:" + m_File + "," + retval + "," + iretVal);
            }
            catch (Exception exp)
            {
                Trace.WriteLine("[Filter][ESET]finish excep:" + exp.Message);
                throw new Exception("ESET Protecion Engin:End Session:" +exp.Message);
            }
            finally
            {
                try
                {
                    // Delete failures are ignored; the file may already be gone.
                    File.Delete(m_File);
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        public void Dispose()
        {
        }



        public string GetFilterName
        {
            get
            {
                return "ESET Command Line Engine";
            }
        }

        public string GetFilterId
        {
            get
            {
                return "B33DC58D-DD87-4635-8919-2ACA96E5D865";
            }
        }



        /// <summary>
        /// Applies Initialize's path rules to the dictionary's ESETLocation and also requires the
        /// file to exist, with each failure setting its own Reason. A missing key throws
        /// KeyNotFoundException, whose message becomes Reason.
        /// </summary>
        public bool VerifyConfiuration(Dictionary<string, string> Settings, ref string  Reason)
        {
            Reason = "";
            try
            {
                string m_CommandLine = Settings["ESETLocation"];
               
                if (String.IsNullOrEmpty(m_CommandLine))
                {
                    Reason = "Missing 'ESET Command Line Scanner Location'";
                    return false;
                }

                if (!m_CommandLine.ToLower().Contains(@":\program files\") && !m_CommandLine.ToLower().Contains(@":\program files (x86)\"))
                {
                    Reason = "Bad location";
                    return false;
                }

                if (m_CommandLine.Contains(@".."))
                {
                    Reason = "Bad location";
                    return false;
                }
                if (File.Exists(m_CommandLine) == true)
                    return true;

                Reason = "ESET Command Line Scanner can not be found";
                return false;
            }
            catch (Exception exp)
            {
                Reason = exp.Message;
            }

            return false;
        }
    }
}
