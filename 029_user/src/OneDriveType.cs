/*
 * Lists three OneDrive variants: business, document library and personal.
 */
namespace user
{
    public enum OneDriveType
    {
        Business, DocumentLibrary, Personal
    }
}
