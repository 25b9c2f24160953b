using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Obrotro.UpdateServices.UpdateAgent.Model;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// The update controller's calls.
    /// </summary>
    public interface IUpdateControllerClient
    {
        /// <summary>
        /// Regenerates the request settings.
        /// </summary>
        void Refresh();

        /// <summary>
        /// Posts a component version.
        /// </summary>
        Task<Tuple<string, HttpStatusCode>> PostComponentVersionsAsync(string machineId, ComponentType componentType, string version);

        /// <summary>
        /// Posts additional component versions.
        /// </summary>
        Task<Tuple<string, HttpStatusCode>> PostAdditionalComponentVersionsAsync(string machineId, List<CompVersion> versions);

        /// <summary>
        /// Gets the machine's scheduled update.
        /// </summary>
        Task<Tuple<UpgradeInfo, HttpStatusCode>> GetScheduledUpdatesByMachineIdAsync(string machineId);

        /// <summary>
        /// Puts the state of a scheduled update.
        /// </summary>
        Task<Tuple<string, HttpStatusCode>> PutScheduledUpdatesStateAsync(string machineId, string scheduleId, MachineScheduleState state, string message);

        /// <summary>
        /// Puts the download time of the scheduled update.
        /// </summary>
        Task<Tuple<string, HttpStatusCode>> PutScheduledUpdateDownloadTimeAsync(string machineId, int time);

        /// <summary>
        /// Gets the machine id for a machine SID.
        /// </summary>
        Task<Tuple<Guid, HttpStatusCode>> GetMachineIdAsync(string machineSid);

        /// <summary>
        /// Posts a log message.
        /// </summary>
        Task<Tuple<string, HttpStatusCode>> PostLogsAsync(string severity, string message);
    }
}
