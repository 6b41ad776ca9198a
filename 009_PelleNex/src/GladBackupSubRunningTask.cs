/*
 * Wraps a GladSubtask so it can be bound in a UI: plain properties forward to the wrapped object.
 * Setting TotalSize, ProgressSize or Status also raises PropertyChanged for that property and for
 * the derived ProgressStatus, since that text depends on them. Through TaskProcessTrackInterface a
 * worker can report progress with IncreaseProgressSize and SetTotalSize, and the bound view
 * updates because both go through the notifying setters. The same GladSubtask is exposed through
 * SubTask, so changes made directly on it raise no notifications.
 */
using System;
using user;
using System.ComponentModel;

namespace PelleNex {
    public class GladBackupSubRunningTask : INotifyPropertyChanged, TaskProcessTrackInterface {
       private GladSubtask mSt;

       public GladBackupSubRunningTask(GladSubtask st) {
           mSt = st;
       }
       /// <summary>
       /// Creates its own empty GladSubtask, so SubTask never returns null for objects built here.
       /// </summary>
       public GladBackupSubRunningTask() {
           mSt = new GladSubtask();
       }
       //member
       public GladSubtask SubTask {
           get {
               return mSt;
           }
       }
       public string TaskId {
           get {
               return mSt.TaskId;
           }
           set {
               mSt.TaskId = value;
           }
       }
       public long SubtaskId {
           get {
               return mSt.SubtaskId;
           }
           set {
               mSt.SubtaskId = value;
           }
       }

       public string TaskName {
           get {
               return mSt.TaskName;
           }
           set {
               mSt.TaskName = value;
           }
       }

       public string TaskPara1 {
           get {
               return mSt.TaskPara1;
           }
           set {
               mSt.TaskPara1 = value;
           }
       }
       public string TaskPara2 {
           get {
               return mSt.TaskPara2;
           }
           set {
               mSt.TaskPara2 = value;
           }
       }
       public string TaskPara3 {
           get {
               return mSt.TaskPara3;
           }
           set {
               mSt.TaskPara3 = value;
           }
       }
       public long TotalSize {
           get {
               return mSt.TotalSize;
           }
           set {
               mSt.TotalSize = value;
               // ProgressStatus has no setter, so its change is announced from each setter it
               // reads.
               NotifyPropertyChanged("TotalSize");
               NotifyPropertyChanged("ProgressStatus");
           }
       }
       public long ProgressSize {
           get {
               return mSt.ProgressSize;
           }
           set {
               mSt.ProgressSize = value;
               NotifyPropertyChanged("ProgressSize");
               NotifyPropertyChanged("ProgressStatus");
           }
       }
       public string Note {
           get {
               return mSt.Note;
           }
           set {
               mSt.Note = value;
           }
       }
       public object Para {
           get {
               return mSt.Para;
           }
           set {
               mSt.Para = value;
           }
       }
       public string Status {
           get {
               return mSt.Status;
           }
           set {
               mSt.Status = value;
               NotifyPropertyChanged("Status");
               NotifyPropertyChanged("ProgressStatus");
           }
       }
       public DateTime CreateTime {
           get {
               return mSt.CreateTime;
           }
           set {
               mSt.CreateTime = value;
           }
       }
       //derived property
       public string ProgressStatus {
           get {
               // Empty while the total is unknown; for ProgressSize 512 and TotalSize 1024 it
               // returns FormatBytes(512) + " of " + FormatBytes(1024).
               if (TotalSize == 0) {
                   return "";
               }
               else {
                   return CommonUtilsShared.FormatBytes(ProgressSize) + " of " + CommonUtilsShared.FormatBytes(TotalSize);
               }
           }
       }
       public void IncreaseProgressSize(long delta) {
           // Goes through the ProgressSize setter so that listeners are notified on each
           // increment.
           ProgressSize += delta;
       }
       public void SetTotalSize(long Total) {
           TotalSize = Total;
       }
       //property notify
       public event PropertyChangedEventHandler PropertyChanged;
       /// <summary>
       /// All shown callers pass the property name explicitly; the CallerMemberName default applies
       /// only when it is omitted.
       /// </summary>
       private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "") {
           if (this.PropertyChanged != null)
               PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
       }
    }
}
