/*
 * Wraps IApiClient with one typed method per update-service endpoint. The constructor, and Refresh
 * when called, pass the service name and base path to GenerateRequestSettings. Each endpoint
 * method builds a relative URI from its arguments, serializes any body with Json.NET, calls
 * PrepareRequest with the HTTP method, then calls GetResponseFromRequestAsync. It returns the
 * deserialized result paired with the HTTP status code. The request message sits in a using block
 * and is disposed once the awaited call finishes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Obrotro.UpdateServices.UpdateAgent.Model;

using Newtonsoft.Json;
using Obrotro.Diagnostics.Tracing;
using System.Collections.Generic;
using Obrotro.UpdateServices;
namespace Obrotro.UpdateServices.UpdateAgent
{
    public class UpdateControllerClient : IUpdateControllerClient
    {
        #region fields and variable

        /// <summary>
        /// Passed to GenerateRequestSettings together with BaseServiceUri. The per-call URIs below
        /// never repeat these values.
        /// </summary>
        private const string VdaServiceName = "vdaservice";
        private const string BaseServiceUri = "/obrotro/vdaupdateservice/api";

        /// <summary>
        /// Set once in the constructor, and all request setup and sending goes through it.
        /// </summary>
        private readonly IApiClient _apiClient;

        #endregion

        #region properties

        public string MachineId { get; set; }

        #endregion

        #region constructors

        /// <summary>
        /// Settings are generated before any endpoint method can run, so the object is usable right
        /// after construction. A null apiClient throws at the GenerateRequestSettings call.
        /// </summary>
        public UpdateControllerClient(IApiClient apiClient)
        {
            CustomLogger.TraceInfo("New Object Instantiation:UpdateControllerClient");
            this._apiClient = apiClient;
            this._apiClient.GenerateRequestSettings(VdaServiceName, BaseServiceUri);
        }

        #endregion

        #region methods

        /// <summary>
        /// Repeats the constructor's GenerateRequestSettings call with the same two constants, for
        /// callers that need the settings rebuilt.
        /// </summary>
        public void Refresh()
        {
            CustomLogger.TraceVerb("Refresh Entry. Invoking GenerateRequestSettings");
            this._apiClient.GenerateRequestSettings(VdaServiceName, BaseServiceUri);
            CustomLogger.TraceVerb("RefreshKeys Exit");
        }

        /// <summary>
        /// Posts Update Component version
        /// </summary>
        /// <param name="machineId">machine uuid</param>
        /// <param name="componentType">machine component type</param>
        /// <param name="version">machine agent version</param>
        /// <returns>response string and status code</returns>
        public async Task<Tuple<string, HttpStatusCode>> PostComponentVersionsAsync(string machineId, ComponentType componentType, string version)
        {
            // Awaiting inside the using keeps the request alive until the response task finishes,
            // and then disposes it.
            using (var request = new HttpRequestMessage())
            {
                var requestUri = $"/machines/{machineId}/componentVersions";
                Log.TraceInformation("Making request to PostComponentVersions API {0}", requestUri);

                // The body is an anonymous object, e.g. {"ComponentType":…,"Version":"1.2"}, whose
                // property names become the JSON keys.
                string body = JsonConvert.SerializeObject(new { ComponentType = componentType, Version = version });

                // PrepareRequest runs before GetResponseFromRequestAsync, and every method here
                // keeps that order and passes the same requestUri to both.
                this._apiClient.PrepareRequest(HttpMethod.Post, request, requestUri);
                return await _apiClient.GetResponseFromRequestAsync<string>(request, requestUri, body).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Posts additional component versions
        /// </summary>
        /// <param name="machineId">machine uuid</param>
        /// <param name="versions">component types and their versions</param>
        /// <returns>response string and status code</returns>
        public async Task<Tuple<string, HttpStatusCode>> PostAdditionalComponentVersionsAsync(string machineId, List<CompVersion> versions)
        {
            using (var request = new HttpRequestMessage())
            {
                // An empty list is only logged, and the request is still sent with the body "[]".
                if (versions.Count <= 0)
                {
                    CustomLogger.TraceInfo("No Versions provided");
                }

                var requestUri = $"/machines/{machineId}/AdditionalComponentVersions";
                Log.TraceInformation("Making request to PostAdditionalComponentVersions API {0}", requestUri);

                // Sent as a JSON array of objects with ComponentType and Version properties.
                string body = JsonConvert.SerializeObject(versions);

                this._apiClient.PrepareRequest(HttpMethod.Post, request, requestUri);
                return await _apiClient.GetResponseFromRequestAsync<string>(request, requestUri, body).ConfigureAwait(false);
            }
        }

        public async Task<Tuple<UpgradeInfo, HttpStatusCode>> GetScheduledUpdatesByMachineIdAsync(string machineId)
        {
            using (var request = new HttpRequestMessage())
            {
                var requestUri = $"/machines/{machineId}/schedules";

                this._apiClient.PrepareRequest(HttpMethod.Get, request, requestUri);
                // A GET carries no body, so null is passed, and the response is deserialized into
                // UpgradeInfo.
                return await _apiClient.GetResponseFromRequestAsync<UpgradeInfo>(request, requestUri, null).ConfigureAwait(false);
            }
        }

        public async Task<Tuple<string, HttpStatusCode>> PutScheduledUpdatesStateAsync(string machineId, string scheduleId, MachineScheduleState state, string message)
        {
            using (var request = new HttpRequestMessage())
            {
                // state and message are wrapped in UpgradeStateInfo, so the body uses its State
                // and StatusMessage property names.
                var updateStateBody = new UpgradeStateInfo()
                {
                    State = state,
                    StatusMessage = message,
                };

                var requestUri = $"/machines/{machineId}/schedules/{scheduleId}/state";

                var body = JsonConvert.SerializeObject(updateStateBody);
                this._apiClient.PrepareRequest(HttpMethod.Put, request, requestUri);
                return await _apiClient.GetResponseFromRequestAsync<string>(request, requestUri, body).ConfigureAwait(false);
            }
        }

        public async Task<Tuple<string, HttpStatusCode>> PutScheduledUpdateDownloadTimeAsync(string machineId, int time)
        {
            using (var request = new HttpRequestMessage())
            {
                var requestUri = $"/machines/{machineId}/downloadTime";

                // An int serializes as a bare JSON number, so 45 is sent as the body "45".
                var body = JsonConvert.SerializeObject(time);
                this._apiClient.PrepareRequest(HttpMethod.Put, request, requestUri);
                return await _apiClient.GetResponseFromRequestAsync<string>(request, requestUri, body).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Gets the machine id for a machine SID
        /// </summary>
        /// <param name="machineSid">machine SID</param>
        /// <returns>api response and http status code returned by service</returns>
        public async Task<Tuple<Guid, HttpStatusCode>> GetMachineIdAsync(string machineSid)
        {
            using (var request = new HttpRequestMessage())
            {
                // Here the path segment is the SID, and the returned Guid is the machine id that
                // the other methods take.
                var requestUri = $"/machines/{machineSid}";

                this._apiClient.PrepareRequest(HttpMethod.Get, request, requestUri);
                return await _apiClient.GetResponseFromRequestAsync<Guid>(request, requestUri, null).ConfigureAwait(false);
            }
        }

        public async Task<Tuple<string, HttpStatusCode>> PostLogsAsync(
          string severity, string message)
        {
            using (var request = new HttpRequestMessage())
            {
                var requestUri = "/logs";
                // The body is {"Severity":…,"Message":…}, built from the anonymous type, and no
                // machine id is included.
                string body = JsonConvert.SerializeObject(new { Severity = severity, Message = message });

                this._apiClient.PrepareRequest(HttpMethod.Post, request, requestUri);
                return await _apiClient.GetResponseFromRequestAsync<string>(request, requestUri, body).ConfigureAwait(false);
            }
        }
        #endregion methods

        private static readonly object _lock = new object();
    }
}
