/*
 * Disposable connection that hands out a DbTransaction and takes one back to end.
 */
using System;
using System.Data.Common;

namespace user
{
    public interface GladDataBaseConnection : IDisposable
    {
        DbTransaction StartTranscation();
        void EndTranscation(DbTransaction DbT);
    }
}
