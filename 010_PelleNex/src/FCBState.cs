/*
 * Numeric file-state codes, running from none through new, syncing, cached and pending deletion to
 * system.
 */
using System;


namespace PelleNex
{
    public class FCBState
    {
        public const UInt32 FCB_STATE_NONE = 0;
        public const UInt32 FCB_STATE_NEW = 1;
        public const UInt32 FCB_STATE_SYNCING = 2; //being uploaded
        public const UInt32 FCB_STATE_CACHED = 3;   //local
        public const UInt32 FCB_STATE_DELPENDING = 4;
        public const UInt32 FCB_STATE_SYS = 5;
    }
}
