/*
 * Entry point: registers a MacClientEnv as the client's OS environment, then starts the client
 * through MacClientShellControl and traces whether it started.
 */
using PelleNex;
using System.Security.Cryptography;

namespace macclientshell
{
    class Program
    {
        static void Main(string[] args)
        {
            ClientOSEnv.SetOSEnvImpl(new MacClientEnv());
                        
            if(MacClientShellControl.StartClient())
            {
                GTrace.TraceI("Client started");
            }
            else
            {
                GTrace.TraceI("Client failed to start");
            }
        }
    }
}
