/*
 * Holds two permission flags, read and write, both granted by default.
 */
namespace user
{
    public class ACE
    {
        public bool CanRead = true;
        public bool CanWrite = true;

        public ACE()
        {
            
        }

    }
}
