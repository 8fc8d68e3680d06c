/*
 * Records installer events by reflection into a recorder type loaded from a separate assembly, and
 * posts an encrypted uninstall notice over HTTP. The static constructor loads the recorder and its
 * two enum types once. RecordMessage and Record turn a text label into two integers, and
 * RecordInstallerTelemetryEvent converts those to the enums and invokes the recorder with a
 * hardware-derived machine ID and the first active adapter's MAC address. RecordUninstallEvent
 * serializes a serial number and MAC to JSON, encrypts it and sends it through CommLayer, which
 * runs netsh resets when a send fails. Record, RecordMessage and RecordUninstallEvent catch their
 * own errors and pass the text to RaiseLogEvent instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Controls;
using Microsoft.Win32;
using talnenia.EntitlementDefinitions;
using DeviceId;
using DeviceId.Encoders;
using DeviceId.Formatters;

namespace Telemetry
{
    /// <summary>
    /// All members are static, so every call shares the one recorder instance and the enum types
    /// loaded by the static constructor.
    /// </summary>
    public class TelemetryControl : Control 
    {
        // create a delegate to be used for sending notifications to the parent
        public delegate void TelemetryControlLogEventHandler(string DisplayString);
        /// <summary>
        /// Receives each error message; when no handler is attached, AppendToLog drops the message.
        /// </summary>
        public static TelemetryControlLogEventHandler RaiseLogEvent;

        /// <summary>
        /// Stays null if loading fails, so later calls to RecordInstallerTelemetryEvent throw, and
        /// the Record methods catch and log that.
        /// </summary>
        private static object TelemetryObject { get; set; }
        private static Type InstallerType { get; set; }
        private static Type InstallerResult { get; set; }

        /// <summary>
        /// Runs once per process before first use of the class; all three lookups pass throwOnError
        /// true, so a missing assembly or type ends the block at that step.
        /// </summary>
        static TelemetryControl()
        {
            try
            {
                Type recorderType = Type.GetType("InstallerTelemetry.TelemetryRecorder, InstallerTelemetry", true);
                TelemetryObject = Activator.CreateInstance(recorderType);
                InstallerType = recorderType.Assembly.GetType("InstallerTelemetry.InstallerType", true);
                InstallerResult = recorderType.Assembly.GetType("InstallerTelemetry.InstallerResult", true);
            }
            catch (Exception ex)
            {
                AppendToLog(string.Format("Telemetry Error: {0}\n{1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// The null-conditional call makes logging a no-op until a handler is attached.
        /// </summary>
        private static void AppendToLog(string data)
        {
            RaiseLogEvent?.Invoke(data);
        }

        /// <summary>
        /// Maps the label to an installer type (0 for install, crash and failure labels, 1 for
        /// upgrade, 2 for uninstall) and a result (0 plain, 1 FAILUREINSTALL, 2 CRASH, 3 any cancel
        /// label). For example, "CANCELLEDUPGRADE" gives type 1, result 3.
        /// </summary>
        public static void RecordMessage(string telemetryType, string message, string version, string productId, string ecommId, string brandId, string serialNumber, string previousProductVersion, bool ChromeOffered=false, bool ChromeAccepted=false)
        {
            int iType = 0;
            int iResult = 0;

            switch (telemetryType)
            {
                case "CRASH":
                    iType = 0;
                    iResult = 2;
                    break;
                case "CANCELLED":
                case "CANCELLEDINSTALL":
                    iType = 0;
                    iResult = 3;
                    break;
                case "CANCELLEDUNINSTALL":
                    iType = 2;
                    iResult = 3;
                    break;
                case "CANCELLEDUPGRADE":
                    iType = 1;
                    iResult = 3;
                    break;
                case "INSTALL":
                    iType = 0;
                    iResult = 0;
                    break;
                case "UNINSTALL":
                    iType = 2;
                    iResult = 0;
                    break;
                case "UPGRADE":
                    iType = 1;
                    iResult = 0;
                    break;
                case "FAILUREINSTALL":
                    iType = 0;
                    iResult = 1;
                    break;
                // An unknown label keeps 0 and 0, so it is recorded the same as "INSTALL".
                default:
                    break;
            }

            try
            {
                // Errors from the reflection call, including a recorder that failed to load, end
                // up in the catch below rather than reaching the caller.
                RecordInstallerTelemetryEvent(version, productId, ecommId, brandId, serialNumber, GetMacAddress(), iType, iResult, message, previousProductVersion, ChromeOffered, ChromeAccepted);
            }
            catch (Exception ex)
            {
                AppendToLog(string.Format("Telemetry Error: {0}\n{1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Short form of RecordMessage for the three success labels only; it always sends an empty
        /// description and both offer flags false.
        /// </summary>
        public static void Record(string telemetryType, string version, string productId, string ecommId, string brandId, string serialNumber, string previousProductVersion)
        {
            int iType = 0;
            int iResult = 0;

            switch (telemetryType)
            {
                case "INSTALL":
                    iType = 0;
                    iResult = 0;
                    break;
                case "UNINSTALL":
                    iType = 2;
                    iResult = 0;
                    break;
                case "UPGRADE":
                    iType = 1;
                    iResult = 0;
                    break;
                // Any other label, including the cancel and failure labels RecordMessage accepts,
                // falls back to type 0, result 0.
                default:
                    break;
            }

            try
            {
                RecordInstallerTelemetryEvent(version, productId, ecommId, brandId, serialNumber, GetMacAddress(), iType, iResult, "", previousProductVersion, false, false);
            }
            catch (Exception ex)
            {
                AppendToLog(string.Format("Telemetry Error: {0}\n{1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Payload for the uninstall request; JavaScriptSerializer turns it into a JSON object with
        /// SerialNumber and MACAddress keys.
        /// </summary>
        internal class UninstallDecrement
        {
            public string SerialNumber { get; set; }
            public string MACAddress { get; set; }
        }

        /// <summary>
        /// Returns the response body, or an empty string whenever CommLayer failed.
        /// </summary>
        private static string PostToURL(string url, string data, string contentType)
        {
            return CommLayer.PostRequest(url, data, contentType);
        }

        /// <summary>
        /// Takes the first adapter in enumeration order whose status is Up; returns an empty string
        /// if none is up.
        /// </summary>
        private static string GetMacAddress()
        {
            string macAddress = string.Empty;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus == OperationalStatus.Up)
                {
                    macAddress += adapter.GetPhysicalAddress().ToString();
                    // Stopping here means at most one address is appended, so the += never joins
                    // two addresses.
                    break;
                }
            }

            return macAddress;
        }

        public static string EncryptString(string requestStr)
        {
            return LockBoxFactory.EncryptStringToString(requestStr);
        }

        /// <summary>
        /// Returns a stable per-machine ID, reusing the stored one when it can be read and
        /// otherwise generating it from hardware and trying to store it.
        /// </summary>
        private static string GetMachineID()
        {
            string sMachineID = null;
            // Uses the 64-bit registry view so a 32-bit process reads the same key as a 64-bit
            // one.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // CreateSubKey opens or creates the key for writing and sits outside both try
                // blocks, so if it throws, the exception leaves this method and reaches the
                // caller's catch.
                using (RegistryKey norton = baseKey.CreateSubKey("Software\\Norton", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    byte[] enmachineID = null;
                    try
                    {
                        // The key's default value holds the DPAPI-protected ID; a value of another
                        // type fails the cast and, like a failed Unprotect, is swallowed so
                        // generation runs below.
                        enmachineID = (byte[])norton.GetValue(null);
                        if ((enmachineID != null) && (enmachineID.Length != 0))
                        {
                            //decrypt MachineID
                            byte[] machineID = ProtectedData.Unprotect(enmachineID, null, DataProtectionScope.LocalMachine);
                            sMachineID = Encoding.UTF8.GetString(machineID, 0, machineID.Length);
                            // Keeps the plain "mid" copy in step with the protected value, writing
                            // only when they differ.
                            if (!object.Equals(sMachineID, norton.GetValue("mid")))
                            {
                                norton.SetValue("mid", sMachineID, RegistryValueKind.String);
                            }
                        }
                    }
                    catch
                    {
                        // pass
                    }

                    // Reached when nothing was stored, the stored bytes were empty, or reading
                    // failed.
                    if (string.IsNullOrEmpty(sMachineID))
                    {
                        // generate id
                        sMachineID = new DeviceIdBuilder()
                                           .AddProcessorId()
                                           .AddMotherboardSerialNumber()
                                           .AddSystemDriveSerialNumber()
                                           .AddSystemUUID()
                                           .UseFormatter(new HashDeviceIdFormatter(() => SHA256.Create(), new Base64ByteArrayEncoder()))
                                           .ToString();

                        // try to save the info to the registry
                        try
                        {
                            //encrypt MachineID
                            enmachineID = ProtectedData.Protect(Encoding.UTF8.GetBytes(sMachineID), null, DataProtectionScope.LocalMachine);
                            // Both forms are written: the protected bytes as the default value and
                            // the plain text under "mid"; a failed write still returns the new ID.
                            norton.SetValue(null, enmachineID, RegistryValueKind.Binary);
                            norton.SetValue("mid", sMachineID, RegistryValueKind.String);
                        }
                        catch
                        {
                            // assume this failed due to user permissions
                        }
                    }
                }
            }
            return sMachineID;
        }

        /// <summary>
        /// Does not go through the reflection recorder, so it works even if the static constructor
        /// failed to load it.
        /// </summary>
        public static void RecordUninstallEvent(string serialNumber)
        {
            try
            {
                UninstallDecrement uninstallDecrement = new UninstallDecrement { SerialNumber = serialNumber, MACAddress = GetMacAddress() };
                string requestStr = new JavaScriptSerializer().Serialize(uninstallDecrement);
                // The URL comes from application settings, whose default is empty, and the body is
                // sent as text/plain.
                PostToURL(Properties.Settings.Default.UninstallDecrementURL, EncryptString(requestStr), "text/plain");
            }
            catch (Exception ex)
            {
                AppendToLog(string.Format("Telemetry Error: {0}\n{1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Each call reads or creates the machine ID first, then passes 13 arguments whose order
        /// and types must match the recorder's RecordInstallerEvent. Exceptions thrown inside that
        /// method arrive wrapped by Invoke.
        /// </summary>
        public static void RecordInstallerTelemetryEvent(string productVersion, string productId, string eCommId, string brandId, string serialNumber, string macAddress, int installerType, int installerResult, string description, string previousVersion, bool ChromeOffered ,bool ChromeAccepted)
        {
            // Enum.ToObject turns the integers into values of the loaded enum types, which the
            // recorder's signature requires instead of plain ints.
            TelemetryObject.GetType().GetMethod("RecordInstallerEvent").Invoke(TelemetryObject, new object[] { GetMachineID(), productVersion, productId, eCommId, brandId, serialNumber, macAddress, Enum.ToObject(InstallerType, installerType), Enum.ToObject(InstallerResult, installerResult), description, previousVersion, ChromeOffered, ChromeAccepted });
        }

        public class CommLayer
        {
            /// <summary>
            /// Sends on a new thread but joins it immediately, so the caller still blocks until the
            /// request ends; the lambda writes the captured response, which stays empty on failure.
            /// </summary>
            public static string PostRequest(string url, string data, string contentType)
            {


                string response = "";

                try
                {
                    Thread postThread = new Thread(() => { response = SendRequest(url, data, contentType); });
                    postThread.Start();
                    postThread.Join();
                }
                catch (Exception)
                {
                    // pass
                }

                return response;
            }

            /// <summary>
            /// Posts when data is non-empty, otherwise sends with a zero content length, and
            /// returns the response body or an empty string.
            /// </summary>
            private static string SendRequest(string url, string data, string contentType)
            {
                string response = "";
                HttpWebRequest request = null;

                try
                {
                    // fix for 403 error from webrequest createrequest
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    // Without this the body is held back until the server answers with
                    // 100-Continue.
                    ServicePointManager.Expect100Continue = false;


                    request = (HttpWebRequest)WebRequest.Create(url);
                    request.ContentType = contentType;
                    // 3000 ms limits GetRequestStream and GetResponse.
                    request.Timeout = 3000;
                    request.KeepAlive = false;
                    request.ProtocolVersion = HttpVersion.Version11;
                    request.AllowAutoRedirect = true;
                    // Follows at most one redirect.
                    request.MaximumAutomaticRedirections = 1;

                    bool wasSuccessful = false;

                    if (!string.IsNullOrEmpty(data))
                    {
                        request.Method = "POST";
                        wasSuccessful = WriteToURL(request, data);
                    }
                    else
                    {
                        // Nothing to write, so reading the response goes ahead directly.
                        wasSuccessful = true;
                        request.ContentLength = 0;
                    }

                    // A failed write (false) skips reading, and the empty response is returned.
                    if (wasSuccessful)
                        response = RetrieveFromURL(request);
                }
                catch (Exception)
                {
                    // Only errors raised in this method reach here; WriteToURL and RetrieveFromURL
                    // catch their own.
                    ExecuteNetSocketFix();
                }
                finally
                {
                    // Abort in finally releases the connection whether or not reading succeeded.
                    if (request != null)
                        request.Abort();
                }

                return response;
            }

            /// <summary>
            /// Returns true once the body is written; on failure it runs the netsh resets and
            /// returns false.
            /// </summary>
            private static bool WriteToURL(WebRequest request, string data)
            {
                Stream newStream = null;

                try
                {
                    // Create POST data and convert it to a byte array.
                    // ASCII turns each non-ASCII character into '?'. ContentLength has to equal
                    // the byte count, which ASCII keeps equal to the string length.
                    byte[] byteArray = Encoding.ASCII.GetBytes(data);
                    request.ContentLength = byteArray.Length;

                    // Get Request stream.
                    newStream = request.GetRequestStream();

                    // Write Data to stream.
                    newStream.Write(byteArray, 0, byteArray.Length);
                    return true;
                }
                catch (Exception)
                {
                    // Failure while opening or writing the request stream triggers the same resets
                    // as SendRequest.
                    ExecuteNetSocketFix();
                }
                finally
                {
                    if (newStream != null)
                    {
                        // Close the Stream.
                        newStream.Close();
                    }
                }

                return false;
            }

            /// <summary>
            /// Returns the whole response body, or an empty string on any error.
            /// </summary>
            private static string RetrieveFromURL(WebRequest request)
            {
                WebResponse response = null;
                StreamReader responseReader = null;
                string data = "";

                try
                {
                    // GetResponse throws for an HTTP error status as well, and the empty catch
                    // below turns that into an empty string without running the netsh resets.
                    response = request.GetResponse();
                    responseReader = new StreamReader(response.GetResponseStream());

                    data = responseReader.ReadToEnd();
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (responseReader != null)
                    {
                        // Close the response Stream.
                        responseReader.Close();
                    }

                    if (response != null)
                    {
                        //close the response
                        response.Close();
                    }
                }

                return data;
            }

            /// <summary>
            /// Runs two netsh commands one after the other, each waiting up to five minutes: a
            /// Winsock reset, then a TCP/IP reset that logs to c:\resetlog.txt.
            /// </summary>
            private static void ExecuteNetSocketFix()
            {
                string netshPath = Path.Combine(Environment.SystemDirectory, "netsh.exe");
                ExecuteProcess(netshPath, "winsock reset", true, 5, ProcessWindowStyle.Hidden);
                ExecuteProcess(netshPath, "int ip reset c:\\resetlog.txt", true, 5, ProcessWindowStyle.Hidden);
            }

            /// <summary>
            /// Returns the exit code only when waiting; returns 0 when the file is missing, when
            /// not waiting, or on any exception.
            /// </summary>
            public static int ExecuteProcess(string executable, string arguments, bool aWaitForExit, int waitMinutes = 5, ProcessWindowStyle aWindowStyle = ProcessWindowStyle.Hidden)
            {
                int exitCode = 0;

                if (!File.Exists(executable))
                    return 0;

                try
                {
                    ProcessStartInfo processInfo = new ProcessStartInfo(executable);
                    processInfo.Arguments = arguments;
                    processInfo.RedirectStandardOutput = false;
                    processInfo.CreateNoWindow = true;
                    processInfo.UseShellExecute = false;
                    processInfo.RedirectStandardError = false;
                    processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    processInfo.Verb = "runas";

                    using (Process process = Process.Start(processInfo))
                    {
                        if (aWaitForExit)
                        {
                            // 5 minutes gives 5 * 60 * 1000 = 300000 ms.
                            process.WaitForExit(waitMinutes * 60 * 1000);
                            // If the wait times out, reading ExitCode on a process still running
                            // throws, and the catch turns that into 0.
                            exitCode = process.ExitCode;
                        }
                        else
                        {
                            exitCode = 0;
                        }
                    }
                }
                catch (Exception)
                {
                }

                return exitCode;
            }
        }

    }
}
