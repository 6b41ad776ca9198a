/*
 * Reads and releases distributed file locks held on the server and keeps a local table of locks.
 * GetAllLockedFiles parses every lock the server reports into FileLock records and marks as
 * editable only those owned by this machine. GetAllLockedFilesFromThisBox reads the local table
 * and keeps the editable entries. Start opens that table and must run before it is read; Stop
 * closes it.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.Concurrent;
using user;
using DraviFen;


namespace PelleNex
{
    /// <summary>
    /// This class manages cloud file locks
    /// We only look after files opened by current machine
    /// </summary>
    public class FileLockMgr
    {
        static FileLocksTable mLocksTable = null;

        //get all locked file from server, everyone
        public static List<FileLock> GetAllLockedFiles()
        {
            List<FileLock> ReturnList = new List<FileLock>();

            List<NamedValue> LockList = NamespaceAPIBase.GetDistributedLocks(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken);
           
            

            // A null list from the server yields an empty result.
            if(LockList!= null)
            {
                foreach (NamedValue nvp in LockList)
                {
                    // The lock name must split on ":" into exactly two parts, an interface id and
                    // a path. A path that contains ":" gives more parts, and the lock is skipped.
                    string[] q1 = nvp.Name.Split(':');

                    


                    if (q1.Length == 2)
                    {
                        string interfaceId = q1[0];
                        string path = q1[1];

                        // The value is newline-separated. Field 1 is compared with the machine
                        // name and stored as the process, field 2 is the user, field 3 is the lock
                        // time, and an optional field 5 equal to "ownedlock" marks ownership. A
                        // value with fewer than four fields is skipped.
                        string[] sa = nvp.Value.Split('\n');
                        if (sa.Length >= 4)
                        {
                            FileLock fl = new FileLock();
                            fl.FileUri = path;
                            fl.FileNameOnly = Path.GetFileName(path);
                            fl.FileExt = Path.GetExtension(path);

                            //mode

                            if (sa.Length > 5 && "ownedlock".Equals(sa[5]) && Environment.MachineName.Equals(sa[1]))
                            {
                                fl.LockMode = 1; //edit
                            }
                            else
                            {
                                fl.LockMode = 2; //read only
                            }


                            fl.LockProcess = sa[1];
                            fl.LockUserName = sa[2];

                            DateTime dt = DateTime.Now;

                            DateTime.TryParse(sa[3], out dt);

                            DateTime t2 = DateTime.Now;

                            TimeSpan ts = t2 - dt;

                            // A lock time in the future gives a span of 10 ticks, which rounds to
                            // 0 minutes.
                            if(t2.Ticks < dt.Ticks)
                            {
                                ts = new TimeSpan(10);
                            }
                            // Math.Round rounds halves to even: 90 seconds is 1.5 minutes and
                            // gives 2, and 150 seconds is 2.5 minutes and also gives 2.
                            fl.LockedMinutesAgo = Convert.ToInt32(Math.Round( ts.TotalMinutes , 0));

                            ReturnList.Add(fl);

                        }
                    }


                }




            }
            

            return ReturnList;
        }


        //Only show the locked files in this box
        public static List<FileLock> GetAllLockedFilesFromThisBox()
        {
            // Throws if Start has not run, since the table stays null until then. A null or empty
            // result is returned unchanged.
            List<FileLock> ReturnList = mLocksTable.GetAllRecords();
            if (ReturnList == null || ReturnList.Count == 0 )
            {
                return ReturnList;
            }

            List<FileLock> NewList = new List<FileLock>();
            foreach (FileLock fl in ReturnList)
            {
                if (fl.LockMode == 1) //edit
                {
                    NewList.Add(fl);
                }
            }

            return NewList;
            
        }




        public static string UnlockFile(string Path)
        {
            Result r = NamespaceAPIBase.UnlockDistributedLock(ClientOSEnv.AccessPoint ,ClientOSEnv.SessionToken, ClientOSEnv.InstanceId, Path);
            if(r != null)
            {
                if(r.Success != true)
                {
                    // The server's reason is returned only on failure. A null result, a success,
                    // or an empty reason all return "".
                    if(r.Reason != "")
                    {
                        return r.Reason;
                    }
                }
            }


            return "";

        }


        public static void Start()
        {
            //Load local sqlite table
            mLocksTable = new FileLocksTable();
        }

        public static void Stop()
        {
            if(mLocksTable!=null)
            {
                mLocksTable.Close();
                // Clearing the field makes a second Stop do nothing.
                mLocksTable = null;
            }
        }


        public static bool IsFileLocked(string FileName )
        {
            return false;   //this api is wrong
        }







    }
}
