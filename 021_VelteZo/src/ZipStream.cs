/*
 * Writes an uncompressed Zip64 archive straight into an HttpResponse, front to back, without
 * seeking. AddFile and AddEmptyFolder each write a local header, the data and a data descriptor,
 * advance m_Offset by exactly those bytes and record a ZipFileItem. Close then writes one central
 * directory record per item and the end records, whose offsets come from that bookkeeping. m_CRC32
 * is scratch state shared by the CRC, copy, header and descriptor writers, so each entry needs the
 * order CRC, header, copy, descriptor. Entries added after Close are not listed in the central
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using user;
using System.Web;
using System.Diagnostics;

namespace VelteZo
{
    public class ZipStream
    {
        System.Web.HttpResponse m_Response=null;

        /// <summary>
        /// CRC of the current entry as raw bytes, written into both its local header and its data
        /// descriptor. It is reset to four zero bytes at the start of each entry and overwritten by
        /// the CRC and copy helpers.
        /// </summary>
        byte[] m_CRC32 = null;

        /// <summary>
        /// Used for zip64
        /// </summary>
        BinaryWriter m_BinaryWriter = null;
        /// <summary>
        /// Advanced by 30 plus the name and extra lengths for each local header, by the entry's
        /// data size, and by 24 for each descriptor, so it always equals the bytes written. Close
        /// uses it as the central directory's start offset.
        /// </summary>
        long m_Offset = 0; //Seek postion in the output stream

        /// <summary>
        /// One item per entry, in the order written. Close turns each item into a central directory
        /// record.
        /// </summary>
        List<ZipFileItem> m_Files = new List<ZipFileItem>();
        /// <summary>
        /// Offset of the current entry's local header, saved into its ZipFileItem for the central
        /// directory.
        /// </summary>
        long m_StartOffset = 0;
        /// <summary>
        /// Running byte length of the central directory, summed by AddZip64CentralDirHeader and
        /// read by the end records.
        /// </summary>
        uint m_CDSize = 0;

        /// <summary>
        /// Set by the caller before AddFile and passed to BandwidthController in CopyStream.
        /// </summary>
        public Guid m_DomainId = Guid.Empty;
        public Guid m_UserId = Guid.Empty;

        /// <summary>
        /// The BinaryWriter and the copy helpers write to the same OutputStream, so headers and
        /// file data land in the response in call order.
        /// </summary>
        public ZipStream(System.Web.HttpResponse Resp)
        {
            m_Response = Resp;
            m_BinaryWriter = new BinaryWriter(m_Response.OutputStream);
        }

        string m_comment = "";
        /// <summary>
        /// Comments accumulate until Close, which writes them into a README entry. An empty comment
        /// means no README is written.
        /// </summary>
        public void AddComment(string comment)
        {
            m_comment = m_comment + comment;
        }

        /// <summary>
        /// Reads 8 KiB chunks while TotalSize stays positive, then rewinds and stores the CRC.
        /// AddFile calls this with -1, so the loop is skipped and m_CRC32 becomes the CRC of no
        /// bytes. CopyChunkedStream later replaces it with the CRC of the copied data, which the
        /// data descriptor carries.
        /// </summary>
        public void GetCRC32Chunked(System.IO.Stream FileContent , long TotalSize)
        {
            int DefaultBufferSize = 8192;
            byte[] Buffer = new byte[DefaultBufferSize];

            user.CRC32 crc = new CRC32();

            while (TotalSize > 0)
            {
                long cur_count = DefaultBufferSize;
                int read_count = 0;
                try
                {
                    read_count = FileContent.Read(Buffer, 0, (int)cur_count);
                }
                catch (Exception)
                {
                    read_count = 0;
                }

                if (read_count == 0)
                {
                    m_CRC32 = crc.HashFinal();
                }

                crc.AddBytes(Buffer, 0, read_count);

                TotalSize -= read_count;
            }

            FileContent.Position = 0;

            m_CRC32 = crc.HashFinal();
        }

        /// <summary>
        /// First pass over a seekable stream. It reads at most TotalSize bytes in 64 KiB chunks,
        /// stops early at end of stream, then rewinds to 0 so the copy pass re-reads the same
        /// bytes. For example, a 100000-byte file is read as 65536 and then 34464 bytes.
        /// </summary>
        public void GetCRC32(System.IO.Stream FileContent , long TotalSize)
        {
            int DefaultBufferSize = 65536;
            byte[] Buffer = new byte[DefaultBufferSize];

            user.CRC32 crc = new CRC32();


            while (TotalSize > 0)
            {
                long cur_count = TotalSize;
                if (cur_count > DefaultBufferSize)
                    cur_count = DefaultBufferSize;
                int read_count = FileContent.Read(Buffer,0, (int) cur_count);
                if (read_count <= 0)
                    break;

                crc.AddBytes(Buffer,0,read_count);

                TotalSize -= read_count;
            }

            FileContent.Position=0;

            m_CRC32 = crc.HashFinal();
        }

        /// <summary>
        /// Writes one stored entry and returns false on any failure, by which point part of the
        /// entry may already be in the response. A non-empty DarePwd wraps the content in
        /// DataAtRestStream, so the archive holds that stream's output. A TotalSize of -1 means the
        /// length is unknown: data is copied until the source ends, and the copied count is written
        /// back to so.mLength.
        /// </summary>
        public bool AddFile(string Path, System.IO.Stream FileContent, string DarePwd , long TotalSize, DateTime dt , StreamObject so)
        {
            Trace.WriteLine("[ZipStream]AddFile:" + Path + "," + TotalSize);

            System.IO.Stream cur_FileContent = FileContent;
            try
            {
                m_CRC32 = new byte[4];
                // Saved before the header is written, so the central directory points at this
                // entry's local header.
                m_StartOffset = m_Offset;

                // CRC calculation
                cur_FileContent = FileContent;
                try
                {
                    // Rewinding both tests whether the stream can seek and restarts a stream that
                    // was already read. A stream that cannot seek is copied whole into a
                    // MemoryStream so the CRC pass and the copy pass can both read it.
                    cur_FileContent.Position = 0;
                }
                catch (Exception)
                {
                    cur_FileContent = new MemoryStream();
                    FileContent.CopyTo(cur_FileContent);
                    cur_FileContent.Position = 0;
                }

                if (TotalSize == -1)
                {
                    GetCRC32Chunked(cur_FileContent, TotalSize);

                    //stored crc
                    if (AddZip64FileLocalHeader(Path, dt, (ulong)TotalSize) == false)
                        return false;

                    //Providing encryption at the streaming level
                    if (string.IsNullOrEmpty(DarePwd) == false)
                        TotalSize = CopyChunkedStream(new user.DataAtRestStream(DarePwd, cur_FileContent), m_Response.OutputStream);
                    else
                        TotalSize = CopyChunkedStream(cur_FileContent, m_Response.OutputStream);

                    // ZipDownloader reads this length back from so and adds it to its running
                    // total.
                    so.mLength = TotalSize;
                }
                else
                {
                    //Providing encryption at the streaming level
                    if (string.IsNullOrEmpty(DarePwd) == false)
                    {
                        DataAtRestStream cur = new DataAtRestStream(DarePwd,cur_FileContent);

                        // The wrapped stream cannot be rewound, so its CRC is taken by the copy
                        // below; the header carries 0 and the data descriptor the real CRC.
                        m_CRC32 = new byte[4];
                       
                        if (AddZip64FileLocalHeader(Path, dt, (ulong)TotalSize) == false)
                            return false;

                        CopyStream(cur , m_Response.OutputStream, TotalSize);
                    }
                    else
                    {
                        // The CRC is computed first because the header needs it before any data is
                        // written, and the response cannot seek back to patch it.
                        GetCRC32(cur_FileContent, TotalSize);
                        if (AddZip64FileLocalHeader(Path, dt, (ulong)TotalSize) == false)
                            return false;

                        CopyStream(cur_FileContent, m_Response.OutputStream, TotalSize);
                    }
                }

                // The data size is added only here. The header and descriptor writers advance
                // m_Offset themselves.
                m_Offset += TotalSize;

                AddDataDescriptor(Path, TotalSize);

                // The item keeps the final CRC left by the copy, and the central directory record
                // repeats it.
                m_Files.Add(new ZipFileItem(Path, TotalSize, m_CRC32, m_StartOffset, dt));

                return true;
            }
            catch (Exception excep)
            {
                Trace.WriteLine("[ZipStream]AddFile excep:" + excep.Message);
                goto failed;
            }
        failed:
            return false;
        }

        /// <summary>
        /// Writes a zero-length entry with a zero CRC, using the same header, descriptor and
        /// ZipFileItem steps as AddFile. The name gets a trailing backslash, so "docs" becomes
        /// "docs\".
        /// </summary>
        public bool AddEmptyFolder(string Path, DateTime dt) 
        {
            if (Path.EndsWith("\\") == false)
                Path = Path + "\\";

            Trace.WriteLine("[ZipStream]AddEmptyFolder:" + Path + ",0");

            try
            {
                m_CRC32 = new byte[4];
                m_StartOffset = m_Offset;

                if (AddZip64FileLocalHeader(Path, dt, 0) == false)
                    return false;

                m_Offset = m_Offset;

                AddDataDescriptor(Path, 0);

                m_Files.Add(new ZipFileItem(Path, 0, m_CRC32, m_StartOffset, dt));

                return true;
            }
            catch (Exception excep)
            {
                Trace.WriteLine("[ZipStream]AddEmptyFolder excep:" + excep.Message);
                goto failed;
            }
        failed:
            return false;
        }

        /// <summary>
        /// Finishes the archive. The README entry comes first so it is listed in the central
        /// directory, then one central record per item in m_Files order, then the end records. It
        /// returns false as soon as any record fails, and in that case the end records are missing.
        /// </summary>
        public bool Close()
        {
            if (string.IsNullOrEmpty(m_comment) == false)
            {
                try
                {
                    // Eight characters of a new GUID give the README a name unlikely to match a
                    // file already in the archive.
                    string s = System.Guid.NewGuid().ToString().Substring(0, 8);

                    string x = "The following file(s) exceed the maximum size that can be zipped. Please download the file(s) separately:\n\n" + m_comment;

                    // Encoding.ASCII writes any non-ASCII character in the listed names as '?'.
                    byte[] barr = System.Text.Encoding.ASCII.GetBytes(x);
                    System.IO.MemoryStream ms = new System.IO.MemoryStream(barr);

                    // An empty DarePwd takes the plain copy path. A failure here is ignored so the
                    // central directory is still written.
                    AddFile("_README_" + s + ".txt", ms, "", barr.Length, System.DateTime.Now, new StreamObject());
                }
                catch (Exception)
                {

                }

            }
            foreach (ZipFileItem zf in m_Files)
            {
                if (AddZip64CentralDirHeader(zf, zf.m_dt) == false)
                    return false;
            }

            if (AddZip64EndCentralDirectoryRecord((ulong)m_Files.Count) == false)
                return false;

            return true;
        }

        /// <summary>
        /// Counts bytes written for local headers, data and descriptors. Central and end records
        /// are not added to m_Offset, so after Close this equals the central directory's start
        /// offset.
        /// </summary>
        public long GetCurrentRequestSize()
        {
            return m_Offset;
        }

        /// <summary>
        /// Writes the Zip64 end record, its locator and a classic end record whose counts and
        /// offsets are set to their maximum so readers use the Zip64 values. The Zip64 record is 56
        /// bytes, and its size field holds 44, the length after the signature and that field.
        /// m_Offset gives the central directory's start, and m_Offset plus m_CDSize is where the
        /// Zip64 record begins, which is the position the locator records.
        /// </summary>
        private bool AddZip64EndCentralDirectoryRecord(ulong FileCount)
        {
            try
            {
                // Zip64 End of central directory record - begin
                m_BinaryWriter.Write((uint)0x06064b50);
                // Size of the Zip64 End of central directory record (64bit)
                m_BinaryWriter.Write((ulong)44);
                // Version made
                m_BinaryWriter.Write((ushort)0x0A);
                // Version needed
                m_BinaryWriter.Write((ushort)0x2D);
                // number of this disk
                m_BinaryWriter.Write((uint)0x00);
                // number of the disk with the start of the central directory
                m_BinaryWriter.Write((uint)0x00);
                // total number of entries on this disk (64bit)
                m_BinaryWriter.Write(FileCount);
                // total number of entries (64bit)
                m_BinaryWriter.Write(FileCount);
                // Size the central directory (64bit)
                m_BinaryWriter.Write((ulong)m_CDSize);
                // central directory start offset (64bit)
                m_BinaryWriter.Write((ulong)m_Offset);

                // Zip64 End of central directory locator - begin
                // signature of the directory locator
                m_BinaryWriter.Write((uint)0x07064b50);
                // number of the disk with the start of the zip64 central directory (32bit)
                m_BinaryWriter.Write((uint)0x00);
                // relative offset of the zip64 central directory record (64bit)
                m_BinaryWriter.Write(((ulong)m_Offset + m_CDSize));
                // total number of disks (32bit)
                m_BinaryWriter.Write((uint)0x01);
                // Zip64 End of central directory locator - end

                // End of central directory record - begin
                m_BinaryWriter.Write((uint)0x06054b50);
                // number of this disk (16bit)
                m_BinaryWriter.Write((ushort)0x0);
                // number of the disk with the start of the central directory (16bit)
                m_BinaryWriter.Write((ushort)0x0);
                // total number of entries on this disk (16bit)
                m_BinaryWriter.Write((ushort)0xffff);
                // total number of entries (16bit)
                m_BinaryWriter.Write((ushort)0xffff);

                // Size the central directory (32bit)
                m_BinaryWriter.Write((uint)0xffffffff);

                // central directory start offset (32bit)
                m_BinaryWriter.Write((uint)0xffffffff);

                // Comment length
                m_BinaryWriter.Write((ushort)0);

                m_Response.Flush();
                return true;
            }
            catch (Exception Excep)
            {
                Trace.WriteLine("[ZipStream]AddZip64EndCentralDirectoryRecord,excep:" + Excep.Message);
                goto failed;
            }

        failed:
            return false;
        }

        /// <summary>
        /// Writes one central directory record: 46 fixed bytes, the UTF-8 name, and a 28-byte Zip64
        /// extra holding a 4-byte tag and length followed by both sizes and the local header
        /// offset. That total is added to m_CDSize, so a 5-byte name adds 79. The fixed-part sizes
        /// and offset are 0xffffffff so readers take them from the extra field.
        /// </summary>
        private bool AddZip64CentralDirHeader(ZipFileItem zf, DateTime ft)
        {
            try
            {
                // String Encoding in UTF-8 and turn to byteArray
                System.Text.UTF8Encoding utf8Encoder = new System.Text.UTF8Encoding();
                byte[] arr = utf8Encoder.GetBytes(zf.m_Path);

                // Reserve the extra data for additional
                using (MemoryStream extraMs = new MemoryStream())
                {
                    using (BinaryWriter extraw = new BinaryWriter(extraMs))
                    {
                        extraw.Write((ushort)0x0001);
                        extraw.Write((ushort)24);
                        extraw.Write((ulong)zf.m_Size);
                        extraw.Write((ulong)zf.m_Size);
                        extraw.Write((ulong)zf.m_Offset);
                    }
                    byte[] extraf = extraMs.ToArray();

                    //Central Directory file header
                    m_BinaryWriter.Write((uint)0x02014b50);
                    // Version made = Windows FAT
                    m_BinaryWriter.Write((ushort)0x17);
                    // Version needed
                    m_BinaryWriter.Write((ushort)0x2D);
                    // General Flag
                    m_BinaryWriter.Write((ushort)0x800);
                    // Compression method
                    m_BinaryWriter.Write((ushort)0x0);


                    //Time
                    var v = (ft.Year - 1980) << 9;
                    // The date is packed as the year minus 1980 in bits 9 and up, the month in
                    // bits 5 to 8 and the day in bits 0 to 4.
                    v += ft.Month << 5;
                    v += ft.Day;
                    ushort zip_date = (ushort)v;

                    // The time is packed as the hour in bits 11 and up, the minute in bits 5 to 10
                    // and the seconds halved in bits 0 to 4. So 13:45:10 gives 26624 + 1440 + 5 =
                    // 28069, and odd seconds round down.
                    v = ft.Hour << 11;
                    v += ft.Minute << 5;
                    v += ft.Second / 2;
                    ushort zip_time = (ushort)v;

                    m_BinaryWriter.Write(zip_time); 
                    m_BinaryWriter.Write(zip_date);
                    // crc
                    m_BinaryWriter.Write(zf.m_CRC32);
                    //Compressed size
                    m_BinaryWriter.Write((uint)0xffffffff);
                    //Uncompressed size
                    m_BinaryWriter.Write((uint)0xffffffff);
                    //File name length
                    m_BinaryWriter.Write((ushort)arr.Length);
                    //Extra fiel length
                    m_BinaryWriter.Write((ushort)extraf.Length);
                    // Comment file length
                    m_BinaryWriter.Write((ushort)0);
                    
                    
                    // Disk number file start
                    m_BinaryWriter.Write((ushort)0);
                    // Internal files attributes
                    m_BinaryWriter.Write((ushort)0);
                    // External file attribute
                    m_BinaryWriter.Write((uint)0x81A40000);
                    // Relative offset of local header
                    m_BinaryWriter.Write((uint)0xffffffff);

                    m_BinaryWriter.Write(arr);
                    m_BinaryWriter.Write(extraf);

                    // 46 is the length of the fixed fields written above, from the signature
                    // through the local header offset.
                    m_CDSize += (uint)(arr.Length + 46 + extraf.Length);
                }
                m_Response.Flush();

                return true;
            }
            catch (Exception Excep)
            {
                Trace.WriteLine("[ZipStream]AddCentralDirHeader,excep:" + Excep.Message);
                goto failed;
            }

        failed:
            return false;
        }

        /// <summary>
        /// Writes a local header of 30 fixed bytes, the UTF-8 name and a 20-byte Zip64 extra
        /// holding TotalSize twice, then advances m_Offset by the total, for example 55 for
        /// "a.txt". With a TotalSize of -1 the extra holds all-ones, and readers take the real
        /// sizes from the data descriptor.
        /// </summary>
        private bool AddZip64FileLocalHeader(string Path, DateTime ft, ulong TotalSize)
        {
            try
            {
                string[] path_split = Path.Split(new char[] { '/' });
                string FileName = Path;

                // String Encoding in UTF-8 and turn to byteArray
                System.Text.UTF8Encoding utf8Encoder = new System.Text.UTF8Encoding();
                byte[] arr = utf8Encoder.GetBytes(FileName);

                // Reserve the extra data for additional
                using (MemoryStream extraMs = new MemoryStream())
                {
                    using (BinaryWriter extraw = new BinaryWriter(extraMs))
                    {
                        extraw.Write((ushort)0x0001);
                        extraw.Write((ushort)16);
                        extraw.Write((ulong)TotalSize);
                        extraw.Write((ulong)TotalSize);
                    }
                    // The flag value 0x808 sets bit 3, which tells readers that the CRC and sizes
                    // follow the data in a descriptor, and bit 11, which marks the name as UTF-8.
                    byte[] extraf = extraMs.ToArray();

                    // Local file header
                    m_BinaryWriter.Write((uint)0x04034b50);
                    // Version needed to extract
                    m_BinaryWriter.Write((ushort)0x2D);
                    // General Flag
                    m_BinaryWriter.Write((ushort)0x808);
                    // Compression method setting the compression as No Compression
                    m_BinaryWriter.Write((ushort)0x0);
               

                    //Time
                    var v = (ft.Year - 1980) << 9;
                    // Same date and time packing as in the central directory record, so both
                    // records agree for each entry.
                    v += ft.Month << 5;
                    v += ft.Day;
                    ushort zip_date = (ushort)v;

                    v = ft.Hour << 11;
                    v += ft.Minute << 5;
                    v += ft.Second / 2;
                    ushort zip_time = (ushort)v;

                    m_BinaryWriter.Write(zip_time);
                    m_BinaryWriter.Write(zip_date);
                    
                    
                    //Cyclic redundancy check(CRC-32) Realted Data
                    m_BinaryWriter.Write(m_CRC32);
                    // Compressed Size 4bytes
                    m_BinaryWriter.Write((uint)0xffffffff);
                    // Uncompressed size
                    m_BinaryWriter.Write((uint)0xffffffff);
                    // length of the file name 2 bytes
                    m_BinaryWriter.Write((ushort)arr.Length);
                    // Extra field length
                    m_BinaryWriter.Write((ushort)extraf.Length);

                    m_BinaryWriter.Write(arr);
                    m_BinaryWriter.Write(extraf);

                    m_Offset +=  30 + arr.Length + extraf.Length;
                }
                m_Response.Flush();
                return true;
            }
            catch (Exception Excep)
            {
                Trace.WriteLine("[ZipStream]AddZip64FileLocalHeader,excep:" + Excep.Message);
                goto failed;
            }

        failed:
            return false;
        }

        /// <summary>
        /// Writes the descriptor that follows each entry's data: the signature, m_CRC32 and both
        /// sizes as 8-byte values, 24 bytes in all, which is what m_Offset advances by. It must run
        /// after the copy, because the copy helpers leave the CRC of the written bytes in m_CRC32.
        /// </summary>
        public bool AddDataDescriptor(string Path, long TotalSize)
        {
            try
            {
                // Data Descriptor Signature
                m_BinaryWriter.Write((uint)0x08074b50);
                // CRC32
                m_BinaryWriter.Write(m_CRC32);
                // Compressed Size
                m_BinaryWriter.Write((ulong)TotalSize);
                // Uncompressed size
                m_BinaryWriter.Write((ulong)TotalSize);

                m_Offset += 24;
                //crc + compressed + uncompressed
                m_Response.Flush();

                return true;
            }
            catch (Exception Excep)
            {
                Trace.WriteLine("[ZipStream]AddDataDescriptor,excep:" + Excep.Message);
                goto failed;
            }

        failed:
            return false;
        }

        /// <returns>Copied Bytes Size</returns>
        public long CopyChunkedStream(System.IO.Stream Src, System.IO.Stream Dst)
        {
            // Copies 8 KiB chunks until a read returns 0 or throws, so a failing source ends the
            // entry early instead of failing it. The CRC of exactly the copied bytes goes to
            // m_CRC32, and the count is returned as the entry size.
            int DefaultBufferSize = 8192;
            
            Byte[] Buffer = new Byte[DefaultBufferSize];

            // The count is a long, so a copy past 2 GiB is counted in full.
            long TotalCopied = 0;

            CRC32 crc = new CRC32();

            while (true)
            {
                long cur_count = DefaultBufferSize;
                int read_count = 0;
                try
                {
                    read_count = Src.Read(Buffer, 0, (int)cur_count);
                }
                catch (Exception)
                {
                    read_count = 0;
                }

                if (read_count == 0)
                    break;

                Dst.Write(Buffer, 0, read_count);
                crc.AddBytes(Buffer, 0, read_count);
                TotalCopied = TotalCopied + read_count;
                // Each chunk is flushed so it reaches the client while the next one is read.
                m_Response.Flush();
            }

            m_CRC32 = crc.HashFinal();

            return TotalCopied;
        }

        /// <summary>
        /// Copies exactly TotalSize bytes in chunks of at most 64 KiB, each passed first through
        /// BandwidthController.AcquireDownloadToken with the entry's domain and user. A read of 0
        /// before TotalSize is reached throws, so a source shorter than TotalSize fails the entry.
        /// The CRC of the copied bytes replaces m_CRC32 for the data descriptor.
        /// </summary>
        private void CopyStream(System.IO.Stream Src, System.IO.Stream Dst, long TotalSize)
        {
            int DefaultBufferSize = 65536; //64KB

            Byte[] Buffer = new Byte[DefaultBufferSize];

            long TotalSizeForStatistics = TotalSize;

            CRC32 crc = new CRC32();

            while (TotalSize != 0)
            {
                long cur_count = TotalSize;
                if (cur_count > DefaultBufferSize)
                    cur_count = DefaultBufferSize;

                // The count returned by the token call, not the requested one, is what is read. A
                // short read is absorbed by subtracting read_count.
                cur_count = BandwidthController.AcquireDownloadToken(this.m_DomainId, cur_count , m_UserId);

                int read_count = Src.Read(Buffer, 0, (int)cur_count);
                if (read_count == 0)
                {
                    throw new Exception("[ZipStream]CopyStream Connection lost");
                }

                Dst.Write(Buffer , 0 , read_count);
                crc.AddBytes(Buffer, 0, read_count);
                TotalSize -= read_count;
                m_Response.Flush();
            }

            m_CRC32 = crc.HashFinal();
        }
    }
}
