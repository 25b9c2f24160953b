// Stand-in for Obrotro.Network's WinHttp, the maker's wrapper of Windows' WinHTTP auto-proxy service, which
// this host does not have. Only the members that Proxy.cs calls: the PAC script at the auto-config URL is
// fetched and its FindProxyForURL run with the Jint JavaScript engine, after the PAC runtime's host and address
// functions (the date and time ones are left out).
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Jint;

namespace Obrotro.Network
{
    /// <summary>
    /// WinHTTP auto-proxy calls.
    /// </summary>
    public static class WinHttp
    {
        /// <summary>
        /// Session access type.
        /// </summary>
        public enum AccessType
        {
            NoProxy = 1,
        }

        /// <summary>
        /// Auto-proxy options.
        /// </summary>
        [Flags]
        public enum AutoProxyFlags
        {
            AutoProxyConfigUrl = 2,
        }

        /// <summary>
        /// WinHTTP error codes.
        /// </summary>
        public enum ErrorCodes
        {
            Success = 0,
            BadAutoProxyScript = 12166,
            UnableToDownloadScript = 12167,
        }

        /// <summary>
        /// What WinHttpGetProxyForUrl is to do.
        /// </summary>
        public struct WINHTTP_AUTOPROXY_OPTIONS
        {
            public AutoProxyFlags Flags;
            public string AutoConfigUrl;
        }

        /// <summary>
        /// Proxy and bypass list, unicode strings in global memory that the caller frees.
        /// </summary>
        public struct WINHTTP_PROXY_INFO
        {
            public IntPtr Proxy;
            public IntPtr ProxyBypass;
        }

        // The PAC runtime's string functions; the address ones are set from C# below.
        private const string PacFunctions = @"
            function isPlainHostName(host) { return host.indexOf('.') < 0; }
            function dnsDomainIs(host, domain) { return host.length >= domain.length && host.substring(host.length - domain.length) == domain; }
            function localHostOrDomainIs(host, hostdom) { return host == hostdom || (isPlainHostName(host) && hostdom.indexOf(host + '.') == 0); }
            function dnsDomainLevels(host) { return host.split('.').length - 1; }
            function shExpMatch(str, shexp) {
                return new RegExp('^' + shexp.replace(/[.+^${}()|[\]\\]/g, '\\$&').replace(/\*/g, '.*').replace(/\?/g, '.') + '$').test(str);
            }";

        /// <summary>
        /// Opens a session; its handle is freed with WinHttpCloseHandle.
        /// </summary>
        public static IntPtr WinHttpOpen(string agent, AccessType accessType, string proxy, string proxyBypass, int flags)
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(new object()));
        }

        /// <summary>
        /// Frees a session handle.
        /// </summary>
        public static bool WinHttpCloseHandle(IntPtr handle)
        {
            GCHandle.FromIntPtr(handle).Free();
            return true;
        }

        /// <summary>
        /// Runs the PAC script at options.AutoConfigUrl for the URL. "PROXY a:1; PROXY b:2; DIRECT" gives "a:1;b:2";
        /// DIRECT alone gives no proxy. Returns false when the script cannot be fetched or run.
        /// </summary>
        public static bool WinHttpGetProxyForUrl(IntPtr session, string url, ref WINHTTP_AUTOPROXY_OPTIONS options, out WINHTTP_PROXY_INFO proxyInfo)
        {
            proxyInfo = default;
            if ((options.Flags & AutoProxyFlags.AutoProxyConfigUrl) == 0)
            {
                return false;
            }

            string result;
            try
            {
                string script;
                using (var client = new WebClient())
                {
                    script = client.DownloadString(options.AutoConfigUrl);
                }

                var engine = new Engine()
                    .SetValue("dnsResolve", new Func<string, string>(DnsResolve))
                    .SetValue("isResolvable", new Func<string, bool>(host => DnsResolve(host) != null))
                    .SetValue("myIpAddress", new Func<string>(() => DnsResolve(Dns.GetHostName()) ?? "127.0.0.1"))
                    .SetValue("isInNet", new Func<string, string, string, bool>(IsInNet));
                engine.Execute(PacFunctions);
                engine.Execute(script);
                result = engine.Invoke("FindProxyForURL", url, new Uri(url).Host).AsString();
            }
            catch (Exception)
            {
                return false;
            }

            var proxies = result.Split(';')
                .Select(p => p.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries))
                .Where(p => p.Length == 2 && p[0].Equals("PROXY", StringComparison.OrdinalIgnoreCase))
                .Select(p => p[1].Trim())
                .ToArray();
            if (proxies.Length > 0)
            {
                proxyInfo.Proxy = Marshal.StringToHGlobalUni(string.Join(";", proxies));
            }

            return true;
        }

        // The host's first IPv4 address, or null when it does not resolve.
        private static string DnsResolve(string host)
        {
            try
            {
                return Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
            }
            catch (SocketException)
            {
                return null;
            }
        }

        // Whether the host's address, masked, is the pattern masked.
        private static bool IsInNet(string host, string pattern, string mask)
        {
            var resolved = DnsResolve(host); // an address literal resolves to itself
            if (resolved == null)
            {
                return false;
            }

            var bytes = IPAddress.Parse(resolved).GetAddressBytes();
            var patternBytes = IPAddress.Parse(pattern).GetAddressBytes();
            var maskBytes = IPAddress.Parse(mask).GetAddressBytes();
            return bytes.Length == maskBytes.Length && bytes.Select((b, i) => (b & maskBytes[i]) == (patternBytes[i] & maskBytes[i])).All(same => same);
        }
    }
}
