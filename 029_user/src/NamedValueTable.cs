using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using userlib;


namespace user
{
    public class NamedValueTable : DBTable
    {
        private  static bool CanUseCache(Guid UserGuid, string Tag)
        {
            if (string.Compare(Tag, "acct_info") == 0  && UserGuid.Equals(Common.ClusterSettingId) == false)
                return true;
            if (string.Compare(Tag, "ldap") == 0 
                || string.Compare(Tag, "TenantControl") == 0 || string.Compare(Tag, "proxiedgroup") == 0)  // ldap user group settings are cached.
            {
                return true;
            }
            return false;
        }
        // UserGuid: main user GUID
        public static List<NamedValue> GetSettings(Guid UserGuid, string Name, string Tag)
        {
            List<NamedValue> Values = new List<NamedValue>();
            if (string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(Tag))
            {
                GladTrace.WriteLine("[NamedValueTable]GetSettings:" + Name + "," + Tag);
                return null;
            }
            if (string.Compare(Tag, "service_storage", true) == 0)
            {
                if (string.Compare(Name, "43811DCD-8C5A-4EF9-B903-2EEA9CE88487", true) == 0)
                {
                    // it typically does not exist.
                    GladTrace.WriteLine("NamedValueTable:GetSettings:fast return:" + Name + "," + Tag);
                    return Values;
                }
            }
            if (UserGuid.Equals(Common.ClusterSettingId) && string.Compare(Tag, "cluster_settings", true) == 0 && string.Compare(Name, "LogginDBConnString", true) != 0)
            {
                return TagClusterSettingsCache.GetSettings(Name);
            }
            else
            {
                if (CanUseCache(UserGuid, Tag))
                {
                    GladTrace.WriteLine("[NamedValueTable]CacheGetSettings:" + Name + "," + Tag);
                    return NameValueCache.GetSettings(UserGuid, Name, Tag);
                }
                else
                {
                    GladTrace.WriteLine("[NamedValueTable]GetSettings:" + Name + "," + Tag);
                    return RawGetSettings(UserGuid, Name, Tag);
                }
            }
        }

