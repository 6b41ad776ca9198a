/*
 * Exposes named flags and values backed by numbered counters held by ClientOSEnv; every read or
 * write goes straight through GetCounter or SetCounter, with no caching here. Boolean setters
 * store 1 or 0, and getters treat any nonzero value as true. Two flags instead test bits of the
 * account capability word at counter 42. The drive letter is stored as a character code, and
 * schedule-task changes are recorded by writing the tick count.
 */
using System;
using System.Runtime.Serialization.Json;

namespace PelleNex
{
    public class TraceCounter : CommonDefs
    {
        /// <summary>
        /// Reads only WOS_OFFLINE_MODE, unlike WOS_IS_OFFLINE, which also checks the forced flag.
        /// </summary>
        public static bool WOS_IS_OFFLINE_EX
        {
            get
            {
                return (GetCounter(WOS_OFFLINE_MODE) != 0);
            }

            set
            {
                if (value)
                {
                    SetCounter(WOS_OFFLINE_MODE, 1);
                }
                else
                {
                    SetCounter(WOS_OFFLINE_MODE, 0);
                }
            }
        }

        public static bool WOS_IS_FORCE_OFFLINE
        {
            get
            {
                return (GetCounter(WOS_FORCE_OFFLINE_FLAG) != 0);
            }

            set
            {
                if (value)
                {
                    SetCounter(WOS_FORCE_OFFLINE_FLAG, 1);
                }
                else
                {
                    SetCounter(WOS_FORCE_OFFLINE_FLAG, 0);
                }
            }
        }

        /// <summary>
        /// True when either offline counter (WOS_OFFLINE_MODE or WOS_FORCE_OFFLINE_FLAG) is nonzero.
        /// </summary>
        public static bool WOS_IS_OFFLINE
        {
            get
            {
                if (GetCounter(WOS_OFFLINE_MODE) != 0)
                {
                    return true;
                }

                if (GetCounter(WOS_FORCE_OFFLINE_FLAG) != 0)
                {
                    return true;
                }

                return false;
            }
        }

        public static bool WOS_KEEP_CMD_CHANNLE
        {
            get
            {
                // Tests a single bit of WOS_ACCOUNT_CAP; a capability value of 0x00000C00 contains
                // 0x400, so this yields true.
                return (WOS_ACCOUNT_CAP & (uint)0x00000400) == 0x00000400;
            }
        }

        public static bool WOS_NO_OFFLINE
        {
            get
            {
                // Same single-bit test as WOS_KEEP_CMD_CHANNLE, on bit 0x4000.
                return (WOS_ACCOUNT_CAP & (uint)0x00004000) == 0x00004000;
            }
        }

        public static bool WOS_TERM_MODE
        {
            get
            {
                return (GetCounter(WOS_TERM_MODE_FLAG) != 0);
            }

            set
            {
                if (value)
                {
                    SetCounter(WOS_TERM_MODE_FLAG, 1);
                }
                else
                {
                    SetCounter(WOS_TERM_MODE_FLAG, 0);
                }
            }
        }

        /// <summary>
        /// Raw capability word at counter index 42; the bit-test properties above read it again on
        /// each access.
        /// </summary>
        public static uint WOS_ACCOUNT_CAP
        {
            get
            {
                return GetCounter(42);
            }

            set
            {
                SetCounter(42, value);
            }
        }

        public static bool WOS_IS_SYNCING
        {
            get
            {
                // True for every status value except 0x29, including 0 when the counter was never
                // set.
                return (GetCounter(WOS_SYNC_STATUS) != 0x29);
            }
        }

        public static bool WOS_IS_SYNCED
        {
            get
            {
                return GetCounter(WOS_SYNC_FLAG) != 0;
            }
        }

        public static uint WOS_RUNNING_TASK_VER
        {
            get
            {
                return GetCounter(WOS_COUNTER_RUNNINGTASK);
            }

            set
            {
                SetCounter(WOS_COUNTER_RUNNINGTASK, value);
            }
        }

        /// <summary>
        /// The uint counter value is widened to long, so the result always lies between 0 and
        /// uint.MaxValue.
        /// </summary>
        public static long WOS_BANDWIDTH_INBOUND
        {
            get
            {
                return GetCounter(WOS_BW_INBOUND);
            }
        }

        public static long WOS_BANDWIDTH_OUTBOUND
        {
            get
            {
                return (long)GetCounter(WOS_BW_OUTBOUND);
            }
        }

        /// <summary>
        /// Stores Environment.TickCount reinterpreted as uint, so calls made at different ticks
        /// leave different values in the counter.
        /// </summary>
        public static void OnScheduleTaskChanged()
        {
            SetCounter(WOS_COUNTER_SCHEDULETASK, (uint)(Environment.TickCount));
        }

        /// <summary>
        /// Returns a one-character string built from the stored code, so 90 gives "Z"; a stored 0
        /// means no letter and yields null.
        /// </summary>
        public static string GetDriveLetter()
        {
            uint letter = (GetCounter(WOS_COUNTER_WEBDRV));
            if (letter == 0)
            {
                return null;
            }

            return new string((char)letter, 1);
        }

        /// <summary>
        /// Only the first character is stored, so "Z:\" is saved as 90. Null or empty input clears
        /// the counter to 0, which GetDriveLetter reports as null.
        /// </summary>
        public static void SetDriveLetter(string DriveLetter)
        {
            if (String.IsNullOrEmpty(DriveLetter))
            {
                SetCounter(WOS_COUNTER_WEBDRV, 0);
            }
            else
            {
                SetCounter(WOS_COUNTER_WEBDRV, Convert.ToUInt16(DriveLetter[0]));
            }
        }

        public static void SetCounter(uint Index, uint Value)
        {
            ClientOSEnv.SetCounter(Index, Value);
        }

        public static uint GetCounter(uint Index)
        {
            return ClientOSEnv.GetCounter(Index);
        }

        public static uint GetTraceLevel()
        {
            return ClientOSEnv.GetTraceLevel();
        }
    }
}
