using System.Runtime.Serialization.Json;
using user;
using System.Security.Principal;
using System.Web;
using Microsoft.Win32;

namespace PelleNex
{
    //interface for management
    public interface IClientUIInterface
    {
        //core is calling ui
        void ExitClient();
        /// <summary>
        /// Sits beside ExitClient as a separate call; how the two differ is up to the
        /// implementation.
        /// </summary>
        void ForceExitClient();
        /// <summary>
        /// force is passed on to the implementation unchanged.
        /// </summary>
        void LogoutClient(bool force);
    }
}
