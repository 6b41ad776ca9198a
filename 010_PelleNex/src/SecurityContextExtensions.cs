using SMBLibrary;

namespace PelleNex
{
    /// <summary>
    /// The SMB library in use does not tell the process id of the client behind a request; the
    /// drive logs it, so it reads 0 (unknown).
    /// </summary>
    public static class SecurityContextExtensions
    {
        extension(SecurityContext context)
        {
            public int ProcessId => 0;
        }
    }
}
