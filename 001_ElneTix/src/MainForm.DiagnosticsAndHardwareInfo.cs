/*
 * Writes throttled plain-text diagnostic dumps of the monitoring pipeline's telemetry, fan and
 * hotkey state, and builds the anonymous objects that describe the machine's GPUs, hardware and
 * driver categories. The three telemetry writers share one pattern: leave unless diagnostics are
 * enabled, throttle on their own last-write timestamp field, then overwrite a fixed file under the
 * application base directory, so each file only ever holds the latest snapshot. The hotkey writer
 * instead appends one timestamped line per call, with no enable check or throttle. The hardware
 * builders run WMI queries through helpers and fall back to placeholder labels when a value is
 * missing.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using ElneTix.Core;
using ElneTix.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Management;
using LibreHardwareMonitor.Hardware;
using static ElneTix.DriverUpdateService;

namespace ElneTix
{
    public partial class MainForm : Form
    {
        private void WriteTelemetryDiagnostics(
            CpuSensorSnapshot cpuSensors,
            MsiThermalInfoSnapshot thermalInfo,
            GpuTelemetry gpuTelemetry,
            IpfTelemetrySnapshot ipfTelemetry,
            double? cpuFrequencyGhz,
            double? cpuPowerWatts,
            double? gpuPowerWatts)
        {
            // Returns before the throttle check, so the timestamp only advances while diagnostics
            // are enabled.
            if (!IsDiagnosticsEnabled())
            {
                return;
            }
            // Throttles to at most one write per 10 seconds. The throttle clock uses UTC, while
            // the header line below uses local time.
            if ((DateTime.UtcNow - _lastTelemetryDiagnosticWrite).TotalSeconds < 10)
            {
                return;
            }

            // The timestamp is stored before the write is attempted, so a failed write still holds
            // off the next attempt for the full interval.
            _lastTelemetryDiagnosticWrite = DateTime.UtcNow;
            try
            {
                // The file sits next to the executable and is replaced on every write.
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telemetry_debug.txt");
                var sb = new StringBuilder();
                // The cached values are logged next to the values passed in, so the file shows
                // what was computed this tick alongside what the cache held and when each cached
                // value was updated.
                var cache = GetCachedMonitoringTelemetry();
                sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.AppendLine("Cache CPU Frequency = " + FormatDiagnosticValue(cache.CpuFrequencyGhz) + " GHz / " + FirstNonEmpty(cache.CpuFrequencySource, "N/A") + " / " + FormatDiagnosticUtc(cache.CpuFrequencyUpdatedUtc));
                sb.AppendLine("Cache CPU Power = " + FormatDiagnosticValue(cache.CpuPowerWatts) + " W / " + FirstNonEmpty(cache.CpuPowerSource, "N/A") + " / " + FormatDiagnosticUtc(cache.CpuPowerUpdatedUtc));
                sb.AppendLine("Cache GPU Frequency = " + FormatDiagnosticValue(cache.GpuFrequencyGhz) + " GHz / " + FirstNonEmpty(cache.GpuFrequencySource, "N/A") + " / " + FormatDiagnosticUtc(cache.GpuFrequencyUpdatedUtc));
                sb.AppendLine("Cache GPU Power = " + FormatDiagnosticValue(cache.GpuPowerWatts) + " W / " + FirstNonEmpty(cache.GpuPowerSource, "N/A") + " / " + FormatDiagnosticUtc(cache.GpuPowerUpdatedUtc));
                // A missing IPF snapshot falls back to DateTime.MinValue, which
                // FormatDiagnosticUtc prints as N/A.
                sb.AppendLine("Cache IPF Status = " + FirstNonEmpty(cache.IpfTelemetry?.Status, "N/A") + " / " + FormatDiagnosticUtc(cache.IpfTelemetry?.UpdatedUtc ?? DateTime.MinValue));
                sb.AppendLine("CPU Frequency Result = " + FormatDiagnosticValue(cpuFrequencyGhz) + " GHz");
                // These lines print the per-source candidates kept in fields, so a maintainer can
                // see which source produced the result line above them.
                sb.AppendLine("CPU Frequency Actual = " + FormatDiagnosticValue(_lastActualCpuFrequencyGhz) + " GHz");
                sb.AppendLine("CPU Frequency PerfCounter = " + FormatDiagnosticValue(_lastPerformanceCounterCpuFrequencyGhz) + " GHz");
                sb.AppendLine("CPU Frequency LHM = " + FormatDiagnosticValue(_lastSensorCpuFrequencyGhz) + " GHz");
                sb.AppendLine("CPU Frequency IPF = " + FormatDiagnosticValue(_lastIpfCpuFrequencyGhz) + " GHz");
                sb.AppendLine("CPU Frequency IgnoredNominal = " + FormatDiagnosticValue(_lastIgnoredNominalCpuFrequencyGhz) + " GHz");
                sb.AppendLine("CPU Power Result = " + FormatDiagnosticValue(cpuPowerWatts) + " W");
                sb.AppendLine("CPU Power Source = " + FirstNonEmpty(_lastCpuPowerSource, "N/A"));
                sb.AppendLine("CPU Power LHM = " + FormatDiagnosticValue(_lastLibreCpuPowerWatts) + " W");
                sb.AppendLine("CPU Power LHM Sensor = " + FirstNonEmpty(cpuSensors?.PackagePowerHardware, "N/A") + " / " + FirstNonEmpty(cpuSensors?.PackagePowerSource, "N/A"));
                sb.AppendLine("CPU Power IPF = " + FormatDiagnosticValue(_lastIpfCpuPowerWatts) + " W");
                sb.AppendLine("CPU Power MSR = " + FormatDiagnosticValue(_lastMsrCpuPowerWatts) + " W");
                sb.AppendLine("CPU Power WMI = " + FormatDiagnosticValue(_lastWmiCpuPowerWatts) + " W");
                sb.AppendLine("CPU Power WMI Source = " + FirstNonEmpty(_lastWmiCpuPowerSource, "N/A"));
                sb.AppendLine("IPF Status = " + FirstNonEmpty(ipfTelemetry?.Status, "N/A"));
                sb.AppendLine("IPF Error = " + FirstNonEmpty(ipfTelemetry?.Error, "N/A"));
                sb.AppendLine("IPF Core Frequency Avg = " + FormatDiagnosticValue(ipfTelemetry?.AverageCoreFrequencyGhz) + " GHz / " + FirstNonEmpty(ipfTelemetry?.CoreFrequencySource, "N/A"));
                sb.AppendLine("IPF Core Frequency MinMax = " + FormatDiagnosticValue(ipfTelemetry?.MinCoreFrequencyGhz) + " / " + FormatDiagnosticValue(ipfTelemetry?.MaxCoreFrequencyGhz) + " GHz / count=" + (ipfTelemetry?.CoreFrequencyCount ?? 0));
                sb.AppendLine("IPF IA Power = " + FormatDiagnosticValue(ipfTelemetry?.IaPowerWatts) + " W / " + FirstNonEmpty(ipfTelemetry?.IaPowerSource, "N/A"));
                sb.AppendLine("IPF PackageTemp = " + FormatDiagnosticValue(ipfTelemetry?.PackageTemperatureC) + " C / " + FirstNonEmpty(ipfTelemetry?.PackageTemperatureSource, "N/A"));
                sb.AppendLine("DTT ExtendedWorkloadPrediction = " + FirstNonEmpty(ipfTelemetry?.ExtendedWorkloadPrediction, "N/A"));
                sb.AppendLine("ThermalInfo Status = " + FirstNonEmpty(thermalInfo?.Status, "N/A"));
                sb.AppendLine("ThermalInfo CPU Temp = " + FormatDiagnosticValue(thermalInfo?.CpuTemperature) + " C");
                sb.AppendLine("ThermalInfo Feature Manager CPU Temp = " + FormatDiagnosticValue(thermalInfo?.FeatureManagerCpuTemperature) + " C");
                sb.AppendLine("ThermalInfo AMD SENSOR CPU Temp = " + FormatDiagnosticValue(thermalInfo?.AmdSensorCpuTemperature) + " C");
                sb.AppendLine("ThermalInfo GPU Temp = " + FormatDiagnosticValue(thermalInfo?.GpuTemperature) + " C");
                sb.AppendLine("ThermalInfo CPU Fan = " + FormatDiagnosticValue(thermalInfo?.CpuFanRpm) + " RPM");
                sb.AppendLine("ThermalInfo GPU Fan = " + FormatDiagnosticValue(thermalInfo?.GpuFanRpm) + " RPM");
                sb.AppendLine("ThermalInfo CPU Fan PWM Duty = " + FormatDiagnosticValue(thermalInfo?.CpuFanPwmDuty) + " %");
                sb.AppendLine("ThermalInfo GPU Fan PWM Duty = " + FormatDiagnosticValue(thermalInfo?.GpuFanPwmDuty) + " %");
                sb.AppendLine("ThermalInfo CPU Power = " + FormatDiagnosticValue(thermalInfo?.CpuPowerWatts) + " W");
                sb.AppendLine("ThermalInfo System Watt = " + FormatDiagnosticValue(thermalInfo?.SystemAverageOneSecondWatts) + " W");
                // The AMD SMU snapshot is fetched here rather than passed in, so each dump calls
                // ResolveAmdSmuTelemetrySnapshot once.
                var amdSmu = ResolveAmdSmuTelemetrySnapshot();
                sb.AppendLine("AMD SMU PawnIO RyzenSMU Status = " + FirstNonEmpty(amdSmu?.Status, "N/A"));
                sb.AppendLine("AMD SMU PawnIO RyzenSMU Error = " + FirstNonEmpty(amdSmu?.Error, "N/A"));
                // The PM table version prints as eight uppercase hex digits with a 0x prefix when
                // present, otherwise as N/A.
                sb.AppendLine("AMD SMU PMTable = " + (amdSmu?.PmTableVersion.HasValue == true ? "0x" + amdSmu.PmTableVersion.Value.ToString("X8", CultureInfo.InvariantCulture) : "N/A") + " / size=" + FormatDiagnosticValue(amdSmu?.PmTableSize));
                sb.AppendLine("AMD SMU CPU Power Rail Temp = " + FormatDiagnosticValue(amdSmu?.CpuPowerRailTemperatureC) + " C / " + FirstNonEmpty(amdSmu?.CpuPowerRailSource, "N/A"));
                sb.AppendLine("LHM Status = " + _hardwareSensors.LastStatus);
                sb.AppendLine("LHM Error = " + _hardwareSensors.LastError);
                sb.AppendLine("MSR Status = " + _cpuMsrPower.LastStatus);
                sb.AppendLine("MSR Source = " + _cpuMsrPower.LastSource);
                sb.AppendLine("MSR Error = " + _cpuMsrPower.LastError);
                sb.AppendLine("Sensor Snapshot Power = " + FormatDiagnosticValue(cpuSensors?.PackagePowerWatts) + " W");
                sb.AppendLine("Sensor Snapshot Frequency = " + FormatDiagnosticValue(cpuSensors?.FrequencyGhz) + " GHz");
                sb.AppendLine("GPU Power Result = " + FormatDiagnosticValue(gpuPowerWatts) + " W");
                sb.AppendLine("GPU Power Raw = " + FormatDiagnosticValue(gpuTelemetry?.powerDraw) + " W");
                sb.AppendLine("GPU Power Source = " + FirstNonEmpty(gpuTelemetry?.powerSource, "N/A"));
                sb.AppendLine("GPU Clock = " + FormatDiagnosticValue(MhzToGhz(gpuTelemetry?.coreClock)) + " GHz");
                // The file is overwritten, not appended, so it holds only the latest snapshot.
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception ex)
            {
                // Any failure, including one while building the text, is logged as a warning, so
                // diagnostics never break the monitoring tick that called them.
                Logger.LogWarning(ex, "Failed to write telemetry diagnostics");
            }
        }

        /// <summary>
        /// Records the values that were pushed to the monitor view, together with the raw fan
        /// payload. It follows the same enable, throttle and overwrite pattern as
        /// WriteTelemetryDiagnostics.
        /// </summary>
        private void WriteMonitorPushDiagnostics(
            EcDataParser.MonitoringSnapshot snapshot,
            CpuSensorSnapshot cpuSensors,
            MsiThermalInfoSnapshot thermalInfo,
            GpuTelemetry gpuTelemetry,
            IpfTelemetrySnapshot ipfTelemetry,
            double? cpuPowerWatts,
            double? gpuPowerWatts,
            object fanData)
        {
            if (!IsDiagnosticsEnabled())
            {
                return;
            }
            // The throttle window is 5 seconds here, independent of the 10-second telemetry
            // window, because each writer keeps its own timestamp field.
            if ((DateTime.UtcNow - _lastMonitorPushDiagnosticWrite).TotalSeconds < 5)
            {
                return;
            }

            _lastMonitorPushDiagnosticWrite = DateTime.UtcNow;
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "monitor_push_debug.txt");
                var sb = new StringBuilder();
                var cache = GetCachedMonitoringTelemetry();
                sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                // A null snapshot prints N/A rather than failing, because every access is
                // null-conditional.
                sb.AppendLine("EC CPU Temp = " + FormatDiagnosticValue(snapshot?.CpuTemp) + " C");
                sb.AppendLine("EC GPU Temp = " + FormatDiagnosticValue(snapshot?.GpuTemp) + " C");
                sb.AppendLine("Cache CPU Frequency = " + FormatDiagnosticValue(cache.CpuFrequencyGhz) + " GHz / " + FirstNonEmpty(cache.CpuFrequencySource, "N/A") + " / " + FormatDiagnosticUtc(cache.CpuFrequencyUpdatedUtc));
                sb.AppendLine("Cache CPU Power = " + FormatDiagnosticValue(cache.CpuPowerWatts) + " W / " + FirstNonEmpty(cache.CpuPowerSource, "N/A") + " / " + FormatDiagnosticUtc(cache.CpuPowerUpdatedUtc));
                sb.AppendLine("Cache GPU Frequency = " + FormatDiagnosticValue(cache.GpuFrequencyGhz) + " GHz / " + FirstNonEmpty(cache.GpuFrequencySource, "N/A") + " / " + FormatDiagnosticUtc(cache.GpuFrequencyUpdatedUtc));
                sb.AppendLine("Cache GPU Power = " + FormatDiagnosticValue(cache.GpuPowerWatts) + " W / " + FirstNonEmpty(cache.GpuPowerSource, "N/A") + " / " + FormatDiagnosticUtc(cache.GpuPowerUpdatedUtc));
                sb.AppendLine("Cache IPF Status = " + FirstNonEmpty(cache.IpfTelemetry?.Status, "N/A") + " / " + FormatDiagnosticUtc(cache.IpfTelemetry?.UpdatedUtc ?? DateTime.MinValue));
                sb.AppendLine("CPU Power Push = " + FormatDiagnosticValue(cpuPowerWatts) + " W");
                sb.AppendLine("CPU Power Source = " + FirstNonEmpty(_lastCpuPowerSource, "N/A"));
                sb.AppendLine("CPU LHM Sensor = " + FirstNonEmpty(cpuSensors?.PackagePowerHardware, "N/A") + " / " + FirstNonEmpty(cpuSensors?.PackagePowerSource, "N/A"));
                sb.AppendLine("IPF Status = " + FirstNonEmpty(ipfTelemetry?.Status, "N/A"));
                sb.AppendLine("IPF Core Frequency Avg = " + FormatDiagnosticValue(ipfTelemetry?.AverageCoreFrequencyGhz) + " GHz");
                sb.AppendLine("IPF IA Power = " + FormatDiagnosticValue(ipfTelemetry?.IaPowerWatts) + " W");
                sb.AppendLine("IPF PackageTemp = " + FormatDiagnosticValue(ipfTelemetry?.PackageTemperatureC) + " C");
                sb.AppendLine("DTT ExtendedWorkloadPrediction = " + FirstNonEmpty(ipfTelemetry?.ExtendedWorkloadPrediction, "N/A"));
                sb.AppendLine("ThermalInfo CPU Temp = " + FormatDiagnosticValue(thermalInfo?.CpuTemperature) + " C");
                sb.AppendLine("ThermalInfo Feature Manager CPU Temp = " + FormatDiagnosticValue(thermalInfo?.FeatureManagerCpuTemperature) + " C");
                sb.AppendLine("ThermalInfo AMD SENSOR CPU Temp = " + FormatDiagnosticValue(thermalInfo?.AmdSensorCpuTemperature) + " C");
                sb.AppendLine("ThermalInfo GPU Temp = " + FormatDiagnosticValue(thermalInfo?.GpuTemperature) + " C");
                sb.AppendLine("ThermalInfo CPU Fan = " + FormatDiagnosticValue(thermalInfo?.CpuFanRpm) + " RPM");
                sb.AppendLine("ThermalInfo GPU Fan = " + FormatDiagnosticValue(thermalInfo?.GpuFanRpm) + " RPM");
                sb.AppendLine("ThermalInfo CPU Fan PWM Duty = " + FormatDiagnosticValue(thermalInfo?.CpuFanPwmDuty) + " %");
                sb.AppendLine("ThermalInfo GPU Fan PWM Duty = " + FormatDiagnosticValue(thermalInfo?.GpuFanPwmDuty) + " %");
                sb.AppendLine("ThermalInfo CPU Power = " + FormatDiagnosticValue(thermalInfo?.CpuPowerWatts) + " W");
                sb.AppendLine("GPU Power Push = " + FormatDiagnosticValue(gpuPowerWatts) + " W");
                sb.AppendLine("GPU Power Raw = " + FormatDiagnosticValue(gpuTelemetry?.powerDraw) + " W");
                sb.AppendLine("GPU Power Source = " + FirstNonEmpty(gpuTelemetry?.powerSource, "N/A"));
                sb.AppendLine("GPU Clock Push = " + FormatDiagnosticValue(MhzToGhz(gpuTelemetry?.coreClock)) + " GHz");
                // fanData is typed as object, so System.Text.Json serializes its runtime type's
                // public properties. A null payload is written as the text null.
                sb.AppendLine("FanData JSON = " + JsonSerializer.Serialize(fanData));
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to write monitor push diagnostics");
            }
        }

        /// <summary>
        /// Shortens a value so the result fits maxLength including a trailing ellipsis, for example
        /// "abcdefghij" with maxLength 8 gives "abcde...". When maxLength is below 3, the prefix
        /// length clamps to 0 and the result is just "...".
        /// </summary>
        private static string TruncateShortcutDiagnostic(string value, int maxLength)
        {
            // Null, empty and whitespace-only input all collapse to an empty string.
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            if (value.Length <= maxLength)
            {
                return value;
            }

            return value.Substring(0, Math.Max(0, maxLength - 3)) + "...";
        }

        /// <summary>
        /// Appends one line per hotkey event. Unlike the other writers, it runs even when
        /// diagnostics are disabled and is not throttled, so the file grows with every call.
        /// </summary>
        private void WriteShortcutDiagnostics(string message)
        {
            try
            {
                // The blank check sits inside the try, so even argument handling cannot throw out
                // of this method.
                if (string.IsNullOrWhiteSpace(message))
                {
                    return;
                }

                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hotkey_debug.txt");
                // Millisecond precision in the timestamp lets closely spaced key events be
                // ordered. The time is local and the format has no explicit culture.
                var line = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] {1}", DateTime.Now, message);
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to write shortcut diagnostics");
            }
        }

        /// <summary>
        /// Dumps fan RPM and percent inputs together with the learned calibration state, so a wrong
        /// resolved fan percentage can be traced back to its source. It follows the same enable,
        /// 5-second throttle and overwrite pattern as the other writers.
        /// </summary>
        private void WriteFanDiagnostics(
            EcDataParser.MonitoringSnapshot snapshot,
            MsiThermalInfoSnapshot thermalInfo,
            GpuTelemetry gpuTelemetry,
            double? cpuFanPercent,
            double? gpuFanPercent)
        {
            if (!IsDiagnosticsEnabled())
            {
                return;
            }
            if ((DateTime.UtcNow - _lastFanDiagnosticWrite).TotalSeconds < 5)
            {
                return;
            }

            _lastFanDiagnosticWrite = DateTime.UtcNow;
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fan_debug.txt");
                var sb = new StringBuilder();
                sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                // When no calibration key is cached, one is built on the spot for display. The
                // cached field is not assigned here.
                sb.AppendLine("Calibration Key = " + (_fanCalibrationKey ?? BuildFanCalibrationKey()));
                sb.AppendLine("Calibration CPU Samples = " + _fanCalibrationCpuSamples.Count);
                sb.AppendLine("Calibration GPU Samples = " + _fanCalibrationGpuSamples.Count);
                // Missing integer values print as 0 rather than N/A, so in this file a 0 RPM can
                // mean either no snapshot or a stopped fan.
                sb.AppendLine("CPU RPM = " + (snapshot?.CpuFanRpm ?? 0));
                sb.AppendLine("CPU ThermalInfo RPM = " + (thermalInfo?.CpuFanRpm ?? 0));
                sb.AppendLine("CPU ThermalInfo Percent = " + FormatDiagnosticValue(thermalInfo?.CpuFanPercent));
                sb.AppendLine("CPU ThermalInfo PWM Duty = " + FormatDiagnosticValue(thermalInfo?.CpuFanPwmDuty));
                sb.AppendLine("CPU EC Percent = " + (snapshot?.CpuFanSpeedPercent ?? 0));
                // Shows whether the EC percentage was judged implausibly low for the reported RPM,
                // which helps explain why a different source may have been resolved below.
                sb.AppendLine("CPU EC Percent Suspicious = " + IsSuspiciousLowFanPercent(snapshot?.CpuFanSpeedPercent ?? 0, snapshot?.CpuFanRpm ?? 0));
                sb.AppendLine("CPU Learned Max RPM = " + FormatDiagnosticValue(_cpuFanMaxRpm));
                // Prints the reference RPM with both its sample count and its clean count, so you
                // can see how many samples the reference rests on.
                sb.AppendLine("CPU IQR Median RpmRef = " + FormatDiagnosticValue(_cpuFanRpmRef) + " (samples=" + _cpuFanRpmRefSampleCount + ", clean=" + _cpuFanRpmRefCleanCount + ")");
                sb.AppendLine("CPU Resolved Percent = " + FormatDiagnosticValue(cpuFanPercent));
                sb.AppendLine("CPU Resolved Source = " + (_lastCpuFanPercentSource ?? "n/a"));
                sb.AppendLine("GPU RPM = " + (snapshot?.GpuFanRpm ?? 0));
                sb.AppendLine("GPU ThermalInfo RPM = " + (thermalInfo?.GpuFanRpm ?? 0));
                sb.AppendLine("GPU ThermalInfo Percent = " + FormatDiagnosticValue(thermalInfo?.GpuFanPercent));
                sb.AppendLine("GPU ThermalInfo PWM Duty = " + FormatDiagnosticValue(thermalInfo?.GpuFanPwmDuty));
                sb.AppendLine("GPU EC Percent = " + (snapshot?.GpuFanSpeedPercent ?? 0));
                sb.AppendLine("GPU Driver Percent = " + FormatDiagnosticValue(gpuTelemetry?.fanSpeed));
                sb.AppendLine("GPU EC Percent Suspicious = " + IsSuspiciousLowFanPercent(snapshot?.GpuFanSpeedPercent ?? 0, snapshot?.GpuFanRpm ?? 0));
                sb.AppendLine("GPU Learned Max RPM = " + FormatDiagnosticValue(_gpuFanMaxRpm));
                sb.AppendLine("GPU IQR Median RpmRef = " + FormatDiagnosticValue(_gpuFanRpmRef) + " (samples=" + _gpuFanRpmRefSampleCount + ", clean=" + _gpuFanRpmRefCleanCount + ")");
                sb.AppendLine("GPU Resolved Percent = " + FormatDiagnosticValue(gpuFanPercent));
                sb.AppendLine("GPU Resolved Source = " + (_lastGpuFanPercentSource ?? "n/a"));
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to write fan diagnostics");
            }
        }

        /// <summary>
        /// Uses at most three decimals and no trailing zeros, in invariant culture: 3.14159 gives
        /// "3.142" and 2.0 gives "2". Null gives N/A.
        /// </summary>
        private static string FormatDiagnosticValue(double? value)
        {
            return value.HasValue ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : "N/A";
        }

        private static string FormatDiagnosticValue(int? value)
        {
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "N/A";
        }

        /// <summary>
        /// Pads to eight uppercase hex digits, so 255 gives "0x000000FF".
        /// </summary>
        private static string FormatDiagnosticHex(uint? value)
        {
            return value.HasValue ? "0x" + value.Value.ToString("X8", CultureInfo.InvariantCulture) : "N/A";
        }

        /// <summary>
        /// The 64-bit variant pads to sixteen digits, so 255 gives "0x00000000000000FF".
        /// </summary>
        private static string FormatDiagnosticHex(ulong? value)
        {
            return value.HasValue ? "0x" + value.Value.ToString("X16", CultureInfo.InvariantCulture) : "N/A";
        }

        /// <summary>
        /// DateTime.MinValue is the "never updated" sentinel and prints as N/A. Other values are
        /// only formatted: the Z is a literal suffix, and the value is not converted to UTC.
        /// </summary>
        private static string FormatDiagnosticUtc(DateTime value)
        {
            return value == DateTime.MinValue ? "N/A" : value.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A positive primary always wins. Otherwise a positive fallback is used, and anything else
        /// gives 0. For example, (0, 45) gives 45, while (-1, null) and (0, -5) both give 0.
        /// </summary>
        private static int SelectTelemetryValue(int primary, int? fallback)
        {
            if (primary > 0)
            {
                return primary;
            }

            return fallback.HasValue && fallback.Value > 0 ? fallback.Value : 0;
        }

        /// <summary>
        /// Despite the parameter order, the thermal-info reading is preferred and primary is only
        /// the fallback. With primary 2500 and thermalInfo 200, the thermal value is rejected
        /// (below 300) and 2500 is returned if it is also usable. If neither is usable, the result
        /// is 0.
        /// </summary>
        private static int SelectFanRpmValue(int primary, int? thermalInfo)
        {
            if (IsUsableFanRpm(thermalInfo))
            {
                return thermalInfo.Value;
            }

            return IsUsableFanRpm(primary) ? primary : 0;
        }

        private static bool IsUsableFanRpm(int? rpm)
        {
            // A usable reading must be at least 300 RPM and strictly below
            // FanMaxCalibrationCeilingRpm. For example, 250 is rejected, and a reading at or above
            // the ceiling is also rejected.
            return rpm.HasValue && rpm.Value > 0 && rpm.Value >= 300 && rpm.Value < FanMaxCalibrationCeilingRpm;
        }

        /// <summary>
        /// Picks one integrated and one discrete GPU name from the enumerated devices. The result
        /// is an anonymous object, so its property names define the shape seen by whatever reads
        /// it.
        /// </summary>
        private object BuildGpuNames()
        {
            string integratedName = null;
            string discreteName = null;
            long discreteRam = -1;

            foreach (var device in EnumerateGpuDevices())
            {
                if (IsIgnoredGpuDevice(device))
                {
                    continue;
                }

                // The integrated check runs first and ends with continue, so a device classed as
                // integrated is never considered as discrete.
                if (IsIntegratedGpu(device))
                {
                    // Only the first integrated GPU's name is kept, and later integrated devices
                    // are ignored.
                    if (string.IsNullOrWhiteSpace(integratedName))
                    {
                        integratedName = FormatGpuDisplayName(device);
                    }
                    continue;
                }

                if (IsDiscreteGpu(device))
                {
                    // The first discrete GPU always replaces the empty name. After that, only a
                    // strictly larger AdapterRam replaces it, so ties keep the earlier device.
                    // Starting discreteRam at -1 means a device that reports 0 bytes still counts.
                    if (string.IsNullOrWhiteSpace(discreteName) || device.AdapterRam > discreteRam)
                    {
                        discreteName = FormatGpuDisplayName(device);
                        discreteRam = device.AdapterRam;
                    }
                }
            }

            // Either name falls back to a fixed placeholder label when no matching device was
            // found.
            return new
            {
                integrated = string.IsNullOrWhiteSpace(integratedName) ? "未检测到核显" : integratedName,
                discrete = string.IsNullOrWhiteSpace(discreteName) ? "未检测到独显" : discreteName
            };
        }

        /// <summary>
        /// Builds two views of the machine: category holds three summary cards, and categories
        /// holds detailed sections of title and value rows. The computer-system WMI object is
        /// queried once and reused by the model, manufacturer and memory entries, while each
        /// Build*Rows helper runs its own queries. A single call therefore issues many WMI queries.
        /// </summary>
        private object BuildHardwareInfo()
        {
            var computer = FirstWmi("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem");
            var bios = FirstWmi("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
            var os = FirstWmi("SELECT Caption, Version, OSArchitecture FROM Win32_OperatingSystem");
            // The brand string combines manufacturer and model. When it ends up empty,
            // FirstNonEmpty substitutes a placeholder in both the summary card and the detail row.
            var brand = JoinNonEmpty(" ", WmiString(computer, "Manufacturer"), WmiString(computer, "Model"));

            return new
            {
                category = new object[]
                {
                    new { title = "型号信息", value = FirstNonEmpty(brand, "未知机型"), icon = "icon_monitor.svg" },
                    new { title = "处理器", value = FirstNonEmpty(GetCpuName(), "未知处理器"), icon = "icon_cpu.svg" },
                    new { title = "内存", value = BuildMemorySummary(computer), icon = "icon_allprofiles.svg" }
                },
                categories = new object[]
                {
                    new { title = "整机", icon = "icon_monitor.svg", rows = new object[]
                    {
                        Row("型号", FirstNonEmpty(brand, "未知机型")),
                        Row("厂商", FirstNonEmpty(WmiString(computer, "Manufacturer"), "未知")),
                        Row("BIOS", FormatBiosInfo(bios)),
                        Row("操作系统", FormatOsInfo(os))
                    }},
                    new { title = "处理器", icon = "icon_cpu.svg", rows = BuildCpuRows() },
                    new { title = "内存", icon = "icon_allprofiles.svg", rows = BuildMemoryRows(computer) },
                    new { title = "显卡", icon = "icon_gpu.svg", rows = BuildGpuRows() },
                    new { title = "显示器", icon = "icon_monitor.svg", rows = BuildDisplayRows() },
                    new { title = "磁盘", icon = "icon_download.svg", rows = BuildDiskRows() },
                    new { title = "网卡", icon = "icon_online.svg", rows = BuildNetworkRows() },
                    new { title = "电池", icon = "icon_batterycharger.svg", rows = BuildBatteryRows() }
                }
            };
        }

        /// <summary>
        /// Maps a device class plus a device name to a display category using case-insensitive
        /// substring tests. The tests run in order and the first match wins: a "System" class
        /// device named "NVIDIA ..." becomes the graphics category because that test comes before
        /// the chipset test. Null arguments are concatenated as empty strings, so they do not
        /// throw.
        /// </summary>
        private static string NormalizeDriverCategory(string deviceClass, string name)
        {
            var text = (deviceClass + " " + name).ToLowerInvariant();
            if (text.Contains("display") || text.Contains("nvidia") || text.Contains("radeon") || text.Contains("graphics")) return "显卡";
            // Short tokens such as "net" and, further down, "hid" match anywhere in the text, so
            // they also catch any longer word that contains them.
            if (text.Contains("net") || text.Contains("wi-fi") || text.Contains("wifi") || text.Contains("ethernet") || text.Contains("bluetooth")) return "网络";
            if (text.Contains("audio") || text.Contains("sound") || text.Contains("realtek")) return "音频";
            if (text.Contains("storage") || text.Contains("disk") || text.Contains("nvme") || text.Contains("raid") || text.Contains("sata")) return "存储";
            if (text.Contains("chipset") || text.Contains("system") || text.Contains("acpi") || text.Contains("smbus")) return "芯片组";
            if (text.Contains("keyboard") || text.Contains("mouse") || text.Contains("touchpad") || text.Contains("hid")) return "输入设备";
            return "其他";
        }

        /// <summary>
        /// Gives the sort position for the category strings produced by NormalizeDriverCategory.
        /// The literals must match exactly, and any unrecognised category, including the fallback
        /// one, sorts last with 9.
        /// </summary>
        private static int DriverCategoryOrder(string category)
        {
            switch (category)
            {
                case "芯片组": return 0;
                case "显卡": return 1;
                case "网络": return 2;
                case "音频": return 3;
                case "存储": return 4;
                case "输入设备": return 5;
                default: return 9;
            }
        }

        /// <summary>
        /// Reads only the first Win32_Processor instance, so on a machine with several processor
        /// objects, only the first is described.
        /// </summary>
        private object[] BuildCpuRows()
        {
            var cpu = FirstWmi("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, Manufacturer FROM Win32_Processor");
            return new object[]
            {
                Row("型号", FirstNonEmpty(WmiString(cpu, "Name"), "未知处理器")),
                Row("核心 / 线程", FormatCores(cpu)),
                Row("最高频率", FormatMhz(WmiLong(cpu, "MaxClockSpeed"))),
                Row("厂商", FirstNonEmpty(WmiString(cpu, "Manufacturer"), "未知"))
            };
        }

        private object[] BuildMemoryRows(ManagementObject computer)
        {
            // Each physical memory module becomes one FormatBytes entry, and the entries are
            // joined with " + ". With two modules the text is two sizes joined by " + ", and with
            // none it falls back to a placeholder.
            var modules = QueryWmi("SELECT Capacity, Speed, Manufacturer, PartNumber FROM Win32_PhysicalMemory");
            var composition = modules.Count > 0
                ? string.Join(" + ", modules.Select(item => FormatBytes(WmiLong(item, "Capacity"))))
                : "未知";
            // Takes the first module that reports a positive speed. With mixed speeds, only that
            // first module's speed is shown. When no module reports a speed, FirstOrDefault yields
            // 0 and the row shows the placeholder.
            var speed = modules.Select(item => WmiLong(item, "Speed")).FirstOrDefault(value => value > 0);

            return new object[]
            {
                Row("总容量", BuildMemorySummary(computer)),
                Row("插槽", modules.Count > 0 ? modules.Count + " 条" : "未知"),
                Row("频率", speed > 0 ? speed + " MHz" : "未知"),
                Row("组成", composition)
            };
        }
    }
}
