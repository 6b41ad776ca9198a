/*
 * Declares three members for handling ChangeEntry items; implementations define the order of the
 * calls.
 */
namespace user
{
    public interface GladSubscriberInterface
    {
        void StartForChangeHandling();
        void ProcessChange(ChangeEntry ce);
        void SendChangeNotifications();
    }
}
