using System;
using Obrotro.Xaxd.Cdf.Net;

namespace Obrotro.UpdateServices.EventLogManagement
{
    /// <summary>
    /// A module that traces through Log, with its CDF recorder when CDF logging is on.
    /// </summary>
    public class LogSourceModule
    {
        /// <summary>
        /// Constructor for a module that does not trace to CDF.
        /// </summary>
        /// <param name="moduleName">Name printed with each message.</param>
        public LogSourceModule(string moduleName)
        {
            ModuleName = moduleName;
        }

        /// <summary>
        /// Constructor for a module that traces to CDF.
        /// </summary>
        /// <param name="moduleName">Name printed with each message.</param>
        /// <param name="cdfTraceModule">CDF trace module type.</param>
        public LogSourceModule(string moduleName, Type cdfTraceModule)
            : this(moduleName)
        {
            CdfRecorder = new CdfRecorder(cdfTraceModule);
        }

        /// <summary>
        /// Name of the module.
        /// </summary>
        public string ModuleName { get; }

        /// <summary>
        /// CDF recorder of the module, null when it does not trace to CDF.
        /// </summary>
        public CdfRecorder CdfRecorder { get; }
    }
}
