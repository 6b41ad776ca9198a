/*
 * Represents one backup target folder whose stored form is the original path or a token such as
 * "<Desktop>", plus a list of excluded folders. GetString writes it as indented JSON, compressing
 * large output behind a "GZIP" marker, and FromString reverses this for any type. After loading,
 * DecodeParameter must run to resolve the token or environment variables into TargetFolderRoot and
 * to fill the display name, filter and prefix. Until then those fields hold only what was set
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using PelleNex;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Xml.Serialization;
using user;

namespace DraviFen
{
    /// <summary>
    /// With DataContract on the class, Json.NET serializes only the DataMember properties, so only
    /// the original root and the exclusion list are stored.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TargetFolderBase
    {
        protected string mDisplayName;
        protected string mTargetFolderRoot;
        protected string mFilter; // mTargetFolderRoot + "\"
        protected string mPrefix;  // TargetFolderRootの最後のフォルダ名
        protected string mOriginalTargetFolderRoot;

        /// <summary>
        /// バックアップ対象となるフォルダ。
        /// </summary>
        [DataMember]
        [JsonProperty("otfr")]
        public string OriginalTargetFolderRoot
        {
            get { return mOriginalTargetFolderRoot; }
            set { mOriginalTargetFolderRoot = value; }
        }

        /// <summary>
        /// 除外フォルダーリスト。
        /// </summary>
        [DataMember]
        [JsonProperty("efl")]
        public List<ExcludedFolder> ExcludedFolderList
        {
            get { return mExcludedFolderList; }
            set { mExcludedFolderList = value; }
        }
        /// <summary>
        /// Starts empty so a freshly built object serializes and iterates without a null list; the
        /// setter can still replace it.
        /// </summary>
        protected List<ExcludedFolder> mExcludedFolderList = new List<ExcludedFolder>();

        /// <summary>
        /// 外部から見えるディスプレイネーム
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Plain paths are shown as they are, while tokens starting with "<" use the name
                // chosen in DecodeParameter, so calling this before DecodeParameter returns the
                // unset field for a token.
                if (!OriginalTargetFolderRoot.StartsWith("<"))
                {
                    return OriginalTargetFolderRoot;
                }

                return mDisplayName;
            }
            set
            {
                mDisplayName = value;
            }
        }
       /// <summary>
        /// 外部から見えるターゲットフォルダ
        /// </summary>
        public string TargetFolderRoot
        {
            get { return mTargetFolderRoot; }
            set { mTargetFolderRoot = value; }
        }

        /// <summary>
        /// JSONストリングに変換
        /// </summary>
        /// <returns>JSON形式の文字列</returns>
        public string GetString()
        {

            // Ignoring default values drops null members, so an unset root or list is absent from
            // the JSON rather than written as null.
            string s = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });

            // Output over 5000 characters is compressed and tagged, for example a 6000-character
            // JSON becomes "GZIP" followed by the compressed text.
            if (s.Length > 5000)
            {
                s = "GZIP" + StringCompressor.ZipToString(s);
            }

            return s;
        }

        /// <summary>
        /// JSON文字列をオブジェクトに変換
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="s"></param>
        /// <returns></returns>
        public static T FromString<T>(string s)
        {

            if (s.StartsWith("GZIP"))
            {
                // Removes the four-character "GZIP" marker before decompressing, matching the
                // prefix added in GetString.
                s = StringCompressor.UnzipFromString(s.Substring(4));
            }
                return  JsonConvert.DeserializeObject<T>(s);
        }

        /// <summary>
        /// Sets mDisplayName and TargetFolderRoot first, because mFilter and mPrefix at the end are
        /// derived from the resolved root.
        /// </summary>
        public void DecodeParameter()
        {
            // Each known token maps to a special folder of the current user with a fixed English
            // display name, and the comparisons are exact and case-sensitive.
            if ((OriginalTargetFolderRoot == "<Desktop>"))
            {
                mDisplayName = "Desktop Folder";
                TargetFolderRoot = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
            else if (OriginalTargetFolderRoot == "<Document>")
            {
                mDisplayName = "Documents Folder";
                TargetFolderRoot = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            else if ((OriginalTargetFolderRoot == "<Video>"))
            {
                mDisplayName = "Video Folder";
                TargetFolderRoot = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            }
            else if ((OriginalTargetFolderRoot == "<Music>"))
            {
                mDisplayName = "Music Folder";
                TargetFolderRoot = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            }
            else if ((OriginalTargetFolderRoot == "<Fav>"))
            {
                mDisplayName = "Favorites Folder";
                TargetFolderRoot = Environment.GetFolderPath(Environment.SpecialFolder.Favorites);
            }
            else if ((OriginalTargetFolderRoot == "<Picture>"))
            {
                mDisplayName = "Picture Folder";
                TargetFolderRoot = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
            else
            {
                // For an ordinary path the display name is its last segment, for example
                // "C:\Data\Work" gives "Work".
                mDisplayName = Path.GetFileName(OriginalTargetFolderRoot);
                // TargetFolder内に%%が含まれていたら、Environmentの書き換えも行っておく
                if (OriginalTargetFolderRoot.Contains("%"))
                {
                    // Only paths containing "%" are expanded, for example "%USERPROFILE%\Docs"
                    // becomes the user's profile path followed by "\Docs".
                    TargetFolderRoot = Environment.ExpandEnvironmentVariables(OriginalTargetFolderRoot);
                }
                else

                {
                    TargetFolderRoot = OriginalTargetFolderRoot;
                }
            }

            GTrace.TraceI("[backup][TargetFolder]" + mDisplayName + "," + OriginalTargetFolderRoot + "," + TargetFolderRoot);

            // For "C:\Data\Work" this gives the filter "C:\Data\Work\" and the prefix "Work"; a
            // root ending in a separator such as "D:\" gives an empty prefix.
            mFilter = TargetFolderRoot + @"\";
            mPrefix = Path.GetFileName(TargetFolderRoot);
        }
    }
}
