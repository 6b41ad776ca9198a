/*
 * Enumerates six component names, from userlib to tfsvr, for trace use.
 */
using System.Security.AccessControl;
using System.Runtime.CompilerServices;

namespace userlib
{
    public enum TraceComponents
    {
        userlib, nst, mgmt, portal, cloudmon, tfsvr
    }
}
