/*
 * Keeps Guid-keyed records in one protected file, LocalDB.safe under the client profile path, and
 * saves, reads and deletes a login token and an app-proxy token there. WOSSecurityDB loads the
 * file lazily on the first Get, Add or Delete: it runs the bytes through ClientOSEnv.Unprotect,
 * then reads a fixed header and the items into a dictionary. Each Add or Delete changes the
 * dictionary and rewrites the whole file through Save, which passes the result through
 * ClientOSEnv.Protect. Access is serialized on mLock, and WOSSecurity holds one static store.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace PelleNex
{
    /// <summary>
    /// In-memory image of the record file. The header fields mirror the file header, and mItems
    /// holds one record per ItemId, with the last one added or read winning.
    /// </summary>
    public class WOSSecurityDB
    {
        private uint mVersion;
        private byte[] mSignature;
        private uint mItemCount;

        /// <summary>
        /// Save recomputes both as the header size plus the sum of item sizes; after a load they
        /// hold whatever the file said.
        /// </summary>
        private uint mDataSize;
        private uint mBufferSize;

        /// <summary>
        /// Guards loading and every dictionary change. Monitor locks are re-entrant, so a method
        /// that calls Load and then locks again on the same thread does not block.
        /// </summary>
        private object mLock = new object();
        /// <summary>
        /// Set once a load is accepted; Load describes when it is cleared again.
        /// </summary>
        private bool mLoaded = false;
        private Dictionary<Guid, WOSCLIENTDBITEM> mItems;

        /// <summary>
        /// Decodes all 512 signature bytes as UTF-16, giving 256 characters with trailing nulls
        /// kept. Returns null before any header has been read or initialized.
        /// </summary>
        public string Signature
        {
            get
            {
                if (mSignature == null)
                {
                    return null;
                }

                return Encoding.Unicode.GetString(mSignature);
            }
        }

        /// <summary>
        /// Loads on first use, then looks the id up under the lock; returns null when loading fails
        /// or the id is absent.
        /// </summary>
        public WOSCLIENTDBITEM GetDBItem(Guid ItemId)
        {
            if (Load() == false)
            {
                return null;
            }

            lock (mLock)
            {
                try
                {
                    if (mItems == null)
                    {
                        return null;
                    }

                    if (mItems.ContainsKey(ItemId))
                    {
                        return mItems[ItemId];
                    }
                }

                catch (Exception ex)
                {
                }
            }

            return null;

        }


        /// <summary>
        /// Replaces any record with the same ItemId, then rewrites the whole file and returns
        /// Save's result. The dictionary keeps the new record even when Save returns false.
        /// </summary>
        public bool AddDBItem(WOSCLIENTDBITEM DBItem)
        {
            if (Load() == false)
            {
                return false;
            }

            lock (mLock)
            {
                try
                {
                    if (mItems == null)
                    {
                        mItems = new Dictionary<Guid, WOSCLIENTDBITEM>();
                    }

                    if (mItems.ContainsKey(DBItem.ItemId))
                    {
                        mItems.Remove(DBItem.ItemId);
                    }

                    mItems.Add(DBItem.ItemId, DBItem);

                    return Save();
                }

                catch (Exception ex)
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Deleting an absent id counts as success and writes nothing; only an actual removal
        /// triggers a full Save.
        /// </summary>
        public bool DeleteDBItem(Guid ItemId)
        {
            if (Load() == false)
            {
                return false;
            }

            lock (mLock)
            {
                try
                {
                    if (mItems == null)
                    {
                        return true;
                    }

                    if (mItems.ContainsKey(ItemId) == false)
                    {
                        return true;
                    }

                    mItems.Remove(ItemId);

                    return Save();
                }

                catch (Exception ex)
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Reads in file order: version, a 512-byte signature, item count, data size and buffer
        /// size, 528 bytes in all, matching WriteHeader. A stream that ends inside a uint throws,
        /// which is logged and returns false.
        /// </summary>
        public bool ReadHeader(BinaryReader sr)
        {
            try
            {
                mVersion = sr.ReadUInt32();
                mSignature = sr.ReadBytes(512);
                mItemCount = sr.ReadUInt32();

                mDataSize = sr.ReadUInt32();
                mBufferSize = sr.ReadUInt32();

                Trace.WriteLine("[cshell][SecureDB]read header:"+ mVersion.ToString() + "," + mItemCount.ToString() + "," +  mDataSize.ToString()  + "," + mBufferSize.ToString() + "," + Signature);

                return true;

            }

            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][SecureDB]read header, ex:" + ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Reads exactly mItemCount records. A record that throws is logged and skipped, one whose
        /// ReadItemDataFromStream returns false is dropped, and a repeated ItemId overwrites the
        /// earlier entry. Returns true even when every record failed.
        /// </summary>
        public bool ReadItems(BinaryReader sr)
        {
            if (mItemCount == 0)
            {
                //no items..
                return true;
            }

            try
            {
                for (uint i = 0; i < mItemCount; i ++)
                {
                    try
                    {
                        WOSCLIENTDBITEM item = new WOSCLIENTDBITEM();

                        if (item.ReadItemDataFromStream(sr))
                        {
                            mItems[item.ItemId] = item;
                        }
                    }

                    catch (Exception ex)
                    {
                        Trace.WriteLine("[cshell][SecureDB]ReadItems, ex:" + i.ToString() + "," + ex.ToString());
                    }
                }      

            }

            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][SecureDB]ReadItems, ex:" + ex.ToString());
            }

            return true;

        }

        /// <summary>
        /// Resets to an empty version-1 store with a zeroed 512-byte signature; nothing reaches
        /// disk until the next Save.
        /// </summary>
        private bool InitializeDB()
        {
            Trace.WriteLine("[cshell][SecureDB][InitializeDB]");

            mVersion = 1;
            mSignature = new byte[512];
            mItemCount = 0;
            mDataSize = 538;
            mBufferSize = 538;
            mItems = new Dictionary<Guid, WOSCLIENTDBITEM>();

            return true;
        }

        /// <summary>
        /// Runs until one load succeeds. mLoaded is set before any I/O and cleared again on
        /// failure, so a failed load is retried on the next call.
        /// </summary>
        public bool Load()
        {
            lock(mLock)
            {
                if (mLoaded)
                {
                    return true;
                }

                // Set early; every failure path below but a short header clears it again so the
                // next call retries the load.
                mLoaded = true;

                // Starts from an empty dictionary so records from an earlier failed attempt never
                // mix with this one.
                mItemCount = 0;
                mItems = new Dictionary<Guid, WOSCLIENTDBITEM>();

                string path = ClientOSEnv.ProfilePathRoot + LocalOSFileSys.PathSeperator + "LocalDB.safe";
                try
                {
                    // No file yet, so the store begins empty and the load reports success.
                    if (File.Exists(path) == false)
                    {
                        return InitializeDB();
                    }

                    byte[] protectedBytes = File.ReadAllBytes(path);
                    if (protectedBytes == null)
                    {
                        Trace.WriteLine("[cshell][SecureDB][Load]can not read file:" + path);

                        mLoaded = false;
                        return false;
                    }

                    Trace.WriteLine("[cshell][SecureDB][Load]raw Size:" + path + "," + protectedBytes.Length.ToString());

                    // A null result from Unprotect marks the file content as unusable. The file is
                    // deleted and the store starts empty, so saved tokens are lost but later saves
                    // can proceed.
                    byte[] rawBytes = ClientOSEnv.Unprotect(protectedBytes);
                    if (rawBytes == null)
                    {
                        Trace.WriteLine("[cshell][SecureDB][Load]can not decrypdata:" + path);

                        //in this case we should delete it
                        try
                        {
                            File.Delete(path);

                            return InitializeDB();
                        }

                        catch (Exception ex)
                        {
                            GTrace.TraceException("[SecureDB][reinit]", ex);
                        }

                        mLoaded = false;
                        return false;
                    }

                    Trace.WriteLine("[cshell][SecureDB][Load]real data Size:" + path + "," + rawBytes.Length.ToString());

                    using (MemoryStream ms = new MemoryStream(rawBytes))
                    {
                        BinaryReader sr = new BinaryReader(ms);
                        // A header cut short holds no items, so the store stays loaded and
                        // empty, and the next save writes a whole file again.
                        if (ReadHeader(sr) == false)
                        {
                            return false;
                        }

                        // ReadItems reports success even when it skips records, so a readable
                        // header is enough for the load to count.
                        return ReadItems(sr);
                    }
                }

                catch (Exception ex)
                {
                    // Any other exception, such as a read error on the file, leaves the store
                    // unloaded, so the next call tries again.
                    mLoaded = false;
                }

            }

            return false;
        }

        /// <summary>
        /// Writes the fields in the order ReadHeader expects. BinaryWriter writes the signature
        /// array raw with no length prefix, so it must stay 512 bytes for the layout to hold.
        /// </summary>
        public bool WriteHeader(BinaryWriter wr)
        {
            try
            {

                wr.Write(mVersion);
                wr.Write(mSignature);
                wr.Write(mItemCount);
                wr.Write(mDataSize);
                wr.Write(mBufferSize);

                Trace.WriteLine("[cshell][SecureDB]write header:" + mVersion.ToString()
                    + "," + mItemCount.ToString() + "," + mDataSize.ToString() + "," + mBufferSize.ToString());

                return true;

            }

            catch(Exception ex)
            {
                Trace.WriteLine("[cshell][SecureDB]write header, ex:" + ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Writes every record after the header in dictionary order. The count checked here is the
        /// one Save just computed, so the header count and the records written agree.
        /// </summary>
        public bool SaveItems(BinaryWriter wr)
        {
            if (mItemCount == 0)
            {
                return true;
            }

            try
            {
                foreach(var item in mItems.Values)
                {
                    item.AddItemToStream(wr);
                }
            }

            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][SecureDB]SaveItems, ex:" + ex.ToString());
            }

            return true;

        }
        
        /// <summary>
        /// Sizes the buffer exactly as the 528-byte header plus each item's ItemSize, so two items
        /// of 100 and 40 bytes give 668. The MemoryStream over that array cannot grow, so each item
        /// must write exactly ItemSize bytes. AddDBItem and DeleteDBItem call this with mLock held.
        /// </summary>
        public bool Save()
        {
            // 512 signature bytes plus four uint fields: version, item count, data size and buffer
            // size.
            uint data_size = (512 + 4 + 4 + 4 + 4);

            mItemCount = 0;
            
            if (mItems != null)
            {
                foreach (var item in mItems.Values)
                {
                    mItemCount++;

                    data_size += item.ItemSize;
                }
            }

            mDataSize = data_size;
            mBufferSize = data_size;

            Trace.WriteLine("[cshell][SecureDB][Save]" + mDataSize.ToString() + "," + mItemCount.ToString());

            byte[] bytes = new byte[mDataSize];
            
            //write to buffer first...
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                BinaryWriter wr = new BinaryWriter(ms);

                if (WriteHeader(wr) == false)
                {
                    return false;
                }

                if (SaveItems(wr) == false)
                {
                    return false;
                }
            }

            //commit it!
            try
            {
                string path = ClientOSEnv.ProfilePathRoot + LocalOSFileSys.PathSeperator + "LocalDB.safe";

                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                // The whole serialized buffer, header included, is protected as one block, so Load
                // must Unprotect it before reading anything.
                byte[] protectedBytes = ClientOSEnv.Protect(bytes);

                Trace.WriteLine("[cshell][SecureDB][Save][commit]" + mDataSize.ToString() + ","
                    + mItemCount.ToString() + "," + protectedBytes.Length.ToString());

                File.WriteAllBytes(path, protectedBytes);
                return true;
            }

            catch(Exception ex)
            {
                Trace.WriteLine("[cshell][SecureDB][Save][commit]ex:" + mDataSize.ToString() + "," + mItemCount.ToString() + "," + ex.Message);
            }

            return false;
        }
    }


    /// <summary>
    /// Decoded view of the login-token record: three strings unpacked from fixed slots.
    /// </summary>
    public class SavedTokenInfo
    {
        public string UserName;
        public string Token;
        public string AccessPoint;

        /// <summary>
        /// Accepts only records of exactly 2600 bytes (520 + 1560 + 520); any other size, or
        /// missing data, yields null. The slots are read in order: user name at offset 0, token at
        /// 520 and access point at 2080.
        /// </summary>
        public static SavedTokenInfo GetTokenInfoFromClientDBItem(WOSCLIENTDBITEM Item)
        {
            int exp_size = 520 + 1560 + 520;
            if (Item == null)
            {
                return null;
            }

            if (Item.ItemData == null || Item.ItemDataSize != exp_size)
            {
                Trace.WriteLine("[cshell][GetTokenInfo]No exptectdata:" + Item.ItemDataSize.ToString() + "," + exp_size.ToString());
                
                return null;
            }

            try
            {
                using (MemoryStream ms = new MemoryStream(Item.ItemData))
                {
                    BinaryReader sr = new BinaryReader(ms);

                    //read...
                    SavedTokenInfo info = new SavedTokenInfo();

                    byte[] arTmp = sr.ReadBytes(520);
                    info.UserName = GetStringFromNativeBytes(arTmp);

                    arTmp = sr.ReadBytes(52 * 30);
                    info.Token = GetStringFromNativeBytes(arTmp);

                    arTmp = sr.ReadBytes(520);
                    info.AccessPoint = GetStringFromNativeBytes(arTmp);

                    GTrace.TraceI("[GetTokenInfo]" + info.AccessPoint + ", "
                        + info.UserName);

                    return info;
                }
            }

            catch (Exception ex)
            {
                GTrace.TraceException("[GetTokenInfo]", ex);
            }
            

            return null;
        }

        /// <summary>
        /// Decodes the slot as UTF-16 and keeps the text before the first null character, so the
        /// bytes of "ab" followed by zeros give "ab". A slot with no null returns the whole decoded
        /// text.
        /// </summary>
        public static string GetStringFromNativeBytes(byte[] buffer)
        {
            string s1 = Encoding.Unicode.GetString(buffer);
            string[] values = s1.Split('\0');

            GTrace.TraceI("[StrFromBuffer]" + buffer.Length.ToString());
            return values[0];
        }
    }

    public class WOSSecurity
    {
        /// <summary>
        /// Single store shared by every static method here, so each token operation goes through
        /// one lock and one file.
        /// </summary>
        private static WOSSecurityDB mSecureDB = new WOSSecurityDB();

        /// <summary>
        /// Fixed record ids that select which record each method reads or replaces; changing one
        /// leaves records already saved under the old id unreachable.
        /// </summary>
        public static readonly Guid GUISHELL_LOGININTOKEN_INFO = new Guid("{5C4AC88E-1ADD-4963-8CAB-C4271FBB238E}");
        public static readonly Guid GUISHELL_APPPROXY_TOKEN = new Guid("{A367F5D3-CB4F-4027-811B-8C3C28C46460}");

        /// <summary>
        /// Returns null when the record is missing, has the wrong size, or reading throws.
        /// </summary>
        public static SavedTokenInfo GetSavedLoginToken()
        {
            try
            {
                WOSCLIENTDBITEM item = mSecureDB.GetDBItem(GUISHELL_LOGININTOKEN_INFO);

                if (item == null)
                {
                    Trace.WriteLine("[cshell][WOSSecurity]failed to read");
                }
                else
                {
                    SavedTokenInfo info = SavedTokenInfo.GetTokenInfoFromClientDBItem(item);

                    Trace.WriteLine("[cshell][WOSSecurity]" + item.ItemId.ToString() + "," + item.ItemDataSize.ToString());
                    if (info != null)
                    {
                        Trace.WriteLine("[cshell][WOSSecurity]" + info.AccessPoint + "," + info.UserName);
                    }

                    return info;
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][WOSSecurity][ex]" + ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Stores the token as raw UTF-8 of any length, not in the fixed-slot layout of the login
        /// record. A null Token makes GetBytes throw, which is only logged.
        /// </summary>
        public static void SaveAppProxyToken(string Token)
        {
            try
            {
                Trace.WriteLine("[cshell][SaveAppProxyToken]");

                byte[] bytes = Encoding.UTF8.GetBytes(Token);

                WOSCLIENTDBITEM item = new WOSCLIENTDBITEM(GUISHELL_APPPROXY_TOKEN, "Saved appproxy token info", bytes);

                if (mSecureDB.AddDBItem(item))
                {
                    Trace.WriteLine("[cshell][SaveAppProxyToken]succeed");
                }
                else
                {
                    Trace.WriteLine("[cshell][SaveAppProxyToken]failed");
                }
            }

            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][SaveLoginToken]except:" + ex.Message);
            }
        }

        /// <summary>
        /// Builds the 2600-byte record with each string encoded as UTF-16 at its slot offset, and
        /// the remaining zeros give the reader a terminator. The user name "bob" takes 6 bytes at
        /// offset 0. A null argument makes GetBytes throw; that is logged and nothing is saved.
        /// </summary>
        public static void SaveLoginToken(string AccessPoint, string UserName, string Token)
        {
            try
            {
                Trace.WriteLine("[cshell][SaveLoginToken]" + AccessPoint + "," + UserName);
                byte[] bytes = new byte[520 + 52  * 30 + 520];

                Array.Clear(bytes, 0, bytes.Length);

                byte[] arTmp = Encoding.Unicode.GetBytes(UserName);

                Buffer.BlockCopy(arTmp, 0, bytes, 0, arTmp.Length);

                arTmp = Encoding.Unicode.GetBytes(Token);
                Buffer.BlockCopy(arTmp, 0, bytes, 520, arTmp.Length);

                arTmp = Encoding.Unicode.GetBytes(AccessPoint);

                Buffer.BlockCopy(arTmp, 0, bytes, 520 + 52 * 30, arTmp.Length);


                WOSCLIENTDBITEM item = new WOSCLIENTDBITEM(GUISHELL_LOGININTOKEN_INFO, "Saved token info", bytes);

                if (mSecureDB.AddDBItem(item))
                {
                    Trace.WriteLine("[cshell][SaveLoginToken]succeed");
                }
                else
                {
                    Trace.WriteLine("[cshell][SaveLoginToken]failed");
                }
            }

            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][SaveLoginToken]except:" + ex.Message);
            }

        }

        /// <summary>
        /// Reports success also when no login record exists, since DeleteDBItem treats a missing id
        /// as done.
        /// </summary>
        public static void DeleteLoginToken()
        {
            if (mSecureDB.DeleteDBItem(GUISHELL_LOGININTOKEN_INFO))
            {
                Trace.WriteLine("[cshell][DeleteLoginToken]succeed");
            }
            else
            {
                Trace.WriteLine("[cshell][DeleteLoginToken]failed");
            }
        }
    }
}
