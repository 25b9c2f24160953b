// Stand-in for Obrotro.GroupPolicy.Accessors, the maker's group-policy reader. Only the members that Proxy.cs
// calls: it reads the value where group policy leaves it in the registry.
using Microsoft.Win32;

namespace Obrotro.GroupPolicy.Accessors
{
    /// <summary>
    /// Whether the policy is read locked.
    /// </summary>
    public enum LockSetting
    {
        Locked,
    }

    /// <summary>
    /// Whether the policy value may come from a cache.
    /// </summary>
    public enum CacheSetting
    {
        NoCache,
    }

    /// <summary>
    /// The virtual desktop agent's policy values.
    /// </summary>
    public class AgentParametersAccessors
    {
        private const string PolicyKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Obrotro\VirtualDesktopAgent";

        /// <summary>
        /// Constructor.
        /// </summary>
        public AgentParametersAccessors(LockSetting lockSetting, CacheSetting cacheSetting)
        {
        }

        /// <summary>
        /// The proxy policy for the VDA upgrade, null when it is not set.
        /// </summary>
        public string VdaUpgradeProxy => Registry.GetValue(PolicyKey, "VdaUpgradeProxy", null) as string;
    }
}
