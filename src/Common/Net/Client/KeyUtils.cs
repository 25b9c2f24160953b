/*
 * Finds and loads the broker agent's key data. The PersistentDataLocation property asks WMI for a
 * data folder, and falls back to a Policy folder next to the executing assembly. ReadKeyData joins
 * that folder with a fixed subfolder and file name and deserializes the JSON file into a KeyData.
 * Read errors are logged and return null instead of throwing, so callers must handle a null
 * result.
 */
namespace Obrotro.UpdateServices.UpdateAgent
{
    using System;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using Newtonsoft.Json;

    internal class KeyUtils
    {
        /// <summary>
        /// Key data filename
        /// </summary>
        private const string KeyDataFilename = @"keydata.json";

        /// <summary>
        /// Broker agent key data folder
        /// </summary>
        private const string BrokerAgentInfoFolder = "BrokerAgentInfo";

        public static KeyData ReadKeyData()
        {
            KeyData keyData = null;

            // Each call reads PersistentDataLocation, which runs the WMI query again.
            string fileName = Path.Combine(PersistentDataLocation, BrokerAgentInfoFolder, KeyDataFilename);
            CustomLogger.TraceInfo("KeyUtils.ReadKeyData: Complete path to read keydata.json: " + fileName, nameof(ReadKeyData));

            try
            {
                // Any exception here is caught below, including malformed JSON, so a null result
                // can mean either no file or an unreadable one.
                keyData = JsonConvert.DeserializeObject<KeyData>(File.ReadAllText(fileName));
            }
            catch (FileNotFoundException)
            {
                CustomLogger.TraceInfo("KeyUtils.ReadKeyData: An existing key data file was not found.", nameof(ReadKeyData));
            }
            catch (Exception ex)
            {
                CustomLogger.TraceInfo("KeyUtils.ReadKeyData: Failed to read key data. Details: {0}", ex.ToString());
            }

            return keyData;
        }

        /// <summary>
        /// Gets persistent data location
        /// </summary>
        public static String PersistentDataLocation
        {
            get
            {
                string persistentDataLocation = string.Empty;
                try
                {
                    ManagementScope myScope = new ManagementScope(@"\\localhost\Root\Obrotro\DesktopInformation");
                    ObjectQuery myQuery = new ObjectQuery("select * from Obrotro_virtualDesktopInfo");
                    using (ManagementObjectSearcher myObjectSearcher = new ManagementObjectSearcher(myScope, myQuery))
                    {
                        // Only the first instance returned is used. If the query returns none, the
                        // location stays empty.
                        foreach (var managementObject in myObjectSearcher.Get())
                        {
                            persistentDataLocation = managementObject["PersistentDataLocation"].ToString();
                            break;
                        }
                    }
                }
                catch
                {
                    // A missing namespace, a failed query or a null property value all end here.
                    CustomLogger.TraceInfo("PersistentDataLocation: Not found from ManagementObject", nameof(PersistentDataLocation));
                }

                // Empty covers both a failed query and an empty property. For example, an assembly
                // in C:\App gives C:\App\Policy.
                if (string.IsNullOrEmpty(persistentDataLocation))
                {
                    persistentDataLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Policy";
                }

                CustomLogger.TraceInfo("PersistentDataLocation = " + persistentDataLocation, nameof(PersistentDataLocation));

                return persistentDataLocation;
            }
        }
    }
}
