/*
 * Holds the values shown for a mounted drive: letter and label, quota figures and cache size as
 * megabyte strings, user name, version, website and icon bytes. Each is a plain get/set property
 * with no validation.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;





namespace PelleNex
{
    public class DashDriveInfo
    {

        string mDriveLetter;
        string mDriveLabel;
        bool mShowStorageQuota;
        /// <summary>
        /// Sizes are kept as strings, so no parsing or unit conversion happens here.
        /// </summary>
        string mStorageQuotaMB;
        string mStorageQuotaUsedMB;
        string mCacheSizeMB;
        string mUsername;

        string mVersion;
        string mWebsite;

        /// <summary>
        /// The property stores and returns the same array reference, so changes made to the array
        /// after setting it show through the getter.
        /// </summary>
        byte[] mDriveIconBytes;
  
        public string DriveLetter
        {
            get { return mDriveLetter; }
            set { mDriveLetter = value; }
        }

        public string DriveLabel
        {
            get { return mDriveLabel; }
            set { mDriveLabel = value; }
        }

        public bool ShowStorageQuota
        {
            get { return mShowStorageQuota; }
            set { mShowStorageQuota = value; }
        }

        public string StorageQuotaMB
        {
            get { return mStorageQuotaMB; }
            set { mStorageQuotaMB = value; }
        }

        public string StorageQuotaUsedMB
        {
            get { return mStorageQuotaUsedMB; }
            set { mStorageQuotaUsedMB = value; }
        }

        public string CacheSizeMB
        {
            get { return mCacheSizeMB; }
            set { mCacheSizeMB = value; }
        }

        public string Username
        {
            get { return mUsername; }
            set { mUsername = value; }
        }

        public string Version
        {
            get { return mVersion; }
            set { mVersion = value; }
        }

        public string Website
        {
            get { return mWebsite; }
            set { mWebsite = value; }
        }

        public byte [] DriveIconBytes
        {
            get { return mDriveIconBytes; }
            set { mDriveIconBytes = value; }
        }
    }
}
