/*
 * Gives each update agent event a fixed number from 1001 upward, one for each proxy or
 * upgrade-info outcome.
 */
namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Ids of the update agent's events.
    /// </summary>
    public enum EventIds
    {
        /// <summary>
        /// Each value is explicit, so reordering or inserting members leaves existing ids
        /// unchanged.
        /// </summary>
        UnableToReadCDNProxySetting = 1001,
        UpgradeInfoReadFailure = 1002,
        UnableToDetectProxy = 1003,
        ProxyDetectionFailure = 1004,
        ReadProxyConfig = 1005,
        ReadProxyConfigFailure = 1006,
        UnsupportedProtocol = 1007,
        WrongProxyFormat = 1008,
        ProxyConfigHostPort = 1009,
        ParseProxyHostPortFailure = 1010,
        ProxyViaPacOpenFailure = 1011,
        ProxyViaPacQueryFailure = 1012,
        ProxyViaPacDirect = 1013,
        ProxyViaPacSuccess = 1014,
        ReadProxyConfigViaPAcFailure = 1015,
    }
}
