/*
 * Produces two 100-byte key buffers for the process and hands out leading bytes of them.
 * SysKeyMgr's static constructor fills both buffers once: through AccessKeyMgr64 when the process
 * is 64-bit and through AccessKeyMgr32 otherwise. GetBytes_Key and GetBytes_IV then copy from
 * those stored buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace user
{
    public class AccessKeyMgr64
    {
        // The native GladCtrl64.dll is replaced by the managed stand-in in stubs/GladCtrl.
        public static bool GenerateSecKey(string lpPathName, byte[] lpBuffer, uint bufferlen) { return GladCtrl.NativeMethods.GenerateSecKey(lpPathName, lpBuffer, bufferlen); }

        /// <summary>
        /// Same shape as GenerateSecKey, but calls GenerateSecKey1 to fill the buffer used for
        /// SysKey1.
        /// </summary>
        public static bool GenerateSecKey1(string lpPathName, byte[] lpBuffer, uint bufferlen) { return GladCtrl.NativeMethods.GenerateSecKey1(lpPathName, lpBuffer, bufferlen); }


        /// <summary>
        /// Passes DateTime.Now.ToString() as lpPathName and fills the caller's buffer in place. The
        /// callee's success flag is returned unchanged.
        /// </summary>
        public static bool GetSysEncKey(byte[] buffer, UInt32 bufflen)
        {
            string szPath = DateTime.Now.ToString();

            bool bSuccess = GenerateSecKey(szPath, buffer, bufflen);

            return bSuccess;
        }

        public static bool GetSysEncKey1(byte[] buffer, UInt32 bufflen)
        {
            string szPath = DateTime.Now.ToString();
            bool bSuccess = GenerateSecKey1(szPath, buffer, bufflen);

            return bSuccess;
        }


    }

    public class SysKeyMgr
    {
        private static byte[] SysKey = null;
        private static byte[] SysKey1 = null;

        /// <summary>
        /// Any exception from InitializeSysKey surfaces as TypeInitializationException, and
        /// SysKeyMgr cannot be used afterwards in that application domain.
        /// </summary>
        static SysKeyMgr()
        {
            InitializeSysKey();
        }

        public static void InitializeSysKey()
        {
            Trace.WriteLine("[AccessMgr]:InitializeSysKey");
            // IntPtr.Size is 8 in a 64-bit process, which selects AccessKeyMgr64.
            bool bit64 = (IntPtr.Size == 8);

            if (bit64)
            {
                byte[] am = new byte[100];
                if (!AccessKeyMgr64.GetSysEncKey(am, 100))
                    throw new Exception("Failed to initialize syskey");
                // The static field is assigned only after the fill succeeds, so on failure it
                // stays null and the exception is thrown instead.
                SysKey = am;

                byte[] am1 = new byte[100];
                if (!AccessKeyMgr64.GetSysEncKey1(am1, 100))
                    throw new Exception("Failed to initialize syskey1");
                SysKey1 = am1;
            }
            else
            {
                byte[] am = new byte[100];
                if (!AccessKeyMgr32.GetSysEncKey(am, 100))
                    throw new Exception("Failed to initialize syskey");
                SysKey = am;

                byte[] am1 = new byte[100];
                if (!AccessKeyMgr32.GetSysEncKey1(am1, 100))
                    throw new Exception("Failed to initialize syskey1");
                SysKey1 = am1;
            }

        }

        /// <summary>
        /// Copies the first n bytes of SysKey. n must be at most 100, the buffer length, or the
        /// loop throws IndexOutOfRangeException. n = 0 returns an empty array.
        /// </summary>
        public static byte[] GetBytes_Key(int n)
        {
            byte[] res = new byte[n];
            for (int i = 0; i < n; i++)
            {
                res[i] = SysKey[i];
            }
            return res;
        }


        /// <summary>
        /// Same copy from SysKey1; for example, GetBytes_IV(16) returns bytes 0 to 15 of that
        /// buffer.
        /// </summary>
        public static byte[] GetBytes_IV(int n)
        {
            byte[] res = new byte[n];
            for (int i = 0; i < n; i++)
            {
                res[i] = SysKey1[i];
            }
            return res;
        }

    }

}
