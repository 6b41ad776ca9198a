/*
 * Groups the DNS record and tunnel operation sets behind read-only properties of one client.
 */
namespace user
{
    public interface ICloudflareClient
    {
        ICloudflareDnsRecords DnsRecords { get; }
        ICloudflareArgoTunnels ArgoTunnels { get; }
    }
}
