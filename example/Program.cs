using System;
using Telemetry;

namespace Example
{
    /// <summary>
    /// Records an installer's outcomes as an installer would. Runs only on Windows, where WPF is.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            TelemetryControl.RaiseLogEvent = Console.WriteLine;

            TelemetryControl.RecordMessage("CANCELLEDUPGRADE", "User closed the installer", "2.1.0", "PRODUCT-1", "ECOMM-1", "BRAND-1", "SERIAL-1", "2.0.0");
            TelemetryControl.Record("INSTALL", "2.1.0", "PRODUCT-1", "ECOMM-1", "BRAND-1", "SERIAL-1", "2.0.0");
            TelemetryControl.RecordUninstallEvent("SERIAL-1");

            Console.WriteLine(TelemetryControl.EncryptString("serial=SERIAL-1"));
        }
    }
}
