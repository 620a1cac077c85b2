/*
 * Collects a one-shot diagnostic of the machine's embedded-controller, WMI and sensor channels and
 * renders it as a plain-text report. Collect first fills a HardwareChannelDiagnosticReport with
 * system identity from WMI and the runtime probe state. It then runs the probes that the requested
 * area flags select: an Fn/hotkey watch that samples EC registers while listening to WMI event
 * classes, battery charge-limit reads over two channels, and extended sensor reads. One EC
 * connection is opened only when the hotkey or battery areas need it; those probes share it, and
 * it is disposed once they finish. The probes catch exceptions and record them as messages, so a
 * failing channel shows up as N/A or error text rather than aborting the report. FormatReport
 * turns the finished report into text sections, and WriteReport saves that text to a timestamped
 * file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.Json;
using System.Threading;
using ElneTix.Services;

namespace ElneTix.Core
{
    public sealed class HardwareChannelDiagnosticCollector
    {
        /// <summary>
        /// The register addresses that ProbeHotkey reads before, during and after the watch, and
        /// the bit mask that TryEnableHotkeyDebugRegister ORs into the mode register. The value
        /// register is only read, never written.
        /// </summary>
        private const byte MsiHotkeyDebugValueRegister = 0xC0;
        private const byte MsiHotkeyDebugModeRegister = 0xC1;
        private const byte MsiHotkeyDebugModeMask = 0x80;

        // Keyboard backlight registers: D3/F3.
        private static readonly byte[] KeyboardBacklightRegisters = new byte[] { 0xD3, 0xF3 };

        /// <summary>
        /// WMI event class names that StartHotkeyWatchers subscribes to in root\WMI. Each name that
        /// fails to subscribe is logged and skipped. The names are deduplicated case-insensitively,
        /// so "MSI_Event" and "MSI_EVENT" produce a single watcher, which leaves six subscription
        /// attempts.
        /// </summary>
        private static readonly string[] MsiHotkeyEventClassCandidates = new[]
        {
            "WMIEvent",
            "MSIEvent",
            "MSI_Event",
            "MSI_EVENT",
            "MsiHotkeyEvent",
            "MSIHotkey_Event",
            "WMIACPIEvent"
        };

        /// <summary>
        /// Convenience overload that collects all safe areas and leaves both optional sensor
        /// sources off. It returns the path of the written report file.
        /// </summary>
        public string WriteReport(string outputDirectory, int watchSeconds, bool enableHotkeyDebug)
        {
            return WriteReport(
                outputDirectory,
                HardwareDiagnosticAreas.AllSafe,
                watchSeconds,
                enableHotkeyDebug,
                includeAmdSmu: false,
                includeGpuTpp: false);
        }

        /// <summary>
        /// Collects the report and writes its formatted text to a new file. The return value is the
        /// full path of that file, so callers can show it or open it.
        /// </summary>
        public string WriteReport(
            string outputDirectory,
            HardwareDiagnosticAreas areas,
            int watchSeconds,
            bool enableHotkeyDebug,
            bool includeAmdSmu,
            bool includeGpuTpp)
        {
            // A negative watch time is clamped to 0 here. With 0, the hotkey probe still takes
            // exactly one EC sample before stopping.
            HardwareChannelDiagnosticReport report = Collect(
                areas,
                Math.Max(0, watchSeconds),
                enableHotkeyDebug,
                includeAmdSmu,
                includeGpuTpp);

            // A null, empty or whitespace-only directory falls back to the process's current
            // working directory.
            string root = string.IsNullOrWhiteSpace(outputDirectory)
                ? Environment.CurrentDirectory
                : outputDirectory;

            // CreateDirectory does nothing when the folder already exists, so an existing output
            // directory is accepted as is.
            Directory.CreateDirectory(root);

            // The file name carries the local time down to the second. Two reports written within
            // the same second therefore get the same path, and File.WriteAllText overwrites the
            // earlier one.
            string path = Path.Combine(
                root,
                "hardware_diag_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt");

            // The report is written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, FormatReport(report), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// Convenience overload that returns the report object without formatting or writing it. It
        /// uses all safe areas with both optional sensor sources off.
        /// </summary>
        public HardwareChannelDiagnosticReport Collect(int watchSeconds, bool enableHotkeyDebug)
        {
            return Collect(
                HardwareDiagnosticAreas.AllSafe,
                watchSeconds,
                enableHotkeyDebug,
                includeAmdSmu: false,
                includeGpuTpp: false);
        }

        /// <summary>
        /// Main collection path. It fills the identity fields, then runs each selected area in a
        /// fixed order: hotkey, battery, extended sensors. An area that is not selected leaves its
        /// report field null, and FormatReport prints a "Skipped" line for a null section.
        /// </summary>
        public HardwareChannelDiagnosticReport Collect(
            HardwareDiagnosticAreas areas,
            int watchSeconds,
            bool enableHotkeyDebug,
            bool includeAmdSmu,
            bool includeGpuTpp)
        {
            // An empty flag set is treated as a request for every safe area, so a caller that
            // passes None still gets a full report.
            if (areas == HardwareDiagnosticAreas.None)
            {
                areas = HardwareDiagnosticAreas.AllSafe;
            }

            // The identity fields and the runtime probe are collected for every request, whatever
            // the area flags are. ReadWmiString returns an empty string for any WMI property it
            // cannot read.
            HardwareChannelDiagnosticReport report = new HardwareChannelDiagnosticReport
            {
                generatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
                machineName = Environment.MachineName,

                osVersion = Environment.OSVersion.VersionString,

                systemManufacturer = ReadWmiString("Win32_ComputerSystem", "Manufacturer"),
                systemModel = ReadWmiString("Win32_ComputerSystem", "Model"),
                baseBoardProduct = ReadWmiString("Win32_BaseBoard", "Product"),
                cpuName = ReadWmiString("Win32_Processor", "Name"),

                requestedAreas = areas.ToString(),
                watchSeconds = watchSeconds,
                enableHotkeyDebug = enableHotkeyDebug,
                includeAmdSmu = includeAmdSmu,
                includeGpuTpp = includeGpuTpp,
                msiPlatformRuntime = MsiPlatformRuntimeManager.ProbeOnly()
            };

            // When no selected area needs the EC, ec is null. A using statement accepts a null
            // resource and simply skips disposal. When the EC is connected, it stays open across
            // the hotkey watch and the battery probe and is disposed after the extended sensor
            // probe.
            using (IEcInterface ec = ShouldConnectEc(areas) ? TryConnectEc(report) : null)
            {
                if ((areas & HardwareDiagnosticAreas.FnHotkey) != 0)
                {
                    report.hotkey = ProbeHotkey(ec, watchSeconds, enableHotkeyDebug);
                }

                if ((areas & HardwareDiagnosticAreas.Battery) != 0)
                {
                    report.battery = ProbeBattery(ec);
                }

                if ((areas & HardwareDiagnosticAreas.ExtendedSensors) != 0)
                {
                    report.extendedSensors = ProbeExtendedSensors(includeAmdSmu, includeGpuTpp);
                }
            }

            return report;
        }

        /// <summary>
        /// Only the hotkey and battery probes read EC registers through this connection. The
        /// extended sensor probe opens its own device handles instead.
        /// </summary>
        private static bool ShouldConnectEc(HardwareDiagnosticAreas areas)
        {
            return (areas & HardwareDiagnosticAreas.FnHotkey) != 0
                || (areas & HardwareDiagnosticAreas.Battery) != 0;
        }

        /// <summary>
        /// Records the connection outcome on the report and returns the interface even when Connect
        /// returns false. The probes check IsConnected themselves. It returns null only if
        /// construction or connection throws, in which case the exception message becomes ecError.
        /// </summary>
        private static IEcInterface TryConnectEc(HardwareChannelDiagnosticReport report)
        {
            try
            {
                MsiWmiInterface ec = new MsiWmiInterface();
                report.ecConnected = ec.Connect();
                report.ecClass = ec.ClassName;
                report.ecInstance = ec.InstanceName;
                report.ecError = ec.LastError;
                return ec;
            }
            catch (Exception ex)
            {
                report.ecConnected = false;
                report.ecError = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Snapshots the watched registers, can set the debug mode bit, and then watches for the
        /// requested time. During the watch it takes an EC sample about every 200 ms while WMI
        /// watchers append any events that arrive. It finishes with an "after" snapshot. Register
        /// reads that fail are stored as -1, which the formatter prints as N/A.
        /// </summary>
        private static HardwareHotkeyDiagnostic ProbeHotkey(IEcInterface ec, int watchSeconds, bool enableHotkeyDebug)
        {
            HardwareHotkeyDiagnostic result = new HardwareHotkeyDiagnostic
            {
                ecConnected = ec != null && ec.IsConnected,
                watchSeconds = Math.Max(0, watchSeconds),
                wmiEvents = new List<string>(),
                ecSamples = new List<HardwareHotkeyEcSample>(),
                watcherMessages = new List<string>()
            };

            if (ec != null && ec.IsConnected)
            {
                // The mode register is read before the optional write, so c1Before reflects the
                // state before this probe changed anything. That value is also the input
                // TryEnableHotkeyDebugRegister uses to decide whether a write is needed.
                result.c1Before = ReadEcSafe(ec, MsiHotkeyDebugModeRegister);
                result.c0Before = ReadEcSafe(ec, MsiHotkeyDebugValueRegister);

                result.keyboardBacklightD3Before = ReadEcSafe(ec, KeyboardBacklightRegisters[0]);
                result.keyboardBacklightF3Before = ReadEcSafe(ec, KeyboardBacklightRegisters[1]);

                if (enableHotkeyDebug)
                {
                    result.enabledDebugMode = TryEnableHotkeyDebugRegister(ec, result.c1Before, out string enableMessage);
                    result.enableDebugMessage = enableMessage;
                }
                else
                {
                    result.enableDebugMessage = "Skipped. Pass --enable-hotkey-debug to set EC C1 bit 0x80.";
                }
            }

            // The watchers are disposed, and so stopped, when this block ends. Events therefore
            // stop being recorded before the "after" snapshot is taken and before the report is
            // formatted.
            using (WatcherSet watchers = StartHotkeyWatchers(result))
            {
                // The deadline is based on UTC, so the watch length does not change if the local
                // clock or daylight-saving offset shifts during the run.
                DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(0, watchSeconds));

                while (true)
                {
                    // A sample is taken before the deadline check, so there is always at least one
                    // sample, even when the watch time is 0. Samples are about 200 ms apart plus
                    // the time the register reads take; for example, a 5-second watch yields
                    // roughly 25 or 26 samples.
                    if (ec != null && ec.IsConnected)
                    {
                        // Subtracting the watch length from the deadline recovers the start time,
                        // so elapsedMs counts from the start of the watch. For example, with a 5 s
                        // watch, a sample taken 1.2 s in gets deadline − 5 s = start, and
                        // elapsedMs is 1200. Max(0, …) keeps the value from going negative.
                        result.ecSamples.Add(new HardwareHotkeyEcSample
                        {
                            elapsedMs = (int)Math.Max(0, (DateTime.UtcNow - deadline.AddSeconds(-Math.Max(0, watchSeconds))).TotalMilliseconds),
                            c0 = ReadEcSafe(ec, MsiHotkeyDebugValueRegister),
                            c1 = ReadEcSafe(ec, MsiHotkeyDebugModeRegister),
                            d3 = ReadEcSafe(ec, KeyboardBacklightRegisters[0]),
                            f3 = ReadEcSafe(ec, KeyboardBacklightRegisters[1])
                        });
                    }

                    // The deadline is checked only after a sample has been taken, so the last
                    // sample can land slightly past the deadline rather than being skipped.
                    if (DateTime.UtcNow >= deadline)
                    {
                        break;
                    }

                    Thread.Sleep(200);
                }
            }

            // The "after" values show whether the watched registers changed during the watch,
            // including the mode register if the debug bit was written earlier.
            if (ec != null && ec.IsConnected)
            {
                result.c1After = ReadEcSafe(ec, MsiHotkeyDebugModeRegister);
                result.c0After = ReadEcSafe(ec, MsiHotkeyDebugValueRegister);

                result.keyboardBacklightD3After = ReadEcSafe(ec, KeyboardBacklightRegisters[0]);
                result.keyboardBacklightF3After = ReadEcSafe(ec, KeyboardBacklightRegisters[1]);
            }

            return result;
        }

        /// <summary>
        /// Returns a WatcherSet even when setup fails. In that case the set may be empty or
        /// partial, and the reasons are recorded in watcherMessages. Each class gets an OK or FAIL
        /// line followed by its class details line, so the report shows which class names exist in
        /// the namespace even when a subscription fails.
        /// </summary>
        private static WatcherSet StartHotkeyWatchers(HardwareHotkeyDiagnostic result)
        {
            WatcherSet watchers = new WatcherSet();

            try
            {
                // Local root\WMI namespace. EnablePrivileges is set before Connect so that the
                // privilege setting applies to the connection used by every watcher.
                ManagementScope scope = new ManagementScope(@"\\.\root\WMI");
                scope.Options.EnablePrivileges = true;
                scope.Connect();

                HashSet<string> classes = new HashSet<string>(
                    MsiHotkeyEventClassCandidates,
                    StringComparer.OrdinalIgnoreCase);

                result.watcherMessages.Add("WMI class details:");

                foreach (string cls in classes)
                {
                    try
                    {
                        WqlEventQuery query = new WqlEventQuery("SELECT * FROM " + cls);
                        ManagementEventWatcher watcher = new ManagementEventWatcher(scope, query);

                        // EventArrived runs on a WMI callback thread, not on the thread sleeping
                        // in ProbeHotkey. The lock serializes adds from several watchers that may
                        // fire at the same time. Each entry is the local time with milliseconds
                        // followed by the event's class and property dump.
                        watcher.EventArrived += delegate(object _, EventArrivedEventArgs e)
                        {
                            lock (result.wmiEvents)
                            {
                                result.wmiEvents.Add(
                                    DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)
                                    + " "
                                    + BuildWmiEventDescriptor(e.NewEvent));
                            }
                        };

                        // A watcher is added to the set only after Start succeeds. A watcher whose
                        // Start throws is not kept, so WatcherSet never stops a watcher that was
                        // never started.
                        watcher.Start();
                        watchers.Watchers.Add(watcher);
                        result.watcherMessages.Add("OK " + cls);
                        result.watcherMessages.Add("  " + GetWmiClassDetails(scope, cls));
                    }
                    catch (Exception ex)
                    {
                        result.watcherMessages.Add("FAIL " + cls + ": " + ex.Message);
                        result.watcherMessages.Add("  " + GetWmiClassDetails(scope, cls));
                    }
                }
            }
            catch (Exception ex)
            {
                result.watcherMessages.Add("WMI watcher setup failed: " + ex.Message);
            }

            return watchers;
        }

        /// <summary>
        /// Returns one descriptive line and does not throw. For a class that exists, the line lists
        /// its method names comma-separated and ends with "methods=" followed by nothing when the
        /// class has no methods. For a class that does not exist, the line is "missing" plus the
        /// exception text.
        /// </summary>
        private static string GetWmiClassDetails(ManagementScope scope, string className)
        {
            if (scope == null || string.IsNullOrWhiteSpace(className))
            {
                return "class=<empty>";
            }

            try
            {
                using (ManagementClass managementClass = new ManagementClass(scope, new ManagementPath(className), null))
                {
                    // Get loads the class definition from the namespace. A class that does not
                    // exist throws here, and that exception produces the "missing" line.
                    managementClass.Get();

                    List<string> methodNames = new List<string>();
                    foreach (MethodData method in managementClass.Methods)
                    {
                        methodNames.Add(method.Name);
                    }

                    return className + ": present methods=" + string.Join(",", methodNames);
                }
            }
            catch (Exception ex)
            {
                return className + ": missing " + ex.Message;
            }
        }

        /// <summary>
        /// Battery reads go through two independent channels so that the report can compare them.
        /// The WMI-ACPI channel does not depend on the shared EC connection, so it is probed even
        /// when that connection is absent.
        /// </summary>
        private static HardwareBatteryDiagnostic ProbeBattery(IEcInterface ec)
        {
            return new HardwareBatteryDiagnostic
            {
                wmiAcpi = ProbeWmiAcpiBatteryChannel(),
                ec = ProbeEcBatteryChannel(ec)
            };
        }

        /// <summary>
        /// The raw byte decides writeSupported. The limit itself comes from a separate
        /// GetBatteryChargeLimit call. A read counts as successful only when the limit is between
        /// 50 and 100 inclusive. For example, 80 gives "Read OK.", while 0 or 120 gives the "no
        /// usable charge limit" message. channelAvailable becomes true once both controller calls
        /// return without throwing.
        /// </summary>
        private static HardwareBatteryChannelDiagnostic ProbeWmiAcpiBatteryChannel()
        {
            HardwareBatteryChannelDiagnostic result = new HardwareBatteryChannelDiagnostic
            {
                name = "MSIWMIACPI2 Get_Data(0xD7)"
            };

            try
            {
                MsiWmiAcpiBatteryChargeController controller = new MsiWmiAcpiBatteryChargeController();
                int raw = controller.ReadBatteryChargeLimitRaw();
                result.raw = FormatHex(raw);
                result.writeSupported = IsBatteryChargeLimitSupportByte(raw);

                int value = controller.GetBatteryChargeLimit();
                result.channelAvailable = true;
                result.readSucceeded = value >= 50 && value <= 100;
                result.value = value;
                result.message = result.readSucceeded ? "Read OK." : "Read returned no usable charge limit.";
                result.detail = controller.LastError;
            }
            catch (Exception ex)
            {
                result.channelAvailable = false;
                result.readSucceeded = false;
                result.message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Reads the same charge-limit register directly from the EC without writing to it. If the
        /// EC is absent or disconnected, the method returns early with channelAvailable false and
        /// no raw value.
        /// </summary>
        private static HardwareBatteryChannelDiagnostic ProbeEcBatteryChannel(IEcInterface ec)
        {
            HardwareBatteryChannelDiagnostic result = new HardwareBatteryChannelDiagnostic
            {
                name = "EC 0xD7 read-only"
            };

            try
            {
                if (ec == null || !ec.IsConnected)
                {
                    result.channelAvailable = false;
                    result.message = "EC is not connected.";
                    return result;
                }

                int raw = ec.ReadEc(0xD7);
                result.channelAvailable = raw >= 0;
                result.raw = FormatHex(raw);
                result.writeSupported = IsBatteryChargeLimitSupportByte(raw);
                // The value is taken only when the high bit is set, by masking it off. For
                // example, raw 0xD0 has 0x80 set, so the value is 0xD0 & 0x7F = 0x50 = 80, which
                // counts as successful. Raw 0x50 has the bit clear, so the value is -1, which
                // prints as N/A and fails the 50–100 check.
                result.value = raw >= 0 && (raw & 0x80) != 0 ? raw & 0x7f : -1;
                result.readSucceeded = result.value >= 50 && result.value <= 100;
                result.message = result.readSucceeded
                    ? "Read OK."
                    : "EC 0xD7 did not contain a usable Battery Master value.";
            }
            catch (Exception ex)
            {
                result.channelAvailable = false;
                result.readSucceeded = false;
                result.message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Thermal info, the device capability probe and the SMU telemetry are always collected in
        /// this area. The GPU TPP probe runs only when requested; otherwise a placeholder with the
        /// status "skipped" is stored, so the formatter still prints the section.
        /// </summary>
        private static HardwareExtendedSensorDiagnostic ProbeExtendedSensors(bool includeAmdSmu, bool includeGpuTpp)
        {
            HardwareExtendedSensorDiagnostic result = new HardwareExtendedSensorDiagnostic();
            result.thermalInfo = ProbeThermalInfo();
            result.pawnIoAmd = ProbePawnIoAmdCapabilities();
            result.amdSmu = ProbeAmdSmu(includeAmdSmu);

            if (includeGpuTpp)
            {
                result.gpuTpp = ProbeGpuTpp();
            }
            else
            {
                result.gpuTpp = new HardwareGpuTppDiagnostic
                {
                    powerSource = "skipped",
                    error = "Pass --gpu to probe GPUMON/NVIDIA TPP readback."
                };
            }

            // The flag is true when any one of the listed readings is present and non-zero.
            // Nullable ints must be greater than 0, and nullable doubles must be non-zero beyond
            // double.Epsilon. The TPP reading counts only when the GPU probe actually ran, so the
            // skipped placeholder can never set the flag.
            result.supportedLikeConsole =
                HasValue(result.thermalInfo?.motherboardTemperature)
                || HasValue(result.thermalInfo?.thirdFanRpm)
                || HasValue(result.thermalInfo?.fourthFanRpm)
                || HasValue(result.thermalInfo?.SystemAverageOneSecondWatts)
                || HasValue(result.thermalInfo?.SystemMaxWatts)
                || HasValue(result.amdSmu?.cpuPowerRailTemperatureC)
                || (includeGpuTpp && HasValue(result.gpuTpp?.tppMeasuredWatts));

            return result;
        }

        /// <summary>
        /// Probes the port/register path and the MSR path separately, so a failure in one does not
        /// hide the result of the other. On a processor for which IsAmdProcessor returns false,
        /// nothing is opened and the register and MSR lists stay empty but non-null, which keeps
        /// the formatter loops simple.
        /// </summary>
        private static HardwarePawnIoAmdDiagnostic ProbePawnIoAmdCapabilities()
        {
            HardwarePawnIoAmdDiagnostic result = new HardwarePawnIoAmdDiagnostic
            {
                isAmdProcessor = IsAmdProcessor(),
                ecRegisters = new List<HardwarePawnIoRegisterRead>(),
                amdMsrs = new List<HardwarePawnIoMsrRead>()
            };

            if (!result.isAmdProcessor)
            {
                result.status = "skipped";
                result.error = "Non-AMD processor. PawnIO AMD read-only probe is only useful on AMD systems.";
                return result;
            }

            result.status = "probed";

            ProbePawnIoEcCapability(result);
            ProbePawnIoAmdMsrCapability(result);

            return result;
        }

        /// <summary>
        /// Runs two checks in sequence. The first uses raw port reads through a loaded module and
        /// reports only whether the ports respond. The second opens a PawnIoEcInterface and reads
        /// six named registers. A failed connect returns early with an empty register list. An
        /// exception keeps any port status already recorded, or sets it to "exception", and puts
        /// the exception message into the register status.
        /// </summary>
        private static void ProbePawnIoEcCapability(HardwarePawnIoAmdDiagnostic result)
        {
            try
            {
                using (PawnIoDevice device = new PawnIoDevice())
                {
                    if (device.OpenAndLoadModule("LpcACPIEC.bin"))
                    {
                        result.ecDeviceVersion = device.Version;
                        result.ecModulePath = device.LoadedModulePath;
                        result.ecStatusPortRaw = ReadPawnIoPort(device, 0x66);
                        result.ecDataPortRaw = ReadPawnIoPort(device, 0x62);
                        // Port readability is judged by the first (status) port only. A failed
                        // second port read still shows up as N/A in the report but does not change
                        // this flag.
                        result.ecPortReadable = result.ecStatusPortRaw != "N/A";
                        result.ecPortStatus = result.ecPortReadable ? "ok" : FirstNonEmpty(device.LastError, "port read failed");

                    }
                    else
                    {
                        result.ecPortStatus = device.LastError;
                    }
                }

                using (PawnIoEcInterface ec = new PawnIoEcInterface())
                {
                    if (!ec.Connect())
                    {
                        result.ecRegisterStatus = FirstNonEmpty(ec.LastError, "PawnIO EC connect failed");
                        return;
                    }

                    // registers and names are parallel arrays, matched by index, and both must
                    // stay the same length. Each register is read once, and a failed read becomes
                    // -1 with readSucceeded false.
                    byte[] registers = { 0xD2, KeyboardBacklightRegisters[0], KeyboardBacklightRegisters[1], 0xD4, 0xD7, 0x98 };
                    string[] names = { "D2 shift/scenario", "D3 keyboard backlight", "F3 keyboard backlight", "D4 silence bit", "D7 battery charge limit", "98 full blast" };

                    for (int i = 0; i < registers.Length; i++)
                    {
                        int raw = ReadEcSafe(ec, registers[i]);
                        result.ecRegisters.Add(new HardwarePawnIoRegisterRead
                        {
                            name = names[i],
                            register = "0x" + registers[i].ToString("X2", CultureInfo.InvariantCulture),
                            raw = FormatHex(raw),
                            readSucceeded = raw >= 0
                        });
                    }

                    // The check passes if at least one register is readable, and otherwise falls
                    // back to the interface's last error. The summary joins the entries as
                    // "0xD2=0x.. 0xD3=0x.." in the same order as the array above.
                    result.ecRegisterReadable = result.ecRegisters.Any(r => r.readSucceeded);
                    result.ecRegisterStatus = result.ecRegisterReadable ? "ok" : FirstNonEmpty(ec.LastError, "EC registers D2/D3/F3/D4/D7/98 read failed");
                    result.ecRegisterSummary = string.Join(" ", result.ecRegisters.Select(r => r.register + "=" + r.raw));
                }
            }
            catch (Exception ex)
            {
                result.ecPortStatus = FirstNonEmpty(result.ecPortStatus, "exception");
                result.ecRegisterStatus = ex.Message;
            }
        }

        /// <summary>
        /// Loads the MSR module, reads the three labelled MSRs, and then derives the energy unit
        /// from the power-unit MSR. When the module fails to load, only the status is set; the MSR
        /// list stays empty and the energy unit is left unset.
        /// </summary>
        private static void ProbePawnIoAmdMsrCapability(HardwarePawnIoAmdDiagnostic result)
        {
            try
            {
                using (PawnIoDevice device = new PawnIoDevice())
                {
                    if (!device.OpenAndLoadModule("AMDFamily17.bin"))
                    {
                        result.amdMsrStatus = device.LastError;
                        return;
                    }

                    result.msrDeviceVersion = device.Version;
                    result.msrModulePath = device.LoadedModulePath;

                    AddPawnIoMsrRead(result, device, "AMD RAPL power unit", 0xC0010299u);
                    AddPawnIoMsrRead(result, device, "AMD core energy status", 0xC001029Au);
                    AddPawnIoMsrRead(result, device, "AMD package energy status", 0xC001029Bu);

                    result.amdMsrReadable = result.amdMsrs.Any(r => r.readSucceeded);
                    result.amdMsrStatus = result.amdMsrReadable ? "ok" : FirstNonEmpty(device.LastError, "AMD MSR/RAPL read failed");

                    // The lookup matches the index string built by AddPawnIoMsrRead, which uses
                    // eight uppercase hex digits. Changing that format would break this match.
                    HardwarePawnIoMsrRead powerUnit = result.amdMsrs.FirstOrDefault(r => r.index == "0xC0010299" && r.readSucceeded);
                    if (powerUnit != null && powerUnit.rawValue.HasValue)
                    {
                        // Bits 8–12 of the power-unit value are the exponent, and the energy unit
                        // is 0.5 raised to that exponent. For example, raw 0x000A1003 >> 8 =
                        // 0xA10, masked with 0x1F gives 0x10 = 16, and 0.5^16 ≈ 1.526e-5 J. An
                        // exponent of 0 leaves the unit unset.
                        int exponent = (int)((powerUnit.rawValue.Value >> 8) & 0x1F);
                        if (exponent > 0 && exponent < 32)
                        {
                            result.amdRaplEnergyUnitJoules = Math.Pow(0.5, exponent);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.amdMsrStatus = ex.Message;
            }
        }

        /// <summary>
        /// Appends one entry whether or not the read succeeded. A failure stores "N/A", a null
        /// rawValue and the device's last error. A success stores the value as sixteen hex digits
        /// and an empty error string.
        /// </summary>
        private static void AddPawnIoMsrRead(HardwarePawnIoAmdDiagnostic result, PawnIoDevice device, string name, uint index)
        {
            bool ok = device.ReadMsr(index, out ulong value);
            result.amdMsrs.Add(new HardwarePawnIoMsrRead
            {
                name = name,
                index = "0x" + index.ToString("X8", CultureInfo.InvariantCulture),
                raw = ok ? FormatHex64(value) : "N/A",
                rawValue = ok ? value : (ulong?)null,
                readSucceeded = ok,
                error = ok ? string.Empty : device.LastError
            });
        }

        /// <summary>
        /// A negative return from ReadPort means the read failed and becomes "N/A". Otherwise the
        /// byte is shown as two hex digits.
        /// </summary>
        private static string ReadPawnIoPort(PawnIoDevice device, ushort port)
        {
            byte value;
            if (device.ReadPort(port, out value) < 0)
            {
                return "N/A";
            }

            return FormatHex(value);
        }

        /// <summary>
        /// Copies a snapshot from the WMI-ACPI thermal reader. Temperature source selection must be
        /// set before GetSnapshot for it to take effect. When the snapshot is null, status, class
        /// and instance fall back to the reader's own properties, and every reading stays null,
        /// which prints as N/A.
        /// </summary>
        private static HardwareThermalInfoDiagnostic ProbeThermalInfo()
        {
            HardwareThermalInfoDiagnostic result = new HardwareThermalInfoDiagnostic();

            try
            {
                using (MsiWmiAcpiThermalReader reader = new MsiWmiAcpiThermalReader())
                {
                    // This runs a second WMI processor-name query, separate from the one Collect
                    // already made for cpuName.
                    reader.UseAmdSensorTemperature = IsAmdProcessor();
                    MsiThermalInfoSnapshot snapshot = reader.GetSnapshot();
                    result.available = snapshot?.IsAvailable ?? false;
                    result.status = snapshot?.Status ?? reader.LastError;
                    result.className = snapshot?.ClassName ?? reader.ClassName;
                    result.instanceName = snapshot?.InstanceName ?? reader.InstanceName;
                    result.cpuTemperature = snapshot?.CpuTemperature;
                    result.gpuTemperature = snapshot?.GpuTemperature;
                    result.motherboardTemperature = snapshot?.MotherboardTemperature;
                    result.cpuFanRpm = snapshot?.CpuFanRpm;
                    result.gpuFanRpm = snapshot?.GpuFanRpm;
                    result.thirdFanRpm = snapshot?.ThirdFanRpm;
                    result.fourthFanRpm = snapshot?.FourthFanRpm;
                    result.SystemAverageOneSecondWatts = snapshot?.SystemAverageOneSecondWatts;
                    result.SystemMaxWatts = snapshot?.SystemMaxWatts;
                    result.cpuGpuPowerLimitRaw = snapshot?.CpuGpuPowerLimitRaw;
                    result.lastError = reader.LastError;
                    result.lastWriteError = reader.LastWriteError;
                }
            }
            catch (Exception ex)
            {
                result.available = false;
                result.status = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// The telemetry reader always runs. The older driver diagnostics run only when the flag is
        /// set, and that flag is the includeAmdSmu option from Collect. An exception from either
        /// reader overwrites status with "exception", even if the first reader had already filled
        /// in its fields.
        /// </summary>
        private static HardwareAmdSmuDiagnostic ProbeAmdSmu(bool includeLegacyAmdToolsDiagnostics)
        {
            HardwareAmdSmuDiagnostic result = new HardwareAmdSmuDiagnostic();

            try
            {
                using (PawnIoAmdSmuTelemetryReader reader = new PawnIoAmdSmuTelemetryReader())
                {
                    AmdSmuTelemetrySnapshot snapshot = reader.GetSnapshot();
                    // Snapshot fields are preferred over the reader's last status and error. The
                    // reader values are used only when the snapshot or its field is null.
                    result.status = snapshot?.Status ?? reader.LastStatus;
                    result.error = snapshot?.Error ?? reader.LastError;
                    // The table version is printed as eight hex digits and the DRAM base as
                    // unpadded hex. A missing value becomes the string "N/A" rather than null.
                    result.pmTableVersion = snapshot?.PmTableVersion.HasValue == true ? "0x" + snapshot.PmTableVersion.Value.ToString("X8", CultureInfo.InvariantCulture) : "N/A";
                    result.pmTableSize = snapshot?.PmTableSize;
                    result.dramBase = snapshot?.DramBase.HasValue == true ? "0x" + snapshot.DramBase.Value.ToString("X", CultureInfo.InvariantCulture) : "N/A";
                    result.infrastructureThmTemperatureC = snapshot?.InfrastructureThmTemperatureC;
                    result.socketPowerWatts = snapshot?.SocketPowerWatts;
                    result.cpuPowerRailTemperatureC = snapshot?.CpuPowerRailTemperatureC;
                    result.cpuPowerRailSource = snapshot?.CpuPowerRailSource;
                }

                if (includeLegacyAmdToolsDiagnostics)
                {
                    using (AmdSmuTelemetryReader reader = new AmdSmuTelemetryReader(enableTelemetry: false))
                    {
                        result.amdTools64 = reader.CollectAmdTools64Diagnostics();
                    }
                }
            }
            catch (Exception ex)
            {
                result.status = "exception";
                result.error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Copies power fields from the controller's telemetry. A null telemetry object causes a
        /// NullReferenceException on the first field access, which the catch block turns into
        /// powerSource "exception" with its message.
        /// </summary>
        private static HardwareGpuTppDiagnostic ProbeGpuTpp()
        {
            HardwareGpuTppDiagnostic result = new HardwareGpuTppDiagnostic();

            try
            {
                GpuOverclockController controller = new GpuOverclockController();
                GpuTelemetry telemetry = controller.GetTelemetry(0);
                result.powerSource = telemetry.powerSource;
                result.tppMeasuredWatts = telemetry.tppMeasuredWatts;
                result.acTargetTppLimitWatts = telemetry.acTargetTppLimitWatts;
                result.totalSystemPower = telemetry.totalSystemPower;
                result.tgpPower = telemetry.tgpPower;
                result.powerDraw = telemetry.powerDraw;
            }
            catch (Exception ex)
            {
                result.powerSource = "exception";
                result.error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Builds the report as header lines followed by four bracketed sections, in the same order
        /// as collection. Each Append helper handles its own null section, so the report can be
        /// formatted even when areas were skipped or probes failed. Booleans and strings are
        /// concatenated directly, so a null string field prints as nothing after its label.
        /// </summary>
        public static string FormatReport(HardwareChannelDiagnosticReport report)
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("ElneTix Hardware Channel Diagnostic");
            builder.AppendLine("Generated: " + report.generatedAt);
            builder.AppendLine("Machine: " + report.machineName);
            builder.AppendLine("Manufacturer: " + report.systemManufacturer);
            builder.AppendLine("Model: " + report.systemModel);
            builder.AppendLine("BaseBoard: " + report.baseBoardProduct);
            builder.AppendLine("CPU: " + report.cpuName);
            builder.AppendLine("OS: " + report.osVersion);
            builder.AppendLine("Requested areas: " + report.requestedAreas);
            builder.AppendLine("Include AMD SMU: " + report.includeAmdSmu);
            builder.AppendLine("Include GPU TPP: " + report.includeGpuTpp);
            builder.AppendLine("EC Connected: " + report.ecConnected);
            builder.AppendLine("EC Class: " + report.ecClass);
            builder.AppendLine("EC Instance: " + report.ecInstance);
            builder.AppendLine("EC Error: " + report.ecError);
            builder.AppendLine();
            AppendMsiPlatformRuntime(builder, report.msiPlatformRuntime);
            AppendHotkey(builder, report.hotkey);
            AppendBattery(builder, report.battery);
            AppendExtendedSensors(builder, report.extendedSensors);

            return builder.ToString();
        }

        /// <summary>
        /// A null runtime state prints a single N/A line. Otherwise the method prints the runtime
        /// directories, the file presence and path pairs, the services, and the WMI class flags.
        /// Actions are printed only when the list is non-empty, so an empty list adds no header
        /// line.
        /// </summary>
        private static void AppendMsiPlatformRuntime(StringBuilder builder, MsiPlatformRuntimeState state)
        {
            builder.AppendLine("[MSI platform runtime]");
            if (state == null)
            {
                builder.AppendLine("MSI platform runtime: N/A");
                builder.AppendLine();
                return;
            }

            builder.AppendLine("MSI platform runtime: " + state.runtimeDirectory);
            builder.AppendLine("  bundledFiles=" + state.runtimeFilesPresent);
            AppendRuntimeService(builder, state.foundationService);
            AppendRuntimeService(builder, state.sensorService);
            builder.AppendLine("MSI Tools runtime: " + state.thermalInfoRuntimeDirectory);
            builder.AppendLine("  bundledFiles=" + state.thermalInfoRuntimeFilesPresent);
            builder.AppendLine("  bundled Service2.exe=" + state.bundledService2Present + " path=" + state.bundledService2Path);
            builder.AppendLine("  bundled msiapcfg.dll=" + state.bundledMsiApCfgPresent + " path=" + state.bundledMsiApCfgPath);
            builder.AppendLine("  bundled MSIWmiAcpi.dll=" + state.bundledMsiWmiAcpiPresent + " path=" + state.bundledMsiWmiAcpiPath);
            builder.AppendLine("  bundled ThermalInfo.exe=" + state.bundledThermalInfoPresent + " path=" + state.bundledThermalInfoPath);
            builder.AppendLine("  system MSIService.exe=" + state.systemMsiServicePresent + " path=" + state.systemMsiServicePath);
            builder.AppendLine("  system msiapcfg.dll=" + state.systemMsiApCfgPresent + " path=" + state.systemMsiApCfgPath);
            builder.AppendLine("  system MSIWmiAcpi.dll=" + state.systemMsiWmiAcpiPresent + " path=" + state.systemMsiWmiAcpiPath);
            builder.AppendLine("  WmiAcpi MofImagePath=" + state.wmiAcpiMofImagePath);
            builder.AppendLine("  legacy service: Micro Star SCM");
            AppendRuntimeService(builder, state.legacyScmService);
            builder.AppendLine("  legacy service: Micro Star Tools");
            AppendRuntimeService(builder, state.legacyToolsService);
            builder.AppendLine("  WMI classes: MSI_ACPI=" + state.msiAcpiClassPresent + " MSI_ACPI2=" + state.msiAcpi2ClassPresent + " WMIEvent=" + state.wmiEventClassPresent + " MSI_Event=" + state.msiEventClassPresent);
            builder.AppendLine("  WMI class details:");
            foreach (string line in state.wmiClassDetails ?? new List<string>())
            {
                builder.AppendLine("    " + line);
            }

            if (state.actions != null && state.actions.Count > 0)
            {
                builder.AppendLine("  actions:");
                foreach (string action in state.actions)
                {
                    builder.AppendLine("    " + action);
                }
            }

            builder.AppendLine();
        }

        /// <summary>
        /// A null service prints nothing at all, not even a placeholder. The message line is added
        /// only when the message contains text.
        /// </summary>
        private static void AppendRuntimeService(StringBuilder builder, MsiPlatformRuntimeServiceState service)
        {
            if (service == null)
            {
                return;
            }

            builder.AppendLine("  " + service.name + ": installed=" + service.installed + " status=" + service.status + " start=" + service.startType + " path=" + service.imagePath);
            if (!string.IsNullOrWhiteSpace(service.message))
            {
                builder.AppendLine("    message=" + service.message);
            }
        }

        /// <summary>
        /// A null item means the hotkey area was not requested. Otherwise the method prints the
        /// counters, the before and after register values, the watcher messages, the collected
        /// events and every EC sample with its elapsed time.
        /// </summary>
        private static void AppendHotkey(StringBuilder builder, HardwareHotkeyDiagnostic item)
        {
            builder.AppendLine("[Fn / hotkey]");

            if (item == null)
            {
                builder.AppendLine("Skipped. Pass --fn or --all-safe to collect this area.");
                builder.AppendLine();
                return;
            }

            builder.AppendLine("Watch seconds: " + FormatValue(item?.watchSeconds));
            builder.AppendLine("EC sample count: " + FormatValue(item?.ecSamples?.Count));
            builder.AppendLine("EC connected: " + item?.ecConnected);
            builder.AppendLine("Enable hotkey debug: " + item?.enabledDebugMode + " / " + item?.enableDebugMessage);
            builder.AppendLine("Before: C0=" + FormatHex(item?.c0Before) + " C1=" + FormatHex(item?.c1Before) + " D3=" + FormatHex(item?.keyboardBacklightD3Before) + " F3=" + FormatHex(item?.keyboardBacklightF3Before));
            builder.AppendLine("After : C0=" + FormatHex(item?.c0After) + " C1=" + FormatHex(item?.c1After) + " D3=" + FormatHex(item?.keyboardBacklightD3After) + " F3=" + FormatHex(item?.keyboardBacklightF3After));
            builder.AppendLine("WMI watchers:");
            foreach (string line in item?.watcherMessages ?? new List<string>())
            {
                builder.AppendLine("  " + line);
            }

            builder.AppendLine("WMI events:");
            foreach (string wmiEvent in item?.wmiEvents ?? new List<string>())
            {
                builder.AppendLine("  " + wmiEvent);
            }

            builder.AppendLine("EC samples:");
            foreach (HardwareHotkeyEcSample sample in item?.ecSamples ?? new List<HardwareHotkeyEcSample>())
            {
                builder.AppendLine(
                    "  +" + sample.elapsedMs + "ms"
                    + " C0=" + FormatHex(sample.c0)
                    + " C1=" + FormatHex(sample.c1)
                    + " D3=" + FormatHex(sample.d3)
                    + " F3=" + FormatHex(sample.f3));
            }

            builder.AppendLine();
        }

        /// <summary>
        /// A null item means the battery area was not requested. Otherwise each channel prints a
        /// name line followed by status, message and detail lines.
        /// </summary>
        private static void AppendBattery(StringBuilder builder, HardwareBatteryDiagnostic item)
        {
            builder.AppendLine("[battery charge limit]");

            if (item == null)
            {
                builder.AppendLine("Skipped. Pass --battery or --all-safe to collect this area.");
                builder.AppendLine();
                return;
            }

            AppendBatteryChannel(builder, item?.wmiAcpi);
            AppendBatteryChannel(builder, item?.ec);
            builder.AppendLine();
        }

        /// <summary>
        /// A value of -1 prints as N/A because FormatValue treats negative ints as missing.
        /// </summary>
        private static void AppendBatteryChannel(StringBuilder builder, HardwareBatteryChannelDiagnostic channel)
        {
            if (channel == null)
            {
                return;
            }

            builder.AppendLine("  " + channel.name);
            builder.AppendLine("    channelAvailable=" + channel.channelAvailable + " readSucceeded=" + channel.readSucceeded + " writeSupported=" + channel.writeSupported + " value=" + FormatValue(channel.value) + " raw=" + channel.raw);
            builder.AppendLine("    message=" + channel.message);
            builder.AppendLine("    detail=" + channel.detail);
        }

        /// <summary>
        /// The section prints thermal info, SMU telemetry with its nested driver diagnostics, the
        /// device capability block, and GPU TPP, in that order. The last three are printed only
        /// when the area was collected.
        /// </summary>
        private static void AppendExtendedSensors(StringBuilder builder, HardwareExtendedSensorDiagnostic item)
        {
            builder.AppendLine("[extended sensors]");

            if (item == null)
            {
                builder.AppendLine("Skipped. Pass --sensors or --all-safe to collect this area.");
                builder.AppendLine();
                return;
            }

            builder.AppendLine("Supported like console: " + item?.supportedLikeConsole);

            HardwareThermalInfoDiagnostic thermal = item?.thermalInfo;
            builder.AppendLine("ThermalInfo/MSIWMIACPI2:");
            builder.AppendLine("  available=" + thermal?.available + " status=" + thermal?.status);
            builder.AppendLine("  class=" + thermal?.className + " instance=" + thermal?.instanceName);
            builder.AppendLine("  temp cpu/gpu/mb=" + FormatValue(thermal?.cpuTemperature) + "/" + FormatValue(thermal?.gpuTemperature) + "/" + FormatValue(thermal?.motherboardTemperature));
            builder.AppendLine("  fans cpu/gpu/3/4=" + FormatValue(thermal?.cpuFanRpm) + "/" + FormatValue(thermal?.gpuFanRpm) + "/" + FormatValue(thermal?.thirdFanRpm) + "/" + FormatValue(thermal?.fourthFanRpm));
            builder.AppendLine("  SystemAverageOneSecondWatts=" + FormatValue(thermal?.SystemAverageOneSecondWatts));
            builder.AppendLine("  SystemMaxWatts=" + FormatValue(thermal?.SystemMaxWatts));
            builder.AppendLine("  CpuGpuPowerLimitRaw=" + FormatHex(thermal?.cpuGpuPowerLimitRaw));
            builder.AppendLine("  lastError=" + thermal?.lastError);
            builder.AppendLine("  lastWriteError=" + thermal?.lastWriteError);

            HardwareAmdSmuDiagnostic amdSmu = item?.amdSmu;
            builder.AppendLine("AMD SMU:");
            builder.AppendLine("  status=" + amdSmu?.status + " error=" + amdSmu?.error);
            builder.AppendLine("  pmTableVersion=" + amdSmu?.pmTableVersion + " pmTableSize=" + FormatValue(amdSmu?.pmTableSize) + " dramBase=" + amdSmu?.dramBase);
            builder.AppendLine("  infraTemp=" + FormatValue(amdSmu?.infrastructureThmTemperatureC) + " socketPower=" + FormatValue(amdSmu?.socketPowerWatts) + " cpuPowerRailTemp=" + FormatValue(amdSmu?.cpuPowerRailTemperatureC));
            builder.AppendLine("  cpuPowerRailSource=" + amdSmu?.cpuPowerRailSource);
            AppendAmdTools64Diagnostics(builder, amdSmu?.amdTools64);

            AppendPawnIoAmdDiagnostics(builder, item?.pawnIoAmd);

            HardwareGpuTppDiagnostic gpu = item?.gpuTpp;
            builder.AppendLine("GPUMON TPP:");
            builder.AppendLine("  source=" + gpu?.powerSource + " error=" + gpu?.error);
            builder.AppendLine("  tppMeasuredWatts=" + FormatValue(gpu?.tppMeasuredWatts) + " acTargetTppLimitWatts=" + FormatValue(gpu?.acTargetTppLimitWatts));
            builder.AppendLine("  totalSystemPower=" + FormatValue(gpu?.totalSystemPower) + " tgpPower=" + FormatValue(gpu?.tgpPower) + " powerDraw=" + FormatValue(gpu?.powerDraw));
            builder.AppendLine();
        }

        /// <summary>
        /// A null item prints "N/A". When the item exists, the register and MSR lists are always
        /// printed, and a skipped probe leaves them empty.
        /// </summary>
        private static void AppendPawnIoAmdDiagnostics(StringBuilder builder, HardwarePawnIoAmdDiagnostic item)
        {
            builder.AppendLine("PawnIO AMD read-only:");
            if (item == null)
            {
                builder.AppendLine("  N/A");
                return;
            }

            builder.AppendLine("  scope=EC port/register capability + AMD MSR/RAPL capability");
            builder.AppendLine("  isAmdProcessor=" + item.isAmdProcessor + " status=" + item.status + " error=" + item.error);
            builder.AppendLine("  EC module=" + item.ecModulePath + " version=" + item.ecDeviceVersion);
            builder.AppendLine("  EC ports 0x66/0x62=" + item.ecStatusPortRaw + "/" + item.ecDataPortRaw + " readable=" + item.ecPortReadable + " status=" + item.ecPortStatus);
            builder.AppendLine("  EC registers D2/D3/F3/D4/D7/98 readable=" + item.ecRegisterReadable + " status=" + item.ecRegisterStatus);
            builder.AppendLine("  EC register summary=" + item.ecRegisterSummary);
            foreach (HardwarePawnIoRegisterRead register in item.ecRegisters ?? new List<HardwarePawnIoRegisterRead>())
            {
                builder.AppendLine("    " + register.name + " " + register.register + "=" + register.raw + " ok=" + register.readSucceeded);
            }

            builder.AppendLine("  AMD MSR/RAPL module=" + item.msrModulePath + " version=" + item.msrDeviceVersion);
            builder.AppendLine("  AMD MSR/RAPL readable=" + item.amdMsrReadable + " status=" + item.amdMsrStatus + " energyUnitJ=" + FormatValue(item.amdRaplEnergyUnitJoules));
            foreach (HardwarePawnIoMsrRead msr in item.amdMsrs ?? new List<HardwarePawnIoMsrRead>())
            {
                builder.AppendLine("    " + msr.name + " " + msr.index + "=" + msr.raw + " ok=" + msr.readSucceeded + " error=" + msr.error);
            }
        }

        /// <summary>
        /// Null collections print as empty lists, so a partial snapshot still produces every
        /// heading.
        /// </summary>
        private static void AppendAmdTools64Diagnostics(StringBuilder builder, AmdTools64DiagnosticSnapshot item)
        {
            builder.AppendLine("  AmdTools64 driver diagnostics:");
            if (item == null)
            {
                builder.AppendLine("    N/A");
                return;
            }

            builder.AppendLine("    DriverDirectory=" + item.DriverDirectory);
            builder.AppendLine("    DriverFilesPresent=" + item.DriverFilesPresent + " DriverStoreStatus=" + item.DriverStoreStatus);
            builder.AppendLine("    DriverAddResult=" + item.DriverAddResult);
            builder.AppendLine("    DriverBindResult=" + item.DriverBindResult);
            builder.AppendLine("    RootDeviceResult=" + item.RootDeviceResult);
            builder.AppendLine("    SystemDriverState=" + item.SystemDriverState + " StartMode=" + item.SystemDriverStartMode + " Path=" + item.SystemDriverPath);
            builder.AppendLine("    DriverPathsChecked:");
            foreach (string path in item.DriverPathsChecked ?? Array.Empty<string>())
            {
                builder.AppendLine("      " + path);
            }

            builder.AppendLine("    PnP devices:");
            foreach (AmdTools64PnpDeviceDiagnostic pnp in item.PnpDevices ?? Array.Empty<AmdTools64PnpDeviceDiagnostic>())
            {
                builder.AppendLine("      id=" + pnp.PnpDeviceId + " hardwareId=" + pnp.HardwareId + " classGuid=" + pnp.ClassGuid + " status=" + pnp.Status + " error=" + pnp.ErrorCode);
            }

            builder.AppendLine("    OpenAttempts:");
            foreach (AmdTools64OpenAttemptDiagnostic attempt in item.OpenAttempts ?? Array.Empty<AmdTools64OpenAttemptDiagnostic>())
            {
                builder.AppendLine("      success=" + attempt.Success + " error=" + attempt.ErrorCode + " path=" + attempt.Path);
            }
        }

        /// <summary>
        /// Sets the mode bit only when the earlier read succeeded and the bit is clear. If the bit
        /// is already set, the method returns true without writing. For example, before 0x04
        /// becomes 0x04 | 0x80 = 0x84, and the message reads "C1 0x04 -&gt; 0x84". A negative
        /// "before" value means the read failed, so no write is attempted. The method returns the
        /// write result, and an exception produces false with the exception text.
        /// </summary>
        private static bool TryEnableHotkeyDebugRegister(IEcInterface ec, int before, out string message)
        {
            message = string.Empty;

            try
            {
                if (ec == null || !ec.IsConnected)
                {
                    message = "EC is not connected.";
                    return false;
                }

                if (before < 0)
                {
                    message = "C1 read failed.";
                    return false;
                }

                if ((before & MsiHotkeyDebugModeMask) != 0)
                {
                    message = "C1 already has 0x80 set.";
                    return true;
                }

                byte value = (byte)(before | MsiHotkeyDebugModeMask);
                bool ok = ec.WriteEc(MsiHotkeyDebugModeRegister, value);
                message = ok
                    ? string.Format("C1 0x{0:X2} -> 0x{1:X2}", before, value)
                    : "C1 write failed.";

                return ok;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns -1 when the interface is null or the read throws, and logs a warning for the
        /// exception. The callers treat any negative value as a failed read.
        /// </summary>
        private static int ReadEcSafe(IEcInterface ec, byte register)
        {
            try
            {
                return ec != null ? ec.ReadEc(register) : -1;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read EC register 0x{Register:X2}", register);
                return -1;
            }
        }

        /// <summary>
        /// Produces the class name followed by " Name=value" for each property. A failure while
        /// reading the class or enumerating properties is logged, and whatever text was built up to
        /// that point is still returned.
        /// </summary>
        private static string BuildWmiEventDescriptor(ManagementBaseObject item)
        {
            if (item == null)
            {
                return "(null)";
            }

            StringBuilder builder = new StringBuilder();

            try
            {
                // ClassPath is preferred, and the __CLASS property is used only when the class
                // name from ClassPath is null.
                builder.Append(item.ClassPath?.ClassName ?? Convert.ToString(item["__CLASS"], CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read WMI event class name");
            }

            try
            {
                foreach (PropertyData property in item.Properties)
                {
                    builder
                        .Append(" ")
                        .Append(property.Name)
                        .Append("=")
                        .Append(WmiValueToText(property.Value));
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to enumerate WMI event properties");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Renders arrays as a bracketed, comma-separated list using invariant culture. For
        /// example, a byte array {1, 2, 3} becomes "[1,2,3]". Other values use invariant
        /// conversion, and null becomes "(null)".
        /// </summary>
        private static string WmiValueToText(object value)
        {
            if (value == null)
            {
                return "(null)";
            }

            Array arr = value as Array;
            if (arr != null)
            {
                List<string> parts = new List<string>();
                foreach (object item in arr)
                {
                    parts.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
                }

                return "[" + string.Join(",", parts) + "]";
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the first instance value that is not blank, trimmed, and skips blank instances.
        /// When there are no instances, only blank values, or an error (which is logged), it
        /// returns an empty string and never null. The names are concatenated into the query
        /// unescaped, so they must be fixed identifiers.
        /// </summary>
        private static string ReadWmiString(string className, string propertyName)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT " + propertyName + " FROM " + className))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        string value = Convert.ToString(((ManagementObject)item)[propertyName], CultureInfo.InvariantCulture);

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            return value.Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read WMI property {PropertyName} from {ClassName}", propertyName, className);
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks the processor name for either substring, ignoring case. An empty name from a
        /// failed WMI read returns false.
        /// </summary>
        private static bool IsAmdProcessor()
        {
            string cpu = ReadWmiString("Win32_Processor", "Name");
            return cpu.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0
                || cpu.IndexOf("Ryzen", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// For doubles, any magnitude above double.Epsilon counts, negatives included. For ints
        /// (the next overload), only values greater than 0 count.
        /// </summary>
        private static bool HasValue(double? value)
        {
            return value.HasValue && Math.Abs(value.Value) > double.Epsilon;
        }

        private static bool HasValue(int? value)
        {
            return value.HasValue && value.Value > 0;
        }

        /// <summary>
        /// Any non-negative value with the high bit set qualifies. For example, 0xD0 qualifies,
        /// 0x50 does not, and -1 (a failed read) does not.
        /// </summary>
        private static bool IsBatteryChargeLimitSupportByte(int value)
        {
            return value >= 0 && (value & 0x80) != 0;
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, or an empty string when none
        /// is. A null array is treated as empty.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Null or negative values print as N/A. X2 is a minimum width, so 5 prints as 0x05, while
        /// a larger value such as 300 prints as 0x12C.
        /// </summary>
        private static string FormatHex(int? value)
        {
            return value.HasValue && value.Value >= 0
                ? "0x" + value.Value.ToString("X2", CultureInfo.InvariantCulture)
                : "N/A";
        }

        private static string FormatHex64(ulong value)
        {
            return "0x" + value.ToString("X16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Up to three decimals with no trailing zeros. For example, 12.34567 becomes "12.346" and
        /// 40.0 becomes "40". Negative doubles are printed, unlike negative ints.
        /// </summary>
        private static string FormatValue(double? value)
        {
            return value.HasValue
                ? value.Value.ToString("0.###", CultureInfo.InvariantCulture)
                : "N/A";
        }

        /// <summary>
        /// Negative values, such as the -1 used for failed reads, print as N/A.
        /// </summary>
        private static string FormatValue(int? value)
        {
            return value.HasValue && value.Value >= 0
                ? value.Value.ToString(CultureInfo.InvariantCulture)
                : "N/A";
        }

        /// <summary>
        /// Owns the watchers started by StartHotkeyWatchers. Dispose stops and then disposes each
        /// one, logging any failures, so one faulty watcher does not prevent the others from being
        /// released. Clearing the list at the end makes a second Dispose call do nothing.
        /// </summary>
        private sealed class WatcherSet : IDisposable
        {
            public List<ManagementEventWatcher> Watchers { get; } = new List<ManagementEventWatcher>();

            public void Dispose()
            {
                foreach (ManagementEventWatcher watcher in Watchers)
                {
                    try
                    {
                        watcher.Stop();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(ex, "Failed to stop ManagementEventWatcher");
                    }

                    try
                    {
                        watcher.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(ex, "Failed to dispose ManagementEventWatcher");
                    }
                }

                Watchers.Clear();
            }
        }
    }
}
