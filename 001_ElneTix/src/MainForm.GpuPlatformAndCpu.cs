/*
 * Builds the MSI GPU platform state shown by the form, and supplies CPU name, frequency and power
 * readings. The GPU path reads EC registers, fan policy bytes and a thermal-info snapshot through
 * the shared _ec and _thermalInfoReader. For each field it prefers the snapshot or policy value
 * over the raw register, then adds feature status rows based on the filled state. The CPU
 * frequency path tries sources in a fixed order, records which one answered in the _last… fields,
 * and rate-limits its slow fallback through a shared timestamp. WMI and performance-counter
 * failures are logged and become null or a default value instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElneTix.Core;
using ElneTix.Services;
using static ElneTix.DriverUpdateService;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ElneTix
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns an Empty state with an explanatory message in two cases: when the manufacturer
        /// check fails, or when the EC is absent or disconnected. In both cases no register is
        /// read. Otherwise every EC read below runs on each call, so the result is a fresh snapshot
        /// and not a cached one.
        /// </summary>
        private GpuMsiPlatformState BuildMsiGpuPlatformState()
        {
            string manufacturer = GetSystemManufacturer();
            string model = GetSystemModel();
            bool isMsi = IsMsiManufacturer(manufacturer);
            if (!isMsi)
            {
                return GpuMsiPlatformState.Empty(manufacturer, model, "未识别为 MSI 笔记本，MSI EC 平台层未启用。");
            }

            if (_ec == null || !_ec.IsConnected)
            {
                return GpuMsiPlatformState.Empty(manufacturer, model, "已识别 MSI 设备，但 EC/WMI 平台接口暂未连接。");
            }

            // The final mode comes from ResolveCurrentGpuMode, which weighs the live EC mode, the
            // UEFI mode and the mode inferred from the display GPU connection. A null display
            // result is passed on as a null mode.
            int liveMode = _ec.GetGpuMode();
            int switchState = _ec.ReadEc(0x2E);
            int switchCapability = _ec.ReadEc(0x2F);
            int displayGpuConnection = _ec.ReadEc(0xD1);
            int uefiMode = ReadGpuModeUefiMode();
            DisplayGpuConnectionInfo displayGpu = DetectDisplayGpuConnection();
            int mode = ResolveCurrentGpuMode(liveMode, uefiMode, displayGpu?.Mode);
            // Each bit test first requires the read to be non-negative. A failed read of -1 has
            // every bit set in two's complement, so without this guard a failure would count as
            // the bit being present.
            bool dgpuSwitchable = switchCapability >= 0 && (switchCapability & 0x40) != 0;
            bool dgpuEnabled = displayGpuConnection >= 0 && (displayGpuConnection & 0x04) != 0;
            bool discreteMode = switchState >= 0 && (switchState & 0x40) != 0;
            // ReadEcNullable maps failed reads and 255 to null. That lets the ?? fallbacks in the
            // initializer skip registers with no usable value.
            double? gpuTemp = ReadEcNullable(0x80);
            double? gpuLowTemp = ReadEcNullable(0x81);
            double? gpuHighTemp = ReadEcNullable(0x87);
            double? gpuThrottleTemp = ReadEcNullable(0x91);
            double? gpuCriticalTemp = ReadEcNullable(0x88);
            double? gpuHardwareCriticalTemp = ReadEcNullable(0x9D);
            double? gpu2Temp = ReadEcNullable(0x9F);
            MsiThermalInfoSnapshot thermalSnapshot = _thermalInfoReader?.GetSnapshot();
            int rawGpuFanRpm = _ec.GetFanRpm(0xCA);
            // SelectFanRpmValue chooses between the raw EC RPM and the snapshot's RPM. The result
            // is then kept only if IsUsableFanRpm accepts it; otherwise gpuFanRpm stays null.
            int resolvedGpuFanRpm = SelectFanRpmValue(rawGpuFanRpm, thermalSnapshot?.GpuFanRpm);
            double? rawGpuFanPercentNullable = ReadEcNullable(0x89);
            int? wmiGpuFanPercent = NormalizePlatformFanPercent(thermalSnapshot?.GpuFanPercent);
            int? gpuFanPwmDutyPercent = NormalizePlatformFanPercent(thermalSnapshot?.GpuFanPwmDuty);
            // Fan percentage priority: WMI snapshot percent first, then the snapshot PWM duty,
            // then the EC register. Each candidate goes through NormalizePlatformFanPercent, so an
            // out-of-range value drops to the next one instead of being shown.
            int? gpuFanSpeedPercent = wmiGpuFanPercent ?? gpuFanPwmDutyPercent ?? NormalizePlatformFanPercent(rawGpuFanPercentNullable);

            byte[] gpuThermalBytes = ReadFanPolicyBytes("ReadGpuThermalPolicy");
            byte[] gpuTempPolicyBytes = ReadFanPolicyBytes("ReadGpuTemperaturePolicy");
            // Policy temperatures come from fixed byte offsets: offset 1 of the GPU thermal policy
            // feeds the throttle limit, and offset 3 of the GPU temperature policy feeds the
            // critical limit. When present, each overrides its EC register counterpart in the
            // initializer.
            double? gpuTempPolicyThrottleTemp = ToNullableDouble(ReadPolicyTemperature(gpuThermalBytes, 1));
            double? gpuTempPolicyHighTemp = ToNullableDouble(ReadPolicyTemperature(gpuTempPolicyBytes, 3));

            // ecConnected is set to true directly because the early return above already handled a
            // missing or disconnected EC. The snapshot temperature takes precedence over EC
            // register gpuTemp.
            GpuMsiPlatformState platform = new GpuMsiPlatformState
            {
                detected = isMsi,
                ecConnected = true,
                manufacturer = manufacturer,
                model = model,
                message = isMsi
                    ? "已连接EC"
                    : "EC 已连接，但厂商信息不是 MSI；平台寄存器仅作为兼容状态显示。",
                platformBackend = GetEcBackendDisplayName(),
                gpuMode = mode,
                gpuPrimeMode = GpuModeToPrimeState(mode),
                gpuModeName = GetGpuModeDisplayName(mode),
                dgpuSwitchable = dgpuSwitchable,
                discreteMode = discreteMode,
                dgpuEnabled = dgpuEnabled,
                gpuTemperature = ToNullableDouble(thermalSnapshot?.GpuTemperature) ?? gpuTemp,
                gpuLowTemperature = gpuLowTemp,
                gpuHighTemperature = gpuHighTemp,
                gpuThrottleTemperature = gpuTempPolicyThrottleTemp ?? gpuThrottleTemp,
                gpuCriticalTemperature = gpuTempPolicyHighTemp ?? gpuCriticalTemp,
                gpuHardwareCriticalTemperature = gpuHardwareCriticalTemp,
                gpu2Temperature = gpu2Temp,
                gpuFanRpm = IsUsableFanRpm(resolvedGpuFanRpm) ? resolvedGpuFanRpm : (int?)null,
                gpuFanSpeed = gpuFanSpeedPercent,
                nvWhisperCpuFanIndex = ReadEcByteNullable(0xFD),
                nvWhisperGpuFanIndex = ReadEcByteNullable(0xFE),
                features = new List<GpuFeatureStatus>()
            };
            // The feature rows are added in a fixed order: platform layer, switch registers,
            // thermal boundaries, fan. Each row reads fields already set on platform, so they must
            // come after the initializer.
            platform.features.Add(new GpuFeatureStatus
            {
                name = "MSI 笔记本平台层",
                enabled = isMsi && platform.ecConnected,
                message = platform.ecConnected ? "EC 状态已连接：" + platform.platformBackend : "未连接 EC/WMI 平台接口。"
            });
            // The switch-register row is enabled only when both the switch-state and
            // display-connection reads succeeded; the capability register at 0x2F only affects the
            // wording.
            platform.features.Add(new GpuFeatureStatus
            {
                name = "显卡切换寄存器",
                enabled = switchState >= 0 && displayGpuConnection >= 0,
                message = switchState >= 0 && displayGpuConnection >= 0
                    ? string.Format("{0}，{1}", platform.gpuModeName, platform.dgpuSwitchable ? "支持切换能力" : "未读到切换能力位")
                    : "未能读取 0x2E / 0xD1。"
            });
            // The thermal row is enabled by the high, throttle or hardware-critical limits only. A
            // low or critical value alone still appears in the message but does not enable the
            // row.
            platform.features.Add(new GpuFeatureStatus
            {
                name = "GPU 热管理边界",
                enabled = platform.gpuHighTemperature.HasValue || platform.gpuThrottleTemperature.HasValue || platform.gpuHardwareCriticalTemperature.HasValue,
                message = BuildGpuThermalBoundaryMessage(platform)
            });
            // The message prefers the RPM reading; it falls back to the duty percentage only when
            // no usable RPM exists.
            platform.features.Add(new GpuFeatureStatus
            {
                name = "GPU 风扇状态",
                enabled = platform.gpuFanRpm.HasValue || platform.gpuFanSpeed.HasValue,
                message = platform.gpuFanRpm.HasValue
                    ? string.Format("EC GPU 风扇：{0} RPM", platform.gpuFanRpm.Value)
                    : (platform.gpuFanSpeed.HasValue
                        ? string.Format("EC GPU 风扇占空比：{0}%", platform.gpuFanSpeed.Value)
                        : "未读取到 GPU 风扇转速。")
            });
            return platform;
        }

        /// <summary>
        /// Accepts only 0 to 254. A missing _ec gives -1 through the null-conditional, and both
        /// that and 255 become null. Example: a read of 255 returns null, a read of 72 returns
        /// 72.0.
        /// </summary>
        private double? ReadEcNullable(byte register)
        {
            int value = _ec?.ReadEc(register) ?? -1;
            return value >= 0 && value < 255 ? (double?)value : null;
        }

        /// <summary>
        /// Same range rule as ReadEcNullable, but keeps the value as an int. It is used for the
        /// index registers, which are not temperatures.
        /// </summary>
        private int? ReadEcByteNullable(byte register)
        {
            int value = _ec?.ReadEc(register) ?? -1;
            return value >= 0 && value < 255 ? (int?)value : null;
        }

        private static double? ToNullableDouble(int? value)
        {
            return value.HasValue ? (double?)value.Value : null;
        }

        /// <summary>
        /// Returns null both for a missing value and for one IsValidFanPercent rejects, so callers
        /// can chain candidates with ??.
        /// </summary>
        private static int? NormalizePlatformFanPercent(int? value)
        {
            if (!value.HasValue || !IsValidFanPercent(value.Value))
            {
                return null;
            }

            return value.Value;
        }

        /// <summary>
        /// The double overload rounds after validation, using Math.Round's default banker's
        /// rounding. Example: 42.5 becomes 42 and 43.5 becomes 44.
        /// </summary>
        private static int? NormalizePlatformFanPercent(double? value)
        {
            if (!value.HasValue || !IsValidFanPercent(value.Value))
            {
                return null;
            }

            return (int)Math.Round(value.Value);
        }

        /// <summary>
        /// Maps the resolved mode code to its UI label: 1, 2 and 0 each have a label, and any other
        /// value, including an unresolved one, shows the unknown label.
        /// </summary>
        private static string GetGpuModeDisplayName(int mode)
        {
            switch (mode)
            {
                case 1:
                    return "独显模式";
                case 2:
                    return "核显模式";
                case 0:
                    return "混合模式";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// Lists the available limits in a fixed order: low, high, throttle, critical, hardware
        /// critical. Each is formatted with no decimals and joined with " / ". Example: low 45 and
        /// high 87 give "低温 45°C / 高温 87°C". With no limits, a fixed not-read message is returned.
        /// </summary>
        private static string BuildGpuThermalBoundaryMessage(GpuMsiPlatformState platform)
        {
            List<string> boundaries = new List<string>();
            if (platform.gpuLowTemperature.HasValue)
            {
                boundaries.Add(string.Format("低温 {0:0}°C", platform.gpuLowTemperature.Value));
            }
            if (platform.gpuHighTemperature.HasValue)
            {
                boundaries.Add(string.Format("高温 {0:0}°C", platform.gpuHighTemperature.Value));
            }
            if (platform.gpuThrottleTemperature.HasValue)
            {
                boundaries.Add(string.Format("节流 {0:0}°C", platform.gpuThrottleTemperature.Value));
            }
            if (platform.gpuCriticalTemperature.HasValue)
            {
                boundaries.Add(string.Format("临界 {0:0}°C", platform.gpuCriticalTemperature.Value));
            }
            if (platform.gpuHardwareCriticalTemperature.HasValue)
            {
                boundaries.Add(string.Format("硬件临界 {0:0}°C", platform.gpuHardwareCriticalTemperature.Value));
            }

            return boundaries.Count > 0 ? string.Join(" / ", boundaries.ToArray()) : "未读取到 EC GPU 温度边界。";
        }

        /// <summary>
        /// Opens a link in the default handler only when it parses as an absolute http or https
        /// URI. Empty strings, relative paths and other schemes return false without starting
        /// anything.
        /// </summary>
        private bool OpenExternalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return false;
            }

            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            try
            {
                // UseShellExecute lets the OS pick the handler for the URL. Any launch exception
                // is swallowed and reported as false.
                Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only a non-blank name is cached. After a timeout, failure or empty result, the fallback
        /// label is returned uncached, so the next call queries WMI again.
        /// </summary>
        private string GetCpuName()
        {
            if (!string.IsNullOrWhiteSpace(_cachedCpuName))
            {
                return _cachedCpuName;
            }

            try
            {
                // The WMI query runs on a worker task so the wait below can bound it. The first
                // processor with a non-blank Name wins.
                Task<string> nameTask = Task.Run(() =>
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                    {
                        foreach (ManagementObject item in searcher.Get())
                        {
                            string n = item["Name"]?.ToString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(n))
                            {
                                return n;
                            }
                        }

                        return null;
                    }
                });

                // Waits at most KeyboardBacklightFirmwareResumeCooldownMs milliseconds. If the
                // wait times out, the task keeps running in the background and its result is
                // discarded.
                if (nameTask.Wait(KeyboardBacklightFirmwareResumeCooldownMs))
                {
                    string name = nameTask.Result;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        _cachedCpuName = name;
                        return name;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Failed to get CPU name from WMI");
            }

            return "未知处理器";
        }

        /// <summary>
        /// Tries sources in order: actual-frequency counters, sensor snapshot, IPF average core
        /// frequency, and then a rate-limited effective-frequency fallback. Only the field for the
        /// source that answered is set, so the clearing at the start makes the _last… fields show
        /// which source the current call used.
        /// </summary>
        private double? ResolveCpuFrequencyGhz(CpuSensorSnapshot cpuSensors, IpfTelemetrySnapshot ipfTelemetry)
        {
            _lastPerformanceCounterCpuFrequencyGhz = null;
            _lastActualCpuFrequencyGhz = null;
            _lastSensorCpuFrequencyGhz = null;
            _lastIpfCpuFrequencyGhz = null;
            _lastIgnoredNominalCpuFrequencyGhz = null;

            double? actualFrequencyGhz = GetCpuActualFrequencyFromPerformanceCounters();
            if (actualFrequencyGhz.HasValue)
            {
                _lastActualCpuFrequencyGhz = actualFrequencyGhz.Value;
                return actualFrequencyGhz.Value;
            }

            if (cpuSensors != null && cpuSensors.FrequencyGhz.HasValue && cpuSensors.FrequencyGhz.Value > 0)
            {
                _lastSensorCpuFrequencyGhz = cpuSensors.FrequencyGhz.Value;
                return cpuSensors.FrequencyGhz.Value;
            }

            if (ipfTelemetry != null && ipfTelemetry.AverageCoreFrequencyGhz.HasValue && ipfTelemetry.AverageCoreFrequencyGhz.Value > 0)
            {
                _lastIpfCpuFrequencyGhz = ipfTelemetry.AverageCoreFrequencyGhz.Value;
                return ipfTelemetry.AverageCoreFrequencyGhz.Value;
            }

            // The fallback path runs at most once every 10 seconds. Example: if the last attempt
            // was 4 s ago, this returns null at once and all _last… fields stay cleared.
            if ((DateTime.UtcNow - this._lastCpuFrequencyFallbackAttemptUtc).TotalMilliseconds < 10000)
            {
                return null;
            }

            // The timestamp is updated before the counters are read, so a slow or failing attempt
            // still starts the next 10-second wait.
            this._lastCpuFrequencyFallbackAttemptUtc = DateTime.UtcNow;

            double? frequencyGhz = GetCpuFrequencyFromPerformanceCounters();
            if (frequencyGhz.HasValue)
            {
                _lastPerformanceCounterCpuFrequencyGhz = frequencyGhz.Value;
                return frequencyGhz.Value;
            }

            // The nominal clock speed is recorded only for diagnostics. The method still returns
            // null, so a base clock is never reported as a live frequency.
            _lastIgnoredNominalCpuFrequencyGhz = GetNominalCpuFrequencyGhz();
            return null;
        }

        /// <summary>
        /// Tries three routes: the PerformanceCounter "_Total" instance, the WMI "_Total" row, and
        /// then the average of the per-instance WMI rows. The first one that yields a value wins.
        /// </summary>
        private static double? GetCpuActualFrequencyFromPerformanceCounters()
        {
            double? frequencyGhz = ReadCpuActualFrequencyFromPerformanceCounterApi("_Total");
            if (frequencyGhz.HasValue)
            {
                return frequencyGhz.Value;
            }

            frequencyGhz = ReadCpuActualFrequency("_Total");
            if (frequencyGhz.HasValue)
            {
                return frequencyGhz.Value;
            }

            List<double> values = new List<double>();
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name, ActualFrequency FROM Win32_PerfFormattedData_Counters_ProcessorInformation"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        // Any row whose name contains "_Total" is skipped, whether it is the
                        // overall total or a per-group total, so only individual processor rows
                        // are averaged.
                        if (WmiString(item, "Name").IndexOf("_Total", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            continue;
                        }

                        double? value = GhzFromMhz(WmiNullableDouble(item, "ActualFrequency"));
                        if (value.HasValue)
                        {
                            values.Add(value.Value);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Failed to get CPU actual frequency from performance counters");
            }

            // The average is rounded to two decimals. Example: rows of 3.10 and 3.40 GHz give
            // 3.25. If no row gives a valid value, the result is null.
            return values.Count > 0 ? (double?)Math.Round(values.Average(), 2) : null;
        }

        /// <summary>
        /// Same three-route structure as the actual-frequency reader, but each route derives the
        /// value from base frequency and percent performance, and likely-nominal readings are
        /// rejected.
        /// </summary>
        private static double? GetCpuFrequencyFromPerformanceCounters()
        {
            double? frequencyGhz = ReadCpuEffectiveFrequencyFromPerformanceCounterApi("_Total");
            if (frequencyGhz.HasValue)
            {
                return frequencyGhz.Value;
            }

            frequencyGhz = ReadCpuEffectiveFrequency("_Total");
            if (frequencyGhz.HasValue)
            {
                return frequencyGhz.Value;
            }

            List<double> values = new List<double>();
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name, ProcessorFrequency, PercentProcessorPerformance FROM Win32_PerfFormattedData_Counters_ProcessorInformation"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        if (WmiString(item, "Name").IndexOf("_Total", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            continue;
                        }

                        double? value = CalculateEffectiveCpuFrequencyGhz(item);
                        if (value.HasValue)
                        {
                            values.Add(value.Value);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Failed to get CPU frequency from performance counters");
            }

            return values.Count > 0 ? (double?)Math.Round(values.Average(), 2) : null;
        }

        private static double? ReadCpuActualFrequencyFromPerformanceCounterApi(string instanceName)
        {
            try
            {
                // The last constructor argument opens the counter read-only. The MHz value goes
                // through GhzFromMhz, so zero or implausible readings become null.
                using (PerformanceCounter counter = new PerformanceCounter("Processor Information", "Actual Frequency", instanceName, true))
                {
                    return GhzFromMhz(counter.NextValue());
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Failed to read CPU actual frequency from performance counter API");
            }

            return null;
        }

        private static double? ReadCpuActualFrequency(string instanceName)
        {
            try
            {
                // The instance name is escaped before it is placed inside the quoted WQL literal.
                // The first row with a valid frequency is returned.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT ActualFrequency FROM Win32_PerfFormattedData_Counters_ProcessorInformation WHERE Name='" + EscapeWqlString(instanceName) + "'"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        double? value = GhzFromMhz(WmiNullableDouble(item, "ActualFrequency"));
                        if (value.HasValue)
                        {
                            return value.Value;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Failed to read CPU actual frequency from WMI");
            }

            return null;
        }

        /// <summary>
        /// Doubles backslashes before escaping single quotes, so the backslashes added for quotes
        /// are not doubled again. A null input becomes an empty string.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Rejects non-positive input and anything above 10 GHz after conversion, then rounds to
        /// two decimals. Example: 2400 MHz gives 2.4; 12000 MHz gives 12, which is out of range, so
        /// null.
        /// </summary>
        private static double? GhzFromMhz(double? mhz)
        {
            if (!mhz.HasValue || mhz.Value <= 0)
            {
                return null;
            }

            double ghz = mhz.Value / 1000;
            return ghz > 0 && ghz <= 10 ? (double?)Math.Round(ghz, 2) : null;
        }

        /// <summary>
        /// Both counters are read with NextValue. If either is zero or negative, the reading is
        /// dropped.
        /// </summary>
        private static double? ReadCpuEffectiveFrequencyFromPerformanceCounterApi(string instanceName)
        {
            try
            {
                using (PerformanceCounter frequencyCounter = new PerformanceCounter("Processor Information", "Processor Frequency", instanceName, true))
                using (PerformanceCounter performanceCounter = new PerformanceCounter("Processor Information", "% Processor Performance", instanceName, true))
                {
                    double frequency = frequencyCounter.NextValue();
                    double performance = performanceCounter.NextValue();
                    if (frequency <= 0 || performance <= 0)
                    {
                        return null;
                    }

                    // Base MHz times percent performance, divided by 1000 for GHz and by 100 for
                    // the percentage. Example: 2400 MHz at 150% gives 3.6 GHz.
                    double value = frequency * performance / 100000;
                    if (value <= 0 || value > 10)
                    {
                        return null;
                    }

                    return IsLikelyNominalCpuFrequency(value, frequency / 1000, performance) ? (double?)null : (double?)Math.Round(value, 2);
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Failed to read CPU effective frequency from performance counter API");
            }

            return null;
        }

        /// <summary>
        /// Same effective-frequency calculation as the counter API route, but it reads the WMI row
        /// for the named instance and returns the first usable result.
        /// </summary>
        private static double? ReadCpuEffectiveFrequency(string instanceName)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT ProcessorFrequency, PercentProcessorPerformance FROM Win32_PerfFormattedData_Counters_ProcessorInformation WHERE Name='" + EscapeWqlString(instanceName) + "'"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        double? value = CalculateEffectiveCpuFrequencyGhz(item);
                        if (value.HasValue)
                        {
                            return value.Value;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Failed to read CPU effective frequency from WMI");
            }

            return null;
        }

        /// <summary>
        /// Example: ProcessorFrequency 2400 and PercentProcessorPerformance 100 give 2.4 GHz. That
        /// equals the base clock, so IsLikelyNominalCpuFrequency rejects it and null is returned.
        /// </summary>
        private static double? CalculateEffectiveCpuFrequencyGhz(ManagementObject item)
        {
            double? frequency = WmiNullableDouble(item, "ProcessorFrequency");
            double? performance = WmiNullableDouble(item, "PercentProcessorPerformance");

            if (!frequency.HasValue || !performance.HasValue || frequency.Value <= 0 || performance.Value <= 0)
            {
                return null;
            }

            double value = frequency.Value * performance.Value / 100000;
            if (value <= 0 || value > 10)
            {
                return null;
            }

            return IsLikelyNominalCpuFrequency(value, frequency.Value / 1000, performance.Value) ? (double?)null : (double?)Math.Round(value, 2);
        }

        /// <summary>
        /// Treats a reading as nominal when performance is at most 105% and the effective value is
        /// within 0.05 GHz of the base. Example: 2400 MHz at 102% gives 2.448 GHz, which differs
        /// from 2.4 by 0.048, so it is rejected.
        /// </summary>
        private static bool IsLikelyNominalCpuFrequency(double effectiveGhz, double baseGhz, double performance)
        {
            return performance <= 105 && Math.Abs(effectiveGhz - baseGhz) < 0.05;
        }

        /// <summary>
        /// Only a CurrentPower strictly between 0.5 and 500 is accepted; the first processor in
        /// range wins. On success it also records the source name and wattage in the
        /// _lastWmiCpuPower… fields.
        /// </summary>
        private double? GetCpuPowerFromWmi()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CurrentPower, PowerManagementSupported FROM Win32_Processor"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        double? currentPower = WmiNullableDouble(item, "CurrentPower");
                        if (currentPower.HasValue && currentPower.Value > 0.5 && currentPower.Value < 500)
                        {
                            _lastWmiCpuPowerSource = "Win32_Processor.CurrentPower";
                            _lastWmiCpuPowerWatts = currentPower.Value;
                            return currentPower.Value;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Failed to get CPU power from WMI");
            }

            return null;
        }

        /// <summary>
        /// Converts the first positive CurrentClockSpeed from MHz to GHz, rounded to two decimals.
        /// Example: 2592 MHz gives 2.59. If no processor reports a positive speed, the result is
        /// null.
        /// </summary>
        private double? GetNominalCpuFrequencyGhz()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CurrentClockSpeed FROM Win32_Processor"))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        long mhz = WmiLong(item, "CurrentClockSpeed");
                        if (mhz > 0)
                        {
                            return (double?)Math.Round(mhz / 1000.0, 2);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, "Failed to get nominal CPU frequency from WMI");
            }

            return null;
        }
    }
}
