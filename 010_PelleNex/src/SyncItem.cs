/*
 * Plain data holder for one path to sync, with folder, subtree, offline-parent and progress flags.
 */
using System;

namespace PelleNex
{
    public class SyncItem
    {
        public String ItemPath { get; set; }
        public bool IsFolder { get; set; }
        public bool IncludeSubtree { get; set; }

        public String OfflineParent { get; set; }

        public bool ShowProgress { get; set; }
    }
}
