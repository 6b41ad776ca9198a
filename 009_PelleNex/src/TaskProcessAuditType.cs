/*
 * Severity levels for task process audit entries; error implicitly equals 2.
 */
using user;
using System.Runtime.CompilerServices;

namespace PelleNex
{
    public enum TaskProcessAuditType
    {
        info = 0,

        warning = 1,

        error,
    }
}
