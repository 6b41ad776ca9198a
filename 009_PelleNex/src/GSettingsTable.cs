/*
 * Stores named settings as rows of name, type code and text value in a GSettings table, and reads
 * them back as GSettingRecord objects. The constructor chooses the user or the general settings
 * database, and creates the table and its index only for DotNetOnlyClient. The writers run
 * parameterized insert, update or delete commands and report any exception as false.
 * AddOrUpdateRecord looks the name up first to choose between update and insert. The readers pass
 * query results through GetSettingsFromDataTable, which builds one record per readable row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.Common;
using System.Data;


namespace PelleNex
{
	public class GSettingRecord
	{
		public string  Name { get; set; }
		public string  Value { get; set; }
		public int    Type { get; set; }
		/// <summary>
		/// Maps the stored code to its kind: 1 is DWORD, 2 string, 3 date, 4 boolean, 5 info and 6
		/// filetime. Code 0 or any other code gives UNKNOWN.
		/// </summary>
		public GSettingType ValueType
		{
			get
			{
				switch(Type)
				{
					case 1:
						return GSettingType.WOS_SETTING_DWORD;
					case 2:
						return GSettingType.WOS_SETTING_STRING;
					case 3:
						return GSettingType.WOS_SETTING_DATE;
	                case 4:
	                    return GSettingType.WOS_SETTING_BOOLEAN;
	                case 5:
	                    return GSettingType.WOS_SETTING_INFO;
	                case 6:
	                    return GSettingType.WOS_SETTING_FILETIME;
                }
				return GSettingType.WOS_SETTING_UNKNOWN;
			}
		}
	}

	public class GSettingsTable 
	{
	    CSDatabaseInterface mDB;
		public GSettingsTable(bool UserSettings)
		{
			if (UserSettings)
			{
                mDB = ClientOSEnv.GetUserSettingsDB();
            }
			else
			{
                mDB = ClientOSEnv.GetSettingsDB();
            }
            if (ClientOSEnv.DotNetOnlyClient)
            {
                InitializeSchema();
            }
        }

		public void Unitialize()
		{
		    mDB = null;
		}

		void InitializeSchema()
		{

	        try
	        {
                GTrace.TraceI("[GSettsing][InitializeSQLiteSchema]");
                // The column named DateType holds the type code, not a date. Because of IF NOT
                // EXISTS, this is harmless on every construction.
                mDB.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS GSettings(Name TEXT,  DateType INTEGER, Value TEXT)");
                mDB.ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS Inde2 ON GSettings(Name)");
            }
	        catch (Exception e)
			{
                GTrace.TraceE("[GSettsing][InitializeSQLiteSchema][ex]" + e.Message);
            }


		}
	public bool AddNewRecord(string Name,long Type, string Value)
		{
			try
			{
			using (DbCommand comm = mDB.CreateDBCmd("INSERT INTO GSettings(Name,DateType,Value) VALUES(@Name,@Type,@Value)"))
			{
			comm.CommandType = CommandType.Text;
			mDB.AddParameter(comm, "Name", Name);
			mDB.AddParameter(comm, "Type", Type);
			mDB.AddParameter(comm, "Value", Value);
			mDB.ExecuteNonQuery(comm);
			}
			}
			catch (Exception ex)
			{
			System.Diagnostics.Trace.WriteLine("[cshell][stbl][add]ex:"+Name+","+ex.ToString());
			return false;
			}
			return true;
		}
	/// <summary>
	/// Changes every row with this name. It still returns true when no row matched, because only an
	/// exception gives false.
	/// </summary>
	public bool UpdateRecord(string Name,long Type, string Value)
		{
			try
			{
			using (DbCommand comm = mDB.CreateDBCmd("UPDATE GSettings Set DateType=@Type, Value=@Value WHERE Name=@Name"))
			{
			comm.CommandType = CommandType.Text;
			mDB.AddParameter(comm, "Name", Name);
			mDB.AddParameter(comm, "Type", Type);
			mDB.AddParameter(comm, "Value", Value);
			mDB.ExecuteNonQuery(comm);
			}
			}
			catch (Exception ex)
			{
			System.Diagnostics.Trace.WriteLine("[cshell][stbl][update]ex:"+Name+","+ex.ToString());
			return false;
			}
			return true;
		}
	/// <summary>
	/// Removes all rows with this name, and returns true even if there were none.
	/// </summary>
	public bool DeleteRecord(string Name)
		{
			try
			{
			using (DbCommand comm = mDB.CreateDBCmd("DELETE FROM GSettings WHERE Name=@Name"))
			{
			comm.CommandType = CommandType.Text;
			mDB.AddParameter(comm, "Name", Name);
			mDB.ExecuteNonQuery(comm);
			}
			}
			catch (Exception ex)
			{
			System.Diagnostics.Trace.WriteLine("[cshell][stbl][delete]ex:"+Name+","+ex.ToString());
			return false;
			}
			return true;
		}

		public bool AddOrUpdateRecord(string Name, GSettingType type, string Value)
		{
			// A failed lookup also returns null, so an error while reading leads to an insert
			// rather than an update.
			if (null != GetSettingRecord(Name))
			{
				return UpdateRecord(Name, (int)type,Value);
			}
			return AddNewRecord(Name,(int)type,Value);
		}

		public GSettingRecord GetSettingRecord(string Name)
		{
			try
			{
				string sql = "SELECT *  FROM GSettings " +
					" where (Name=@Name)";

				using (DbCommand comm = mDB.CreateDBCmd(sql))
				{
					mDB.AddParameter(comm, "Name", Name);
					List<GSettingRecord> list = GetSettingsFromDataTable(mDB.GetData(comm));
					if (list==null||list.Count==0)
					{
						return null;
					}
					// When several rows share a name, only the first row the query returns is
					// used.
					return list[0];
				}
			}
			catch (Exception ex)
			{
                GTrace.TraceE("[GSettings][LA]ex:"+ex.Message);
            }
			return null;
		}

		public List<GSettingRecord> LoadAllRecords()
		{
			try
			{
				return GetSettingsFromDataTable(mDB.GetData("SELECT * FROM GSettings"));
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine ("[cshell][GSettings][LA]ex:"+ex.Message);
			}
			return null;
		}

		public static List<GSettingRecord> GetSettingsFromDataTable(DataTable dt)
		{
			if (null==dt)
			{
				Trace.WriteLine("[cshell][GSettings]null table");
				return null;
			}
			if (dt.Rows ==null)
			{
				Trace.WriteLine("[cshell][GSettings]null rows");
				return null;

			}
			List<GSettingRecord> recs = new List <GSettingRecord>();
			foreach (DataRow row in dt.Rows) 
			{
				try
				{
                    GSettingRecord rec = new GSettingRecord();
					// A DBNull Name or Value fails the string cast, so that row is logged and left
					// out of the list.
					rec.Name = (String)row["Name"];
					rec.Value = (String)row["Value"];
					rec.Type = (int)SafeConvertToLong(row["DateType"]);
					recs.Add(rec);
				}
				catch (Exception ex)
				{
					Trace.WriteLine ("[cshell][stbl][get]ex:"+ex.ToString());
				}
			}
			return recs;
		}

		/// <summary>
		/// Converts a cell to long. DBNull gives 0, a boxed long is unboxed, and any other boxed
		/// type falls through to parsing its text.
		/// </summary>
		public static long SafeConvertToLong(object o)
		{	
			if (DBNull.Value.Equals(o))
			{
				return 0;
			}
	        try
	        {
	            return (long) o;
	        }
			catch (Exception)
			{
			
			}

			// For a boxed Int32 7 the unboxing fails, and "7" then parses to 7. Text that is not a
			// number throws FormatException. A null o also throws here. The caller's per-row catch
			// handles both cases.
			return Int64.Parse(o.ToString());
		}

	}
}
