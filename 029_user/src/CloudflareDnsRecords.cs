/*
 * Wraps the Cloudflare zone DNS record endpoints. Each method checks its zone ID and record ID,
 * builds a relative URI under zones/{zoneId}/dns_records and sends it through the shared
 * ICloudflareRest. The CloudflareResult is returned unchanged. Add posts a new record, Update puts
 * a changed one, and Delete removes one.
 */
namespace user
{
    using System;

    public class CloudflareDnsRecords : ICloudflareDnsRecords {

        private readonly ICloudflareRest _rest;

        public CloudflareDnsRecords(ICloudflareRest rest) {

            if (rest == null) throw new ArgumentNullException(nameof(rest));

            _rest = rest;
        }

        public CloudflareResult<CloudflareDnsRecord> Add(string zoneId, CloudflareNewDnsRecord newDnsRecord) {

            // Null gets ArgumentNullException before the whitespace check turns "" or "  " into
            // ArgumentException.
            if (zoneId == null) throw new ArgumentNullException(nameof(zoneId));
            if (string.IsNullOrWhiteSpace(zoneId)) throw new ArgumentException("Zone ID is not valid.", nameof(zoneId));
            if (newDnsRecord == null) throw new ArgumentNullException(nameof(newDnsRecord));

            // The new record is posted to the collection path; for example, zoneId "abc" gives
            // zones/abc/dns_records.
            var endpoint = new Uri($"zones/{zoneId}/dns_records", UriKind.Relative);

            return _rest.Post<CloudflareDnsRecord, CloudflareNewDnsRecord>(endpoint, newDnsRecord);
        }

        /// <summary>
        /// Sends a PUT whose body is CloudflareModifiedDnsRecord, in which Type, Ttl and Proxied
        /// are nullable.
        /// </summary>
        public CloudflareResult<CloudflareDnsRecord> Update(string zoneId, string identifier, CloudflareModifiedDnsRecord modifiedDnsRecord) {

            if (zoneId == null) throw new ArgumentNullException(nameof(zoneId));
            if (string.IsNullOrWhiteSpace(zoneId)) throw new ArgumentException("Zone ID is not valid.", nameof(zoneId));
            if (identifier == null) throw new ArgumentNullException(nameof(identifier));
            if (string.IsNullOrWhiteSpace(identifier)) throw new ArgumentException("DNS record identifier is not valid.", nameof(identifier));
            if (modifiedDnsRecord == null) throw new ArgumentNullException(nameof(modifiedDnsRecord));

            // The identifier goes into the path unencoded; for example, zone "abc" and record
            // "123" give zones/abc/dns_records/123.
            var endpoint = new Uri($"zones/{zoneId}/dns_records/{identifier}", UriKind.Relative);

            return _rest.Put<CloudflareDnsRecord, CloudflareModifiedDnsRecord>(endpoint, modifiedDnsRecord);
        }

        public CloudflareResult<CloudflareDnsRecord> Delete(string zoneId, string identifier) {

            if (zoneId == null) throw new ArgumentNullException(nameof(zoneId));
            if (string.IsNullOrWhiteSpace(zoneId)) throw new ArgumentException("Zone ID is not valid.", nameof(zoneId));
            if (identifier == null) throw new ArgumentNullException(nameof(identifier));
            if (string.IsNullOrWhiteSpace(identifier)) throw new ArgumentException("DNS record identifier is not valid.", nameof(identifier));

            // Same path as Update; only the HTTP verb differs.
            var endpoint = new Uri($"zones/{zoneId}/dns_records/{identifier}", UriKind.Relative);

            return _rest.Delete<CloudflareDnsRecord>(endpoint);
        }
    }
}
