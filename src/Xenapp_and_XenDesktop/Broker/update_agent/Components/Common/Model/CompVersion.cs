/*
 * Lists of these objects form the JSON body that PostAdditionalComponentVersionsAsync sends, and
 * the constructor sets both properties.
 */
using System;

namespace Obrotro.UpdateServices.UpdateAgent.Model
{
    /// <summary>
    /// Component type and its version
    /// </summary>
    public class CompVersion
    {
        public ComponentType ComponentType { get; set; }

        public string Version { get; set; }

        public CompVersion(ComponentType compType, string ver)
        {
            this.ComponentType = compType;
            this.Version = ver;
        }
    }
}
