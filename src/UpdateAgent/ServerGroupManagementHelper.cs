/*
 * Plain settable property bags implementing the client service's key-parameter and
 * request-settings interfaces; RequestSettings nests a key-parameters object beside its other
 * request fields.
 */
using Obrotro.UpdateServices.EventLogManagement;
using Obrotro.UpdateServices.ClientService;

namespace Obrotro.UpdateServices.UpdateAgent
{
    // An implementation of IServiceKeyParameters
    internal class ServiceKeyParameters : IServiceKeyParameters
    {
        public string ServiceName { get; set; }
        public string InstanceId { get; set; }
        public string PrivateKey { get; set; }
    }

    internal class RequestSettings : IRequestSettings
    {
        public string ServiceUri { get; set; }
        public string BearerToken { get; set; }
        /// <summary>
        /// Typed as the interface, so any IServiceKeyParameters implementation can be assigned; it
        /// stays null until set.
        /// </summary>
        public IServiceKeyParameters ServiceKeyParameters { get; set; }
        public string VirtualSiteId { get; set; }
        public string CustomerId { get; set; }
        public string AuthType { get; set; }
    }
}
