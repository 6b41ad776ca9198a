/*
 * Contract for local user creation and a DiscoverDFS path lookup, both returning strings.
 */
using System.Security.Principal;

namespace user
{
    public interface FileSysSupporterInterface
    {
        string CreateLocalUser(string UserName, string Password);
        string DiscoverDFS(string Path);
    }
}
