namespace Obrotro.UpdateServices.UpdateAgent
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using Obrotro.CloudServices.Security.CCAuth;
    using Obrotro.CloudServices.Security.CCAuth.Cryptography;
    using Obrotro.CloudServices.Security.CCAuth.Net;
    using Obrotro.CloudServices.Security.CCAuth.Security;
    using Obrotro.Diagnostics.Tracing;
    using Obrotro.UpdateServices.ClientService;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using Polly;
    using Polly.Extensions.Http;
    using SigningAlgorithm = Obrotro.CloudServices.Security.CCAuth.Security.SigningAlgorithm;

    /// <summary>
    /// This message implementation is straightforward, as it just deal with simple messages based on the request URIs.
    /// It builds the required CCAuth handle to generate the internal message's authorization header.
    /// </summary>
    public class ApiClientBase : IApiClient
    {
        /// <summary>
        /// Constants used in communication with UpdateController
        /// </summary>
        private static class Constants
        {
            /// <summary>
            /// Authorization header to be added in request header which is required for UpdateController communication
            /// </summary>
            public const String AuthorizationHeader = "Authorization";

            /// <summary>
            /// VirtualSiteId header to be added in request header which is required for UpdateController communication
            /// </summary>
            public const String VirtualSiteIdHeader = "VirtualSiteId";

            /// <summary>
            /// X-Obrotro-VirtualSiteId header to be added in request header required for UpdateController communication
            /// </summary>
            public const String XVirtualSiteIdHeader = "X-Obrotro-VirtualSiteId";

            /// <summary>
            /// X-Obrotro-CustomerId header to be added in request header required for UpdateController communication
            /// </summary>
            public const String XCustomerIdHeader = "X-Obrotro-CustomerId";

            /// <summary>
            /// X-Obrotro-AuthType header to be added in request header required for UpdateController communication
            /// </summary>
            public const String XObrotroAuthType = "X-Obrotro-AuthType";

            /// <summary>
            /// Path to WebScoket KEY
            /// </summary>
            public const String WebSocketKey = @"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket";

            /// <summary>
            /// SiteAddress KEY
            /// </summary>
            public const String SiteAddressValueName = "SiteAddress";

            /// <summary>
            /// PrivateKey KEY
            /// </summary>
            public const String PrivateKeyValueName = "PrivateKey";

            /// <summary>
            /// CustomerIdKEY
            /// </summary>
            public const String CustomerIdValueName = "CustomerId";

            /// <summary>
            /// InstanceID KEY
            /// </summary>
            public const String InstanceIdValueName = "VdaHostId";

            /// <summary>
            /// VirtualSiteIdValueName KEY
            /// </summary>
            public const String VirtualSiteIdValueName = "VirtualSiteId";

            /// <summary>
            /// Length of GUID
            /// </summary>
            public const Int32 GuidLength = 36;

            /// <summary>
            /// Auth Type required for UpdateController communication
            /// </summary>
            internal static class AuthType
            {
                /// <summary>
                /// FMATrust
                /// </summary>
                public const String FMATrust = "FMATrust";

                /// <summary>
                /// CCTrust
                /// </summary>
                public const String CCTrust = "CCTrust";
            }
        }

        /// <summary>
        /// Stores the settings required for interacting with the service API.
        /// This is intialized by the derived classes depending on the type of service, agent and trigger.
        /// </summary>
        protected IRequestSettings _requestSettings;

        private readonly IHttpClientFactory _httpClientFactory;

        public ApiClientBase(IHttpClientFactory httpClientFactory)
        {
            CustomLogger.TraceInfo("New Object Instantiation:ApiClientBase");
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Gets the authorization header based on the request path.
        /// </summary>
        /// <param name="requestUrl">Path to the service.</param>
        /// <returns>An authorization header based on the provided request settings.</returns>
        protected string GetAuthorizationHeaderValue(string requestUrl)
        {
            // CreateServiceKey returns (null, null) when CCAuth fails. A using block accepts a
            // null resource, so that case falls through to the null return.
            var (handle, authHeader) = this.CreateServiceKey(
                    requestUrl,
                    SigningAlgorithm.HmacSha256);

            // Disposing the handle after the header is built means each call builds and releases
            // its own CCAuth handle and RSA signer.
            using (handle)
            {
                if (handle != null)
                {
                    if (authHeader != null)
                    {
                        return handle.CreateAuthorizationHeader(null, authHeader);
                    }
                }
            }

            // A null result makes PrepareRequest throw, so a request is never sent without an
            // Authorization header.
            return null;
        }

        /// <summary>
        /// Requires _requestSettings to be set by GenerateRequestSettings first. Only
        /// CCAuthException is caught here; any other failure, such as unset settings, propagates.
        /// On success the caller owns and must dispose the returned handle.
        /// </summary>
        private (CCAuthHandle, string) CreateServiceKey(string requestUrl, SigningAlgorithm algorithm)
        {
            CCAuthHandle handle = null;

            try
            {
                // The service key is always built from method Get and the absolute URI, whatever
                // HTTP method and body the outgoing request later carries.
                using var request = new RequestMessage() { Method = CloudServices.Security.CCAuth.Net.RequestMethod.Get, Uri = requestUrl };

                var signer = new RSASigner(
                    this._requestSettings.ServiceKeyParameters.PrivateKey,
                    CloudServices.Security.CCAuth.Interop.NativeLibrary.Native);

                var config = new CCAuthOptions
                {
                    SigningAlgorithm = algorithm,
                    ServiceName = this._requestSettings.ServiceKeyParameters.ServiceName,
                    ServiceInstanceId = this._requestSettings.ServiceKeyParameters.InstanceId,
                    NativeLibrary = CloudServices.Security.CCAuth.Interop.NativeLibrary.Native
                };

                // create CC auth handle
                var options = new CCAuthHandleOptions { ConfigurationOptions = config, Signer = signer, DisposeSigner = true };

                handle = new CCAuthHandle(options);
                // If CreateServiceKey throws after the handle exists, the catch block disposes the
                // handle so it does not leak.
                return (handle, handle.CreateServiceKey(request, algorithm));
            }
            catch (CCAuthException ex)
            {
                CustomLogger.TraceError(ex.ToString(), nameof(this.CreateServiceKey));
                handle?.Dispose();
                return (null, null);
            }
        }

        /// <summary>
        /// Prepares the request to invoke the provider / service APIs.
        /// </summary>
        /// <param name="request">Http Request Message</param>
        /// <param name="httpMethod">Http Method</param>
        /// <param name="requestPath">Request Path</param>
        public void PrepareRequest(HttpMethod httpMethod, HttpRequestMessage request, string requestPath)
        {
            Uri uri = new Uri(this._requestSettings.ServiceUri + requestPath);
            // The URI is signed in its normalised AbsoluteUri form, the same Uri object assigned
            // to RequestUri below, so the signed and sent addresses agree.
            string authorizationHeaderValue = this.GetAuthorizationHeaderValue(uri.AbsoluteUri);

            if (authorizationHeaderValue == null)
            {
                // throw exception if not able to generate the authentication header
                throw new Exception("Could not generate authorization header.");
            }

            // These headers are appended, not replaced, so this method is meant to be run once per
            // message. GetResponseFromRequestAsync builds a fresh message for every attempt.
            request.Headers.TryAddWithoutValidation(Constants.AuthorizationHeader, authorizationHeaderValue);

            request.Headers.TryAddWithoutValidation(Constants.XCustomerIdHeader, this._requestSettings.CustomerId);

            // The virtual site id is sent under both the plain and the X-Obrotro header names.
            request.Headers.TryAddWithoutValidation(Constants.VirtualSiteIdHeader, this._requestSettings.VirtualSiteId);

            request.Headers.TryAddWithoutValidation(Constants.XVirtualSiteIdHeader, this._requestSettings.VirtualSiteId);

            request.Headers.TryAddWithoutValidation(Constants.XObrotroAuthType, this._requestSettings.AuthType);

            request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/json"));
            request.Method = httpMethod;
            // This overwrites any RequestUri the caller set with the one built from ServiceUri.
            request.RequestUri = uri;
        }

        /// <summary>
        /// Gets Update Controller Address
        /// </summary>
        /// <returns>return update controller address</returns>
        public string GetUpdateControllerAddress()
        {
            // This method never throws. Any failure, such as missing key data or an unparsable
            // site address, is logged and yields null.
            string updateControllerAddress = null;

            CustomLogger.TraceInfo("GetUpdateControllerAddress: Entry. Invoking GetConnectionInfo", nameof(this.GetUpdateControllerAddress));

            try
            {
                // Only the scheme-less host is kept, prefixed with https, so port and path of the
                // configured address are dropped.
                this.GetConnectionInfo(out string siteAddress, out _, out _, out _, out _);
                updateControllerAddress = siteAddress;

                CustomLogger.TraceInfo($"GetUpdateControllerAddress: updateControllerAddress is {updateControllerAddress}", nameof(this.GetUpdateControllerAddress));
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError(
                    "GetUpdateControllerAddress: Exception Occured in GetConnectionInfo " +
                    $" - Message:{ex.Message}" +
                    $" Stack Trace {ex.StackTrace}", nameof(this.GetUpdateControllerAddress));
            }

            return updateControllerAddress;
        }

        /// <summary>
        /// Generates the required request settings from the broker data.
        /// This includes the Service URL, Instance ID, Customer ID etc.
        /// </summary>
        /// <param name="serviceName">Service Name</param>
        /// <param name="baseServiceUri">Service URI</param>
        public void GenerateRequestSettings(string serviceName, string baseServiceUri)
        {
            // Exceptions from GetConnectionInfo propagate, leaving _requestSettings unchanged.
            this.GetConnectionInfo(out string siteAddress, out string privateKey, out string customerId, out string instanceId, out string virtualSiteId);

            StringBuilder sb = new StringBuilder();
            sb.Append(siteAddress.TrimEnd('/')).Append(baseServiceUri);
            string serviceUri = sb.ToString();
            CustomLogger.TraceInfo($"ServiceUri: {serviceUri}", nameof(this.GenerateRequestSettings));

            this._requestSettings = new RequestSettings()
            {
                ServiceUri = serviceUri,
                ServiceKeyParameters = new ServiceKeyParameters()
                {
                    PrivateKey = privateKey,
                    ServiceName = serviceName,
                    InstanceId = instanceId
                },
                CustomerId = customerId,
                VirtualSiteId = virtualSiteId,
                AuthType = Constants.AuthType.FMATrust,
            };
        }

        /// <summary>
        /// The key data file takes precedence. The registry is read only when ReadKeyData returns
        /// null, and values taken from the file are used without type checks.
        /// </summary>
        private void GetConnectionInfo(out string updateControllerAddress, out string privateKey, out string customerId, out string instanceId, out string virtualSiteId)
        {
            string siteAddress;
            string siteAddressPattern;

            KeyData keyDataObject = KeyUtils.ReadKeyData();

            if (keyDataObject != null)
            {
                siteAddress = keyDataObject.SiteAddress;
                privateKey = keyDataObject.PrivateKey;
                customerId = keyDataObject.CustomerId;
                instanceId = keyDataObject.VdaInstanceId;
                virtualSiteId = keyDataObject.VirtualSiteId;
            }
            else
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Constants.WebSocketKey, false))
                {
                    if (key == null)
                    {
                        throw new Exception("Registry key not found: " + Constants.WebSocketKey);
                    }

                    // GetValueKind throws IOException when the value is absent, so a missing value
                    // fails there rather than with the messages below.
                    if (key.GetValueKind(Constants.SiteAddressValueName) != RegistryValueKind.String)
                    {
                        throw new Exception("Unexpected registry key value type for SiteAddress.");
                    }

                    siteAddress = (string)key.GetValue(Constants.SiteAddressValueName);

                    if (key.GetValueKind(Constants.PrivateKeyValueName) != RegistryValueKind.String)
                    {
                        throw new Exception("Unexpected registry key value type for PrivateKey.");
                    }

                    privateKey = (string)key.GetValue(Constants.PrivateKeyValueName);

                    if (key.GetValueKind(Constants.CustomerIdValueName) != RegistryValueKind.String)
                    {
                        throw new Exception("Unexpected registry key value type for CustomerId.");
                    }

                    customerId = (string)key.GetValue(Constants.CustomerIdValueName);

                    if (key.GetValueKind(Constants.InstanceIdValueName) != RegistryValueKind.String)
                    {
                        throw new Exception("Unexpected registry key value type for VdaHostId.");
                    }

                    instanceId = (string)key.GetValue(Constants.InstanceIdValueName);

                    if (key.GetValueKind(Constants.VirtualSiteIdValueName) != RegistryValueKind.String)
                    {
                        throw new Exception("Unexpected registry key value type for VirtualSiteId.");
                    }

                    virtualSiteId = (string)key.GetValue(Constants.VirtualSiteIdValueName);
                }
            }

            siteAddressPattern = @"^(?<proto>\w+)://(?<address>[^/:]+){1}(?<port>:\d+)?";
            // Null siteAddress throws ArgumentNullException. A match running longer than one
            // second throws RegexMatchTimeoutException.
            var m = System.Text.RegularExpressions.Regex.Match(siteAddress, siteAddressPattern, System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));

            if (!m.Success)
            {
                throw new Exception("Failed to match DDC address in string " + siteAddress);
            }

            // The scheme is always https, regardless of the configured protocol.
            updateControllerAddress = "https://" + m.Result("${address}");
        }

        /// <summary>
        /// Sends a REST request based on the provided request message. It deserializes the response body into the
        /// specified type T.
        /// </summary>
        /// <typeparam name="T">Type of object returned</typeparam>
        /// <param name="request">Request message to be sent</param>
        /// <param name="path">Request path</param>
        /// <param name="content">Request content body</param>
        /// <returns>The deserialized response from the request with the specified type T</returns>
        public async Task<Tuple<T, HttpStatusCode>> GetResponseFromRequestAsync<T>(HttpRequestMessage request, string path, string content = null)
        {
            // The named client comes from the factory on each call and is disposed afterwards.
            using (HttpClient client = this._httpClientFactory.CreateClient("ProxyForRest"))
            {
                TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation("GetResponseFromRequestAsync: Client created, creating retry policy");
                // This handles HttpRequestException, 5xx and 408. It makes up to 3 retries (4
                // attempts) with waits of 5^n/5 seconds: 1s, 5s, 25s.
                var retryPolicy = Policy
                    .Handle<HttpRequestException>()
                    .OrTransientHttpError()
                    .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(5, retryAttempt) / 5), onRetry: (responseRecieved, timespan, retryCount, context) =>
                    {
                        // Result is null when the attempt threw, in which case Exception holds the
                        // cause.
                        TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation(   "Making request to {0}, Retry Attempt {1} , Response :{2} , WaitTime : {3}",
                        request.RequestUri,
                        retryCount,
                        responseRecieved.Result != null ? (object)responseRecieved.Result.StatusCode : responseRecieved.Exception.Message,
                        timespan.ToString());
                        // A failed response is disposed before retrying to release its connection.
                        // The last failed response is not retried and is returned for the status
                        // check below.
                        responseRecieved.Result?.Dispose();
                    });

                TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation("GetResponseFromRequestAsync: Invoking Request with retry policy");

                HttpResponseMessage response = await retryPolicy.ExecuteAsync(() =>
                {
                    // Content and message are rebuilt per attempt because an HttpRequestMessage
                    // can be sent only once. Null or empty content sends no body.
                    StringContent messageContent = string.IsNullOrEmpty(content) ? null : new StringContent(content, null, "application/json");
                    if (messageContent != null)
                    {
                        // This replaces the content type the constructor set, dropping its charset
                        // parameter.
                        messageContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");
                    }

                    HttpRequestMessage wrapper = new HttpRequestMessage
                    {
                        Method = request.Method,
                        RequestUri = request.RequestUri,
                        Content = messageContent
                    };

                    // Only Method is taken from the caller's request; its headers are not copied
                    // and its URI is replaced. Each attempt is signed anew. Exceptions thrown here
                    // are not retried.
                    this.PrepareRequest(request.Method, wrapper, path);

                    return client.SendAsync(wrapper);
                });

                TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation("GetResponseFromRequestAsync: Request Completed");
                try
                {
                    T responseData = default(T);
                    // Only 200 is deserialised. Every other status, including other 2xx codes,
                    // returns default(T) with that status.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var result = await this.ReadObjectResponseAsync<T>(response, true).ConfigureAwait(false);
                        responseData = result.Object;
                    }

                    return new Tuple<T, HttpStatusCode>(responseData, response.StatusCode);
                }
                finally
                {
                    response?.Dispose();
                }
            }
        }

        /// <summary>
        /// Deserializes the response object.
        /// </summary>
        /// <param name="response">Http Response Message</param>
        /// <param name="readResponseAsString">Returns true if the response has to be read as a string</param>
        /// <typeparam name="T">Type to deserialize the response into</typeparam>
        /// <returns>Deserialized response object with the specified type T</returns>
        protected virtual async Task<ObjectResponseResult<T>> ReadObjectResponseAsync<T>(HttpResponseMessage response, bool readResponseAsString = true)
        {
            // Null response or content yields default(T) and empty text instead of an error.
            if (response == null || response.Content == null)
            {
                return new ObjectResponseResult<T>(default(T), string.Empty);
            }

            if (readResponseAsString)
            {
                var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                try
                {
                    // A body that deserialises to nothing, such as an empty string, yields
                    // default(T) without an exception.
                    var typedBody = JsonConvert.DeserializeObject<T>(responseText);
                    return new ObjectResponseResult<T>(typedBody, responseText);
                }
                catch (JsonException exception)
                {
                    // The full response text is embedded in the exception message.
                    var message = $"Could not deserialize the response body string as {typeof(T).FullName}, responseText={responseText}, exception={exception}";
                    throw new Exception(message);
                }
            }
            else
            {
                try
                {
                    using var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    using var streamReader = new StreamReader(responseStream);
                    using var jsonTextReader = new JsonTextReader(streamReader);
                    var serializer = JsonSerializer.Create();
                    var typedBody = serializer.Deserialize<T>(jsonTextReader);
                    // The stream path does not keep the raw body, so Text is empty.
                    return new ObjectResponseResult<T>(typedBody, string.Empty);
                }
                catch (JsonException exception)
                {
                    var message = $"Could not deserialize the response body stream as {typeof(T).FullName}, exception={exception}.";
                    throw new Exception(message);
                }
            }
        }

        /// <summary>
        /// Text holds the raw body only when the response was read as a string.
        /// </summary>
        protected struct ObjectResponseResult<T>
        {
            public ObjectResponseResult(T responseObject, string responseText)
            {
                this.Object = responseObject;
                this.Text = responseText;
            }

            public T Object { get; }

            public string Text { get; }
        }
    }
}
