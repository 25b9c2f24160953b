namespace Obrotro.UpdateServices.ClientService
{
    /// <summary>
    /// What a service key is made from.
    /// </summary>
    public interface IServiceKeyParameters
    {
        string ServiceName { get; set; }

        string InstanceId { get; set; }

        string PrivateKey { get; set; }
    }

    /// <summary>
    /// The settings of requests to a service.
    /// </summary>
    public interface IRequestSettings
    {
        string ServiceUri { get; set; }

        string BearerToken { get; set; }

        IServiceKeyParameters ServiceKeyParameters { get; set; }

        string VirtualSiteId { get; set; }

        string CustomerId { get; set; }

        string AuthType { get; set; }
    }
}
