/*
 * Reads and writes named settings through ClientNamedValueTable, passing an owner id, a name and a
 * tag on each call. Methods without a user or sid argument use the fixed ClientSettingId as owner.
 * The User methods use ClientOSEnv.SessionUserId and return false or null at once when it is
 * empty, and the sid overloads take the owner from the caller. Reads and writes make up to three
 * attempts and swallow exceptions, while deletes make one. The typed getters build on
 * GetSingleSetting or GetSingleUserSetting and fall back to a caller default, and the Cloud
 * methods write the local copy before running or queuing a cloud task.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;

namespace PelleNex {
	public class CSSettings
	{
        /// <summary>
        /// Owner id for every setting not tied to the session user or a passed sid, so these values
        /// are looked up under a different id from the ones the User methods use.
        /// </summary>
        public static readonly string ClientSettingId = "2CD45C43-114F-406C-998C-C6B477148FC3";
        public static readonly string TagOutlookPlugin = "WOSSettings";
        public static readonly string TagLastSession = "last_session";
        public static readonly string TagMsgBox = "msgbox_choice";
     
        /// <summary>
        /// Delegates directly to the table with no retry or catch, so an exception from the table
        /// reaches the caller.
        /// </summary>
        public static bool Initialize()
        {
            return ClientNamedValueTable.Initialize();
        }

        /// <summary>
        /// Tries up to three times; an attempt fails when the table returns 0 or throws, and the
        /// first nonzero return gives true. Three failed attempts give false, so callers never see
        /// the exception.
        /// </summary>
        public static bool AddOrUpdateSetting(string name, string value, string tag)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (ClientNamedValueTable.AddOrUpdateSetting(ClientSettingId, name, value,
                        tag) != 0)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    
                }


            }
            return false;
        }

        /// <summary>
        /// Returns the Value of the first entry the table lists for this name and tag under
        /// ClientSettingId, or null when there is none or all three attempts fail.
        /// </summary>
        public static string GetSingleSetting(string name, string tag)
        {

            string retv = null;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    List<user.NamedValue> setting = ClientNamedValueTable.GetSettings(ClientSettingId,
                        name, tag);

                    if (setting != null && setting.Count > 0)
                    {
                        retv = setting[0].Value;
                    }
                    

                    // An empty list ends the loop with null at once; only a null list or an
                    // exception leads to another attempt.
                    if (setting != null)
                        return retv;
                }
                catch (Exception e)
                {
                    
                }


            }
            return retv;
            
        }

        /// <summary>
        /// Returns the table's list for the tag as soon as it is non-null, even when it is empty;
        /// after three null or throwing attempts it returns null.
        /// </summary>
        public static List<user.NamedValue> GetSettings(string tag)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    List<user.NamedValue> setting = ClientNamedValueTable.GetSettingsByTag(ClientSettingId,
                        tag);

                    if (setting != null)
                        return setting;
                }
                catch (Exception e)
                {
                    
                }


            }
            return null;   
            
        }
        /// <summary>
        /// Unlike the other reads it passes no owner id. The first call that does not throw ends
        /// the loop even if it returns null; only exceptions cause a retry, and three of them give
        /// null.
        /// </summary>
        public static List<String> GetSettingValues(string name, string value, string tag)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    return ClientNamedValueTable.GetValueEntries(name, value, tag);
                }
                catch (Exception e)
                {
                    ;
                }
            }
            return null;

        }

        

        /// <summary>
        /// Refuses the literal "*" for either name or tag, and a null or empty name or tag,
        /// returning false without touching the table.
        /// </summary>
        public static bool DeleteSetting(string name,string tag)
        {
            if (string.IsNullOrEmpty(name) == false)
            {
                if (string.Compare(name, "*") == 0)
                {
                    return false;
                }
            }
            if (string.IsNullOrEmpty(tag) == false)
            {
                if(string.Compare(tag, "*") == 0)
                {
                    return false;
                }
            }

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(tag))
            {
                return false;
            }
            try
            {
                // A single attempt with no retry; true means only that the table call did not
                // throw, not that a matching row existed.
                ClientNamedValueTable.DeleteSetting(ClientSettingId, name, tag);    
            }
            catch (Exception e)
            {
                return false;
            }
                   
            return true;
            
        }

        /// <summary>
        /// Missing or empty text gives DefValue; otherwise only a case-insensitive "true" gives
        /// true, so "TRUE" gives true but "1" or "yes" give false rather than DefValue.
        /// </summary>
        public static Boolean GetBooleanValue(string Name, Boolean DefValue, string Tag)
        {
            string setting = CSSettings.GetSingleSetting(Name, Tag);

            if (string.IsNullOrEmpty(setting))
            {
                return DefValue;
            }
            
            if (string.Compare(setting, "true", true) == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
                   
            
        }

        /// <summary>
        /// Missing or empty text gives DefValue, and so does any text Int32.Parse rejects, such as
        /// "abc", or "3000000000", which overflows.
        /// </summary>
        public static Int32 GetIntValue(string Name, Int32 DefValue, string Tag)
        {
            string setting = CSSettings.GetSingleSetting(Name, Tag);

            if (string.IsNullOrEmpty(setting))
            {
                return DefValue;
            }

            try
            {
                return Int32.Parse(setting);
            }
            catch (Exception e)
            {
            }
            
            return DefValue;
        }

        /// <summary>
        /// Same fallback as GetIntValue but with UInt32.Parse, so a stored "-1" also yields
        /// DefValue.
        /// </summary>
        public static UInt32 GetUInt32Value(string Name, UInt32 DefValue, string Tag)
        {
            string setting = CSSettings.GetSingleSetting(Name, Tag);

            if (string.IsNullOrEmpty(setting))
            {
                return DefValue;
            }

            try
            {
                return UInt32.Parse(setting);
            }
            catch (Exception e)
            {
            }

            return DefValue;
        }

        /// <summary>
        /// Stores the decimal text of Value, which GetUInt32Value parses back; the result is
        /// whatever AddOrUpdateSetting reports after its three attempts.
        /// </summary>
        public static bool SetUInt32Value(string Name, UInt32 Value, string Tag)
        {
            try
            {
                return CSSettings.AddOrUpdateSetting(Name, Value.ToString(), Tag);
            }
            catch (Exception e)
            {
            }

            return false;
        }
        
        /// <summary>
        /// Same three-attempt write as AddOrUpdateSetting, but under the session user id; an empty
        /// id returns false without any attempt.
        /// </summary>
        public static bool AddOrUpdateUserSetting(string name, string value, string tag)
        {
            if (string.IsNullOrEmpty(ClientOSEnv.SessionUserId))
                return false;
            
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (ClientNamedValueTable.AddOrUpdateSetting(ClientOSEnv.SessionUserId, name, value, tag) != 0)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {

                }


            }
            return false;
        }

        /// <summary>
        /// Mirrors GetSingleSetting under the session user id: the first entry's Value, null on an
        /// empty list, and a retry on a null list or an exception.
        /// </summary>
        public static string GetSingleUserSetting(string name, string tag)
        {
            if (string.IsNullOrEmpty(ClientOSEnv.SessionUserId))
                return null;
                     
            string retv = null;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    List<user.NamedValue> setting = ClientNamedValueTable.GetSettings(ClientOSEnv.SessionUserId,
                        name, tag);

                    if (setting != null && setting.Count > 0)
                    {
                        retv = setting[0].Value;
                    }

                    if (setting != null)
                        return retv;
                }
                catch (Exception e)
                {

                }
            }
            return retv;

        }

        /// <summary>
        /// Mirrors GetSettings(tag) under the session user id, returning null when the id is empty
        /// or when three attempts give null or throw.
        /// </summary>
        public static List<user.NamedValue> GetUserSettings(string tag)
        {
            if (string.IsNullOrEmpty(ClientOSEnv.SessionUserId))
                return null;

            for (int i = 0; i < 3; i++)
            {
                try
                {
                    List<user.NamedValue> setting = ClientNamedValueTable.GetSettingsByTag(ClientOSEnv.SessionUserId,
                        tag);

                    if (setting != null)
                        return setting;
                }
                catch (Exception e)
                {

                }
            }
            return null;

        }

        /// <summary>
        /// Unlike DeleteSetting, it neither rejects "*" nor requires a name and tag; it makes one
        /// attempt and returns false if the id is empty or the table throws.
        /// </summary>
        public static bool DeleteUserSetting(string name, string tag)
        {
            try
            {
                if (string.IsNullOrEmpty(ClientOSEnv.SessionUserId))
                    return false;

                ClientNamedValueTable.DeleteSetting(ClientOSEnv.SessionUserId, name, tag);
                return true;
            }
            catch (Exception e)
            {
            }

            return false;

        }

        /// <summary>
        /// Boolean.ToString stores "True" or "False", which GetUserBooleanValue reads back
        /// correctly through its case-insensitive compare.
        /// </summary>
        public static Boolean SetUserBooleanValue(string Name, Boolean Value ,string Tag)
        {
            return AddOrUpdateUserSetting(Name, Value.ToString(), Tag);
        }
        
        /// <summary>
        /// Same parsing as GetBooleanValue over the user's setting; an empty session id makes the
        /// read return null and so gives DefValue.
        /// </summary>
        public static Boolean GetUserBooleanValue(string Name, Boolean DefValue, string Tag)
        {
            string setting = CSSettings.GetSingleUserSetting(Name, Tag);

            if (string.IsNullOrEmpty(setting))
            {
                return DefValue;
            }

            if (string.Compare(setting, "true", true) == 0)
            {
                return true;
            }
            else
            {
                return false;
            }


        }

        /// <summary>
        /// Same as GetIntValue over the user's setting, returning DefValue when the session id is
        /// empty or parsing fails.
        /// </summary>
        public static Int32 GetUserIntValue(string Name, Int32 DefValue, string Tag)
        {
            string setting = CSSettings.GetSingleUserSetting(Name, Tag);

            if (string.IsNullOrEmpty(setting))
            {
                return DefValue;
            }

            try
            {
                return Int32.Parse(setting);
            }
            catch (Exception e)
            {
            }

            return DefValue;
        }

        /// <summary>
        /// The local write comes first; if it fails, no cloud task is created and false is
        /// returned.
        /// </summary>
        public static bool AddOrUpdateCloudUserSetting(string name, string value, string tag, bool ForceSync)
        {
            if (AddOrUpdateUserSetting(name, value, tag) == false)
            {
                return false;
            }

            var Task = new AsyncSetCloudUserSetting(name, value, tag);
            // ForceSync runs the task's DoWork on the calling thread; otherwise the task is handed
            // to ClientOSEnv.AddSTAWorkItem to run later.
            if (ForceSync)
            {
                Task.DoWork();
            }
            else {
                ClientOSEnv.AddSTAWorkItem(Task);
            }

            // True reflects only the local write; the cloud task's outcome is not checked here.
            return true;
        }

        /// <summary>
        /// Deletes the local user setting first and returns false with no cloud task if that fails;
        /// ForceSync defaults to false, so the cloud delete is queued unless the caller asks
        /// otherwise.
        /// </summary>
        public static bool DeleteCloudUserSetting(string name, string tag, bool ForceSync = false)
        {
            if (DeleteUserSetting(name, tag) == false)
            {
                return false;
            }

            var Task = new AsyncDeleteCloudUserSetting(name,  tag);
            if (ForceSync)
            {
                Task.DoWork();
            }
            else
            {
                ClientOSEnv.AddSTAWorkItem(new AsyncDeleteCloudUserSetting(name, tag));
            }
            return true;
        }

        /// <summary>
        /// No guards, retry or catch: any owner id, name or tag goes straight to the table, and
        /// exceptions reach the caller.
        /// </summary>
        public static void DeleteSingleSetting(string sid, string name, string tag)
        {
            ClientNamedValueTable.DeleteSetting(sid, name, tag);
        }

        /// <summary>
        /// Same read as GetSingleSetting with a caller-supplied owner; any call with three strings
        /// binds to this overload, so its first argument is taken as the owner, not the name.
        /// </summary>
        public static string GetSingleSetting(string sid, string name, string tag)
        {
            string retv = null;

            for (int i = 0; i < 3; i++)
            {
                try
                {
                    var setting = ClientNamedValueTable.GetSettings(sid, name, tag);

                    if (setting != null && setting.Count > 0)
                    {
                        retv = setting[0].Value;
                    }

                    if (setting != null)
                        return retv;
                }
                catch (Exception e)
                {

                }
            }

            return retv;
        }

        /// <summary>
        /// Three-attempt write with a caller-supplied owner, true on the first nonzero table
        /// return; a call with four strings binds here rather than to the ClientSettingId overload.
        /// </summary>
        public static bool AddOrUpdateSetting(string sid, string name, string value, string tag)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (ClientNamedValueTable.AddOrUpdateSetting(sid, name, value, tag) != 0)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {

                }
            }

            return false;
        }

        /// <summary>
        /// Tag read with a caller-supplied owner, retrying on null or an exception and returning
        /// null after three tries.
        /// </summary>
        public static List<user.NamedValue> GetSettings(string sid, string tag)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    var setting = ClientNamedValueTable.GetSettingsByTag(sid, tag);
                    if (setting != null)
                        return setting;
                }
                catch (Exception e)
                {

                }
            }

            return null;

        }
	}
}
