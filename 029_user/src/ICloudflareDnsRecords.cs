/*
 * Declares DNS record changes within a zone id. Add takes a new-record model, while Update and
 * Delete address an existing record by identifier, and each returns the record in a
 * CloudflareResult.
 */
namespace user
{
    public interface ICloudflareDnsRecords
    {
        CloudflareResult<CloudflareDnsRecord> Add(string zoneId, CloudflareNewDnsRecord newDnsRecord);
        CloudflareResult<CloudflareDnsRecord> Update(string zoneId, string identifier, CloudflareModifiedDnsRecord modifiedDnsRecord);
        CloudflareResult<CloudflareDnsRecord> Delete(string zoneId, string identifier);
    }
}
