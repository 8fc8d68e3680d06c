// Stand-in for the Windows hardware-id builder methods that older DeviceId releases held and
// that the served DeviceId 6.11.0 lacks (its Windows WMI package is not served here). Each method
// adds one component through 6.11's AddComponent, read from WMI when the id is built.
using System;
using System.IO;
using System.Management;
using DeviceId.Components;

namespace DeviceId
{
    public static class WmiDeviceIdBuilderExtensions
    {
        public static DeviceIdBuilder AddProcessorId(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("ProcessorId", new DeviceIdComponent(() => ReadWmiValue("Win32_Processor", "ProcessorId", null)));
        }

        public static DeviceIdBuilder AddMotherboardSerialNumber(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("MotherboardSerialNumber", new DeviceIdComponent(() => ReadWmiValue("Win32_BaseBoard", "SerialNumber", null)));
        }

        public static DeviceIdBuilder AddSystemDriveSerialNumber(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("SystemDriveSerialNumber", new DeviceIdComponent(() =>
            {
                string systemDrive = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
                return ReadWmiValue("Win32_LogicalDisk", "VolumeSerialNumber", string.Format("DeviceID = '{0}'", systemDrive));
            }));
        }

        public static DeviceIdBuilder AddSystemUUID(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("SystemUUID", new DeviceIdComponent(() => ReadWmiValue("Win32_ComputerSystemProduct", "UUID", null)));
        }

        /// <summary>
        /// Returns the property of the first instance of the class that meets the condition, or
        /// null when there is none.
        /// </summary>
        private static string ReadWmiValue(string className, string propertyName, string condition)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery(className, condition, new[] { propertyName })))
            {
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementBaseObject result in results)
                    {
                        using (result)
                        {
                            return result[propertyName]?.ToString();
                        }
                    }
                }
            }
            return null;
        }
    }
}
