using System;

namespace user
{
    /// <summary>
    /// A connection to a Windows share under the given account (mpr WNetAddConnection2 through
    /// NetworkDrive), dropped on Dispose. Where there is no such API (Linux) Connected stays false.
    /// </summary>
    public class UNCConnection : IDisposable
    {
        public string UNCPath;
        public bool Connected = false;
        public int LastError = 0;

        public UNCConnection(string UNCPath, string User, string Domain, string Password)
        {
            this.UNCPath = UNCPath;
            try
            {
                string account = string.IsNullOrEmpty(Domain) ? User : Domain + "\\" + User;
                LastError = new NetworkDrive().MapNetworkDrive(UNCPath, null, account, Password);
                Connected = LastError == 0;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[UNCConnection]" + UNCPath + "," + e.Message);
            }
        }

        public bool IsShareAlive(string SharePath)
        {
            return Connected && NetworkDrive.IsShareAlive(UNCPath);
        }

        public void Dispose()
        {
            if (!Connected)
                return;
            Connected = false;
            try
            {
                NetworkDrive.CloseConn(UNCPath);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[UNCConnection]close:" + UNCPath + "," + e.Message);
            }
        }
    }
}
