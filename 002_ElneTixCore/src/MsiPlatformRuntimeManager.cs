/*
 * Builds an MsiPlatformRuntimeState by reading the machine as it is, with no changes. ProbeOnly
 * checks the folders under the application base directory, four service registry keys along with
 * their SCM status, files in the system directory, the WmiAcpi MofImagePath value and four
 * root\WMI classes. From those results it adds up to three action strings. Each helper catches its
 * own exceptions and returns a fallback value or text, so one failed probe does not stop the
 * others. The wmiClassDetails and actions lists are created in the initializer before any helper
 * appends to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.ServiceProcess;
using Microsoft.Win32;

namespace ElneTix.Core
{
    /// <summary>
    /// Looks at the MSI platform runtime this program relies on: the bundled runtime folders, the
    /// MSI services, the system copies of the ACPI/WMI files and the root\WMI classes. ProbeOnly
    /// changes nothing; what would be needed to repair the runtime is listed in actions.
    /// </summary>
    public static class MsiPlatformRuntimeManager
    {
        /// <summary>
        /// These folders are resolved relative to AppDomain.BaseDirectory, not the current working
        /// directory.
        /// </summary>
        private const string RuntimeFolder = @"Lib\NBFoundation";
        private const string ThermalInfoRuntimeFolder = @"Lib\ThermalInfo";
        /// <summary>
        /// The trailing backslash lets a service name be appended directly, giving for example
        /// SYSTEM\CurrentControlSet\Services\WmiAcpi.
        /// </summary>
        private const string ServicesRegistryKey = @"SYSTEM\CurrentControlSet\Services\";

        /// <summary>
        /// Every probe folds its own failure into the state, so this never throws.
        /// </summary>
        public static MsiPlatformRuntimeState ProbeOnly()
        {
            // Both directories fall back to empty strings so Path.Combine never receives null.
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
            var systemDirectory = Environment.SystemDirectory ?? string.Empty;
            var state = new MsiPlatformRuntimeState
            {
                runtimeDirectory = Path.Combine(baseDirectory, RuntimeFolder),
                thermalInfoRuntimeDirectory = Path.Combine(baseDirectory, ThermalInfoRuntimeFolder),
                foundationService = ProbeService("MSI Foundation Service"),
                sensorService = ProbeService("MSI Sensor Service"),
                legacyScmService = ProbeService("Micro Star SCM"),
                legacyToolsService = ProbeService("Micro Star Tools"),
                wmiAcpiMofImagePath = ReadRegistryString(ServicesRegistryKey + "WmiAcpi", "MofImagePath"),
                wmiClassDetails = new List<string>(),
                actions = new List<string>()
            };

            state.runtimeFilesPresent = HasFiles(state.runtimeDirectory);
            // The out variable path is reused for each file. ProbeFile resets it every time, so
            // each assignment gets the path from its own probe.
            state.bundledService2Present = ProbeFile(state.thermalInfoRuntimeDirectory, "Service2.exe", out var path);
            state.bundledService2Path = path;
            state.bundledMsiApCfgPresent = ProbeFile(state.thermalInfoRuntimeDirectory, "msiapcfg.dll", out path);
            state.bundledMsiApCfgPath = path;
            state.bundledMsiWmiAcpiPresent = ProbeFile(state.thermalInfoRuntimeDirectory, "MSIWmiAcpi.dll", out path);
            state.bundledMsiWmiAcpiPath = path;
            state.bundledThermalInfoPresent = ProbeFile(state.thermalInfoRuntimeDirectory, "ThermalInfo.exe", out path);
            state.bundledThermalInfoPath = path;
            // All four ThermalInfo files must exist. Any one missing makes this false.
            state.thermalInfoRuntimeFilesPresent = state.bundledService2Present
                && state.bundledMsiApCfgPresent
                && state.bundledMsiWmiAcpiPresent
                && state.bundledThermalInfoPresent;
            state.systemMsiServicePresent = ProbeFile(systemDirectory, "MSIService.exe", out path);
            state.systemMsiServicePath = path;
            state.systemMsiApCfgPresent = ProbeFile(systemDirectory, "msiapcfg.dll", out path);
            state.systemMsiApCfgPath = path;
            state.systemMsiWmiAcpiPresent = ProbeFile(systemDirectory, "MSIWmiAcpi.dll", out path);
            state.systemMsiWmiAcpiPath = path;

            // Each class probe appends exactly one detail line, whether it succeeds or fails, in
            // probe order.
            state.msiAcpiClassPresent = ProbeWmiClass("MSI_ACPI", state.wmiClassDetails);
            state.msiAcpi2ClassPresent = ProbeWmiClass("MSI_ACPI2", state.wmiClassDetails);
            state.wmiEventClassPresent = ProbeWmiClass("WMIEvent", state.wmiClassDetails);
            state.msiEventClassPresent = ProbeWmiClass("MSI_Event", state.wmiClassDetails);

            // An action is added only when both MSI_ACPI and MSI_ACPI2 are missing. If either copy
            // of MSIWmiAcpi.dll (system or bundled) exists, the advice is to register it;
            // otherwise it is to install the driver.
            if (!state.msiAcpiClassPresent && !state.msiAcpi2ClassPresent)
            {
                state.actions.Add(state.systemMsiWmiAcpiPresent || state.bundledMsiWmiAcpiPresent
                    ? "MSI_ACPI WMI class missing: register MSIWmiAcpi.dll as the WmiAcpi MofImagePath and restart the WmiAcpi driver."
                    : "MSI_ACPI WMI class missing and no MSIWmiAcpi.dll found: install the MSI ACPI/WMI driver.");
            }

            // Only the foundation and legacy SCM services count here. The sensor and tools
            // services play no part in this action.
            if (!state.foundationService.installed && !state.legacyScmService.installed)
            {
                state.actions.Add("No MSI service installed: the MSI service pipe and Fn hotkey events are unavailable.");
            }

            // HasFiles returns false both for a missing folder and for one with no top-level
            // files. Files inside subfolders do not count.
            if (!state.runtimeFilesPresent)
            {
                state.actions.Add("Bundled runtime folder is missing or empty: " + state.runtimeDirectory);
            }

            return state;
        }

        private static MsiPlatformRuntimeServiceState ProbeService(string name)
        {
            // status and startType stay "N/A" when the key is missing or an exception occurs
            // before they are read.
            var service = new MsiPlatformRuntimeServiceState { name = name, status = "N/A", startType = "N/A", imagePath = string.Empty, message = string.Empty };
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(ServicesRegistryKey + name))
                {
                    // installed means only that the registry key exists. The SCM lookup below can
                    // still fail for that name.
                    service.installed = key != null;
                    if (key == null)
                    {
                        service.message = "not installed";
                        return service;
                    }

                    service.imagePath = Convert.ToString(key.GetValue("ImagePath") ?? string.Empty);
                    // A Start REG_DWORD comes back boxed as an int. Any other type becomes null
                    // under "as int?" and is reported as "N/A".
                    service.startType = DescribeStartType(key.GetValue("Start") as int?);
                }

                // If the SCM does not know the name, reading Status throws. The catch then records
                // the message, while installed stays true and status stays "N/A".
                using (var controller = new ServiceController(name))
                {
                    service.status = controller.Status.ToString();
                }
            }
            catch (Exception ex)
            {
                service.message = ex.Message;
            }

            return service;
        }

        /// <summary>
        /// These are the standard Windows service start values 0 to 4. Any other value, or null,
        /// gives "N/A".
        /// </summary>
        private static string DescribeStartType(int? start)
        {
            switch (start)
            {
                case 0: return "Boot";
                case 1: return "System";
                case 2: return "Automatic";
                case 3: return "Manual";
                case 4: return "Disabled";
                default: return "N/A";
            }
        }

        private static bool ProbeWmiClass(string className, List<string> details)
        {
            try
            {
                // Get() throws when the class does not exist in root\WMI. That exception is how a
                // missing class is detected.
                using (var wmiClass = new ManagementClass(new ManagementScope(@"root\WMI"), new ManagementPath(className), null))
                {
                    wmiClass.Get();
                    details.Add(className + ": present, methods=" + wmiClass.Methods.Count);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The exception type name is recorded along with the message, so different kinds
                // of failure can be told apart in the details.
                details.Add(className + ": " + ex.GetType().Name + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// path is set before File.Exists runs, so it holds the expected location even when the
        /// file is missing. It is empty only if Path.Combine throws.
        /// </summary>
        private static bool ProbeFile(string directory, string fileName, out string path)
        {
            path = string.Empty;
            try
            {
                path = Path.Combine(directory, fileName);
                return File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        private static bool HasFiles(string directory)
        {
            try
            {
                // Directory.Exists is checked first so GetFiles is not called on a missing folder.
                return Directory.Exists(directory) && Directory.GetFiles(directory).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string when the key or the value is missing. When an exception occurs,
        /// the exception message itself is returned as the value, so wmiAcpiMofImagePath can hold
        /// error text instead of a path.
        /// </summary>
        private static string ReadRegistryString(string subKey, string valueName)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    return Convert.ToString(key?.GetValue(valueName) ?? string.Empty);
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }

    public sealed class MsiPlatformRuntimeState
    {
        public string runtimeDirectory { get; set; }
        public bool runtimeFilesPresent { get; set; }
        public string thermalInfoRuntimeDirectory { get; set; }
        public bool thermalInfoRuntimeFilesPresent { get; set; }
        /// <summary>
        /// After ProbeOnly, each of the four service entries is non-null, even when that service is
        /// not installed.
        /// </summary>
        public MsiPlatformRuntimeServiceState foundationService { get; set; }
        public MsiPlatformRuntimeServiceState sensorService { get; set; }
        public MsiPlatformRuntimeServiceState legacyScmService { get; set; }
        public MsiPlatformRuntimeServiceState legacyToolsService { get; set; }
        public bool bundledService2Present { get; set; }
        public string bundledService2Path { get; set; }
        public bool bundledMsiApCfgPresent { get; set; }
        public string bundledMsiApCfgPath { get; set; }
        public bool bundledMsiWmiAcpiPresent { get; set; }
        public string bundledMsiWmiAcpiPath { get; set; }
        public bool bundledThermalInfoPresent { get; set; }
        public string bundledThermalInfoPath { get; set; }
        public bool systemMsiServicePresent { get; set; }
        public string systemMsiServicePath { get; set; }
        public bool systemMsiApCfgPresent { get; set; }
        public string systemMsiApCfgPath { get; set; }
        public bool systemMsiWmiAcpiPresent { get; set; }
        public string systemMsiWmiAcpiPath { get; set; }
        public string wmiAcpiMofImagePath { get; set; }
        public bool msiAcpiClassPresent { get; set; }
        public bool msiAcpi2ClassPresent { get; set; }
        public bool wmiEventClassPresent { get; set; }
        public bool msiEventClassPresent { get; set; }
        public List<string> wmiClassDetails { get; set; }
        /// <summary>
        /// wmiClassDetails and actions are never null after ProbeOnly. actions is empty when none
        /// of the three conditions applied.
        /// </summary>
        public List<string> actions { get; set; }
    }

    public sealed class MsiPlatformRuntimeServiceState
    {
        public string name { get; set; }
        public bool installed { get; set; }
        /// <summary>
        /// Holds the ServiceControllerStatus name (for example "Running"), or "N/A" when the status
        /// could not be read.
        /// </summary>
        public string status { get; set; }
        public string startType { get; set; }
        public string imagePath { get; set; }
        public string message { get; set; }
    }
}
