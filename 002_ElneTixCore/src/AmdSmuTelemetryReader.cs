using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ElneTix.Core
{
    /// <summary>
    /// Legacy AMD SMU access through the AmdTools64 kernel driver, kept for diagnostics only:
    /// PawnIoAmdSmuTelemetryReader reads the telemetry now. It reports where the driver files
    /// are, what Windows knows of the driver and its devices, and whether the device opens. It
    /// installs nothing; with telemetry disabled it does not even try to add the driver.
    /// </summary>
    public sealed class AmdSmuTelemetryReader : IDisposable
    {
        private const string DriverName = "AmdTools64";
        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint FileShareReadWrite = 0x00000003;
        private const uint OpenExisting = 3;

        private readonly bool _enableTelemetry;

        public AmdSmuTelemetryReader(bool enableTelemetry)
        {
            _enableTelemetry = enableTelemetry;
        }

        public AmdTools64DiagnosticSnapshot CollectAmdTools64Diagnostics()
        {
            var driverDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? ".", "Drivers", DriverName);
            var systemDriverPath = Path.Combine(Environment.SystemDirectory ?? string.Empty, "drivers", DriverName + ".sys");
            var snapshot = new AmdTools64DiagnosticSnapshot
            {
                DriverDirectory = driverDirectory,
                DriverPathsChecked = new[]
                {
                    Path.Combine(driverDirectory, DriverName + ".sys"),
                    Path.Combine(driverDirectory, DriverName + ".inf"),
                    systemDriverPath
                },
                DriverAddResult = _enableTelemetry
                    ? "not attempted: the legacy driver is not installed by this program"
                    : "skipped (telemetry disabled)",
                SystemDriverState = "N/A",
                SystemDriverStartMode = "N/A",
                SystemDriverPath = string.Empty
            };
            snapshot.DriverFilesPresent = snapshot.DriverPathsChecked.Take(2).All(File.Exists);
            snapshot.DriverStoreStatus = ProbeDriverStore();

            try
            {
                foreach (ManagementObject driver in Query("SELECT State, StartMode, PathName FROM Win32_SystemDriver WHERE Name='" + DriverName + "'"))
                {
                    snapshot.SystemDriverState = Convert.ToString(driver["State"]);
                    snapshot.SystemDriverStartMode = Convert.ToString(driver["StartMode"]);
                    snapshot.SystemDriverPath = Convert.ToString(driver["PathName"]);
                }
            }
            catch (Exception ex)
            {
                snapshot.SystemDriverState = "query failed: " + ex.Message;
            }

            var devices = new List<AmdTools64PnpDeviceDiagnostic>();
            try
            {
                foreach (ManagementObject device in Query("SELECT PNPDeviceID, HardwareID, ClassGuid, Status, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE Service='" + DriverName + "'"))
                {
                    devices.Add(new AmdTools64PnpDeviceDiagnostic
                    {
                        PnpDeviceId = Convert.ToString(device["PNPDeviceID"]),
                        HardwareId = device["HardwareID"] is string[] ids ? string.Join(";", ids) : Convert.ToString(device["HardwareID"]),
                        ClassGuid = Convert.ToString(device["ClassGuid"]),
                        Status = Convert.ToString(device["Status"]),
                        ErrorCode = Convert.ToString(device["ConfigManagerErrorCode"])
                    });
                }

                snapshot.DriverBindResult = devices.Count > 0 ? "bound to " + devices.Count + " device(s)" : "no device bound";
            }
            catch (Exception ex)
            {
                snapshot.DriverBindResult = "query failed: " + ex.Message;
            }

            snapshot.PnpDevices = devices.ToArray();
            var rootDevice = devices.FirstOrDefault(device => device.PnpDeviceId?.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase) == true);
            snapshot.RootDeviceResult = rootDevice != null ? "present: " + rootDevice.PnpDeviceId : "no ROOT device";
            snapshot.OpenAttempts = new[] { @"\\.\" + DriverName, @"\\.\Global\" + DriverName }.Select(TryOpen).ToArray();
            return snapshot;
        }

        public void Dispose()
        {
            // Every device handle is closed right after its open attempt.
        }

        private static AmdTools64OpenAttemptDiagnostic TryOpen(string path)
        {
            var attempt = new AmdTools64OpenAttemptDiagnostic { Path = path };
            try
            {
                using (var handle = CreateFile(path, GenericRead | GenericWrite, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
                {
                    attempt.Success = !handle.IsInvalid;
                    attempt.ErrorCode = attempt.Success ? 0 : Marshal.GetLastWin32Error();
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                attempt.ErrorCode = -1;
            }

            return attempt;
        }

        private static string ProbeDriverStore()
        {
            try
            {
                var repository = Path.Combine(Environment.SystemDirectory ?? string.Empty, "DriverStore", "FileRepository");
                var staged = Directory.Exists(repository)
                    ? Directory.GetDirectories(repository, DriverName + "*").FirstOrDefault()
                    : null;
                return staged != null ? "staged: " + staged : "not staged";
            }
            catch (Exception ex)
            {
                return "check failed: " + ex.Message;
            }
        }

        private static IEnumerable<ManagementObject> Query(string wql)
        {
            using (var searcher = new ManagementObjectSearcher(wql))
            {
                foreach (ManagementObject item in searcher.Get())
                {
                    yield return item;
                }
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
    }
}
