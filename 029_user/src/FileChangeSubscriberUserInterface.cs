/*
 * Contract pairing AddChange, which takes a ChangeEntry, with a parameterless SendChanges.
 */
namespace user
{
    public interface FileChangeSubscriberUserInterface
    {
        void AddChange(ChangeEntry ce);
        void SendChanges();
    }
}
