/*
 * Holds the Graph base address, read from the MicrosoftGraphUrl setting with a built-in fallback,
 * and turns a drive path into a colon-wrapped path segment.
 */
using System;

namespace user
{
    public static class OneDriveAPI
    {
        public static readonly Uri BaseUri = new Uri(OneDriveClientFactory.GetSetting("MicrosoftGraphUrl") ?? @"https://graph.microsoft.com/");

        public static readonly string AbsoluteBaseUri = BaseUri.AbsoluteUri;

        public static string FormatPath(string path)
        {
            if (string.IsNullOrEmpty(path) || (path.Length == 1 && path[0] == '/'))
                return string.Empty;
            // For example "/docs/a.txt" becomes ":/docs/a.txt:", while an empty path or "/" alone
            // becomes empty.
            if (path[0] == '/')
                path = path.Substring(1);
            return string.Format(":/{0}:", path);
        }
    }
}
