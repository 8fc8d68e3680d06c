// Stand-in for the installer telemetry client, which can't be had here. TelemetryControl finds it
// at run time by name. Instead of sending an event on, it appends the event, every argument, as
// one tab-separated line to InstallerTelemetry.log in the current directory.
using System;
using System.IO;

namespace InstallerTelemetry
{
    public enum InstallerType
    {
        Install = 0,
        Upgrade = 1,
        Uninstall = 2
    }

    public enum InstallerResult
    {
        Success = 0,
        Failure = 1,
        Crash = 2,
        Cancelled = 3
    }

    public class TelemetryRecorder
    {
        public void RecordInstallerEvent(string machineId, string productVersion, string productId, string eCommId, string brandId, string serialNumber, string macAddress, InstallerType installerType, InstallerResult installerResult, string description, string previousVersion, bool chromeOffered, bool chromeAccepted)
        {
            string line = string.Join<object>("\t", new object[] { machineId, productVersion, productId, eCommId, brandId, serialNumber, macAddress, installerType, installerResult, description, previousVersion, chromeOffered, chromeAccepted });
            File.AppendAllText("InstallerTelemetry.log", line + Environment.NewLine);
        }
    }
}
