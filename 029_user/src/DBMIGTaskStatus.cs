/*
 * Four task states; members take implicit values 0 through 3 in declared order.
 */
namespace user
{
    public enum DBMIGTaskStatus
    {
        pending,
        running,
        failed,
        succeed,
    }
}
