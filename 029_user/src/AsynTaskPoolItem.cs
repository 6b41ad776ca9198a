/*
 * Interfaces for handling one GladSubtask and for work returning Result.
 */
namespace user
{
    public interface AsyncTaskHandlerInterface
    {
        void HandleSingleTask(GladSubtask subTask);
    }

    public interface AsynTaskPoolItem
    {
        Result DoWork();
    }
}
