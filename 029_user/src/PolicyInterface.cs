/*
 * Declares a named policy with a read-only Guid that is configured through Parse from a name and a
 * string array, then tested against a path and its tag entries.
 */
using System;
using System.Collections.Generic;

namespace user
{
    public interface PolicyInterface
    {
        string PolicyName { get; set; }
        System.Guid PolicyId { get; }
        bool Parse(string Name, string[] Config);
        string PolicyType { get; }
        string PolicyDescription { get; }
        bool Applied(string Path, List<GladTagEntry> TagEntries);
    }
}
