/*
 * Queues commands for a local UI client, which fetches them one at a time over /mmc/uicmd and gets
 * a nop reply when nothing is pending. The queue keeps at most 20 commands and drops the oldest.
 * Every poll records mLastPollTime; any queue access 15 minutes or more after the last poll clears
 * the queue, so commands are not held for a client that has stopped polling. Restart backdates
 * that time so the next access clears.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Net;
using Newtonsoft.Json;

namespace PelleNex
{
    [DataContract(Namespace = "")]
    public class WebUICmd
    {
        private string mCmd;
        private string mPara1;
        private string mPara2;
        private string mPara3;
        
        public WebUICmd(string cmd, string p1, string p2, string p3)
        {
            mCmd = cmd;
            mPara1 = p1;
            mPara2 = p2;
            mPara3 = p3;            
        }
        [DataMember]
        [JsonProperty("Command")]
        public string Command
        {
            get
            {
                return mCmd;
            }
            set
            {
                mCmd = value;
            }
        }

        [DataMember]
        [JsonProperty("Para1")]
        public string Para1
        {
            get
            {
                return mPara1;
            }
            set
            {
                mPara1 = value;
            }
        }

        [DataMember]
        [JsonProperty("Para2")]
        public string Para2
        {
            get
            {
                return mPara2;
            }
            set
            {
                mPara2 = value;
            }
        }
        [DataMember]
        [JsonProperty("Para3")]
        public string Para3
        {
            get
            {
                return mPara3;
            }
            set
            {
                mPara3 = value;
            }
        }

        /// <summary>
        /// Serializes with indentation under the JsonProperty names; DefaultValueHandling.Include
        /// writes every parameter, null ones as null, so the client always receives all four
        /// fields.
        /// </summary>
        public string GetString()
        {
            string ret = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings
            {
                DefaultValueHandling = DefaultValueHandling.Include
            });
            return ret;
        }
    }

    public class WebUICmdCenter
    {
        protected static Queue<WebUICmd> mQueue = new Queue<WebUICmd>();
        /// <summary>
        /// Capacity of the queue; with 20 entries queued, the oldest is dropped to admit a new one.
        /// </summary>
        protected static int mMaxQueue = 20;
        protected static DateTime mLastPollTime = DateTime.Now;

        public static void Start()
        {
            LocalWebServer.AddRequestHandler("/mmc/uicmd", HandleGetCmd);
        }

        /// <summary>
        /// Drains every queued command after the stale check. Unlike HandleGetCmd it does not
        /// update mLastPollTime, so it does not count as a poll.
        /// </summary>
        public static List<WebUICmd> GetPendingCmd()
        {
            List<WebUICmd> cmdlist = new List<WebUICmd>();
            CleanupStaleCmd();
            lock (mQueue)
            {
                try
                {
                    while (mQueue.Count > 0)
                    {
                        cmdlist.Add(mQueue.Dequeue());
                    }
                }
                catch (Exception)
                {
                }
            }

            return cmdlist;
        }

        /// <summary>
        /// Returns one command per request, oldest first. The stale check runs before mLastPollTime
        /// is updated, so a poll that arrives 20 minutes after the previous one finds the queue
        /// cleared and gets nop; commands added after that poll are kept.
        /// </summary>
        private static void HandleGetCmd(HttpListenerContext context)
        {
            WebUICmd cmd = null;

            CleanupStaleCmd();

            lock (mQueue)
            {
                try
                {
                    if (mQueue.Count > 0)
                    {
                        cmd = mQueue.Dequeue();
                    }
                }
                catch (Exception)
                {
                }
            }//end of lock

            mLastPollTime = DateTime.Now;//we have a client doing polling
            if (cmd == null)
            {
                cmd = new WebUICmd("nop", "nop", "nop", "nop");
            }
            else
            {
                GTrace.TraceI("[UICmd][get]" + cmd.Command + "," + cmd.Para1 + "," + cmd.Para2);
            }

            LocalWebServer.SendResponse(context, WebResultCode.Success, cmd.GetString());
        }

        /// <summary>
        /// True when no poll has happened for 15 minutes or more; the queue is cleared then, and
        /// every later access clears it again until a poll resets the time.
        /// </summary>
        private static bool CleanupStaleCmd()
        {
            lock (mQueue)//we use mQueue lock, whatever
            {
                TimeSpan diff = DateTime.Now - mLastPollTime;
                if (diff.TotalMinutes >= 15)//last connection was 15 minutes ago
                {
                    if (mQueue.Count > 0)
                    {
                        GTrace.TraceW("[UICmd][ClearStaled]" + mQueue.Count.ToString()+ "," + mLastPollTime.ToLocalTime().ToString() + "," + diff.TotalMinutes.ToString());
                        mQueue.Clear();
                    }
                    else
                    {
                        GTrace.TraceW("[UICmd][Staled]" + mLastPollTime.ToLocalTime().ToString() + "," + diff.TotalMinutes.ToString());
                    }
                    return true;
                }
                else
                    return false;
            }
        }
        
        /// <summary>
        /// When the queue is stale, the earlier commands are cleared but this one is still queued,
        /// so until a client polls, the queue holds only the newest command. Otherwise the oldest
        /// entry is dropped when 20 are already queued.
        /// </summary>
        public static void AddWebUICmd(string cmd, string p1, string p2, string p3)
        {
            WebUICmd entry = new WebUICmd(cmd, p1, p2, p3);
            bool IsStale = CleanupStaleCmd();
            if(IsStale == true)
            {
                GTrace.TraceI("[UICmd][add]" + cmd + "," + p1 + "," + p2 + ", staled, ignore");
            }

            GTrace.TraceI("[UICmd][add]" + cmd + "," + p1 + "," + p2);
            lock (mQueue)
            {
                if (mQueue.Count >= mMaxQueue)
                    mQueue.Dequeue();                
                mQueue.Enqueue(entry);
            }
        }

        /// <summary>
        /// The third parameter carries "1" for silent and "0" otherwise.
        /// </summary>
        public static void SysTrayNotify(string Title, string Body, bool silent = true)
        {
            if (silent == true)
            {
                AddWebUICmd("systray_notify", Title, Body, "1");
            }
            else
            {
                AddWebUICmd("systray_notify", Title, Body, "0");
            }
        }

        //client restart might missed previous cmds, clear pending list and let the client to re-sync
        public static void Restart()
        {
            // Two days back is far past the 15-minute limit, so the next add or fetch clears the
            // queue, and the next poll restarts the clock.
            mLastPollTime = DateTime.Now.AddDays(-2);
        }

    }
}
