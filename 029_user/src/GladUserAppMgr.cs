/*
 * Finds the web applications that can act on a file and keeps a per-user default application for
 * each file extension. The list-returning and boolean methods both ask every app from
 * TallanorAppMgr.GetAllWebApps whether it supports the given verb on the file. GetDefaultApp and
 * RegisterDefaultApp share one key scheme: the file's lowercased extension, dot included, stored
 * under the "FTA" user setting in ClusterSettings.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Cryptography;

namespace user
{
    public class GladUserAppMgr{

        public static List<TallanorApp> GetWebApps(string DomainId, string UserId, string Verb, string File){

            List<TallanorApp> returnList = new List<TallanorApp>();
            List<TallanorApp> AllAppsFromDb = TallanorAppMgr.GetAllWebApps();
            foreach (TallanorApp app in AllAppsFromDb)
            {
                // Matching apps keep the order GetAllWebApps returned them in.
                if (app.SupportVerb(Verb, File) == true) returnList.Add(app);
            }
           
            return returnList;
        }

        public static bool HasWebApps(string DomainId, string UserId, string Verb, string File){

            List<TallanorApp> AllAppsFromDb = TallanorAppMgr.GetAllWebApps();
            foreach (TallanorApp app in AllAppsFromDb)
            {
                // Returns at the first match rather than building the full list.
                if (app.SupportVerb(Verb, File) == true) return true;
            }

            return false;
        }

        public static List<TallanorApp> GetAllConfiguredApps(string DomainId, string UserId)
        {
            return TallanorAppMgr.GetAllWebApps();
        }

        public static bool HasWebApps(List<TallanorApp> AllApps, string Verb, string File)
        {
            // A null list counts as no apps, and an empty list also ends at false.
            if (AllApps == null) return false;

            foreach (TallanorApp app in AllApps)
            {
                if (app.SupportVerb(Verb, File) == true) return true;
            }

            return false;
        }

        public static TallanorApp GetDefaultApp(Guid UserId, string FileName)
        {
            int filePosition = FileName.LastIndexOf('.');
            // A name without a dot has no extension, so there is no default to find.
            if (filePosition == -1) return null;

            // For "Report.DOCX" this gives ".docx"; a name like ".bashrc" uses the whole name.
            string extensionName = FileName.Substring(filePosition).ToLower();

            //find the app name, first
            string ApplicationId = ClusterSettings.GetSingleUserSetting(UserId, extensionName, "FTA");
            if(String.IsNullOrEmpty(ApplicationId) == true)
                return null;

            return TallanorAppMgr.GetApplicationById(ApplicationId);
        }
        public static void RegisterDefaultApp(Guid UserId, TallanorApp app, string FileName)
        {
            int filePosition = FileName.LastIndexOf('.');
            if (filePosition == -1) return;

            string extensionName = FileName.Substring(filePosition).ToLower();
            // Uses the same extension key GetDefaultApp reads, so a later lookup returns this
            // app's id.
            ClusterSettings.AddOrUpdateUserSetting(UserId, extensionName, app.ApplicationId, "FTA");
        }

    }

}
