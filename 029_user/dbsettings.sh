#!/bin/sh
# Sets up this installation's database for the user library, for the hosts' start scripts:
# creates the database if missing, creates the xaf_* schema through the library's own schema code
# (GladDBSchemaMgr) and writes the connection string, encrypted, to the registry value the library
# reads (HKLM\SOFTWARE\Tallanor\Enterprise\DBConn; Mono keeps it under MONO_REGISTRY_PATH or
# /etc/mono/registry). Run it with the same MONO_REGISTRY_PATH as the hosts.
# Usage: dbsettings.sh <folder with user.dll> [database name]   (MariaDB on 127.0.0.1, account suite)
set -e
LIB="$1"
DB="${2:-suite}"
SERVER="Server=127.0.0.1;Port=3306;Uid=suite;Pwd=suite;"
[ -f "$LIB/user.dll" ] || { echo "usage: $0 <folder with user.dll> [database]" >&2; exit 2; }
cd "$LIB"
csharp -r:./user.dll -r:./MySql.Data.dll -e "
bool created = new user.GladMySqlDatabase(\"$SERVER\").ExecuteCmd(\"CREATE DATABASE IF NOT EXISTS $DB DEFAULT CHARACTER SET utf8mb4\");
string cs = \"${SERVER}Database=$DB;\";
var s = new user.GladDBSchemaMgr(cs);
foreach (var step in new System.Func<user.Result>[] { s.InitializeUserTable, s.InitializeNamedValueTable, s.InitializeQuotaTable,
    s.InitializeShareTable, s.InitializeSharePermsTable, s.InitializePeerShareTable, s.InitializePeerSharePermsTable,
    s.InitializeAuditTraceTable, s.InitializeBandwidthTable, s.InitializeDeviceTable, s.InitializeFileChangeLogTable,
    s.InitializeFileIndexTable, s.InitializeFileTagTable, s.InitializeLocalizeTable, s.InitializeFileMetaTable,
    s.InitializeSubtaskTable, s.InitializeLocksTable, s.InitializeScoreBoard, s.InitializePartnerRegisterTable,
    s.InitializeBackgroundTaskTable, s.InitializeResellerTable })
{ var r = step(); if (!r.Success) throw new System.Exception(step.Method.Name + \": \" + r.Reason); }
string err = user.TallanorCloud.AddRegValue(\"DBConn\", user.AccessTicket.Encrypt(cs, 1));
if (!string.IsNullOrEmpty(err)) throw new System.Exception(err);
System.Console.WriteLine(\"database $DB ready\");
"
