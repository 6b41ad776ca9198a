/*
 * Shared client helpers. They derive a password-based keystream used to XOR bytes and strings,
 * turn local Windows paths into slash-separated cloud paths, build short time and byte-size
 * strings, launch processes, and map file extensions to icon glyph characters. GetDARESeed builds
 * the keystream that Encrypt, Decrypt and the string wrappers consume, and the same seed and
 * offset must be used on both sides. The extension map is filled once by the static constructor
 * and afterwards only read by GetFileIcon.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
 
    using System.Text;

using System.IO;

using System.Diagnostics;

using System.Net;
using System.Threading;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;


#endregion
namespace PelleNex
{
    public class CommonUtilsShared
    {
        /// <summary>
        /// Keys are lowercase extensions including the dot; values are one-character strings
        /// decoded from HTML character references.
        /// </summary>
        static Dictionary<string, string> mIconDict = new Dictionary<string, string>();

        /// <summary>
        /// Sizes used by GetDARESeed: key and IV lengths in bits, seed length in bytes. They are
        /// public and writable, and changing any of them changes every seed derived afterwards, so
        /// data XORed with an earlier seed no longer round-trips.
        /// </summary>
        public static int KEY_SIZE=256;
        public static int BLOCK_SIZE=128;
        public static int SEED_SIZE=4096;

        /// <summary>
        /// Derives a deterministic keystream from a password: the same Pwd always yields the same
        /// SEED_SIZE bytes. Pwd must encode to at least one UTF-8 byte, because every fill loop
        /// indexes with i % pwd.Length.
        /// </summary>
        public static byte[] GetDARESeed(string Pwd)
        {
            //prepare the key material


            int i;
            byte[] pwd = Encoding.UTF8.GetBytes(Pwd);

            //key, block, seed

            using (AesCryptoServiceProvider aesAlg = new AesCryptoServiceProvider())
            {
                aesAlg.KeySize = KEY_SIZE;

                // The key is the password bytes repeated cyclically. For "abc" the 32-byte key
                // reads a,b,c,a,b,c,..., and a longer password is cut at 32 bytes.
                byte[] key = new byte[KEY_SIZE / 8];

               

                //deal with 128,192,256

                for (i = 0; i < (KEY_SIZE / 8); i++)
                    key[i] =pwd[i%pwd.Length];

                aesAlg.Key = key;

                // The IV is filled the same way, so it equals the first 16 bytes of the key
                // pattern.
                byte[] block = new byte[BLOCK_SIZE / 8];

                for (i = 0; i < (BLOCK_SIZE /8); i++)
                    block[i] = pwd[i % pwd.Length];

                aesAlg.IV = block;

                // The plaintext is twice the seed size, 8192 bytes of the repeated password, so
                // the ciphertext is long enough to supply the whole seed.
                byte[] t2 = new byte[SEED_SIZE * 2];

                for (i = 0; i < t2.Length; i++)
                    t2[i] = pwd[i%pwd.Length];


                //encrypt to form the seed
                //4k now
                byte[] seed = new byte[SEED_SIZE];
               
               

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // AesCryptoServiceProvider defaults to CBC with PKCS7 padding. The 8192 input
                    // bytes are a whole number of blocks, so 8208 bytes come out and only the
                    // first 4096 are kept.
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                        {

                            csEncrypt.Write(t2, 0, t2.Length);
                            // FlushFinalBlock writes the padded last block, so the memory stream
                            // holds the complete ciphertext before its first SEED_SIZE bytes are
                            // copied.
                            csEncrypt.FlushFinalBlock();

                            // GetBuffer exposes the stream's internal array, which may be longer
                            // than the data written, but the written length already exceeds
                            // SEED_SIZE.
                            for (i = 0; i < SEED_SIZE; i++)
                                seed[i] = msEncrypt.GetBuffer()[i];

                        }
                }

                return seed;
            }
        }


        /// <summary>
        /// Returns the seed for a fixed built-in password, so every call yields the same bytes.
        /// </summary>
        public static byte[] GetLocalSeed()
        { 
            return GetDARESeed("LOCAL_SEED_PASSWORD_PLACEHOLDER");
        }

        //offset is long
        public static byte[] Encrypt(byte[] Data, long offset, byte[] Seed)
        {
            // Each output byte is Data[i] XOR Seed[(i + offset) % Seed.Length], so offset is the
            // position of Data[0] within a longer stream and chunks can be handled separately. For
            // example, with a 4096-byte seed and offset 4095, byte 0 uses Seed[4095] and byte 1
            // wraps to Seed[0]. Offset must not be negative and Seed must not be empty.
            byte[] encData = new byte[Data.Length];

            for (int i = 0; i < encData.Length; i++)
            {
                encData[i] =(byte)(Data[i] ^ Seed[(i+offset) % Seed.Length]);
            }

            return encData;
        }

        public static byte[] Decrypt(byte[] Data, long offset, byte[] Seed)
        {
            // XOR is its own inverse, so decrypting is the same operation with the same seed and
            // offset.
            return Encrypt(Data, offset, Seed);
        }


        public static string EncryptString(string s, string Pwd)
        {
            // The seed is rebuilt from Pwd on each call. The text is XORed as UTF-8 from offset 0
            // and Base64-encoded, and DecryptString reverses these steps with the same password.
            byte[] seed = CommonUtilsShared.GetDARESeed(Pwd);
            return Convert.ToBase64String(CommonUtilsShared.Encrypt(Encoding.UTF8.GetBytes(s), 0,seed));
        }

        public static string DecryptString(string s, string Pwd)
        {
            byte[] seed = CommonUtilsShared.GetDARESeed(Pwd);
            // Input that is not valid Base64 throws from Convert.FromBase64String. A different
            // password still decodes, only to different text.
            byte[] decr=CommonUtilsShared.Decrypt(Convert.FromBase64String(s),0,seed);
            return Encoding.UTF8.GetString(decr);
        }





        public static string LocalPathToCloudPath(string p)
        {
            // Embedded NUL characters are removed first so they never reach the returned path.
            p = p.Replace("\0", "");


            // A leading backslash keeps the whole path, host part included, so
            // \\server\share\a.txt becomes //server/share/a.txt. The same fixed suffix text is
            // stripped here and in the drive-letter branch.
            if (p.StartsWith(@"\"))
            {
                //this is done for the mapped UNC
                return p.Replace("\\", "/").Replace(".{FBAC728A-9CB6-4e32-8602-BD8B1D48A0CB}", "");

            }

            else if (p.Contains(":"))
            {
                // Drops the first two characters wherever the colon is, so "C:\Docs\a.txt" becomes
                // "/Docs/a.txt".
                return p.Substring(2).Replace("\\", "/").Replace(".{FBAC728A-9CB6-4e32-8602-BD8B1D48A0CB}", "");
            }

            // Paths of neither form only have backslashes turned into slashes.
            return p.Replace("\\","/");
        }

        public static string GetFileOrContainer(string p)
        { 
        // Null or empty means the root. Otherwise a leading slash is ensured and Path.GetFileName
        // returns the last segment: "a/b/c.txt" gives "c.txt", and a trailing slash gives an empty
        // string.
        if (string.IsNullOrEmpty(p))
            return "/";

        if (p.StartsWith("/") == false)
            p = "/" + p;

        return Path.GetFileName(p);
        }

        public static string GetRelativeTimeString(DateTime dt)
        { 
          DateTime n=DateTime.Now;
          TimeSpan ts = n - dt;

          // A future time is clamped to a 10-tick span, which prints "0 seconds ago".
          if (n.Ticks < dt.Ticks)  //negative is not possible
              ts = new TimeSpan(10);

          // Only the largest non-zero unit is shown, with no singular forms: 1 day 5 hours gives
          // "1 days ago" and 90 minutes gives "1 hours ago".
          if (ts.Days > 0)
              return ts.Days.ToString() + " days ago";

          if (ts.Hours >0)
              return ts.Hours.ToString() + " hours ago";

          if (ts.Minutes >0)
              return ts.Minutes.ToString() + " minutes ago";

          return ts.Seconds+" seconds ago";
          
        }

        //For the policy settings
        public static string GetRelativeFutureTimeString(DateTime dt)
        { 
          DateTime n=DateTime.Now;
          TimeSpan ts = dt - n;

        // A past time is clamped to 10 ticks and prints "0 seconds".
        if (n.Ticks > dt.Ticks)  //past is not possible in policy settings
              ts = new TimeSpan(10);

          // Shows the largest non-zero unit plus the next one: 1 day 3 hours 20 minutes gives "1
          // days 3 hours".
          if (ts.Days > 0)
              return ts.Days.ToString() + " days "+ts.Hours.ToString()+" hours";

          if (ts.Hours >0)
              return ts.Hours.ToString() + " hours "+ts.Minutes.ToString()+" minutes";

          if (ts.Minutes >0)
              return ts.Minutes.ToString() + " minutes " + ts.Seconds.ToString() + " seconds";

          return ts.Seconds+" seconds";
          
        }


        public static string GetRelativeTimeDuration(DateTime dtstart, DateTime dtend)
        {
          TimeSpan ts = dtend - dtstart;

          // An end before the start becomes a 1-tick span, printed as "0 Seconds". Only the
          // largest non-zero unit is shown.
          if (dtend.Ticks < dtstart.Ticks)  //negative is not possible
              ts = new TimeSpan(1);

          if (ts.Days > 0)
              return ts.Days.ToString() + " days";

          if (ts.Hours > 0)
              return ts.Hours.ToString() + " hours";

          if (ts.Minutes > 0)
              return ts.Minutes.ToString() + " minutes";

          return ts.Seconds + " Seconds";

        }


        public static string FormatBytes(long bytes)
        {
            string[] Suffix = { "GB", "MB", "KB", "Bytes" };

            // Starts at 1024^3 and divides by 1024 per suffix, returning at the first power not
            // above bytes. For example, 1536 misses GB and MB and gives 1536/1024 = "1.5 KB".
            // Sizes of a terabyte or more stay in GB, such as "2048 GB".
            long bytePower = (long)Math.Pow(1024, Suffix.Length - 1);//start with GB
            
            foreach (string suffix in Suffix)
            {
                if (bytes >= bytePower)
                {
                    // The "##.##" format rounds to two decimals and drops trailing zeros, so
                    // exactly 1048576 prints "1 MB".
                    return String.Format("{0:##.##} {1}", decimal.Divide(bytes, bytePower), suffix);
                }

                bytePower /= 1024;
            }

            // Reached only for zero or negative sizes, since 1 to 1023 match the Bytes step with
            // power 1.
            return "0 Bytes";
        }

        #region shared

        /// <summary>
        /// Starts AppPath directly, because UseShellExecute is false, in workingPath and with no
        /// redirection. With Wait it blocks until the process exits and returns the exit code;
        /// without Wait it returns 0 once the process has started. Any failure, such as a missing
        /// file, is logged and yields -1, which looks the same as a child that exits with -1.
        /// </summary>
        public static int CreateProcess(string AppPath, string Arguments, bool Wait, string workingPath)
        {
            Process process = null;

            try
            {
                // Every launch is written to the error trace before it starts, whether or not it
                // then succeeds.
                GTrace.TraceE("[CreateProcess][ex]" + AppPath + "," + Arguments);

                ProcessStartInfo start = new ProcessStartInfo();
                start.CreateNoWindow = false;
                start.RedirectStandardOutput = false;
                start.RedirectStandardInput = false;
                start.UseShellExecute = false;
                start.Arguments = Arguments;
                start.FileName = AppPath;
                start.WorkingDirectory = workingPath;

                process = new Process();
                process.StartInfo = start;
                process.EnableRaisingEvents = false;

                process.Start();

                if (Wait)
                {
                    process.WaitForExit();

                    return process.ExitCode;
                }

                return 0;
            }
            catch (Exception ex)
            { 
                GTrace.TraceE("[CreateProcess][ex]" + AppPath + "," + ex.ToString());
            }

            return -1; 
        }

        /// <summary>
        /// Any exception from Thread.Sleep, such as ThreadInterruptedException, is swallowed and
        /// the call just returns.
        /// </summary>
        public static void  Sleep(int ms)
        { 
            try
            {
                Thread.Sleep(ms);
            }
            catch (Exception ex)
            { 
            
            }
        }
        #endregion

        /// <summary>
        /// Fills the extension map once per process. Dictionary.Add throws on a duplicate key, and
        /// because one catch covers the whole fill, a duplicate would leave every later extension
        /// unmapped. Several extensions map to the same glyph.
        /// </summary>
        static CommonUtilsShared()
        {
            try
            {
                mIconDict.Add(".pdf", WebUtility.HtmlDecode("&#x12e;"));//pdf
                mIconDict.Add(".ai", WebUtility.HtmlDecode("&#x128;"));
                mIconDict.Add(".idd", WebUtility.HtmlDecode("&#x12a;"));
                mIconDict.Add(".psd", WebUtility.HtmlDecode("&#x12f;"));
                mIconDict.Add(".dmg", WebUtility.HtmlDecode("&#x12b;"));
                mIconDict.Add(".wma", WebUtility.HtmlDecode("&#x138;"));
                mIconDict.Add(".wav", WebUtility.HtmlDecode("&#x138;"));
                mIconDict.Add(".mp3", WebUtility.HtmlDecode("&#x138;"));
                mIconDict.Add(".cad", WebUtility.HtmlDecode("&#x121;"));
                mIconDict.Add(".cpp", WebUtility.HtmlDecode("&#x122;"));
                mIconDict.Add(".js", WebUtility.HtmlDecode("&#x122;"));
                mIconDict.Add(".java", WebUtility.HtmlDecode("&#x122;"));
                mIconDict.Add(".cs", WebUtility.HtmlDecode("&#x122;"));
                mIconDict.Add(".zip", WebUtility.HtmlDecode("&#x123;"));
                mIconDict.Add(".rar", WebUtility.HtmlDecode("&#x123;"));
                mIconDict.Add(".ini", WebUtility.HtmlDecode("&#x124;"));
                mIconDict.Add(".log", WebUtility.HtmlDecode("&#x124;"));
                mIconDict.Add(".db", WebUtility.HtmlDecode("&#x125;"));
                mIconDict.Add(".txt", WebUtility.HtmlDecode("&#x132;"));
                mIconDict.Add(".rtf", WebUtility.HtmlDecode("&#x132;"));
                mIconDict.Add(".wpd", WebUtility.HtmlDecode("&#x132;"));
                mIconDict.Add(".eml", WebUtility.HtmlDecode("&#x126;"));
                mIconDict.Add(".msg", WebUtility.HtmlDecode("&#x126;"));
                mIconDict.Add(".xls", WebUtility.HtmlDecode("&#x127;"));
                mIconDict.Add(".xlsx", WebUtility.HtmlDecode("&#x127;"));
                mIconDict.Add(".jpg", WebUtility.HtmlDecode("&#x129;"));
                mIconDict.Add(".gif", WebUtility.HtmlDecode("&#x129;"));
                mIconDict.Add(".png", WebUtility.HtmlDecode("&#x129;"));
                mIconDict.Add(".tif", WebUtility.HtmlDecode("&#x129;"));
                mIconDict.Add(".wmf", WebUtility.HtmlDecode("&#x129;"));
                mIconDict.Add(".qb", WebUtility.HtmlDecode("&#x131;"));
                mIconDict.Add(".html", WebUtility.HtmlDecode("&#x12c;"));
                mIconDict.Add(".xml", WebUtility.HtmlDecode("&#x12c;"));
                mIconDict.Add(".ppt", WebUtility.HtmlDecode("&#x130;"));
                mIconDict.Add(".pptx", WebUtility.HtmlDecode("&#x130;"));
                mIconDict.Add(".doc", WebUtility.HtmlDecode("&#x135;"));
                mIconDict.Add(".docx", WebUtility.HtmlDecode("&#x135;"));
                mIconDict.Add(".mp4", WebUtility.HtmlDecode("&#x12d;"));
                mIconDict.Add(".mpg", WebUtility.HtmlDecode("&#x12d;"));
                mIconDict.Add(".avi", WebUtility.HtmlDecode("&#x12d;"));
                mIconDict.Add(".mov", WebUtility.HtmlDecode("&#x12d;"));
                mIconDict.Add(".wmv", WebUtility.HtmlDecode("&#x12d;"));
                mIconDict.Add(".msi", WebUtility.HtmlDecode("&#x134;"));
                mIconDict.Add(".cab", WebUtility.HtmlDecode("&#x134;"));
                mIconDict.Add(".exe", WebUtility.HtmlDecode("&#x134;"));
                mIconDict.Add(".dll", WebUtility.HtmlDecode("&#x134;"));
            }
            catch (Exception ex)
            { 
            
            }
        }

        public static string GetShortString(string src, int MaxLen)
        { 
            // Strings within MaxLen come back unchanged; longer ones keep (MaxLen - 3) / 2
            // characters at each end around "...". For example, MaxLen 10 gives half 3, so a
            // 20-character string shortens to 9 characters. A MaxLen of 1 or less makes half
            // negative, and Substring then throws.
            if (src.Length<=MaxLen)
                return src;

            int half = (MaxLen - 3) / 2;

            string start_substring = src.Substring(0, half);

            string end_substring = src.Substring(src.Length - half);

            return start_substring + "..." + end_substring;
        }

        public static string GetFileIcon(string f)
        { 
                // The extension runs from the last dot and is lowercased, so "Report.PDF" looks up
                // ".pdf". Names with no dot or with an unmapped extension, such as "a.tar.gz"
                // giving ".gz", get the default glyph.
                int pos=f.LastIndexOf('.');
                if (pos==-1)
                    return WebUtility.HtmlDecode("&#x133;");

                string ext = f.Substring(pos).ToLower();

                try
                {
                    if (mIconDict.ContainsKey(ext))
                        return mIconDict[ext];
                }
                catch (Exception ex)
                {

                }

            return WebUtility.HtmlDecode("&#x133;");
        }
    }
}
