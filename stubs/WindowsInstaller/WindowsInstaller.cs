// Stand-in for the WindowsInstaller COM interop of msi.dll (ProgID "WindowsInstaller.Installer"),
// over Debian's libmsi (package libmsi0, libmsi.so.0). It holds only the members the MsiTransform
// tools call. libmsi has no Modify, so View.Modify(update) runs an UPDATE built from the view's query.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WindowsInstaller
{
    public enum MsiOpenDatabaseMode
    {
        msiOpenDatabaseModeTransact = 1,
    }

    public enum MsiViewModify
    {
        msiViewModifyUpdate = 2,
    }

    static class Libmsi
    {
        const string Lib = "libmsi.so.0";
        public const uint FlagsTransact = 4;

        [DllImport(Lib)] public static extern IntPtr libmsi_database_new(string path, uint flags, string persist, out IntPtr error);
        [DllImport(Lib)] public static extern bool libmsi_database_commit(IntPtr db, out IntPtr error);
        [DllImport(Lib)] public static extern IntPtr libmsi_query_new(IntPtr db, string query, out IntPtr error);
        [DllImport(Lib)] public static extern bool libmsi_query_execute(IntPtr query, IntPtr record, out IntPtr error);
        [DllImport(Lib)] public static extern IntPtr libmsi_query_fetch(IntPtr query, out IntPtr error);
        [DllImport(Lib)] public static extern bool libmsi_query_close(IntPtr query, out IntPtr error);
        [DllImport(Lib)] public static extern IntPtr libmsi_record_new(uint count);
        [DllImport(Lib)] public static extern IntPtr libmsi_record_get_string(IntPtr record, uint field);
        [DllImport(Lib)] public static extern bool libmsi_record_set_string(IntPtr record, uint field, string value);
        [DllImport(Lib)] public static extern bool libmsi_record_load_stream(IntPtr record, uint field, string filename);
        [DllImport("libglib-2.0.so.0")] public static extern void g_free(IntPtr memory);

        // Throws with the GError's message when a libmsi call failed.
        public static void Check(bool ok, IntPtr error, string what)
        {
            if (ok)
                return;
            string message = error == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(error, 8));
            throw new Exception(what + " failed: " + message);
        }
    }

    public class Installer
    {
        // Transact, the only mode callers use: changes reach the file at Commit.
        public Database OpenDatabase(string path, MsiOpenDatabaseMode mode)
        {
            IntPtr handle = Libmsi.libmsi_database_new(path, Libmsi.FlagsTransact, null, out IntPtr error);
            Libmsi.Check(handle != IntPtr.Zero, error, "OpenDatabase " + path);
            return new Database(handle);
        }

        public Record CreateRecord(int count)
        {
            return new Record(Libmsi.libmsi_record_new((uint)count));
        }
    }

    public class Database
    {
        internal readonly IntPtr Handle;

        internal Database(IntPtr handle)
        {
            Handle = handle;
        }

        public View OpenView(string sql)
        {
            IntPtr query = Libmsi.libmsi_query_new(Handle, sql, out IntPtr error);
            Libmsi.Check(query != IntPtr.Zero, error, "OpenView " + sql);
            return new View(this, query, sql);
        }

        public void Commit()
        {
            Libmsi.Check(Libmsi.libmsi_database_commit(Handle, out IntPtr error), error, "Commit");
        }
    }

    public class View
    {
        readonly Database database;
        readonly IntPtr query;
        readonly string sql;

        internal View(Database database, IntPtr query, string sql)
        {
            this.database = database;
            this.query = query;
            this.sql = sql;
        }

        public void Execute(Record parameters)
        {
            bool ok = Libmsi.libmsi_query_execute(query, parameters == null ? IntPtr.Zero : parameters.Handle, out IntPtr error);
            Libmsi.Check(ok, error, "Execute " + sql);
        }

        // Returns null after the last row.
        public Record Fetch()
        {
            IntPtr record = Libmsi.libmsi_query_fetch(query, out IntPtr error);
            return record == IntPtr.Zero ? null : new Record(record);
        }

        // Update writes the record's columns 2..n back to the rows whose first column holds the
        // record's first value: UPDATE `T` SET c2 = ?, ... WHERE c1 = ?, taken from "SELECT c1, c2, ... FROM T".
        public void Modify(MsiViewModify mode, Record record)
        {
            Match select = Regex.Match(sql, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\S+)", RegexOptions.IgnoreCase);
            string[] columns = select.Groups[1].Value.Split(',');
            string update = "UPDATE " + select.Groups[2].Value + " SET ";
            Record values = new Installer().CreateRecord(columns.Length);
            for (int i = 2; i <= columns.Length; i++)
            {
                update += (i > 2 ? ", " : "") + columns[i - 1].Trim() + " = ?";
                if (record.Streams.TryGetValue(i, out string file))
                    values.SetStream(i - 1, file);
                else
                    values.set_StringData(i - 1, record.get_StringData(i));
            }
            update += " WHERE " + columns[0].Trim() + " = ?";
            values.set_StringData(columns.Length, record.get_StringData(1));

            View view = database.OpenView(update);
            view.Execute(values);
            view.Close();
        }

        public void Close()
        {
            Libmsi.Check(Libmsi.libmsi_query_close(query, out IntPtr error), error, "Close " + sql);
        }
    }

    public class Record
    {
        internal readonly IntPtr Handle;
        // Files loaded by SetStream, by field, so that View.Modify can write them back.
        internal readonly Dictionary<int, string> Streams = new Dictionary<int, string>();

        internal Record(IntPtr handle)
        {
            Handle = handle;
        }

        public string get_StringData(int field)
        {
            IntPtr value = Libmsi.libmsi_record_get_string(Handle, (uint)field);
            string text = Marshal.PtrToStringAnsi(value);
            Libmsi.g_free(value);
            return text;
        }

        public void set_StringData(int field, string value)
        {
            Libmsi.libmsi_record_set_string(Handle, (uint)field, value);
        }

        // record.StringData[i], as the interop's indexed property reads in C#.
        public StringDataIndexer StringData => new StringDataIndexer(this);

        public void SetStream(int field, string filePath)
        {
            Libmsi.Check(Libmsi.libmsi_record_load_stream(Handle, (uint)field, filePath), IntPtr.Zero, "SetStream " + filePath);
            Streams[field] = filePath;
        }
    }

    public struct StringDataIndexer
    {
        readonly Record record;

        internal StringDataIndexer(Record record)
        {
            this.record = record;
        }

        public string this[int field]
        {
            get { return record.get_StringData(field); }
            set { record.set_StringData(field, value); }
        }
    }
}
