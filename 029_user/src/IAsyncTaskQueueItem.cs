/*
 * Declares a single-method unit of work whose DoWork reports its outcome as a boolean.
 */
namespace user
{
    public interface IAsyncTaskQueueItem
    {
        bool DoWork();
    }
}
