/*
 * Maps an old S3 access key to a replacement key and secret, so that a storage descriptor can be
 * rewritten before it is used. The pairs are stored encrypted in the cluster settings scope
 * s3_key_items, with the old key as the setting name. The static constructor reads the enable flag
 * and loads every pair into a shared dictionary guarded by m_Lock. TranslateS3Key reads only that
 * in-memory dictionary, so a pair added or deleted in the settings takes effect only after
 * LoadS3KeyItems runs again.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;


namespace user
{
    public class GladS3KeyMgr
    {
        //old key --->>new key

        static private object m_Lock = new object();
        /// <summary>
        /// Maps each old access key to its item. It stays null until LoadS3KeyItems gets a non-null
        /// settings list, and each load replaces it with a fresh dictionary.
        /// </summary>
        static private Dictionary<String, GladS3KeyItem> m_KeyDict = null;
        /// <summary>
        /// Read once, in the static constructor. SetKeyTranslationEnabled writes the setting but
        /// does not change this field.
        /// </summary>
        static private bool m_UserKeyTranslator = false;


        public static bool AddS3KeyItem(String Name, String OldKey, String NewKey, String NewSec)
        { 
            // Three newline-separated fields, in the order LoadS3KeyItems splits them back out:
            // Name, NewKey, NewSec.
            string Value = Name + "\n" + NewKey + "\n" + NewSec;

            Value = AccessTicket.Encrypt(Value, 1);

            // The old key is the setting name, so adding the same old key again replaces its
            // earlier value.
            return ClusterSettings.AddOrUpdateSetting(OldKey, Value, ClusterSettings.s3_key_items);
        }

        public static bool IsTallanorEnv()
        { 
            return m_UserKeyTranslator;
        }

        static GladS3KeyMgr()
        { 
            m_UserKeyTranslator = IsKeyTranslationEnabled();

            LoadS3KeyItems();

        }

        public static bool IsKeyTranslationEnabled()
        {
            //The UserKeyTranslator from web.config should have higher priority
            String EnableValue = System.Configuration.ConfigurationManager.AppSettings["UserKeyTranslator"];
            if (!String.IsNullOrEmpty(EnableValue))
            {
                // Only a case-insensitive "true" decides here. Any other non-empty value, such as
                // "false", falls through to the cluster setting, so web.config can turn
                // translation on but not off.
                if (String.Compare(EnableValue, "true", true) == 0) return true;
            }

            return ClusterSettings.GetBooleanValue("EnableTranslation", false, "cluster_settings");
        }

        public static void SetKeyTranslationEnabled(bool Enabled)
        {
            ClusterSettings.AddOrUpdateSetting("EnableTranslation", Enabled.ToString(), "cluster_settings");

            GladCloudDomain.OnTeamConfigureChanged(Common.ClusterSettingId);

        }

        public static List<GladS3KeyItem> LoadS3KeyItems()
        {
            List<NamedValue> nl = ClusterSettings.GetSettings(ClusterSettings.s3_key_items);
            // Returns before touching m_KeyDict, which therefore stays null if this happens on the
            // first load.
            if (nl == null) return null;

            List<GladS3KeyItem> gsi_l = new List<GladS3KeyItem>();

            lock (m_Lock)
            {
                m_KeyDict = new Dictionary<string, GladS3KeyItem>();

                foreach (NamedValue sub in nl)
                {
                    try
                    {
                        GladS3KeyItem gki = new GladS3KeyItem();

                        gki.OldKey = sub.Name;

                        String Value = sub.Value;

                        // An entry that fails to decrypt, or that yields fewer than three parts,
                        // throws inside this try and is skipped without a trace.
                        String[] Parts = AccessTicket.Decrypt(Value, 1).Split(new char[] { '\n' });

                        gki.Name = Parts[0];
                        gki.NewKey = Parts[1];
                        gki.NewSec = Parts[2];


                        gsi_l.Add(gki);
                        try
                        {
                            // Because the indexer assigns, a repeated old key keeps the item read
                            // last.
                            m_KeyDict[gki.OldKey] = gki;
                            Trace.WriteLine("[s3keymanager]Load key:" + gki.Name + ", " + gki.OldKey + "," + gki.NewKey);
                        }
                        catch (Exception)
                        { }
                    }
                    catch (Exception)
                    { }
                }
            }

            return gsi_l;

        }

        public static bool DeleteKeyItem(String OldKey)
        {
            return ClusterSettings.DeleteSetting(OldKey, ClusterSettings.s3_key_items);
        }

        public static void TranslateS3Key(VelteZoDescriptor gsd)
        {
            String OldKey = gsd.AccessKeyId;

            if (!m_UserKeyTranslator)
            {
                Trace.WriteLine("[s3keymanager]TranslateS3Key, not enabled:" + OldKey + "," + gsd.AccessKeyId);

                return;
            }

            lock (m_Lock)
            {
                if (m_KeyDict == null)
                {
                    Trace.WriteLine("[s3keymanager]TranslateS3Key, not key defined:" + OldKey + "," + gsd.AccessKeyId);

                    return;
                }

                // The lookup matches the access key exactly as given. On a hit the descriptor is
                // changed in place, with both the key and the secret replaced.
                if (m_KeyDict.ContainsKey(gsd.AccessKeyId))
                {
                    GladS3KeyItem ki = m_KeyDict[gsd.AccessKeyId];
                    gsd.AccessKeyId = ki.NewKey;
                    gsd.SecretKey = ki.NewSec;

                    Trace.WriteLine("[s3keymanager]TranslateS3Key:" + OldKey + "," + gsd.AccessKeyId);

                }
                else
                {
                    Trace.WriteLine("[s3keymanager]TranslateS3Key, not matched key defined:" + OldKey + "," + gsd.AccessKeyId);
                }
            }
        }
    }
}
