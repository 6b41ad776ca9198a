using System;
using System.Runtime.Serialization.Json;

namespace PelleNex
{
    /// <summary>
    /// Thin typed accessors over numbered process-wide counters held by ClientOSEnv. The index
    /// numbers are the contract, so changing one breaks every reader of that slot.
    /// </summary>
    public class TraceCounter : CommonDefs
    {
        public static bool WOS_IS_OFFLINE_EX
        {
            get
            {
                return (GetCounter(53) != 0);
            }

            set
            {
                if (value)
                {
                    SetCounter(53, 1);
                }
                else
                {
                    SetCounter(53, 0);
                }
            }
        }

        public static bool WOS_IS_FORCE_OFFLINE
        {
            get
            {
                return (GetCounter(70) != 0);
            }

            set
            {
                if (value)
                {
                    SetCounter(70, 1);
                }
                else
                {
                    SetCounter(70, 0);
                }
            }
        }

        /// <summary>
        /// True when either offline counter (53 or 70) is nonzero.
        /// </summary>
        public static bool WOS_IS_OFFLINE
        {
            get
            {
                if (GetCounter(53) != 0)
                {
                    return true;
                }

                if (GetCounter(70) != 0)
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
                // Both capability checks test single bits of the account capability counter (42).
                return (WOS_ACCOUNT_CAP & (uint)0x00000400) == 0x00000400;
            }
        }

        public static bool WOS_NO_OFFLINE
        {
            get
            {
                return (WOS_ACCOUNT_CAP & (uint)0x00004000) == 0x00004000;
            }
        }

        public static bool WOS_TERM_MODE
        {
            get
            {
                return (GetCounter(71) != 0);
            }

            set
            {
                if (value)
                {
                    SetCounter(71, 1);
                }
                else
                {
                    SetCounter(71, 0);
                }
            }
        }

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
                // Syncing is reported for any value other than 0x29, so an unset counter (0) also
                // reads as syncing.
                return (GetCounter(72) != 0x29);
            }
        }

        public static bool WOS_IS_SYNCED
        {
            get
            {
                return GetCounter(89) != 0;
            }
        }

        public static uint WOS_RUNNING_TASK_VER
        {
            get
            {
                return GetCounter(26);
            }

            set
            {
                SetCounter(26, value);
            }
        }

        public static long WOS_BANDWIDTH_INBOUND
        {
            get
            {
                return GetCounter(88);
            }
        }

        public static long WOS_BANDWIDTH_OUTBOUND
        {
            get
            {
                return (long)GetCounter(87);
            }
        }

        public static void OnScheduleTaskChanged()
        {
            // Stores the current tick count as a change stamp. The int is cast to uint, so
            // wraparound or negative ticks are kept bit for bit.
            SetCounter(27, (uint)(Environment.TickCount));
        }

        public static string GetDriveLetter()
        {
            uint letter = (GetCounter(23));
            if (letter == 0)
            {
                return null;
            }

            // The counter holds the UTF-16 code of a single character; 0 means no drive letter is
            // set.
            return new string((char)letter, 1);
        }

        public static void SetDriveLetter(string DriveLetter)
        {
            if (String.IsNullOrEmpty(DriveLetter))
            {
                SetCounter(23, 0);
            }
            else
            {
                // Only the first character is stored, so "D:\" is saved as 'D'.
                SetCounter(23, Convert.ToUInt16(DriveLetter[0]));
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
