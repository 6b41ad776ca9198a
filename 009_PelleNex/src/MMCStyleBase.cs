/*
 * Supplies icon glyphs and colors as strings for UI binding, through the single shared
 * StyleContext instance. Most icons are built by decoding an HTML numeric character reference with
 * WebUtility.HtmlDecode, and a few are fixed characters. Colors are produced by
 * ClientOSEnv.GetColor with a different numeric argument per role. Nothing is cached, so every
 * read builds its value again.
 */
using System.Net;
namespace PelleNex
{
    public class MMCStyleBase
    {
        /// <summary>
        /// Shared instance that views can bind to, so these properties need not be static.
        /// </summary>
        public static MMCStyleBase StyleContext = new MMCStyleBase();
        public string SetIcon
        {
            get
            {
                // Decodes the numeric reference into the one character it names on each read.
                return WebUtility.HtmlDecode("&#x139;");
            }
        }
        public string CheckIcon
        {
            get
            {
                return WebUtility.HtmlDecode("&#xF9;");
            }
        }
        public string FolderIcon
        {
            get
            {
                // Fixed value; the setter below ignores what is assigned.
                return "#";
            }
            set
            {
            }
        }
        public string ArrowIcon
        {
            get
            {
                return WebUtility.HtmlDecode("&#xDD;");
            }
        }
        public string SnapshotsIcon
        {
            get
            {
                return WebUtility.HtmlDecode("&#x150;");
            }
        }
        public string TargetIcon
        {
            get
            {
                return WebUtility.HtmlDecode("&#xAB;");
            }
        }
        public string EditIcon
        {
            get
            {
                return "c";
            }
        }
        public string DeleteIcon
        {
            get
            {
                return "n";
            }
        }
        public string IconColor
        {
            get
            {
                // Each read calls ClientOSEnv.GetColor again; several properties pass the same
                // argument and so share one color source.
                return ClientOSEnv.GetColor(255);
            }
        }
        public string BtnColor
        {
            get
            {
                return ClientOSEnv.GetColor(255);
            }
        }
        public string BorderCorlor
        {
            get
            {
                return ClientOSEnv.GetColor(128);
            }
        }
        public string HightLightBorderColor
        {
            get
            {
                return ClientOSEnv.GetColor(192);
            }
        }
        public string FocusBGCorlor
        {
            get
            {
                return ClientOSEnv.GetColor(128);
            }
        }
        public string LightBGColor
        {
            get
            {
                return ClientOSEnv.GetColor(64);
            }
        }
        public string ExtraLightBGColor
        {
            get
            {
                return ClientOSEnv.GetColor(8);
            }
        }
        public string MainTextColor
        {
            get
            {
                return ClientOSEnv.GetColor(255);
            }
        }


    }
}
