/*
 * Persists the schedule settings of one backup set as a user setting named
 * "backup_schedule_settings", keyed by the set's id, using the base class's GetString and generic
 * FromString for the text form. LoadScheduleSettings reads the stored text and binds the set. Save
 * writes the settings back and Delete removes them; both dereference the bound set, so a set must
 * be assigned before either is called.
 */
using System;
using PelleNex;
using user;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System.Runtime.Serialization.Json;
namespace DraviFen
{
    [DataContract(Namespace ="")]  
    public class BackupScheduleSettings : BackupScheduleSettingsBase
    {
        /// <summary>
        /// Has no DataMember attribute. The default constructor leaves it null, and
        /// LoadScheduleSettings reassigns it after parsing.
        /// </summary>
        private BackupSet mBackupSet;

       
        public BackupScheduleSettings()
            : base()
        {
        }

        public BackupScheduleSettings(BackupSet bs)
        {
            mBackupSet = bs;
           
        }

        public BackupSet TargetBackupSet
        {
            get
            {
                return mBackupSet;
            }
            set
            {
                mBackupSet = value;
            }
        }

        public static BackupScheduleSettings FromString(string s)
        {
            return FromString<BackupScheduleSettings>(s);
            
        }

        /// <summary>
        /// Returns a new settings object bound to bs when nothing is stored or the stored text
        /// parses to null, so callers get a bound instance unless parsing throws.
        /// </summary>
        public static BackupScheduleSettings LoadScheduleSettings(BackupSet bs)
        {
            string s = CSSettings.GetSingleUserSetting(bs.SetId.ToString(), "backup_schedule_settings");
            if (String.IsNullOrEmpty(s))
            {
                return new BackupScheduleSettings(bs);
            }
            else
            {
                BackupScheduleSettings schedule = FromString(s);
                if(schedule==null)
                    return new BackupScheduleSettings(bs);
                // The parsed object does not come back bound to a set, so bs is attached here
                // before it is returned.
                schedule.mBackupSet = bs;
                return schedule;
            }
        }

        public  void Delete()
        {
            CSSettings.DeleteCloudUserSetting(mBackupSet.SetId.ToString(), "backup_schedule_settings", false);
        }

        /// <summary>
        /// Calls SetRunningTime(false) on the set's task processor, if there is one, before
        /// serializing. The result is whatever the cloud-setting update returns.
        /// </summary>
        public bool Save(bool ForceSync)
        {
            if (mBackupSet.TaskProcessor != null)
            {
                mBackupSet.TaskProcessor.SetRunningTime(false);
            }
            string s = GetString();
            return    CSSettings.AddOrUpdateCloudUserSetting(mBackupSet.SetId.ToString(), s, "backup_schedule_settings",ForceSync);
        }
    } 
}
