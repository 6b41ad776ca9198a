/*
 * Wraps file check-in, file check-out and cloud proxy commands as work items for asynchronous
 * execution, and starts and stops the client's background services in a fixed order. The check-in
 * and check-out items call the pending check-in manager, trace the outcome and raise a system tray
 * notice. The proxy item just runs the given handler with the command id, name and parameter.
 */
using System;
using DraviFen;

namespace PelleNex
{
    public class AsyncCheckin : AsyncWorkItem
    {
        string mUri;
        public AsyncCheckin(string Uri)
        {
            mUri = Uri;
        }
        public void DoWork()
        {
            WOSRESULT mresult = PendingCheckInMgr.CheckinFile(mUri);
            if (mresult.Success)
            {
                GTrace.TraceI("[AsyncCheckin]" + mUri);
                WebUICmdCenter.SysTrayNotify("File Checked In", mUri, false);
            }
            else
            {
                GTrace.TraceW("[AsyncCheckin] FAILED " + mUri);
                WebUICmdCenter.SysTrayNotify("Check In Failed", mUri, false);
            }
        }
    }

    public class AsyncCheckout : AsyncWorkItem
    {
        string mUri;
        public AsyncCheckout(string Uri)
        {
            mUri = Uri;
        }
        public void DoWork()
        {
            WOSRESULT mresult = PendingCheckInMgr.CheckoutFile(mUri);
            if (mresult.Success)
            {
                GTrace.TraceI("[AsyncCheckout]" + mUri);
                WebUICmdCenter.SysTrayNotify("File Checked Out", mUri, false);
            }
            else
            {
                GTrace.TraceW("[AsyncCheckout] FAILED " + mUri);
                // Unlike the check-in failure, the tray message here shows the failure reason
                // rather than the URI.
                WebUICmdCenter.SysTrayNotify("Check Out Failed", mresult.Reason, false);
            }
        }
    }


    public class ClientDevicesMgr
    {
        public static bool Start()
        {
            // The task scheduler is initialized first here and uninitialized last in Stop. Restore
            // is skipped on mac, and the task process and attached folders run only for the
            // .NET-only client.
            TaskScheduler.Initialize();
            ClientFileSystem.Start();
            CloudPorxy.Start();

            if (ClientOSEnv.ClientEnvType != EnvOSType.mac)
            {
                RestoreManager.Start();
            }

            if (ClientOSEnv.DotNetOnlyClient)
            {
                TaskScheduler.StartTaskProcess();
                AttachedFolderMgr.Start();
            }

            return (true);
        }
        public static bool Stop()
        {
            // Shutdown runs the Start steps in reverse, then restarts the web UI command center.
            if (ClientOSEnv.DotNetOnlyClient)
            {
                AttachedFolderMgr.Stop();
                TaskScheduler.StopTaskProcess();
            }
            CloudPorxy.Stop();
            ClientFileSystem.Stop();
            TaskScheduler.UnInitialize();
            WebUICmdCenter.Restart();
            return (true);
        }


        public static bool Initialize()
        {
            // The local web server is started here, apart from Start, so Stop does not stop it.
            LocalWebServer.Start();
            return (true);
        }

        public static bool Uninitialize()
        {
            return (true);
        }
    }

    public class AsyncHandleCloudProxyCmd : AsyncWorkItem
    {
        string mCmdId;
        string mCmd;
        string mPara;
        ProxyCommandHandler mHandler;
        public AsyncHandleCloudProxyCmd(ProxyCommandHandler handler, string CmdId, string Cmd, string Para)
        {
            mCmdId = CmdId;
            mCmd = Cmd;
            mPara = Para;
            mHandler = handler;
        }
        public void DoWork()
        {
            // The handlers in the command map send their own response for CmdId.
            mHandler(mCmdId, mCmd, mPara);
        }
    }
}
