namespace briraTo
{
    /// <summary>
    /// Encrypts the settings initdb stores with the user library's cipher (AccessTicket, the
    /// installation's ticket key), so the library reads them back.
    /// </summary>
    class EncDec
    {
        public static string Encrypt(string s, int option)
        {
            return user.AccessTicket.Encrypt(s, option);
        }
    }
}
