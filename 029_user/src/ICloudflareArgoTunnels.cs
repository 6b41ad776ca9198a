/*
 * Declares tunnel operations scoped by Cloudflare account id, each returning a CloudflareResult.
 * CleanUp alone returns an untyped object result; the others return the tunnel record.
 */
namespace user
{
    public interface ICloudflareArgoTunnels
    {
        CloudflareResult<CloudflareArgoTunnel> Create(string accountId, CloudflareNewArgoTunnel newArgoTunnel);
        CloudflareResult<CloudflareArgoTunnel> Get(string accountId, string tunnelId);
        CloudflareResult<CloudflareArgoTunnel> FindByName(string accountId, string tunnelName);
        CloudflareResult<CloudflareArgoTunnel> Delete(string accountId, string tunnelId);
        CloudflareResult<object> CleanUp(string accountId, string tunnelId);
    }
}
