/*
 * Decides which file paths are left out of upload or backup, using static lookup tables that
 * Initialize fills. Initialize first resets everything through UnInitialize, then loads built-in
 * extension lists. It then merges user lists and allow flags read from WOSSettings; until it runs,
 * the tables are empty and the flags false. IsTempFile applies fixed substring and name checks to
 * a path, then checks the extension against those tables. IsBackupExcludedFile also blocks
 * extension classes unless their allow flag is set. Other helpers match AI temporary names and
 * stray spaces in the last path segment.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PelleNex
{
    public class FileFilters
    {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so lookups ignore case; only keys are consulted,
        /// and the stored values go unused in this file.
        /// </summary>
        static private Dictionary<string, string> mExcludedFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static private Dictionary<string, string> mVMFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static private Dictionary<string, string> mBackupFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static private Dictionary<string, string> mDisableFileList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Prefix and suffix lists hold lowercase strings and are matched against the lowercased
        /// name in IsDisabledFile.
        /// </summary>
        static private List<string> mDisablePre = new List<string>();
        static private List<string> mDisableEnd = new List<string>();

        /// <summary>
        /// When true, each flag lets one extension class through IsBackupExcludedExt.
        /// </summary>
        static bool mAllowBackupExes = false;
        static bool mAllowBackupIso = false;
        static bool mAllowBackupBackup = false;
        static bool mAllowBackupVM = false;

        static public void Initialize()
        {
            // Resetting first matters because Dictionary.Add throws on a duplicate key, so a
            // second Initialize without it would fail on the first built-in entry.
            UnInitialize();

            mExcludedFilter.Add(".xlk", ".xlk");
            mExcludedFilter.Add(".SA~X", ".SA~X");
            mExcludedFilter.Add(".lck", ".lck");
            mExcludedFilter.Add(".sza~lock", ".sza~lock");
            mExcludedFilter.Add(".open", ".open");
            mExcludedFilter.Add(".pdnbak", ".pdnbak");
            mExcludedFilter.Add(".crdownload", ".crdownload");
            mExcludedFilter.Add(".pdnsave", ".pdnsave");
            mExcludedFilter.Add(".dbl", ".dbl");
            mExcludedFilter.Add(".$$", ".$$");
            mExcludedFilter.Add(".tmp", ".tmp");
            mExcludedFilter.Add(".partial", ".partial");
            mExcludedFilter.Add(".ds$", ".ds$");
            mExcludedFilter.Add(".s$$", ".s$$");
            mExcludedFilter.Add(".laccdb", ".laccdb");
            mExcludedFilter.Add(".idlk", ".idlk");
            mExcludedFilter.Add(".vsdx", ".vsdx");
            mExcludedFilter.Add(".swap", ".swap");

            mVMFilter.Add(".hdd", ".hdd");
            mVMFilter.Add(".hds", ".hds");
            mVMFilter.Add(".pvm", ".pvm");
            mVMFilter.Add(".pvs", ".pvs");
            mVMFilter.Add(".vdi", ".vdi");
            mVMFilter.Add(".vfd", ".vfd");
            mVMFilter.Add(".vhd", ".vhd");
            mVMFilter.Add(".vmc", ".vmc");
            mVMFilter.Add(".vmdk", ".vmdk");
            mVMFilter.Add(".vmem", ".vmem");
            mVMFilter.Add(".vmsd", ".vmsd");
            mVMFilter.Add(".vmsn", ".vmsn");
            mVMFilter.Add(".vmss", ".vmss");
            mVMFilter.Add(".vmtm", ".vmtm");
            mVMFilter.Add(".vmwarevm", ".vmwarevm");
            mVMFilter.Add(".vmx", ".vmx");
            mVMFilter.Add(".vmxf", ".vmxf");
            mVMFilter.Add(".vsv", ".vsv");
            mVMFilter.Add(".nvram", ".nvram");
            mVMFilter.Add(".vud", ".xva");

            mBackupFilter.Add(".bck", ".bck");
            mBackupFilter.Add(".bkf", ".bkf");
            mBackupFilter.Add(".rbf", ".rbf");
            mBackupFilter.Add(".tib", ".tib");

            // If the setting is missing or empty, .ldb and .pst are added. If it is set, only its
            // entries are added, so those two are excluded only when listed.
            var d = WOSSettings.GetString("DropExcludeList");
            if (string.IsNullOrEmpty(d))
            {
                if (!mExcludedFilter.ContainsKey(".ldb"))
                {
                    mExcludedFilter.Add(".ldb", ".ldb");
                }
                if (!mExcludedFilter.ContainsKey(".pst"))
                {
                    mExcludedFilter.Add(".pst", ".pst");
                }
            }
            else
            {
                // Entries are bracketed: removing '[' and splitting on ']' turns "[.abc][.def]"
                // into ".abc", ".def" and a trailing empty string, which the empty check drops.
                // Entries already present in any case are skipped.
                d = d.Replace("[", "");
                var ee = d.Split(']');
                foreach (var f in ee)
                {
                    var ff = f.Trim();
                    if (!string.IsNullOrEmpty(ff))
                    {
                        if (!mExcludedFilter.ContainsKey(ff))
                        {
                            mExcludedFilter.Add(ff, ff);
                        }
                    }
                }
            }

            mDisableFileList.Add("thumbs.db", "thumbs.db");
            mDisableFileList.Add("folder.gif", "folder.gif");
            mDisableFileList.Add("folder.jpg", "folder.jpg");
            mDisableFileList.Add("desktop.ini", "desktop.ini");

            var hh = WOSSettings.GetString("DisablePutList");
            if (!string.IsNullOrEmpty(hh))
            {
                // Colon-separated names: "a.db : b.ini" gives keys "a.db" and "b.ini". The key is
                // trimmed, while the stored value keeps the original spacing.
                var items = hh.Split(':');
                foreach (var item in items)
                {
                    var i = item.Trim();
                    if (!string.IsNullOrEmpty(i))
                    {
                        if (!mDisableFileList.ContainsKey(i))
                        {
                            try
                            {
                                mDisableFileList.Add(i, item);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            var pre = WOSSettings.GetString("DisablePutListPre");
            if (!string.IsNullOrEmpty(pre))
            {
                var preStrs = pre.Split(':');
                foreach (var str in preStrs)
                {
                    var s = str.Trim();
                    if (!string.IsNullOrEmpty(s))
                    {
                        // Lowercased here so IsDisabledFile can compare against a lowercased name.
                        mDisablePre.Add(s.ToLower());
                    }
                }
            }

            var end = WOSSettings.GetString("DisablePutListEnd");
            if (!string.IsNullOrEmpty(end))
            {
                var endStrs = end.Split(':');
                foreach (var str in endStrs)
                {
                    var s = str.Trim();
                    if (!string.IsNullOrEmpty(s))
                    {
                        mDisableEnd.Add(s.ToLower());
                    }
                }
            }

            // Each flag defaults to false when the setting is absent.
            mAllowBackupExes = WOSSettings.GetBoolean("AllowBackupExes", false);
            mAllowBackupIso = WOSSettings.GetBoolean("AllowBackupIso", false);
            mAllowBackupBackup = WOSSettings.GetBoolean("AllowBackupBackup", false);
            mAllowBackupVM = WOSSettings.GetBoolean("AllowBackupVM", false);
        }

        static public void UnInitialize()
        {
            // Fresh collections replace the old ones rather than being cleared.
            mExcludedFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            mVMFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            mBackupFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            mDisableFileList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            mDisablePre = new List<string>();
            mDisableEnd = new List<string>();

            mAllowBackupExes = false;
            mAllowBackupIso = false;
            mAllowBackupBackup = false;
            mAllowBackupVM = false;
        }

        // Check temp files and should not uploaded to the cloud
        static public bool IsTempFile(string File, bool IsFolder)
        {
            // These substring checks run on the whole path with '/' as separator, and apply to
            // folders as well. "/." matches any segment starting with a dot, such as "a/.cache/x".
            if (File.Contains("sav/Autosave"))
                return true;
            if (File.Contains("System Volume Information"))
                return true;
            if (File.Contains("/Recycled/"))
                return true;
            if (File.Contains("Temporary Internet Files") && !File.Contains("/sharelinks/"))
                return true;
            if (File.Contains("/."))
                return true;
            if (File.Contains(".sb-"))
                return true;
            if (File.Contains(".gcdtemp"))
                return true;
            if (File.Contains(".gcdmid"))
                return true;
            if (File.Contains("(A Document Being Saved By QuickBooks"))
                return true;

            // Folders get only the substring checks above plus IsTempFolder; the name and
            // extension rules below apply to files.
            if (IsFolder)
                return IsTempFolder(File);

            var cp = new CloudPath(File);

            // Configured names, prefixes and suffixes are checked before the fixed name patterns.
            if (IsDisabledFile(cp))
                return true;

            if (cp.RelName.Contains("~salx"))
                return true;
            if (cp.RelName.Contains("~SA~X"))
                return true;
            if (cp.RelName.StartsWith("~$"))
                return true;
            if (cp.RelName.Contains(".rdg.new"))
                return true;
            if (cp.RelName.Contains(".rdg.old"))
                return true;
            if (cp.RelName.EndsWith("-VWTMP.swap"))
                return true;
            if (cp.RelName.StartsWith("AdobeFnt") && cp.RelName.Contains(".lst."))
                return true;

            // The extension is taken again from RelName: the text from its last '.' onward, or
            // null if there is none. "report.v2.docx" gives ".docx".
            if (!IsFolder)
                cp.Ext = ConfirmExtension(cp.RelName);

            // Names without an extension are temp only if they match one of these three patterns.
            if (string.IsNullOrEmpty(cp.Ext))
            {
                // The pattern runs on the full path; its first '.' matches any character, followed
                // by exactly 15 digits at the end.
                if (cp.RelName.StartsWith("Adobe Photoshop") && new Regex(".[0-9]{15}$").Match(File).Success)
                {
                    return true;
                }
                else if (cp.RelName.StartsWith("atmp"))
                {
                    return true;
                }
                else if (cp.RelName.Length == 8)
                {
                    try
                    {
                        int.Parse(cp.RelName, System.Globalization.NumberStyles.HexNumber);
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                }
                return false;
            }
            else
            {
                // The true argument makes the comparison ignore case, so ".DOCX" matches as well.
                if (string.Compare(cp.Ext, ".docx", true) == 0 && cp.RelName.StartsWith("~"))
                {
                    return true;
                }
                else if (string.Compare(cp.Ext, ".ipt", true) == 0 && File.Contains("/OldVersions/"))
                {
                    return true;
                }
                else if (string.Compare(cp.Ext, ".ai", true) == 0 && new Regex("ai[0-9]{10,}.*").Match(File).Success)
                {
                    return true;
                }
                // Any other extension goes to the prefix rules and the excluded table.
                return IsTempExt(cp.Ext);
            }
        }

        //Files that not backup
        static public bool IsDisabledFile(string FilePath)
        {
            var cp = new CloudPath(FilePath);
            return IsDisabledFile(cp);
        }

        /// <summary>
        /// Temp files are always excluded; otherwise only the extension decides, and a file with no
        /// extension is kept.
        /// </summary>
        static public bool IsBackupExcludedFile(string File, bool IsFolder)
        {
            if (IsTempFile(File, IsFolder))
                return true;
            // Here the extension comes from CloudPath itself, not from ConfirmExtension.
            var cp = new CloudPath(File);
            if (string.IsNullOrEmpty(cp.Ext))
                return false;
            return IsBackupExcludedExt(cp.Ext);
        }

        //should not upload AI Temporary File
        static public bool IsAITemporary(string FileA, string FileB)
        {
            // Escaping FileB makes its dots literal, and the match is anchored and case-sensitive.
            // For FileB "logo.ai", "ai1234567890logo.ai" matches but "xai1234567890logo.ai" does
            // not.
            return new Regex("^ai\\d{10,}" + Regex.Escape(FileB) + "$").Match(FileA).Success;
        }

        #region private
        static bool IsDisabledFile(CloudPath cp)
        {
            // Exact name match, made case-insensitive by the dictionary comparer.
            if (mDisableFileList.ContainsKey(cp.RelName))
            {
                return true;
            }

            var s = cp.RelName.ToLower();
            foreach (var start in mDisablePre)
            {
                if (s.StartsWith(start))
                {
                    return true;
                }
            }
            foreach (var end in mDisableEnd)
            {
                if (s.EndsWith(end))
                {
                    return true;
                }
            }
            return false;
        }

        static private bool IsTempExt(string Ext)
        {
            string lower_ext = Ext.ToLower();
            if (lower_ext.StartsWith("vbm_") && Ext.Contains("_tmp"))  // vbm_1552_0_0_tmp
                return true;
            // Prefix tests also match longer extensions. ".ind" additionally needs more than 12
            // characters, so a short ".indd" is not matched, while the long suffixed form in the
            // comment is.
            if (lower_ext.StartsWith(".ind") && Ext.Length > 12)  // .ind_RND5C02E41D_47AB_9bd6_216a_DE8B50F14049
                return true;
            if (lower_ext.StartsWith(".bak"))  // .bak_RND5C02E41D_47AB_9bd6_216a_DE8B50F14049
                return true;
            if (lower_ext.StartsWith(".dwl"))  // .dwl_RND5C02E41D_47AB_9bd6_216a_DE8B50F14049
                return true;
            if (lower_ext.StartsWith(".rgt"))  // .rgt_RND5C02E41D_47AB_9bd6_216a_DE8B50F14049
                return true;
            if (lower_ext.StartsWith(".wbk"))  // .wbk_RND5C02E41D_47AB_9bd6_216a_DE8B50F14049
                return true;
            if (lower_ext.StartsWith(".gcd"))
                return true;
            // Case-insensitive through the dictionary comparer, using Ext as passed in.
            if (mExcludedFilter.ContainsKey(Ext))
                return true;
            return false;
        }

        static private bool IsBackupExcludedExt(string Ext)
        {
            // Lowercasing matters for the two string.Compare calls, which are otherwise
            // case-sensitive; the dictionaries ignore case anyway.
            var lower_ext = Ext.ToLower();
            if (!mAllowBackupExes && string.Compare(lower_ext, ".exe") == 0)
                return true;
            if (!mAllowBackupIso && string.Compare(lower_ext, ".iso") == 0)
                return true;
            if (!mAllowBackupBackup && mBackupFilter.ContainsKey(lower_ext))
                return true;
            if (!mAllowBackupVM && mVMFilter.ContainsKey(lower_ext))
                return true;
            return false;
        }

        static private bool IsTempFolder(string FolderPath)
        {
            // Only these two markers in the path make a folder temp, and each match is traced.
            if (FolderPath.Contains("(A Document Being Saved By Photoshop") || FolderPath.Contains("(A Document Being Saved By AUHelperService"))
            {
                GTrace.TraceI("[IsTempFolder]" + FolderPath + ", is temp folder");
                return true;
            }
            return false;
        }

        static private string ConfirmExtension(string FileRealName)
        {
            string Nameext = null;
            // LastIndexOf picks the final dot, so only the last suffix is returned, dot included.
            int index = FileRealName.LastIndexOf('.');
            if (index != -1)
                Nameext = FileRealName.Substring(index);
            return Nameext;
        }
        #endregion

        //check whether the last node of the path has leading or trailing spaces
        static public bool HasLeadingOrTrailingSpaces(string fullPath)
        {
            // Traces every call, including empty input.
            GTrace.TraceI("[LeadingOrTrailingSpaces]" + fullPath);
            if (String.IsNullOrWhiteSpace(fullPath))
            {
                return false;
            }

            // Splits on the platform separator. On Windows, "dir\\ name.txt" gives the last node "
            // name.txt", which changes when trimmed, so the result is true.
            var pathNodes = fullPath.Split(Path.DirectorySeparatorChar);
            if (pathNodes.Length != 0)
            {
                // U+F028 becomes a space first, so a name with that character at either end also
                // counts as having a space.
                var lastNode = pathNodes[pathNodes.Length - 1].Replace("\uF028", " ");
                // Names starting with "._" return false without the trim test.
                if (lastNode.StartsWith("._")) // need to restore for mac file
                {
                    return false;
                }

                // Trim removes all leading and trailing whitespace, not only spaces, so a trailing
                // tab also gives true.
                return lastNode.Trim() != lastNode;
            }
            return false;
        }
    }
}
