/*
 * Lets task code set a total size and add progress deltas.
 */
using user;
using Newtonsoft.Json.Linq;

namespace PelleNex
{
    public interface TaskProcessTrackInterface {
        void IncreaseProgressSize(long delta);
        void SetTotalSize(long Total);
    }
}
