namespace Obrotro.UpdateServices.UpdateAgent
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;

    /// <summary>
    /// A signed REST client of a service.
    /// </summary>
    public interface IApiClient
    {
        /// <summary>
        /// Generates the request settings of the service from the broker data.
        /// </summary>
        /// <param name="serviceName">Service Name</param>
        /// <param name="baseServiceUri">Service URI</param>
        void GenerateRequestSettings(string serviceName, string baseServiceUri);

        /// <summary>
        /// Prepares the request to invoke the service APIs.
        /// </summary>
        /// <param name="httpMethod">Http Method</param>
        /// <param name="request">Http Request Message</param>
        /// <param name="requestPath">Request Path</param>
        void PrepareRequest(HttpMethod httpMethod, HttpRequestMessage request, string requestPath);

        /// <summary>
        /// Sends the request and deserializes the response body into T.
        /// </summary>
        /// <typeparam name="T">Type of object returned</typeparam>
        /// <param name="request">Request message to be sent</param>
        /// <param name="path">Request path</param>
        /// <param name="content">Request content body</param>
        Task<Tuple<T, HttpStatusCode>> GetResponseFromRequestAsync<T>(HttpRequestMessage request, string path, string content = null);
    }
}
