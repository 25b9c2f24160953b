namespace Obrotro.UpdateServices.UpdateAgent.Model
{
    /// <summary>
    /// A scheduled upgrade.
    /// </summary>
    public class UpgradeInfo
    {
        /// <summary>
        /// Where the upgrade package is downloaded from.
        /// </summary>
        public string DownloadLink { get; set; }
    }

    /// <summary>
    /// The state of a scheduled upgrade, as the agent reports it.
    /// </summary>
    public class UpgradeStateInfo
    {
        public MachineScheduleState State { get; set; }

        public string StatusMessage { get; set; }
    }

    /// <summary>
    /// States of a machine's scheduled upgrade.
    /// </summary>
    public enum MachineScheduleState
    {
        Scheduled,
        Downloading,
        Installing,
        Succeeded,
        Failed,
    }

    /// <summary>
    /// Components whose versions are reported.
    /// </summary>
    public enum ComponentType
    {
        Vda,
        Vus,
    }
}
