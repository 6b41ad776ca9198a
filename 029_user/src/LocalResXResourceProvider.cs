/*
 * Serves page-local resource strings from per-file, per-culture translations loaded through
 * GladDBLocalize and cached in the shared static PageCache, falling back to the framework's ResX
 * local provider. The constructor derives a database file key from the page's virtual path and
 * builds the inner ResX provider. GetObject combines that key with the culture name to form a
 * cache key, fills the cache on a miss, and for regional cultures merges in entries from the
 * two-letter base culture. It returns ResX output whenever no non-empty translation is found. The
 * whole cache is dropped whenever the team configuration change number for LocalizationGUID
 * changes.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Reflection;
using System.Web.Hosting;
using System.Threading;

namespace user
{
    public class LocalResXResourceProvider : System.Web.Compilation.IResourceProvider
    {
        private string _virtualPath;
        private string _fileName;
        /// <summary>
        /// Database key for this page's translations, as returned by VirtualPath2FileName(); null
        /// when the path matches none of the known prefixes.
        /// </summary>
        private string _filenameDbKey;
        private System.Web.Compilation.IResourceProvider _localProvider;

        /// <summary>
        /// Shared by every provider instance and keyed by the string from
        /// VirtualPath2FileName(culture); inside GetObject every read and write happens under a
        /// lock on this dictionary.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> PageCache = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Last change number seen for LocalizationGUID; when the current number differs, PageCache
        /// is emptied.
        /// </summary>
        public static long CachedTeamConfigChangeId = 0;

        public static Guid LocalizationGUID = new Guid("bcbf0380-fa61-4a19-a14e-f3a0d9d364ba");

        #region IResourceProvider Members

        public LocalResXResourceProvider(string virtualPath)
        {
            _virtualPath = virtualPath;

            //For Local Resource File, virtualPath is the actual ResX file path.
            string VirtualResourceFileName = virtualPath;

            _fileName = virtualPath;

            // Must run after _virtualPath is assigned, because VirtualPath2FileName reads that
            // field rather than taking a parameter.
            _filenameDbKey = VirtualPath2FileName();

            if (VirtualResourceFileName != null)
            {
                // Keeps only the last path segment, e.g. "/portal/help/Page.aspx" gives
                // "Page.aspx"; a path with no slash is kept whole.
                int ind = virtualPath.LastIndexOf(@"/");
                if (ind >= 0)
                {
                    _fileName = virtualPath.Substring(ind + 1);
                }
            }


            // Use the ResX implementation that is provided by default in an ASP.NET website
            Type tResXProviderFactory =
                Assembly.GetAssembly(typeof(System.Web.Compilation.ResourceProviderFactory)).GetType(
                "System.Web.Compilation.ResXResourceProviderFactory");
            System.Web.Compilation.ResourceProviderFactory ResXProviderFactory =
                (System.Web.Compilation.ResourceProviderFactory)Activator.CreateInstance(tResXProviderFactory);

            // This inner provider answers cultures and keys the translation store does not cover,
            // and it also supplies ResourceReader.
            _localProvider = ResXProviderFactory.CreateLocalResourceProvider(virtualPath);
        }

        /// <summary>
        /// Convert virtualPath to localization file key name
        /// </summary>
        /// <returns></returns>
        public string VirtualPath2FileName()
        {
            // Inserts App_LocalResources/ after the matched prefix, e.g. "/portal/Default.aspx"
            // becomes "/portal/App_LocalResources/Default.aspx". The AddUserWizard prefix is
            // tested before "/management/" because the shorter prefix would also match it.
            // Matching is case-sensitive, and any other path leaves key null.
            string VirtualPath = _virtualPath;
            string key = null;            

            string PortalStr = @"/portal/";
            string ManagementAddUserWizardstr = @"/management/AddUserWizard/";
            string ManagementStr = @"/management/";
            string AppLocalStr = @"App_LocalResources/";

            if (VirtualPath.StartsWith(PortalStr))
            {                             
                string ResourceFileName = PortalStr + AppLocalStr + VirtualPath.Substring(PortalStr.Length);

                key = ResourceFileName;
            }
            else if (VirtualPath.StartsWith(ManagementAddUserWizardstr))
            {
                string ResourceFileName = ManagementAddUserWizardstr 
                    + AppLocalStr + VirtualPath.Substring(ManagementAddUserWizardstr.Length);

                key = ResourceFileName;
            }
            else if (VirtualPath.StartsWith(ManagementStr))
            {
                string ResourceFileName = ManagementStr
                    + AppLocalStr + VirtualPath.Substring(ManagementStr.Length);

                key = ResourceFileName;
            }
            

            return key;
        }

        public string VirtualPath2FileName(string culture)
        {
            // Appends the culture and the extension, e.g. key
            // "/portal/App_LocalResources/Default.aspx" with "fr" gives
            // "/portal/App_LocalResources/Default.aspx.fr.resx"; a null key yields just
            // ".fr.resx".
            return _filenameDbKey + "." + culture + ".resx";
        }       

        public System.Resources.IResourceReader ResourceReader
        {
            get
            {
                return this._localProvider.ResourceReader;
            }
        }      

        /// <summary>
        /// Look up the translation in the database, falling back to the ResX provider.
        /// </summary>
        /// <param name="resourceKey"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object GetObject(string resourceKey, CultureInfo culture)
        {            
            // A null culture is replaced by the current thread's UI culture before any lookup, so
            // the cache key and the ResX call use the same culture.
            if (culture == null)
            {
                culture = Thread.CurrentThread.CurrentUICulture;
            }

            // Only the exact name "en" skips the translation store and goes straight to ResX;
            // regional names such as "en-US" still take the database path.
            if ((culture!=null) && (culture.Name!=null) &&  (culture.Name != "en"))
            {
                Dictionary<string, string> FieldValueDictionary = null;
                string StringOut = null;                

                lock (PageCache)
                {

                    // The change number is read and the cache cleared under the same lock that
                    // guards lookups, so no caller can see a mix of stale and fresh entries.
                    long CurrentId = GladCloudDomain.GetTeamConfigureChangeNo(LocalizationGUID);

                    if (CurrentId != CachedTeamConfigChangeId)
                    {
                        CachedTeamConfigChangeId = CurrentId;
                        PageCache.Clear();
                    }

                    string FileKey = VirtualPath2FileName(culture.Name);

                    // A null result is not cached, so a file with no translations is queried again
                    // on every call until rows exist for it.
                    if (!PageCache.ContainsKey(FileKey))
                    {
                        FieldValueDictionary = GladDBLocalize.GetTranslationByFileAndCulture(FileKey, culture.Name);
                        if (FieldValueDictionary != null)
                        {
                            PageCache[FileKey] = FieldValueDictionary;
                        }
                    }
                    else
                    {
                        FieldValueDictionary = PageCache[FileKey];
                    }

                    //Fill any missing keys with base language: zh.
                    if (culture.Name.Contains("-"))
                    {
                        // For a regional culture the first two characters name the base culture,
                        // e.g. "zh-TW" reads "zh" entries under a key ending ".zh.resx".
                        string CultureBase = culture.Name.Substring(0, 2);
                        string FileKey2 = VirtualPath2FileName(CultureBase);

                        Dictionary<string, string> FieldValueDictionary2;
                        // Unlike the regional lookup, a non-null base dictionary is written back
                        // into PageCache just below, whether it came from the cache or the
                        // database.
                        if (!PageCache.TryGetValue(FileKey2, out FieldValueDictionary2))
                        {
                            FieldValueDictionary2 = GladDBLocalize.GetTranslationByFileAndCulture(FileKey2, CultureBase);
                        }
                        if (FieldValueDictionary2 != null)
                        {
                                PageCache[FileKey2] = FieldValueDictionary2;

                                // When the regional culture has no entries at all, an empty
                                // dictionary is cached under the regional key so the merged base
                                // values have somewhere to be stored.
                                if (FieldValueDictionary == null)
                                {
                                    FieldValueDictionary = new Dictionary<string, string>();
                                    PageCache[FileKey] = FieldValueDictionary;
                                }

                                // The merge writes into the cached regional dictionary itself, so
                                // the copied base values persist until the next cache clear. A
                                // regional value that is missing, null or empty is replaced, and
                                // an empty base value is never copied.
                                foreach (string key in FieldValueDictionary2.Keys)
                                {
                                    if ((FieldValueDictionary.ContainsKey(key)) && (!String.IsNullOrEmpty(FieldValueDictionary[key])))
                                    {
                                        //Good, We have it.
                                        continue;
                                    }

                                    //Add zh value then
                                    if (!String.IsNullOrEmpty(FieldValueDictionary2[key]))
                                        FieldValueDictionary[key] = FieldValueDictionary2[key];
                                }
                        }//
                    }

                    // StringOut is read inside the lock because other callers may clear the cache
                    // or merge into these dictionaries.
                    if ((FieldValueDictionary != null) && (FieldValueDictionary.ContainsKey(resourceKey)))
                    {
                        StringOut = FieldValueDictionary[resourceKey];                         
                    }                    
                }//End of lock

                // An empty translation counts as missing and falls through to the ResX provider.
                if (!String.IsNullOrEmpty(StringOut))
                {
                    return StringOut;
                }
            }
            
            try
            {
                // Any exception from the ResX provider is absorbed: the key itself is returned, or
                // the literal text "null" when the key is null.
                return this._localProvider.GetObject(resourceKey, culture);
            }
            catch (Exception)
            {
                if (resourceKey!=null)
                    return resourceKey;
                
                return "null";
            }
        }

        #endregion
    }
}
