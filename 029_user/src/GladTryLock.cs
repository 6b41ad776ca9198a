/*
 * Disposable guard that tries to take a Monitor lock within a timeout; HasLock reports success,
 * and Dispose releases the lock only when it was actually acquired.
 */
using System;
namespace user
{

  public class GladTryLock : IDisposable
  {
        private object locked;
        public bool HasLock { get; private set; }
        public GladTryLock(object obj, int millisecondsTimeout)
        {
            if (System.Threading.Monitor.TryEnter(obj, millisecondsTimeout))
            {
                this.HasLock = true;
                locked = obj;
            }
        }

        public void Dispose()
        {
            if (this.HasLock)
            {
                System.Threading.Monitor.Exit(locked);
                locked = null;
                this.HasLock = false;
            }
        }
  }

}
