/*
 * Declares read-only string access to a task's identifier and its current status.
 */
namespace user
{
    public interface MigrationTaskInterface
    {
        string GetCurrentStatus();
        string GetTaskId();
    }
}
