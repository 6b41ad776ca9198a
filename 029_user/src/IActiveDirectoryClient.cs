/*
 * Declares Active Directory user lookups: one by email returns a single record, and two match a
 * search term and return sequences.
 */
using System.Collections.Generic;

namespace user
{
    public interface IActiveDirectoryClient
    {
        ActiveDirectoryUserDto FindUserByEmail(string email);
        IEnumerable<ActiveDirectoryUserDto> FindUsersByCommonNameOrEmail(string term);
        IEnumerable<ActiveDirectoryUserDto> FindUsersByUpnOrEmail(string term);
    }
}
