/*
 * Works out which web proxy, if any, the agent should use for a destination URL.
 * ReadCDNProxyInformation takes the download link from the UpgradeInfo JSON stored in the registry
 * and passes it to ReadProxyInformation. That method asks group policy first and the
 * VirtualDesktopAgent registry value second. ReadProxyConfig trims the setting, sends one ending
 * in ".pac" to WinHTTP for PAC evaluation against the destination, and sends anything else to
 * host:port parsing. Each stage logs to the trace module and the event log and turns failures into
 * null, so callers get either a WebProxy or null.
 */
using System;
using System.Net;
using System.Diagnostics;
using Obrotro.UpdateServices;
using Obrotro.GroupPolicy.Accessors;
using System.Linq;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Obrotro.Network;
using Obrotro.UpdateServices.EventLogManagement;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Obrotro.UpdateServices.UpdateAgent
{
    public static class Proxy
    {
        /// <summary>
        /// Selects the branch in ReadProxyConfig and appears by name in its trace line.
        /// </summary>
        public enum ProxyConfigurationSource
        {
            [EnumMemberAttribute] Policy,
            [EnumMemberAttribute] Registry,
        }


        /// <summary>
        /// Needs UpgradeInfo in the registry. Without a download link it records an event and
        /// returns null before any proxy lookup.
        /// </summary>
        public static WebProxy ReadCDNProxyInformation()
        {
            CustomLogger.TraceInfo("ReadCDNProxyInformation: Entry");

            var CDNEndpoint = GetCDNEndpoint();
            if (string.IsNullOrEmpty(CDNEndpoint))
            {
                CustomLogger.TraceInfo("ReadCDNProxyInformation: CDNEndpoint is null/Empty. Returning null i.e empty webproxy");
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.UnableToReadCDNProxySetting);
                return null;
            }

            return ReadProxyInformation(CDNEndpoint);
        }

        /// <summary>
        /// Returns null when the UpgradeInfo value is missing or empty, or when reading or
        /// deserializing it throws. The exception is reported to the event log and not rethrown.
        /// </summary>
        private static string GetCDNEndpoint()
        {
            string CdnEndpoint = null;
            CustomLogger.TraceInfo("GetCDNEndpoint:Entry");

            try
            {
                // Uses a full HKEY_LOCAL_MACHINE path. The empty-string default sends a missing
                // value to the else branch.
                string upgradeInfoStr = VersionHelper.GetRegistryKeyValue<string>(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\UpdateServices\UpdateAgent\InstallManager", "UpgradeInfo", string.Empty);
                if (!string.IsNullOrEmpty(upgradeInfoStr))
                {
                    UpgradeInfo upgradeinfo = JsonConvert.DeserializeObject<UpgradeInfo>(upgradeInfoStr);
                    CdnEndpoint = upgradeinfo.DownloadLink;
                    CustomLogger.TraceInfo($"GetCDNEndpoint: CDN Endpoint from registry {CdnEndpoint}");
                }
                else
                {
                    CustomLogger.TraceError("GetCDNEndpoint: Attempt to read InstallManager.UpgradeInfo from registry returned null.");
                }
            }
            catch (Exception e)
            {
                var Message = $"GetCDNEndpoint: Exception Occured in getting CDN Endpoint from Registry - Message{e.Message} Stack Trace { e.StackTrace}";
                CustomLogger.TraceError(Message);
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.UpgradeInfoReadFailure, Message);
            }

            return CdnEndpoint;
        }

        /// <summary>
        /// The URL matters only for PAC settings, where the script may choose a different proxy for
        /// each destination. Host:port settings ignore it.
        /// </summary>
        public static WebProxy ReadProxyInformation(string destionationUrl)
        {
            string Message = null;
            CustomLogger.TraceInfo("ReadProxyInformation: Entry");

            if (string.IsNullOrEmpty(destionationUrl))
            {
                CustomLogger.TraceInfo("ReadProxyInformation: destinationUrl is null/Empty. Returning null i.e empty webproxy");
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.UnableToDetectProxy);
                return null;
            }

            CustomLogger.TraceInfo("ReadProxyInformation: Destionation URL is " + destionationUrl);

            WebProxy webProxy = null;
            try
            {
                // Policy takes precedence. The registry is read only when the policy path returns
                // null, which covers an unset policy, a malformed value, socks5, or a PAC answer
                // of DIRECT.
                webProxy = ReadProxyConfig(ProxyConfigurationSource.Policy, destionationUrl);

                if (webProxy == null)
                {
                    webProxy = ReadProxyConfig(ProxyConfigurationSource.Registry, destionationUrl);
                }
            }
            catch (Exception e)
            {
                Message = "ReadProxyInformation: Exception occurred while trying to read proxy Info - Message:" + e.Message + " Stack Trace:" + e.StackTrace;
                CustomLogger.TraceError(Message);
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.ProxyDetectionFailure, Message);
            }


            return webProxy;
        }

        #region private methods

        /// <summary>
        /// Returns null for an empty setting or any exception. Parse failures inside the two
        /// helpers are already turned into null there.
        /// </summary>
        private static WebProxy ReadProxyConfig(ProxyConfigurationSource location, string destionationUrl)
        {
            CustomLogger.TraceInfo($"ReadProxyConfig:Entry. Proxy Configuration Source is {location} Destination Url is {destionationUrl}");

            string proxySettings = null;
            string logMessage = null;

            try
            {
                if (location == ProxyConfigurationSource.Policy)
                {
                    CustomLogger.TraceInfo("ReadProxyConfig: Attempting to Read Policy from Proxy Confirguration Source: Policy");
                    AgentParametersAccessors agentParameters = new AgentParametersAccessors(LockSetting.Locked, CacheSetting.NoCache);
                    proxySettings = agentParameters.VdaUpgradeProxy;
                    logMessage = $"ReadProxyConfig: Source of Proxy: Policy. ProxySettings Obtained: {proxySettings}";
                }
                else if (location == ProxyConfigurationSource.Registry)
                {
                    CustomLogger.TraceInfo("ReadProxyConfig: Attempting to Read Policy from Proxy Confirguration Source: Registry");
                    // An absent value gives an empty string, so the method ends with null.
                    proxySettings = VersionHelper.GetRegistryKeyValue<string>(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\VirtualDesktopAgent", "ProxySettings", string.Empty);
                    logMessage = $"ReadProxyConfig: Source of Proxy: Registry. ProxySettings Obtained: {proxySettings}";
                }

                // Logged even when the setting is empty, so the event log shows which source was
                // tried.
                CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.ReadProxyConfig, logMessage);

                if (!string.IsNullOrEmpty(proxySettings))
                {
                    // Trimming first keeps surrounding spaces from hiding a ".pac" suffix or
                    // ending up in the host name: "  proxyhost:8080 " becomes "proxyhost:8080".
                    proxySettings = proxySettings.Trim();
                    CustomLogger.TraceInfo("ReadProxyConfig:Proxy Settings returned from Registry " + proxySettings);

                    // The check is case-insensitive, so ".PAC" matches too. The whole setting is
                    // then used as the PAC file's URL.
                    if (proxySettings.EndsWith(".pac", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return ReadProxyConfigViaPac(proxySettings, destionationUrl);
                    }
                    else
                    {
                        return ReadProxyConfigAsHostPort(proxySettings);
                    }
                }
                else
                {
                    CustomLogger.TraceInfo("ReadProxyConfig: Proxy is not set returning null");
                }
            }
            catch (Exception e)
            {
                var message = $"ReadProxyConfig:Exception occurred while trying to read proxy setting from registry - Message:{e.Message} Stack Trace:{e.StackTrace}";
                CustomLogger.TraceError(message);
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.ReadProxyConfigFailure, message);
            }

            return null;

        }

        private static WebProxy ReadProxyConfigAsHostPort(string proxySettings)
        {
            string message = null;
            CustomLogger.TraceInfo("ReadProxyConfigAsHostPort:Entry");
            // Repeats the routing condition, so a PAC setting or null never reaches host:port
            // parsing even when this method is called directly.
            if (proxySettings == null || proxySettings.EndsWith(".pac", StringComparison.InvariantCultureIgnoreCase))
                return null;



            try
            {
                if (proxySettings.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) ||
                    proxySettings.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                {
                    proxySettings = proxySettings.Substring(proxySettings.IndexOf("://", StringComparison.InvariantCultureIgnoreCase) + 3);

                    CustomLogger.TraceInfo("ReadProxyConfigAsHostPort: Detected http/https protocol prefix in proxy settings, truncated to " + proxySettings);
                }
                else if (proxySettings.StartsWith("socks5://", StringComparison.InvariantCultureIgnoreCase))
                {
                    CustomLogger.TraceWarn("ReadProxyConfigAsHostPort: Detected unsupported socks5 protocol prefix in proxy settings, ignoring. Returning null/Empty proxy");
                    CustomLogger.EventLogManager.DetectedWarning("Obrotro VDA Upgrade Agent Service", EventIds.UnsupportedProtocol);

                    return null;
                }


                // Exactly one colon is required. "proxyhost:8080" splits into two parts, while
                // "proxyhost" or an IPv6 address splits into one part or several and is rejected.
                var settings = proxySettings.Split(':');
                if (settings.Length != 2)
                {
                    CustomLogger.TraceWarn("ReadProxyConfigAsHostPort: Registry key not in host:port format, ignoring. Returning null/Empty proxy");
                    CustomLogger.EventLogManager.DetectedWarning("Obrotro VDA Upgrade Agent Service", EventIds.WrongProxyFormat);
                    return null;
                }

                message = $"ReadProxyConfigAsHostPort. Host:{settings[0]} Port:{settings[1]}";
                CustomLogger.TraceInfo(message);
                CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.ProxyConfigHostPort, message);
                // A non-numeric port makes int.Parse throw FormatException, and a number too large
                // for int throws OverflowException. Both land in the catch below.
                return new WebProxy(settings[0], int.Parse(settings[1], System.Globalization.NumberFormatInfo.InvariantInfo));

            }
            catch (Exception e)
            {
                message = $"ReadProxyConfigAsHostPort: Exception occurred while trying to parse proxy config as Host:Port - Message {e.Message} Stack Trace {e.StackTrace}";
                CustomLogger.TraceError(message);
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.ParseProxyHostPortFailure, message);
            }
            return null;
        }

        /// <summary>
        /// Evaluates the PAC file at proxySettings through WinHTTP for destinationUrl and turns the
        /// first proxy it names into a WebProxy with its bypass rules. DIRECT, WinHTTP errors and
        /// exceptions all give null.
        /// </summary>
        private static WebProxy ReadProxyConfigViaPac(string proxySettings, string destinationUrl)
        {
            string message = null;
            CustomLogger.TraceInfo($"ReadProxyConfigViaPac:Entry. Destination URL is {destinationUrl}");

            if (proxySettings == null || !proxySettings.EndsWith(".pac", StringComparison.InvariantCultureIgnoreCase))
                return null;

            // Starting at zero lets the finally block tell what was actually allocated, whichever
            // path exits.
            IntPtr hInternet = IntPtr.Zero;
            IntPtr proxyInfoPtr = IntPtr.Zero;
            IntPtr proxyBypass = IntPtr.Zero;
            try
            {
                // The session exists only as the handle that WinHttpGetProxyForUrl needs. "VUA" is
                // the session's user agent string.
                hInternet = WinHttp.WinHttpOpen("VUA",
                                     WinHttp.AccessType.NoProxy,
                                     null,
                                     null,
                                     0);
                if (hInternet == IntPtr.Zero)
                {
                    message = String.Format("ReadProxyConfigViaPac: WinHttpOpen failed with error {0}. Returning null/Empty Proxy.", (WinHttp.ErrorCodes)Marshal.GetLastWin32Error());
                    Log.TraceError(message);
                    CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.ProxyViaPacOpenFailure, message);
                    return null;
                }
                // With only AutoConfigUrl set, WinHTTP fetches the script from the configured URL
                // and does not try automatic discovery.
                var options = new WinHttp.WINHTTP_AUTOPROXY_OPTIONS
                {
                    Flags = WinHttp.AutoProxyFlags.AutoProxyConfigUrl,
                    AutoConfigUrl = proxySettings
                };
                CustomLogger.TraceInfo("ReadProxyConfigViaPac: Calling WinHttpGetProxyForUrl for URL " + destinationUrl);
                                     
                WinHttp.WINHTTP_PROXY_INFO proxyInfo;
                // On success, WinHTTP allocates the Proxy and ProxyBypass strings, and the caller
                // must free them.
                if (!WinHttp.WinHttpGetProxyForUrl(hInternet, destinationUrl, ref options, out proxyInfo))
                {
                    message = String.Format("ReadProxyConfigViaPac: WinHttpGetProxyForUrl failed with error {0}.  Returning null/Empty Proxy.", (WinHttp.ErrorCodes)Marshal.GetLastWin32Error());
                    Log.TraceError(message);
                    CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.ProxyViaPacQueryFailure, message);
                    return null;
                }

                // Copying the pointers out lets finally free them on every later exit, including
                // DIRECT and parse errors.
                proxyInfoPtr = proxyInfo.Proxy;
                proxyBypass = proxyInfo.ProxyBypass;

                // if the proxy is "DIRECT", the PAC file is telling us to connect directly.
                String proxy = Marshal.PtrToStringUni(proxyInfo.Proxy);
                // PtrToStringUni returns null for a null pointer. When the policy source is being
                // read, returning null here makes ReadProxyInformation go on to the registry
                // setting.
                if (proxy == null)
                {
                    CustomLogger.TraceInfo("ReadProxyConfigViaPac: PAC file query returned \"DIRECT\", indicating no proxy to be used");
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.ProxyViaPacDirect);

                    return null;
                }
                // WinHTTP can list several proxies separated by ';' or whitespace, and only the
                // first is used: "p1:8080; p2:3128" gives host "p1" and port 8080. An entry
                // without a port leaves index 1 out of range, and that exception is caught below.
                String[] splitedProxy = Regex.Split(proxy, ";|\\s")[0].Split(':');
                var result = new WebProxy(splitedProxy[0],
                    int.Parse(splitedProxy[1],
                              System.Globalization.NumberFormatInfo.InvariantInfo));

                String proxyBypassStr = Marshal.PtrToStringUni(proxyInfo.ProxyBypass);
                // Only an exact "<local>" turns on bypass for local addresses. Any other list,
                // even one that contains "<local>", is split into BypassList entries, which
                // WebProxy reads as regular expressions.
                if (proxyBypassStr == "<local>")
                {
                    result.BypassProxyOnLocal = true;
                }
                else if (!String.IsNullOrEmpty(proxyBypassStr))
                {
                    result.BypassList = Regex.Split(proxyBypassStr, ";|\\s");
                }

                message = $"ReadProxyConfigViaPac: Proxy Server is {result.Address}";
                Log.TraceInformation(message);
                CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.ProxyViaPacSuccess, message);
                return result;
            }
            catch (Exception e)
            {
                message = $"ReadProxyConfigViaPac: Exception occurred while trying to read proxy setting via PAC - Message:{e.Message} Stack Trace:{e.StackTrace}";
                CustomLogger.TraceError(message);
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.ReadProxyConfigViaPAcFailure, message);
            }
            finally
            {
                if (hInternet != IntPtr.Zero)
                    WinHttp.WinHttpCloseHandle(hInternet);
                // FreeHGlobal does nothing for IntPtr.Zero, so these calls are harmless when the
                // query never succeeded.
                Marshal.FreeHGlobal(proxyInfoPtr);
                Marshal.FreeHGlobal(proxyBypass);
            }

            // Reached only after a caught exception, because every other path returns earlier.
            return null;
        }
        #endregion 
    }
}
