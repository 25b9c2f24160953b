/*
 * Reads one machine argument, sets up logging and the CDN proxy, and builds an HTTP client factory
 * whose client goes through that proxy when one is set. It then calls the update controller three
 * times in a fixed order: it looks up the machine id, posts a component version under that id, and
 * fetches the scheduled update for that id. Each result is printed with its second tuple item cast
 * to a number.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Obrotro.UpdateServices.EventLogManagement;
using Obrotro.UpdateServices.UpdateAgent;
using Obrotro.UpdateServices.UpdateAgent.Model;

namespace Obrotro.UpdateServices.Example
{
    /// <summary>
    /// Asks the update controller for this machine's id and schedule:  mono Example.exe MACHINE-SID
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Any argument count other than one prints usage and returns 2, before any logging or
            // network call.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono Example.exe MACHINE-SID");
                return 2;
            }

            Log.Init(typeof(Program), "UpdateServicesExample");

            // The CDN proxy, if any, is also the proxy of the REST client.
            WebProxy proxy = Proxy.ReadCDNProxyInformation();
            Log.TraceMsg("CDN proxy: {0}", proxy?.Address?.ToString() ?? "none, direct");

            var services = new ServiceCollection();
            // UseProxy follows whether a proxy was read, so a null proxy gives direct connections.
            services.AddHttpClient("ProxyForRest")
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null });
            var factory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

            var client = new UpdateControllerClient(new ApiClientBase(factory));

            var machineId = await client.GetMachineIdAsync(args[0]);
            Console.WriteLine($"Machine id: {machineId.Item1} ({(int)machineId.Item2})");

            // The later calls take the id from the first call as text, so they must run after it.
            var posted = await client.PostComponentVersionsAsync(machineId.Item1.ToString(), ComponentType.Vda, "1.0.0");
            Console.WriteLine($"Component version posted: {(int)posted.Item2}");

            var schedule = await client.GetScheduledUpdatesByMachineIdAsync(machineId.Item1.ToString());
            // A null schedule prints none instead of throwing.
            Console.WriteLine($"Scheduled download: {schedule.Item1?.DownloadLink ?? "none"} ({(int)schedule.Item2})");
            return 0;
        }
    }
}
