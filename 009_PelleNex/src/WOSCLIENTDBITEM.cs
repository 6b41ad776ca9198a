/*
 * Serializes one record of a binary item store: a GUID, a fixed 512-byte UTF-16 description and a
 * variable-length data block. AddItemToStream and ReadItemDataFromStream write and read the same
 * fields in the same order: a 32-bit header size, 16 GUID bytes, 512 description bytes, a 32-bit
 * data length, then the data. Records written one after another can therefore be read back in
 * sequence.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PelleNex
{
    public class WOSCLIENTDBITEM
    {
        private Guid mItemId;

        private byte[] mDesc;

        private byte[] mItemData;

        /// <summary>
        /// 536 counts the bytes written before the data: 4 for this size field, 16 for the GUID,
        /// 512 for the description and 4 for the data length.
        /// </summary>
        private uint mHdrSize = 16 + 512 + 8;

        public WOSCLIENTDBITEM()
        {
        }

        public WOSCLIENTDBITEM(Guid ItemId, string Desc, byte[] Itemdata)
        {
            mItemId = ItemId;
            mDesc = new byte[512];
            Array.Clear(mDesc, 0, mDesc.Length);
            var tarr = Encoding.Unicode.GetBytes(Desc);
            // The description is truncated to fit 512 bytes, which is 256 UTF-16 characters. A
            // longer description is cut off at that length.
            Buffer.BlockCopy(tarr, 0, mDesc, 0, Math.Min(tarr.Length, mDesc.Length));

            mItemData = Itemdata;
        }

        public string Description
        {
            get
            {
                if (mDesc == null)
                {
                    return null;
                }
                // All 512 bytes are decoded, so a short description keeps its trailing zero bytes
                // as NUL characters. For example, "abc" comes back as 3 letters followed by 253
                // '\0' characters.
                return System.Text.Encoding.Unicode.GetString(mDesc);
            }
        }

        public Guid ItemId => mItemId;

        /// <summary>
        /// Header plus data: a record with 100 data bytes takes 536 + 100 = 636 bytes in the
        /// stream.
        /// </summary>
        public virtual uint ItemSize => mHdrSize + ItemDataSize;

        public virtual uint ItemDataSize
        {
            get
            {
                if (ItemData == null)
                {
                    return 0;
                }

                return (uint)ItemData.Length;
            }
        }

        public virtual Byte[] ItemData => mItemData;

        public virtual bool AddItemToStream(BinaryWriter wr)
        {
            wr.Write(mHdrSize);
            wr.Write(mItemId.ToByteArray());
            wr.Write(mDesc);
            // The data length is written even when there is no data, as 0, so the reader always
            // finds the field.
            wr.Write(ItemDataSize);
            if (mItemData != null)
            {
                wr.Write(mItemData);
            }

            Trace.WriteLine("[cshell][SecureDBItem]write:" + mHdrSize.ToString() + "," + mItemId.ToString() + "," + ItemDataSize.ToString());
            return true;
        }

        public virtual bool ReadItemDataFromStream(BinaryReader sr)
        {
            // Any read error, such as a stream ending inside a fixed field, is caught and reported
            // as false. Fields already read by then keep their new values.
            try
            {
                // The header size read here replaces the 536 default.
                mHdrSize = sr.ReadUInt32();
                var iid = sr.ReadBytes(16);
                mItemId = new Guid(iid);
                mDesc = sr.ReadBytes(512);

                int datasz = (int)sr.ReadUInt32();
                mItemData = sr.ReadBytes(datasz);

                Trace.WriteLine("[cshell][SecureDBItem]read:" + mHdrSize.ToString() + "," + mItemId.ToString() + "," + datasz.ToString() + "," + this.Description);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][WOSSecurity][readex]" + ex.ToString());
            }

            return false;
        }
    }
}