        public static List<NamedValue> RawGetSettings(Guid UserGuid, string Name, string Tag)
        {
            List<NamedValue> Values = new List<NamedValue>();
            GladTrace.WriteLine("[NamedValueTable]RawGetSettings:" + UserGuid + "," + Name + "," + Tag);
            try
            {
                DbCommand dbCommand = null;
                dbCommand = CreateDBCmd("SELECT * FROM xaf_NamedValue WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag");
                using (dbCommand)
                {
                    AddParameter(dbCommand, "UserGuid", UserGuid);
                    AddParameter(dbCommand, "Name", Name);
                    AddParameter(dbCommand, "Tag", Tag);

                    DataTable Table = GetData(dbCommand);
                    if (Table == null)
                    {
                        return Values;
                    }
                    using (Table)
                    {
                        foreach (DataRow Row in Table.Rows)
                        {
                            try
                            {
                                NamedValue Value = new NamedValue();
                                Value.Name = (string)Row["Name"];
                                Value.Value = (string)Row["Value"];
                                Value.NvGuid = GetGuid(Row["NvGuid"]);
                                Value.LastAccessTime = (DateTime)Row["LastAccessTime"];
                                Values.Add(Value);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

                Values = null;
            }
            return Values;
        }

        public static List<NamedValue> GetSettingsByTag(Guid UserGuid, string Tag)
        {
            if (CanUseCache(UserGuid, Tag))
            {
                GladTrace.WriteLine("[NamedValueTable]CacheGetSettingsByTag:" + Tag);
                return NameValueCache.GetSettingsByTag(UserGuid, Tag);
            }
            else
            {
                GladTrace.WriteLine("[NamedValueTable]GetSettingsByTag:" + Tag);
                return RawGetSettingsByTag(UserGuid, Tag);
            }
            
        }

        public static List<NamedValue> RawGetSettingsByTag(Guid UserGuid, string Tag)
        {
            GladTrace.WriteLine("[NamedValueTable]RawGetSettingsByTag:" + UserGuid + "," + Tag);
            List<NamedValue> Values = new List<NamedValue>();
            if (string.IsNullOrEmpty(Tag))
            {
                return null;
            }
            try
            {
                DbCommand dbCommand = null;
                dbCommand = CreateDBCmd("SELECT * FROM xaf_NamedValue WHERE UserGuid=@UserGuid AND Tag=@Tag");
                using (dbCommand)
                {
                    AddParameter(dbCommand, "UserGuid", UserGuid);
                    AddParameter(dbCommand, "Tag", Tag);

                    DataTable Table = GetData(dbCommand);
                    if (Table == null)
                    {
                        return Values;
                    }
                    using (Table)
                    {
                        foreach (DataRow Row in Table.Rows)
                        {
                            try
                            {
                                NamedValue Value = new NamedValue();
                                Value.Name = (string)Row["Name"];
                                Value.Value = (string)Row["Value"];
                                Value.NvGuid = GetGuid(Row["NvGuid"]);
                                Value.LastAccessTime = (DateTime)Row["LastAccessTime"];
                                Values.Add(Value);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GladTrace.WriteLine("[NamedValueTable]RawGetSettingsByTag, excep:" + Tag +"," + ex.Message);
                Values = null;
            }
            return Values;
        }

        public static List<NamedValue> RawGetSettingsByTagNameBegings(Guid UserGuid, string Tag, string Name)
        {
            GladTrace.WriteLine("[NamedValueTable]RawGetSettingsByTag:" + UserGuid + "," + Tag + "," + Name);
            List<NamedValue> Values = new List<NamedValue>();
            if (string.IsNullOrEmpty(Tag))
            {
                return null;
            }
            try
            {
                DbCommand dbCommand = null;
                dbCommand = CreateDBCmd("SELECT * FROM xaf_NamedValue WHERE UserGuid=@UserGuid AND Tag=@Tag AND Name LIKE @Name");
                using (dbCommand)
                {
                    AddParameter(dbCommand, "UserGuid", UserGuid);
                    AddParameter(dbCommand, "Tag", Tag);
                    AddParameter(dbCommand, "Name", Name + "%");

                    DataTable Table = GetData(dbCommand);
                    if (Table == null)
                    {
                        return Values;
                    }
                    using (Table)
                    {
                        foreach (DataRow Row in Table.Rows)
                        {
                            try
                            {
                                NamedValue Value = new NamedValue();
                                Value.Name = (string)Row["Name"];
                                Value.Value = (string)Row["Value"];
                                Value.NvGuid = GetGuid(Row["NvGuid"]);
                                Value.LastAccessTime = (DateTime)Row["LastAccessTime"];
                                Values.Add(Value);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GladTrace.WriteLine("[NamedValueTable]RawGetSettingsByTag, excep:" + Tag + "," + ex.Message);
                Values = null;
            }
            return Values;
        }

        public static List<string> GetValueEntries(string Name, string Value, string Tag)
        {
            List<string> Entries = new List<string>();
            GladTrace.WriteLine("[NamedValueTable]GetValueEntries:" + Name + "," + Value + "," + Tag);
            try
            {
                DbCommand dbCommand = CreateDBCmd("SELECT * from xaf_NamedValue where Name=@Name AND Tag=@Tag AND Value=@Value");
                using (dbCommand)
                {
                    AddParameter(dbCommand, "@Name", Name);
                    AddParameter(dbCommand, "@Tag", Tag);
                    AddParameter(dbCommand, "@Value", Value);
                    DataTable Table = GetData(dbCommand);
                    if (Table != null)
                    {
                        using (Table)
                        {
                            foreach (DataRow row in Table.Rows)
                            {
                                try
                                {
                                    object UserGuid = row["UserGuid"];
                                    Entries.Add(UserGuid.ToString());
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return Entries;
        }

        public static List<NamedValueWithTag> GetUserSettings(Guid UserGuid)
        {
            List<NamedValueWithTag> Entries = new List<NamedValueWithTag>();
            try
            {
                DbCommand dbCommand = CreateDBCmd("SELECT * from xaf_NamedValue where UserGuid=@UserGuid");
                using (dbCommand)
                {
                    AddParameter(dbCommand, "@UserGuid", UserGuid);
                    DataTable Table = GetData(dbCommand);
                    if (Table != null)
                    {
                        using (Table)
                        {
                            foreach (DataRow row in Table.Rows)
                            {
                                NamedValueWithTag nvwt = new NamedValueWithTag();
                                try
                                {
                                    nvwt.Name = row["Name"].ToString();
                                    nvwt.Value = row["Value"].ToString();
                                    nvwt.Tag = row["Tag"].ToString();
                                    Entries.Add(nvwt);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return Entries;
        }
        public static void DeleteSetting(Guid UserGuid, string Name, string Tag)
        {
            DbCommand dbCommand = null;
            GladTrace.WriteLine("NamedValueTable::DeleteSetting:" + Name + "," + Tag);
            dbCommand = CreateDBCmd("DELETE FROM xaf_NamedValue WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag");

            using (dbCommand)
            {
                AddParameter(dbCommand, "UserGuid", UserGuid);
                AddParameter(dbCommand, "Name", Name);
                AddParameter(dbCommand, "Tag", Tag);
                ExecuteNonQuery(dbCommand);
            }
            NameValueCache.OnTagSettingChanged(UserGuid, Tag);
        }
        public static List<NamedValue> RawGetSettingsWithNameStart(Guid UserGuid, string Name, string Tag)
        {
            List<NamedValue> Values = new List<NamedValue>();
            GladTrace.WriteLine("[NamedValueTable]RawGetSettingsWithNameStart:" + UserGuid + "," + Name + "," + Tag);
            try
            {
                DbCommand dbCommand = null;
                dbCommand = CreateDBCmd("SELECT * FROM xaf_NamedValue WHERE UserGuid=@UserGuid AND Name LIKE @Name AND Tag=@Tag");
                using (dbCommand)
                {
                    AddParameter(dbCommand, "UserGuid", UserGuid);
                    AddParameter(dbCommand, "Name", Name + "%");
                    AddParameter(dbCommand, "Tag", Tag);

                    DataTable Table = GetData(dbCommand);
                    if (Table == null)
                    {
                        return Values;
                    }
                    using (Table)
                    {
                        foreach (DataRow Row in Table.Rows)
                        {
                            try
                            {
                                NamedValue Value = new NamedValue();
                                Value.Name = (string)Row["Name"];
                                Value.Value = (string)Row["Value"];
                                Value.NvGuid = GetGuid(Row["NvGuid"]);
                                Value.LastAccessTime = (DateTime)Row["LastAccessTime"];
                                Values.Add(Value);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

                Values = null;
            }
            return Values;
        }
        public static long HasSettingWithNameStart(Guid UserGuid, string Name, string Tag)
        {
            DbCommand dbCommand = null;
            GladTrace.WriteLine("NamedValueTable::HasSettingWithNameStart:" + Name + "," + Tag);
            dbCommand = CreateDBCmd("SELECT count(*) as TotalCount FROM xaf_NamedValue WHERE UserGuid=@UserGuid AND Name LIKE @Name AND Tag=@Tag");

            using (dbCommand)
            {
                AddParameter(dbCommand, "UserGuid", UserGuid);
                AddParameter(dbCommand, "Name", Name + "%");
                AddParameter(dbCommand, "Tag", Tag);


                DataTable rv = DBTable.GetData(dbCommand);
                if (rv.Rows == null || rv.Rows.Count == 0)
                    return -1;
                using (rv)
                {
                    string sTotalCount = rv.Rows[0]["TotalCount"].ToString();
                    return long.Parse(sTotalCount);
                }
            }
        }
        public static void DeleteSettingWithNameStart(Guid UserGuid, string Name, string Tag)
        {
            DbCommand dbCommand = null;
            GladTrace.WriteLine("NamedValueTable::DeleteSettingWithNameStart:" + Name + "," + Tag);
            // '!' escapes the prefix's own wildcards, so only names that start with it are deleted
            dbCommand = CreateDBCmd("DELETE FROM xaf_NamedValue WHERE UserGuid=@UserGuid AND Name LIKE @Name ESCAPE '!' AND Tag=@Tag");

            using (dbCommand)
            {
                AddParameter(dbCommand, "UserGuid", UserGuid);
                AddParameter(dbCommand, "Name", Name.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_").Replace("[", "![") + "%");
                AddParameter(dbCommand, "Tag", Tag);
                ExecuteNonQuery(dbCommand);
            }
            NameValueCache.OnTagSettingChanged(UserGuid, Tag);

        }

        public static void DeleteAllUserSettings(Guid UserGuid)
        {
            DbCommand dbCommand = null;
            GladTrace.WriteLine("NamedValueTable::DeleteAllUserSettings:" + UserGuid);
            dbCommand = CreateDBCmd("DELETE FROM xaf_NamedValue WHERE UserGuid=@UserGuid");

            using (dbCommand)
            {
                AddParameter(dbCommand, "UserGuid", UserGuid);
                ExecuteNonQuery(dbCommand);
            }
        }

        public static void DeleteSettingByTag(Guid UserGuid, string Tag)
        {
            DbCommand dbCommand = null;
            GladTrace.WriteLine("NamedValueTable::DeleteSettingByTag:," + Tag);
            dbCommand = CreateDBCmd("DELETE FROM xaf_NamedValue WHERE UserGuid=@UserGuid AND Tag=@Tag");

            using (dbCommand)
            {
                AddParameter(dbCommand, "UserGuid", UserGuid);
                AddParameter(dbCommand, "Tag", Tag);
                ExecuteNonQuery(dbCommand);
            }
            NameValueCache.OnTagSettingChanged(UserGuid, Tag);
        }

        public static List<NamedValueWithOwner> GetAllValuesForTag(string Tag)
        {
            GladTrace.WriteLine("[NamedValueTable]GetAllValuesForTag:" + Tag);
            try
            {
                DbCommand dbCommand = DBTable.CreateDBCmd("SELECT * from xaf_NamedValue where Tag=@Tag");
                using (dbCommand)
                {
                    AddParameter(dbCommand, "@Tag", Tag);
                    DataTable Table = GetData(dbCommand);
                    if (Table == null)
                    {
                        return null;
                    }
                    using (Table)
                    {
                        List<NamedValueWithOwner> users = new List<NamedValueWithOwner>();

                        foreach (DataRow row in Table.Rows)
                        {
                            NamedValueWithOwner nvo = GetNamedValueWithOwnerFromDataRow(row);
                            users.Add(nvo);
                        }
                        return users;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static List<NamedValueWithOwner> GetAllValuesForTagName(string Name,string Tag)
        {
            GladTrace.WriteLine("[NamedValueTable]GetAllValuesForTag:" + Tag);
            try
            {
                DbCommand dbCommand = DBTable.CreateDBCmd("SELECT * from xaf_NamedValue where Name=@Name AND Tag=@Tag");
                using (dbCommand)
                {
                    AddParameter(dbCommand, "@Name", Name); AddParameter(dbCommand, "@Tag", Tag);
                    DataTable Table = GetData(dbCommand);
                    if (Table == null)
                    {
                        return null;
                    }
                    using (Table)
                    {
                        List<NamedValueWithOwner> users = new List<NamedValueWithOwner>();

                        foreach (DataRow row in Table.Rows)
                        {
                            NamedValueWithOwner nvo = GetNamedValueWithOwnerFromDataRow(row);
                            users.Add(nvo);
                        }
                        return users;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        public static int AddOrUpdateSetting(Guid UserGuid, string Name, string Value, string Tag)
        {
        #if DEBUG
            System.Diagnostics.Debug.WriteLine("AddOrUpdateSetting:" + UserGuid + "," + Name + "," + Tag);
        #endif
            try
            {
                using (GladDataBaseConnection dbc = DBTable.GetDbConnection())
                {
                    using (System.Data.Common.DbTransaction t = dbc.StartTranscation())
                    {

                        bool HasRecord = false;
                        DbCommand dbCommand = DBTable.CreateDBCmd("SELECT * FROM xaf_NamedValue WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag");
                        using (dbCommand)
                        {
                            AddParameter(dbCommand, "UserGuid", UserGuid);
                            AddParameter(dbCommand, "Name", Name);
                            AddParameter(dbCommand, "Tag", Tag);

                            using (DataTable Table = DBTable.GetData(dbc, t, dbCommand))
                            {
                                if (Table != null && Table.Rows != null && Table.Rows.Count != 0)
                                {
                                    HasRecord = true;
                                }
                            }
                        }
                        if (HasRecord)
                        {
                            dbCommand = DBTable.CreateDBCmd("Update xaf_NamedValue SET Value=@Value, LastAccessTime=@LastAccessTime WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag");
                            AddParameter(dbCommand, "Value", Value);
                            AddParameter(dbCommand, "LastAccessTime", DateTime.Now);
                            AddParameter(dbCommand, "UserGuid", UserGuid);
                            AddParameter(dbCommand, "Name", Name);
                            AddParameter(dbCommand, "Tag", Tag);
                        }
                        else
                        {
                            dbCommand = DBTable.CreateDBCmd("INSERT INTO xaf_NamedValue (UserGuid, Name, Value, Tag, CreateTime, LastAccessTime, NvGuid) Values (@UserGuid, @Name, @Value ,@Tag, @CreateTime,@LastAccessTime, @NvGuid)");
                            AddParameter(dbCommand, "UserGuid", UserGuid);
                            AddParameter(dbCommand, "Name", Name);
                            AddParameter(dbCommand, "Value", Value);
                            AddParameter(dbCommand, "Tag", Tag);
                            AddParameter(dbCommand, "CreateTime", DateTime.Now);
                            AddParameter(dbCommand, "LastAccessTime", DateTime.Now);
                            AddParameter(dbCommand, "NvGuid", Guid.NewGuid());
                        }
                        using (dbCommand)
                        {
                            DBTable.ExecuteNonQuery(dbc, t, dbCommand);
                        }
                        t.Commit();
                    }
                }
                NameValueCache.OnTagSettingChanged(UserGuid, Tag);
                return 1;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("AddOrUpdateSetting, excep:" + UserGuid + "," + Name + "," + Tag + "," + ex.Message);
                // eat all, just return 0.
            }
            return 0;
        }

        public static bool MigrateUserSettings(Guid OldUserGuid, Guid NewUserGuid, ref string Reason)
        {
            try
            {
                GladTrace.WriteLine("[NamedValueTable]:MigrateUserSettings:" + OldUserGuid + "," + NewUserGuid);
                using (DbCommand dbCommand = DBTable.CreateDBCmd("UPDATE xaf_NamedValue Set UserGuid=@NewUserGuid WHERE UserGuid=@OldUserGuid "))
                {
                    AddParameter(dbCommand, "@OldUserGuid", OldUserGuid);
                    AddParameter(dbCommand, "@NewUserGuid", NewUserGuid);
                    DBTable.ExecuteNonQuery(dbCommand);
                }
                return true;
            }
            catch (Exception ex)
            {
                Reason = ex.Message;
                GladTrace.WriteLine("[NamedValueTable]:MigrateUserSettings:" + OldUserGuid + "," + NewUserGuid + "," + ex.Message);
            }
            return false;
        }

        public static long GetDBRecordsCount()
        {
            try
            {
                using (
                    DbCommand dbCommand =
                        DBTable.CreateDBCmd("SELECT count(*) as TotalCount FROM xaf_NamedValue "))
                {
                    dbCommand.CommandType = System.Data.CommandType.Text;
                    DataTable dt = DBTable.GetData(dbCommand);
                    if (dt.Rows == null || dt.Rows.Count == 0)
                        return -1;
                    using (dt)
                    {
                        string sTotalCount = dt.Rows[0]["TotalCount"].ToString();
                        return long.Parse(sTotalCount);
                    }

                }
            }
            catch (Exception ex)
            {
                GladTrace.WriteLine("[PurgeDBRecordWorker]excep:" + ex.Message);
                return -1;
            }
        }

        public static NamedValueWithOwner GetNamedValueWithOwnerFromDataRow(DataRow dr)
        {
            NamedValueWithOwner nvo = new NamedValueWithOwner();
            nvo.Name = dr["Name"] as string;
            nvo.Value = dr["Value"] as string;
            nvo.NvGuid = GetGuid(dr["NvGuid"]);
            nvo.UserGuid = GetGuid(dr["UserGuid"]);

            try
            {
                nvo.LastAccessTime = (DateTime)dr["LastAccessTime"];
            }
            catch (Exception)
            {
            }
            return nvo;
        }

    }
}
