/*
 * Passes progress reports straight to a GladSubtask: deltas add to ProgressSize, and TotalSize is
 * replaced, without raising change notifications.
 */
using user;

namespace PelleNex {
    public class BackupTaskTracker : TaskProcessTrackInterface {
        private GladSubtask mSubTask;
        public BackupTaskTracker(GladSubtask gt) {
            mSubTask = gt;
        }
        public void IncreaseProgressSize(long delta) {
            mSubTask.ProgressSize += delta;
        }
        public void SetTotalSize(long Total) {
            mSubTask.TotalSize = Total;
        }
    }
}
