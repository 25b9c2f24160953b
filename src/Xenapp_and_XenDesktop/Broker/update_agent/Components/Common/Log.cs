/*
 * Sets up the agent's trace module: an installer type tagged with the module name, and Log, whose
 * shared UpgradeAgent instance CustomLogger writes through.
 */
using Obrotro.Diagnostics.Tracing;
using Microsoft.Win32;

namespace Obrotro.UpdateServices.UpdateAgent
{
    [TraceModule("VdaUpgradeAgent")]
    sealed class VdaUpdateServiceTraceModuleInstaller : Obrotro.Diagnostics.Tracing.TraceModuleInstaller
    {

    }

    sealed class Log : TraceModule<VdaUpdateServiceTraceModuleInstaller>
    {
        public static readonly Obrotro.Diagnostics.Tracing.TraceModule UpgradeAgent = new Obrotro.Diagnostics.Tracing.TraceModule("VdaUpgradeAgent");
    }
}
