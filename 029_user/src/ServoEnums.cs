/*
 * Defines three edition tiers and the set of license states that can be reported.
 */
namespace user
{
    public enum ServoEditions
    {
        office, business, enterprise
    }

    public enum ServoLicenseState
    {
        Valid, Invalid, Expired, WrongRecipient, BadSku, BadCluster, Non_Licensestring, 
        Failed_To_Apply, Disabled, Trial
    }
}
