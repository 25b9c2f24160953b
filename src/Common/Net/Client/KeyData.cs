namespace Obrotro.UpdateServices.UpdateAgent
{
    using System;
    using System.Management;
    using Newtonsoft.Json;

    /// <summary>
    /// Key data
    /// </summary>
    public class KeyData
    {
        /// <summary>
        /// Gets or sets public key
        /// </summary>
        public string PublicKey { get; set;  }

        /// <summary>
        /// Gets or sets private key
        /// </summary>
        public string PrivateKey { get; set; }

        /// <summary>
        /// Gets or sets VDA Instance Id
        /// </summary>
        public string VdaInstanceId { get; set; }

        /// <summary>
        /// Gets or sets service name
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Gets or sets timestamp
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Gets or sets customer id
        /// </summary>
        public string CustomerId { get; set; }

        /// <summary>
        /// Gets or sets site address
        /// </summary>
        public string SiteAddress { get; set; }

        /// <summary>
        /// Gets or sets virtual site id
        /// </summary>
        public string VirtualSiteId { get; set; }
    }
}
