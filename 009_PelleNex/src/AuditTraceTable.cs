using System;
using System.Data;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.Common;

namespace PelleNex
{
    /// <summary>
    /// class for the AUDITTRACE table
    /// </summary>
    public class AuditTraceTable
    {
        private CSDatabaseInterface mDB;
        
        /// <summary>
        /// Constructor
        /// </summary>
        public AuditTraceTable()
        {
            this.mDB=ClientOSEnv.GetAuditTraceDB();
         }

        /// <summary>
        /// return a list of last max records
        /// </summary>
        /// <param name="max"></param>
        /// <returns></returns>
        public  List<AuditTrace> GetRecords(int max)
        {
            try
            {
                DataTable udt;
                // SQL Server has no LIMIT clause, so it needs TOP; every other database type is
                // sent the LIMIT form. Both take the newest max rows by their DT time, newest first.
                if (mDB.Type==CSDBType.sqlserver)
                {
                    udt=mDB.GetData("SELECT TOP "+max.ToString()+" * FROM AuditTrace ORDER BY DT DESC");
                }
                else
                {
                   udt=  mDB.GetData("SELECT * FROM AuditTrace ORDER BY DT DESC LIMIT "+max.ToString());
                    
                }
               return GetAuditTraceFromDataTable(udt);
            }
            catch (Exception e)
            {
                // Any failure, including a bad query or a missing table, is only traced, and the
                // caller gets null rather than an empty list.
                Trace.WriteLine("[cshell][AuditTraceTable][LA]ex:"+e.Message);
                
            }
            return null;
        }

    

        /// <summary>
        /// parse DataTable to AuditTrace
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static List<AuditTrace> GetAuditTraceFromDataTable(DataTable dt)
        {
            // Null tells the caller that no table was read; a table with no rows gives an empty
            // list instead.
            if ( dt==null) 
            {
                Trace.WriteLine("[cshell][AuditTraceTable]null table");
                return null;
            }
            if (dt.Rows==null)
            {
                Trace.WriteLine("[cshell][AuditTraceTable]null rows");
               return null;
            }
            List<AuditTrace>  Values= new List<AuditTrace>();
            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    // A row whose Trace or DT column is not a string (DBNull included) throws on
                    // the cast and is skipped, so the list can hold fewer entries than the table
                    // has rows.
                    AuditTrace t = new AuditTrace(DBUtils.SafeConvertToInt( dr["Type"]),
                         (string)dr["Trace"],
                         (string)dr["DT"]);

                    Values.Add(t);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[cshell][audit][get]ex:" + ex.ToString());

                }
            }
            return Values;
        }
    }

}
