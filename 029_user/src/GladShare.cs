/*
 * Decides whether a client address falls under an access policy. GladIPPolicyBase classifies the
 * caller once, at construction, as internet or intranet, and keeps the IPv4 bytes for later
 * matching. GladAccessPolicyBase is read from four newline-separated lines. For custom networks it
 * also builds a list of GladIPFilter address and mask pairs. IsPolicyApplicable ties the two
 * together: it compares the policy's Network keyword with the caller's classification, or passes
 * the caller's bytes to the policy's filters, where one matching filter is enough.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace user
{
    public class GladIPFilter
    {
        /// <summary>
        /// Address and mask bytes set by the constructor: 4 bytes for IPv4 and 16 for IPv6. Match
        /// treats any length other than 4 as no match, so IPv6 filters never match.
        /// </summary>
        private byte[] aBytes = null;
        private byte[] mBytes = null;

        public GladIPFilter(string aip)
        {
            string[] aparts = aip.Split('/');
            var aipAddress = System.Net.IPAddress.Parse(aparts[0].Trim());
            string m = "255.255.255.255";

            // Without a slash, or with more than one, the mask stays all ones, so the filter
            // matches only that exact address.
            if (aparts.Length == 2)
                m = aparts[1];

            var mipAddress = System.Net.IPAddress.Parse(m);

            aBytes = aipAddress.GetAddressBytes();
            mBytes = mipAddress.GetAddressBytes();
        }

        public bool Match(byte[] IpData)
        {
            if (aBytes == null || aBytes.Length != 4) return false;
            if (mBytes == null || mBytes.Length != 4) return false;

            Trace.WriteLine(string.Format("[Policy][Match]{0},{1},{2}", BitConverter.ToString(aBytes), BitConverter.ToString(mBytes), BitConverter.ToString(IpData)));

            for (int i = 0; i < IpData.Length; i++)
            {
                if ((IpData[i] & mBytes[i]) != (aBytes[i] & mBytes[i]))
                    return false;
            }

            return true;
        }
    }

    public class GladAccessPolicyBase
    {
        public string Name
        { get; set; }

        public string Id
        { get; set; }

        public string Network
        { get; set; }
        public string CustomIP
        { get; set; }

        public string DisplayNetwork
        {
            get
            {
                // Any keyword not listed here, including "ncustnet", falls through to the "NOT
                // Access from" text.
                if (Network == "internet")
                    return "Access from Internet";
                else if (Network == "intranet")
                    return "Access from Local Network";
                else if (Network == "custnet")
                    return "Access from: " + CustomIP;
                else if (Network == "allnet")
                    return "Access from Anywhere";
                else
                    return "NOT Access from: " + CustomIP;
            }
        }

        private List<GladIPFilter> mIPFilters = null;

        public GladAccessPolicyBase()
        {
            Name = "";
            Id = "";
            Network = "internet";
            CustomIP = "";
        }

        public GladAccessPolicyBase(string s)
        {
            // Removing \r first lets CRLF and LF input both split cleanly. Input with fewer than
            // four lines throws IndexOutOfRangeException.
            string[] parts = s.Replace("\r", "").Split('\n');
            Name = parts[0];
            Id = parts[1];
            Network = parts[2];
            CustomIP = parts[3];

            // Filters are only built for the two custom keywords. For every other policy
            // mIPFilters stays null, and Match returns false.
            if (Network == "custnet" || Network == "ncustnet")
                ParseIPFilter(CustomIP);
        }

        public void ParseIPFilter(string ipfilter)
        {
            if (string.IsNullOrEmpty(CustomIP)) return;

            mIPFilters = new List<GladIPFilter>();

            // The filters come from CustomIP, which is the same string the constructor passes in.
            // Empty segments are skipped, so "a;b;" yields two filters. Each call replaces any
            // earlier list.
            string[] filters = CustomIP.Split(';');
            foreach (var f in filters)
            {
                if (string.IsNullOrEmpty(f)) continue;
                mIPFilters.Add(new GladIPFilter(f));
            }
        }

        public bool Match(byte[] IpData)
        {
            // When there is no filter list, "custnet" is never applicable and "ncustnet" always
            // is, because IsPolicyApplicable negates this result.
            if (mIPFilters == null)
            {
                Trace.WriteLine("[Match]ip fileter none");
                return false;
            }

            foreach (var f in mIPFilters)
            {
                if (f.Match(IpData))
                {
                    Trace.WriteLine("[Match]match");
                    return true;
                }
            }

            Trace.WriteLine("[Match]not match");
            return false;
        }
    }
    public class GladIPPolicyBase
    {
        public string Name
        { get; set; }

        public string Id
        { get; set; }

        public string Network
        { get; set; }
        public string CustomIP
        { get; set; }

        public bool Internet
        { get; set; }

        private byte[] mIpData = null;

        /// <summary>
        /// Starts from Internet = true and clears it for private, loopback or own-host addresses.
        /// mIpData is kept only for IPv4, which IsPolicyApplicable uses to detect IPv6 callers.
        /// </summary>
        public GladIPPolicyBase(System.Net.IPAddress ip)
        {
            Internet = true;

            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                Trace.WriteLine("[IP]not ineternet:" + ip.ToString() + "," + ip.AddressFamily);
                if (IsLocalIpAddress(ip)) Internet = false;
            }
            else
            {
                Trace.WriteLine("[IP]ineternet:" + ip.ToString() + "," + ip.AddressFamily);
                mIpData = ip.GetAddressBytes();
                if (mIpData[0] == 127 && mIpData[1] == 0 && mIpData[2] == 0) Internet = false;
                else if (mIpData[0] == 10) Internet = false;
                else if (mIpData[0] == 172 && mIpData[1] >= 16 && mIpData[1] <= 31) Internet = false;
                else if (mIpData[0] == 192 && mIpData[1] == 168) Internet = false;
                else if (IsLocalIpAddress(ip)) Internet = false;
            }
        }

        public GladIPPolicyBase()
        {
            Internet = true;
        }

        public bool IsLocalIpAddress(System.Net.IPAddress ipAddress)
        {
            try
            {
                if (System.Net.IPAddress.IsLoopback(ipAddress)) return true;

                // Resolves this machine's own host name on every call that gets past the loopback
                // test. Any exception, such as a DNS failure, ends in false, which means internet.
                System.Net.IPAddress[] localIPs = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());

                //test if any host IP equals to any local IP or to localhost
                foreach (System.Net.IPAddress hostIP in localIPs)
                {
                    //is local address?
                    if (ipAddress.Equals(hostIP))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return false;
        }

        public bool IsPolicyApplicable(GladAccessPolicyBase ap)
        {
            Trace.WriteLine("[IsPolicyApplicable]:" + ap.Name + "," + ap.Network + "," + Internet.ToString() + "," + ap.CustomIP);

            // The order matters: allnet, internet and intranet are decided before the mIpData null
            // test, so IPv6 callers can still match them. Only the custom-filter keywords need
            // IPv4 bytes.
            if (ap.Network == "allnet")
                return true;
            if (ap.Network == "internet")
                return Internet;
            else if (ap.Network == "intranet")
                return !Internet;
            else if (mIpData == null)
            {
                // we do not support ipv6
                return false;
            }
            else if (ap.Network == "ncustnet")
            {
                Trace.WriteLine("[ApplyPolicy]:" + ap.Name + "," + ap.Network + "," + ap.CustomIP);
                return !ap.Match(mIpData);
            }

            // custnetwork
            return ap.Match(mIpData);
        }
    }
}
