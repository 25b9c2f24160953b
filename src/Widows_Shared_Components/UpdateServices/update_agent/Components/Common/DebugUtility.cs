/*
 * Lets a DEBUG build fail on purpose at named points. TriggerFailure reads a registry value named
 * after the failure under the ForcedFailure root, and throws InvalidOperationException with that
 * name as its message when the value is 1.
 */
using System;
using System.Diagnostics;

namespace Obrotro.UpdateServices.UpdateAgent
{
    static class DebugUtility
    {
        /// <summary>
        /// Conditional("DEBUG") makes the compiler drop every call when DEBUG is undefined, so
        /// release builds never read the registry here.
        /// </summary>
        [Conditional("DEBUG")]
        public static void TriggerFailure(string FailureName)
        {
            // The default of 0 keeps the caller running when the key or value is missing, or when
            // a read error has already been logged by GetRegistryKeyValue.
            int forceFailure = VersionHelper.GetRegistryKeyValue<int>(ForcedFailure.UpdateAgentForcedFailureRoot, FailureName, 0);
            if (forceFailure == 1)
                throw new InvalidOperationException(FailureName);
        }

        /// <summary>
        /// Each constant is a value name read beneath UpdateAgentForcedFailureRoot.
        /// </summary>
        internal static class ForcedFailure
        {
            public const string UpdateAgentForcedFailureRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\UpdateServices\UpdateAgent\ForcedFailure";
            public const string ServiceStartFailure = "ServiceStartFailure";
            public const string ServiceStopFailure = "ServiceStopFailure";
            public const string UpdateAgentInstallationFailure = "UpdateAgentInstallationFailure";
            public const string VdaPackageValidationFailure = "VdaPackageValidationFailure";
            public const string VdaPackageDownloadFailure = "VdaPackageDownloadFailure";
            public const string VusPackageValidationFailure = "VusPackageValidationFailure";
            public const string VusPackageDownloadFailure = "VusPackageDownloadFailure";
        }
    }
}
