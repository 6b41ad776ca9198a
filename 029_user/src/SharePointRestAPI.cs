using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace user
{
    /// <summary>
    /// SharePoint Online REST API helper methods. Ensure JSON Verbose Mode.
    /// see http://msdn.microsoft.com/en-us/library/office/dn531432.aspx#bk_firstrequest
    /// </summary>
    public static class SharePointRestAPI
    {
        /// <summary>
        /// The default document library name for an online business application.
        /// </summary>
        public static readonly string DefaultLibrary = "Shared Documents";

        /// <summary>
        /// Escapes any quotes in the specified string by replacing one quote with two.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The escaped path for REST API.</returns>
        public static string EscapeSingleQuotes(string path)
        {
            // Null in gives null out.
            return path?.Replace("'", "''");
        }

        /// <summary>
        /// Escapes the path for REST API.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The escaped path for REST API.</returns>
        public static string EscapePath(string path)
        {
            // Throws on null input, since Replace is called on the escaped string. "#" is encoded
            // so it is not read as a URL fragment.
            return EscapeSingleQuotes(path)
                .Replace("#", "%23");
        }

        /// <summary>
        /// Extracts the filename and the directory from a path string.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="dirname">The extracted directory.</param>
        /// <returns>The extracted filename.</returns>
        public static string GetFilename(string path, out string dirname)
        {
            dirname = string.Empty;

            if (string.IsNullOrEmpty(path))
                return null;

            // The directory keeps its trailing slash, e.g. "a/b/c.txt" gives dirname "a/b/" and
            // "c.txt". A path ending in "/" gives an empty filename.
            int index = path.LastIndexOf('/') + 1;
            if (index == 0)
                return path;                    // Whole path is the filename

            dirname = path.Substring(0, index);   // Extract directory

            return path.Substring(index);   // Extract filename
        }

        /// <summary>
        /// Gets the root web portion of a URL.
        /// </summary>
        /// <param name="url">The url.</param>
        /// <param name="root">The web name.</param>
        /// <returns>The URI of the parent web.</returns>
        public static Uri GetBaseUri(string url, out string root)
        {
            // With two segments, or more than three, the last segment is the library and is
            // dropped from the base URI. With exactly three and a reserved second segment such as
            // "sites/", the whole path is the web and the library is DefaultLibrary. Throws for a
            // relative URL.
            Uri uri = new Uri(url, UriKind.Absolute);

            string[] segments = uri.Segments;
            int len = segments.Length;
            // The last segment is given a slash so the join below yields a folder URI and the
            // library name can drop one trailing character.
            EnsureSegmentTrailingSlash(segments, len - 1);

            bool reservedPath = ((len == 2) || (len > 3)) || ((len == 3) && !IsReservedPath(segments[1]));
            int end = reservedPath ? (len - 1) : len;
            root = reservedPath ? HttpUtility.UrlDecode(segments[end].Substring(0, segments[end].Length - 1)) : DefaultLibrary;

            uri = new Uri(uri, string.Join(string.Empty, segments, 0, end));

            return uri;
        }

        /// <summary>
        /// Ensures the trailing slash.
        /// </summary>
        /// <param name="s">The path.</param>
        /// <returns>The path ended with one trailing slash.</returns>
        public static string EnsureTrailingSlash(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "/";

            return s.EndsWith("/") ? s : s + "/";
        }

        // Ensure that segment ends with '/'
        private static void EnsureSegmentTrailingSlash(string[] segments, int index)
        {
            if (segments != null && index < segments.Length)
                segments[index] = EnsureTrailingSlash(segments[index]);
        }

        private static bool IsReservedPath(string segment)
        {
            // Entries carry a trailing slash, so the segment must too; matching ignores case.
            return !string.IsNullOrEmpty(segment) && ReservedPaths.Any(s => string.Equals(segment, s, StringComparison.OrdinalIgnoreCase));
        }

        // See *ReservedPathMap in onet.xml. The first item should always be empty (i.e. site root of the parent web)
        // Any path not in the list will considered as a library.
        private static IEnumerable<string> ReservedPaths
        {
            get
            {
                yield return "search/";
                yield return "admin/";
                yield return "wpresources/";
                yield return "sites/";
                yield return "teams/"; // From CA workspace, on by default
                yield return "personal/";
                yield return "portals/";
            }
        }
    }
}
