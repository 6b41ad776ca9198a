/*
 * Holds file or directory metadata in settable properties. Constructors fill these properties from
 * a name, a name and size, a FileInfo or a DirectoryInfo, and the 64-bit length is stored as two
 * 32-bit halves.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace VelteZo
{
    public class GladNodeInfo
    {
        private string m_Name;
       
        private FileAttributes m_Attributes = FileAttributes.Normal;
        
        /// <summary>
        /// Holds local time from DateTime.Now until set; the FileInfo and DirectoryInfo
        /// constructors replace it with UTC values.
        /// </summary>
        private DateTime m_CreationTimeUtc = System.DateTime.Now;
        
        private DateTime m_LastWriteTimeUtc = System.DateTime.Now;
        
        /// <summary>
        /// Low and high 32 bits of the length.
        /// </summary>
        private int m_SizeLow = 0;
        private int m_SizeHi = 0;

        /// <summary>
        /// No constructor sets this, so it stays null until assigned.
        /// </summary>
        private string m_Ext;

        public GladNodeInfo() { m_Name = "Dummt"; }

        public GladNodeInfo(string name)
        {
            m_Name = name;
        }

        /// <summary>
        /// Sets only the low half, so SizeHigh stays 0.
        /// </summary>
        public GladNodeInfo(string name, int size)
        {
            m_Name = name;
            m_SizeLow = size;
        }
        public GladNodeInfo(FileInfo f)
        {
            m_Name = f.Name;
            m_Attributes = f.Attributes;
            m_CreationTimeUtc = f.CreationTimeUtc;
            m_LastWriteTimeUtc = f.LastWriteTimeUtc;
            long length = f.Length;
            // The unchecked casts keep bit patterns: 5000000000 gives SizeHi 1 and SizeLow
            // 705032704, and 3000000000 gives SizeHi 0 and a negative SizeLow of -1294967296.
            m_SizeLow = unchecked((int)(length & 0xFFFFFFFFL));
            m_SizeHi = unchecked((int)(length >> 32));
        }

        /// <summary>
        /// Directories keep both size halves at 0.
        /// </summary>
        public GladNodeInfo(DirectoryInfo f)
        {
            m_Name = f.Name;
            m_Attributes = f.Attributes;
            m_CreationTimeUtc = f.CreationTimeUtc;
            m_LastWriteTimeUtc = f.LastWriteTimeUtc;
        }

        public string Name
        {
            get
            {
                return (m_Name);
            }
            set
            {
                m_Name = value;
            }
        }

        public FileAttributes Attributes
        {
            get
            {
                return (m_Attributes);
            }
            set
            {
                m_Attributes = value;
            }
        }

        public DateTime CreationTimeUtc
        {
            get
            {
                return (m_CreationTimeUtc);
            }
            set
            {
                m_CreationTimeUtc = value;
            }
        }

        public DateTime LastWriteTimeUtc
        {
            get
            {
                return (m_LastWriteTimeUtc);
            }
            set
            {
                m_LastWriteTimeUtc = value;
            }
        }

        public int SizeLow
        {
            get
            {
                return (m_SizeLow);

            }
            set
            {
                m_SizeLow = value;
            }
        }

        public int SizeHigh
        {
            get
            {
                return (m_SizeHi);
            }
            set
            {
                m_SizeHi = value;
            }
        }

        public string Ext
        {
            get
            {
                return (m_Ext);
            }
            set
            {
                m_Ext = value;
            }
        }
    }
}
