using user;


namespace PelleNex
{
    //cloud info operations
    public enum CloudInfoOps
    {
        add, 
        update, 
        delete,
        /// <summary>
        /// nop means no change is made to the cloud info.
        /// </summary>
        nop
    }

    //interface to subtask
    public interface AsyncTaskHandlerInterface
    {
        //handle single task
        void HandleSingleTask(GladBackupSubRunningTask subTask);
    }
    //interface for scheduled task
    public interface AsyncScheduleTaskHandlerInterface
    {
        //scheduled task 
        void HandleScheduledSingleTask(SubTask subTask);
    }

    //async work item
    public interface AsyncWorkItem
    {
        /// <summary>
        /// Runs one item; any result goes back through AsyncWorkItemTracker.OnWorkDown.
        /// </summary>
        void DoWork();
    }
    //callback interface for item trakced.
    public interface AsyncWorkItemTracker
    {
        //worker item is done
        void OnWorkDown(object Result);
    }
}
