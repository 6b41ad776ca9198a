/*
 * Wraps a named Windows file mapping in GladMMF, and builds on it GladIPCInt64Table, a fixed-size
 * array of Int64 values shared by processes that open the same name. GladMMF opens an existing
 * mapping by name or creates one with an explicit security descriptor. It then maps a view of the
 * requested size and copies bytes in and out by offset, with a bounds check against that size.
 * GladIPCInt64Table turns an index into a byte offset of index times eight and converts values
 * through BitConverter. Failures are mostly reported through return values (null, false or 0) and
 * trace output rather than exceptions.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
namespace user
{
    public class GladMMF : IDisposable
    {
        /// <summary>
        /// This private extern takes the SECURITY_ATTRIBUTES class. The static overload below with
        /// the same name splits a 64-bit size and builds that object.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "CreateFileMapping", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr CreateFileMapping(IntPtr hFile,
                SECURITY_ATTRIBUTES lpAttributes,
                FileMapProtection flProtect,
                Int32 dwMaxSizeHi,
                Int32 dwMaxSizeLow,
                String lpName);

        [DllImport("kernel32.dll", EntryPoint = "OpenFileMapping", SetLastError = true)]
        internal static extern IntPtr OpenFileMapping(FileMapAccess DesiredAccess,
           bool bInheritHandle, string lpName);
        [DllImport("Kernel32", EntryPoint = "MapViewOfFile", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr MapViewOfFile(IntPtr hFileMapping,
                                            FileMapAccess dwDesiredAccess,
                                            Int32 dwFileOffsetHigh,
                                            Int32 dwFileOffsetLow,
                                            Int32 dwNumberOfBytesToMap);


        [DllImport("kernel32.dll", EntryPoint = "FlushViewOfFile")]
        internal static extern bool FlushViewOfFile(IntPtr lpBaseAddress,
           int dwNumberOfBytesToFlush);
        [DllImport("kernel32", EntryPoint = "UnmapViewOfFile")]
        internal static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hFile);

        [DllImport("kernel32.dll", EntryPoint = "GetSystemInfo")]
        internal static extern void GetSystemInfo(
                    [MarshalAs(UnmanagedType.Struct)] ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// Declared as a class rather than a struct so the marshaller passes it by reference, as a
        /// pointer to the structure, which is the form CreateFileMapping takes for lpAttributes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        /// <summary>
        /// Fields follow the Win32 SYSTEM_INFO order, so GetSystemInfo can fill the struct with
        /// default sequential layout. The processor union comes first.
        /// </summary>
        internal struct SYSTEM_INFO
        {
            internal _PROCESSOR_INFO_UNION uProcessorInfo;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort dwProcessorLevel;
            public ushort dwProcessorRevision;
        }

        /// <summary>
        /// Explicit offsets overlay the 32-bit OEM id with its two 16-bit halves, mirroring the
        /// Win32 union.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct _PROCESSOR_INFO_UNION
        {
            [FieldOffset(0)]
            internal uint dwOemId;
            [FieldOffset(0)]
            internal ushort wProcessorArchitecture;
            [FieldOffset(2)]
            internal ushort wReserved;
        }

        /// <summary>
        /// m_hMMF is the mapping handle and m_hMVF is the base address of the mapped view. Both
        /// stay zero if construction fails, which Read and Write check for. m_Size is the caller's
        /// requested size and bounds every access.
        /// </summary>
        IntPtr m_hMMF = IntPtr.Zero;
        IntPtr m_hMVF = IntPtr.Zero;
        long m_Size = 0;

        [Flags]
        internal enum FileMapAccess : uint
        {
            FileMapCopy = 0x0001,
            FileMapWrite = 0x0002,
            FileMapRead = 0x0004,
            FileMapAllAccess = 0x001f,
            fileMapExecute = 0x0020,
        }

        [Flags]
        internal enum FileMapProtection : uint
        {
            PageReadonly = 0x02,
            PageReadWrite = 0x04,
            PageWriteCopy = 0x08,
            PageExecuteRead = 0x20,
            PageExecuteReadWrite = 0x40,
            SectionCommit = 0x8000000,
            SectionImage = 0x1000000,
            SectionNoCache = 0x10000000,
            SectionReserve = 0x4000000,
        }


        /// <summary>
        /// Creates a named mapping with an inheritable handle and a protected DACL (no inherited
        /// entries). The DACL grants generic-all to LocalSystem, built-in Administrators and the
        /// current user's SID. The 64-bit size is split into high and low parts by dividing by
        /// Int32.MaxValue; for a small size such as 800, the high part is 0 and the low part is
        /// 800.
        /// </summary>
        internal static IntPtr CreateFileMapping(
                            FileMapProtection flProtect,
                            long ddMaxSize,
                            string lpName)
        {
            int iMaxSizeHi = (int)(ddMaxSize / Int32.MaxValue);
            int iMaxSizeLow = (int)(ddMaxSize % Int32.MaxValue);

            string userSid = WindowsIdentity.GetCurrent().User.Value;
            System.Security.AccessControl.RawSecurityDescriptor sd = new RawSecurityDescriptor("D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GA;;;" + userSid + ")");
            SECURITY_ATTRIBUTES sa1 = new SECURITY_ATTRIBUTES();
            sa1.nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
            sa1.bInheritHandle = 1;
            byte[] sdBytes = new byte[sd.BinaryLength];
            sd.GetBinaryForm(sdBytes, 0);
            // The descriptor is copied into unmanaged memory because SECURITY_ATTRIBUTES holds it
            // as a raw pointer.
            sa1.lpSecurityDescriptor = Marshal.AllocHGlobal(sdBytes.Length);
            Marshal.Copy(sdBytes, 0, sa1.lpSecurityDescriptor, sdBytes.Length);
            return CreateFileMapping(IntPtr.Zero,
                sa1, flProtect, iMaxSizeHi, iMaxSizeLow, lpName);
        }


        /// <summary>
        /// Splits the 64-bit offset the same way as CreateFileMapping. The constructor passes 0, so
        /// the view starts at the beginning of the mapping.
        /// </summary>
        internal static IntPtr MapViewOfFile(
                          IntPtr hFileMapping,
                          FileMapAccess dwDesiredAccess,
                          long ddFileOffset,
                          int dwNumberOfBytesToMap)
        {
            int iFileOffsetHigh = (int)(ddFileOffset / Int32.MaxValue);
            int iFileOffsetLow = (int)(ddFileOffset % Int32.MaxValue);

            return MapViewOfFile(hFileMapping, dwDesiredAccess,
                       iFileOffsetHigh, iFileOffsetLow, dwNumberOfBytesToMap);
        }


        /// <summary>
        /// Opening first lets a process attach to a mapping that another process already created
        /// under the same name. A new mapping is created at the given size only when the open
        /// fails. The view then maps size bytes from offset 0 for reading and writing, so size must
        /// fit in an int.
        /// </summary>
        public GladMMF(string Name, long size)
        {
            Trace.WriteLine("[GladMMF]Initialize:" + Name + "," + size);
            // The size is recorded before anything else, so an attached mapping is still bounded
            // by the caller's size rather than the size it was created with.
            m_Size = size;
            try
            {
                m_hMMF = OpenFileMapping(FileMapAccess.FileMapAllAccess, false, Name);
                if (m_hMMF == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    Trace.WriteLine("[GladMMF]Initialize:" + Name + ",failed to open" + err);
                    m_hMMF = CreateFileMapping(
                                FileMapProtection.PageReadWrite,
                                size,
                                Name);
                    if (m_hMMF == IntPtr.Zero)
                    {
                        err = Marshal.GetLastWin32Error();
                        Trace.WriteLine("[GladMMF]Initialize:" + Name + ",failed" +err);
                        return;
                    }
                }
                m_hMVF = MapViewOfFile(m_hMMF,
                                FileMapAccess.FileMapWrite | FileMapAccess.FileMapRead,
                                0,
                                (int)size);
                if (m_hMVF == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    Trace.WriteLine("[GladMMF]Initialize:" + Name + ",failed to map" + err);
                    return;
                }
                Trace.WriteLine("[GladMMF]Initialize:" + Name + ", done");
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Copies Data into the view at Offset, byte by byte. Returns false when no view is mapped
        /// or when Offset + Data.Length exceeds the size. For example, with size 800, 8 bytes at
        /// offset 792 fit, while 8 bytes at offset 796 do not.
        /// </summary>
        public bool Write(int Offset, byte[] Data)
        {
            try
            {
                if (m_hMVF == IntPtr.Zero)
                    return false;
                unsafe
                {
                    byte* p = (byte*)((IntPtr)m_hMVF).ToPointer();
                    if ((UInt64)p == 0)
                        return false;
                    if (Offset + Data.Length > m_Size)
                        return false; 
                    for (int i =0;i<Data.Length; i++)
                    {
                        *(p + Offset + i) = Data[i];
                    }
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Returns a new array of Len bytes copied from Offset, or null under the same conditions
        /// that make Write return false.
        /// </summary>
        public byte[] Read(int Offset, int Len)
        {
            byte[] ret;
            try
            {
                if (m_hMVF == IntPtr.Zero)
                    return null;
                unsafe
                {
                    byte* p = (byte*)((IntPtr)m_hMVF).ToPointer();
                    if ((UInt64)p == 0)
                        return null;
                    if (Offset + Len > m_Size)
                        return null; 
                    ret = new byte[Len];
                    for (int i = 0; i < Len; i++)
                    {
                        ret[i] = *(p + Offset + i);
                    }
                }
                return ret;
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// Unmaps the view first, then closes the mapping handle.
        /// </summary>
        public void Dispose()
        {
            if (m_hMVF != IntPtr.Zero)
                UnmapViewOfFile(m_hMVF);
            if (m_hMMF != IntPtr.Zero)
                CloseHandle(m_hMMF);
            m_hMMF = IntPtr.Zero;
        }

    }

    /// <summary>
    /// Fixed-length table of Int64 slots stored in a GladMMF of Count times eight bytes. Processes
    /// that construct it with the same name and count share the values.
    /// </summary>
    public class GladIPCInt64Table
    {
        public int m_MaxCount = 0;
        int m_UnitSize = 0;
        GladMMF m_MMF = null;
        public GladIPCInt64Table(string name, int Count )
        {
            // The unit size is the byte length BitConverter produces for an Int64, which is 8, so
            // a Count of 100 gives an 800-byte mapping.
            Int64 a = 0;
            byte[] b=BitConverter.GetBytes (a);
                        m_UnitSize = b.Length;
            m_MaxCount = Count;
            m_MMF = new GladMMF(name, Count * m_UnitSize);
        }
        /// <summary>
        /// Slot Index occupies bytes Index*8 through Index*8+7, so Index 3 reads bytes 24 to 31.
        /// Returns 0 when the mapping is missing, the index is at or past m_MaxCount, or the read
        /// fails, so a stored 0 and a failure look the same.
        /// </summary>
        public Int64 GetAt(int Index)
        {
            if (m_MMF == null)
                return 0;
            if (Index >= m_MaxCount)
                return 0;
            byte[] b = null;
            try
            {
                b= m_MMF.Read(Index * m_UnitSize, m_UnitSize);
                if (b == null)
                    return 0;
                // Bytes are read in BitConverter's machine byte order, which matches how SetAt
                // writes them.
                return BitConverter.ToInt64(b, 0);

            }
            catch (Exception)
            {
                return 0;
            }            
        }
        /// <summary>
        /// Writes val into slot Index using the same offset rule as GetAt. An index at or past
        /// m_MaxCount returns false without touching memory.
        /// </summary>
        public bool SetAt(int Index , Int64 val)
        {
            if (m_MMF == null)
                return false;
            if (Index >= m_MaxCount)
                return false;

            byte[] b = null;
            try
            {
                b = BitConverter.GetBytes(val);
                if (b == null)
                    return false;
                m_MMF.Write(Index * m_UnitSize, b);
                return true;

            }
            catch (Exception )
            {
                return false;
            } 
        }
    }



}
