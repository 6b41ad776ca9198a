/*
 * Holds a serializable snapshot of one backup set's status and progress. The BackupSet constructor
 * copies the set's times, counts, sizes and paused flag, takes the task status from the set's task
 * processor, and takes the list from GetRuningTasks. The parameterless constructor keeps the field
 * initializers, so a deserializer or caller can fill the values. Only the properties carry
 * DataMember, so their names, including the DeletdCount spelling, are the serialized member names.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using user;
using System.Collections.Generic;
using PelleNex;

namespace DraviFen
{
    
    [DataContract(Namespace="")]
    public class BackupSetStatus
    {
        //string status fields

        //1 Last backup time 
        string mLastBackupTime = "";

        //2 Next backup time here
        string mNextBackupTime = "";

        //3 last backup duration
        string mLastBackupDuration = "";

        //4 total file count

        string mFileCount = "";



        //Progress fields
        //1 task progress
        private long mTaskProgress;

        //2 total backup size
        string mBackupSize = "";

        //3 total deleted file count
        string mDeletdCount = "";

        //4 total and processed task counts
        private int mTotalTaskCount;

        /// <summary>
        /// The task and failure counts are numeric, while file count, backup size and deleted count
        /// above are held as strings copied unchanged from the backup set.
        /// </summary>
        private long mProcessedCount;

        //5 failed/skipped tasks
        private long mFailedTaskCount;

        private Boolean mPaused;

        /// <summary>
        /// A status built with the parameterless constructor reports pending until something
        /// assigns this.
        /// </summary>
        private GladBackupTaskStatus mBackupTaskStatus = GladBackupTaskStatus.pending;

        /// <summary>
        /// Starts as an empty list rather than null; the BackupSet constructor replaces it with the
        /// set's own list.
        /// </summary>
        private List<GladBackupSubRunningTask> mRunningTasks = new List<GladBackupSubRunningTask>();



        /// <summary>
        /// Each string property starts as an empty string, so an unset value is "" rather than null
        /// when read or serialized.
        /// </summary>
        [DataMember]
        public string LastBackupTime
        {
            get
            {
                return mLastBackupTime;
            }
            set
            {
                mLastBackupTime = value;
            }
        }

        [DataMember]
        public string NextBackupTime
        {
            get
            {
                return mNextBackupTime;
            }
            set
            {
                mNextBackupTime = value;
            }
        }

        [DataMember]
        public string LastBackupDuration
        {
            get
            {
                return mLastBackupDuration;
            }
            set
            {
                mLastBackupDuration = value;
            }
        }

        [DataMember]
        public string FileCount
        {
            get
            {
                return mFileCount;
            }
            set
            {
                mFileCount = value;
            }
        }

        [DataMember]
        public long TaskProgress
        {
            get
            {
                return mTaskProgress;
            }
            set
            {
                mTaskProgress = value;
            }
        }

        [DataMember]
        public string BackupSize
        {
            get
            {
                return mBackupSize;
            }
            set
            {
                mBackupSize = value;
            }
        }

        /// <summary>
        /// The property name fixes the serialized member name, so renaming it changes the name in
        /// the output.
        /// </summary>
        [DataMember]
        public string DeletdCount
        {
            get
            {
                return mDeletdCount;
            }
            set
            {
                mDeletdCount = value;
            }
        }

        [DataMember]
        public int TotalTaskCount
        {
            get
            {
                return mTotalTaskCount;
            }
            set
            {
                mTotalTaskCount = value;
            }
        }

        [DataMember]
        public long ProcessedCount
        {
            get
            {
                return mProcessedCount;
            }
            set
            {
                mProcessedCount = value;
            }
        }

        [DataMember]
        public long FailedTaskCount
        {
            get
            {
                return mFailedTaskCount;
            }
            set
            {
                mFailedTaskCount = value;
            }
        }

        [DataMember]
        public GladBackupTaskStatus BackupTaskStatus
        {
            get
            {
                return mBackupTaskStatus;
            }
            set
            {
                mBackupTaskStatus = value;
            }
        }

        [DataMember]
        public Boolean Paused
        {
            get
            {
                return mPaused;
            }
            set
            {
                mPaused = value;
            }
        }

        [DataMember]
        public List<GladBackupSubRunningTask> RunningTasks
        {
            get
            {
                return mRunningTasks;
            }
            set
            {
                mRunningTasks = value;
            }
        }
        /// <summary>
        /// Requires bs and bs.TaskProcessor to be non-null, since both are dereferenced. Every
        /// value is read once here, so later changes to the set do not show in this object.
        /// </summary>
        public BackupSetStatus(BackupSet bs)
        {
            LastBackupTime= bs.LastBackupTime;
            NextBackupTime = bs.NextBackupTime;
            LastBackupDuration=bs.LastBackupDuration;
            FileCount=bs.FileCount;
            TaskProgress = bs.TaskProgress;
            BackupSize = bs.BackupSize;
            DeletdCount=bs.DeletdCount;
            TotalTaskCount=bs.TotalTaskCount;
            ProcessedCount=bs.ProcessedCount;
            FailedTaskCount=bs.FailedTaskCount;
            Paused=bs.Paused;
            // Task status is the only value taken from the processor rather than from the set
            // itself.
            BackupTaskStatus = bs.TaskProcessor.BackupTaskStatus;

            // Replaces the default empty list with whatever GetRuningTasks returns, so
            // RunningTasks is null if that call returns null.
            RunningTasks = bs.GetRuningTasks();
           
        }

        /// <summary>
        /// Leaves every field at its initializer: empty strings, zero counters, not paused, pending
        /// status and an empty running-task list.
        /// </summary>
        public BackupSetStatus()
        {
        }

    }
}
