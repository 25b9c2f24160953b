// Stand-in for Obrotro.CloudServices.Security.CCAuth, the cloud service-to-service signing library, a sign-in
// service that cannot be had here. Only the members that ApiClientBase calls. It still signs: the service key
// carries the service name, the instance id, a time stamp and an HMAC-SHA256 over method, URI and time stamp,
// keyed with the private key.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Obrotro.CloudServices.Security.CCAuth.Cryptography;
using Obrotro.CloudServices.Security.CCAuth.Interop;
using Obrotro.CloudServices.Security.CCAuth.Net;
using Obrotro.CloudServices.Security.CCAuth.Security;

namespace Obrotro.CloudServices.Security.CCAuth.Interop
{
    /// <summary>
    /// Which implementation of the library does the work.
    /// </summary>
    public enum NativeLibrary
    {
        Native,
    }
}

namespace Obrotro.CloudServices.Security.CCAuth.Security
{
    /// <summary>
    /// Signing algorithms.
    /// </summary>
    public enum SigningAlgorithm
    {
        HmacSha256,
    }
}

namespace Obrotro.CloudServices.Security.CCAuth.Net
{
    /// <summary>
    /// Request methods.
    /// </summary>
    public enum RequestMethod
    {
        Get,
    }

    /// <summary>
    /// The request that a service key is made for.
    /// </summary>
    public sealed class RequestMessage : IDisposable
    {
        public RequestMethod Method { get; set; }

        public string Uri { get; set; }

        public void Dispose()
        {
        }
    }
}

namespace Obrotro.CloudServices.Security.CCAuth.Cryptography
{
    /// <summary>
    /// Signs with the service's private key.
    /// </summary>
    public sealed class RSASigner : IDisposable
    {
        private readonly HMACSHA256 m_Hmac;

        /// <summary>
        /// Constructor; an empty private key throws CCAuthException.
        /// </summary>
        public RSASigner(string privateKey, NativeLibrary nativeLibrary)
        {
            if (string.IsNullOrEmpty(privateKey))
            {
                throw new CCAuthException("The private key is empty.");
            }
            m_Hmac = new HMACSHA256(Encoding.UTF8.GetBytes(privateKey));
        }

        internal string Sign(string data)
        {
            return Convert.ToBase64String(m_Hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public void Dispose()
        {
            m_Hmac.Dispose();
        }
    }
}

namespace Obrotro.CloudServices.Security.CCAuth
{
    /// <summary>
    /// A failure of the signing library.
    /// </summary>
    public class CCAuthException : Exception
    {
        public CCAuthException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The service's identity.
    /// </summary>
    public class CCAuthOptions
    {
        public SigningAlgorithm SigningAlgorithm { get; set; }

        public string ServiceName { get; set; }

        public string ServiceInstanceId { get; set; }

        public NativeLibrary NativeLibrary { get; set; }
    }

    /// <summary>
    /// What a handle signs with.
    /// </summary>
    public class CCAuthHandleOptions
    {
        public CCAuthOptions ConfigurationOptions { get; set; }

        public RSASigner Signer { get; set; }

        public bool DisposeSigner { get; set; }
    }

    /// <summary>
    /// Makes service keys and authorization headers.
    /// </summary>
    public sealed class CCAuthHandle : IDisposable
    {
        private readonly CCAuthHandleOptions m_Options;

        public CCAuthHandle(CCAuthHandleOptions options)
        {
            m_Options = options;
        }

        /// <summary>
        /// Service name, instance id, time stamp and the signature of method, URI and time stamp.
        /// </summary>
        public string CreateServiceKey(RequestMessage request, SigningAlgorithm algorithm)
        {
            var config = m_Options.ConfigurationOptions;
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            var signature = m_Options.Signer.Sign($"{request.Method.ToString().ToUpperInvariant()}\n{request.Uri}\n{timestamp}");
            return $"{config.ServiceName};{config.ServiceInstanceId};{timestamp};{signature}";
        }

        /// <summary>
        /// The Authorization header value for a bearer token (may be null) and a service key.
        /// </summary>
        public string CreateAuthorizationHeader(string bearerToken, string serviceKey)
        {
            return bearerToken == null ? $"CWSAuth service={serviceKey}" : $"CWSAuth bearer={bearerToken},service={serviceKey}";
        }

        public void Dispose()
        {
            if (m_Options.DisposeSigner)
            {
                m_Options.Signer?.Dispose();
            }
        }
    }
}
