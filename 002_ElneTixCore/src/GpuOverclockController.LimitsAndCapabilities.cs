using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;

namespace ElneTix.Core
{
    public sealed partial class GpuOverclockController
    {
        /// <summary>
        /// Appends only the values that are present, in the fixed order TGP, Temp, P-State, Clock,
        /// VF index, and joins them with " / ". A null argument just skips its parts. For example,
        /// powerLimit 115.0 and temperatureLimit 83 with no controls or curve give "TGP 115 W /
        /// Temp 83°C". With nothing present it returns the placeholder text.
        /// </summary>
        private static string BuildGpuLimitValue(GpuTelemetry telemetry, GpuOverclockControls controls, GpuVfCurve vfCurve)
        {
            List<string> parts = new List<string>();
            if (telemetry != null && telemetry.powerLimit.HasValue)
            {
                parts.Add("TGP " + FormatNumber(telemetry.powerLimit.Value) + " W");
            }
            if (telemetry != null && telemetry.temperatureLimit.HasValue)
            {
                parts.Add("Temp " + FormatNumber(telemetry.temperatureLimit.Value) + "°C");
            }
            if (controls != null && controls.pStateIndex != null)
            {
                parts.Add("P-State " + FormatNumber(controls.pStateIndex.value));
            }
            if (controls != null && controls.gpuClockLimit != null)
            {
                parts.Add("Clock " + FormatNumber(controls.gpuClockLimit.value) + " MHz");
            }
            // A negative selectedIndex adds nothing, even when the curve is supported.
            if (vfCurve != null && vfCurve.supported && vfCurve.selectedIndex >= 0)
            {
                parts.Add("VF#" + vfCurve.selectedIndex.ToString(CultureInfo.InvariantCulture));
            }
            return parts.Count > 0 ? string.Join(" / ", parts) : "待接入";
        }

        /// <summary>
        /// Uses the same conditions as BuildGpuLimitValue, except that a supported VF curve counts
        /// whatever its selectedIndex is. So a supported curve with selectedIndex -1 and nothing
        /// else gives true here while BuildGpuLimitValue still returns its placeholder.
        /// </summary>
        private static bool HasAnyGpuLimitReadback(GpuTelemetry telemetry, GpuOverclockControls controls, GpuVfCurve vfCurve)
        {
            return (telemetry != null && telemetry.powerLimit.HasValue)
                || (telemetry != null && telemetry.temperatureLimit.HasValue)
                || (controls != null && controls.pStateIndex != null)
                || (controls != null && controls.gpuClockLimit != null)
                || (vfCurve != null && vfCurve.supported);
        }

        /// <summary>
        /// Lists each backend that reports available, then telemetry's powerSource when it is not
        /// blank. Distinct drops a powerSource that repeats an earlier label. The fixed fallback
        /// string is used only when no part was collected, including when state is null.
        /// </summary>
        private static string BuildLimitSource(GpuOverclockState state)
        {
            List<string> parts = new List<string>();
            if (state != null && state.nvapi != null && state.nvapi.available)
            {
                parts.Add("NVAPI");
            }
            if (state != null && state.nvapiPrivate != null && state.nvapiPrivate.available)
            {
                parts.Add("NVAPI 私有接口");
            }
            if (state != null && state.telemetry != null && !string.IsNullOrWhiteSpace(state.telemetry.powerSource))
            {
                parts.Add(state.telemetry.powerSource);
            }
            return parts.Count > 0 ? string.Join(" / ", parts.Distinct().ToArray()) : "NVIDIA SMI / EC";
        }

        /// <summary>
        /// Both branches can return the same private-interface label. A case-insensitive feature
        /// match in the interface list is enough, even if the backend is not marked available.
        /// Otherwise the result depends only on nvapiPrivate.available, and null entries in the
        /// list are skipped.
        /// </summary>
        private static string BuildPrivateNvapiSource(GpuNvapiPrivateBackendState nvapiPrivate, string feature)
        {
            if (nvapiPrivate != null && nvapiPrivate.interfaces != null && nvapiPrivate.interfaces.Any(delegate(GpuNvapiPrivateInterface i) { return i != null && string.Equals(i.feature, feature, StringComparison.OrdinalIgnoreCase); }))
            {
                return "NVAPI 私有接口";
            }
            return nvapiPrivate != null && nvapiPrivate.available ? "NVAPI 私有接口" : "未启用";
        }

        /// <summary>
        /// Prints the address as unpadded uppercase hex through ToInt64, so 32-bit and 64-bit
        /// pointers format the same way. For example, 0x1A2B gives "0x1A2B" and IntPtr.Zero gives
        /// "0x0".
        /// </summary>
        private static string FormatNvapiPrivatePointer(IntPtr pointer)
        {
            return pointer == IntPtr.Zero ? "0x0" : "0x" + pointer.ToInt64().ToString("X", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parts are joined with a full-width semicolon rather than " / ". vfCurve.message is added
        /// whenever it is non-null, even if it is empty.
        /// </summary>
        private static string BuildGpuLimitDetail(GpuTelemetry telemetry, GpuOverclockControls controls, GpuVfCurve vfCurve)
        {
            List<string> parts = new List<string>();
            if (telemetry != null && telemetry.powerDraw.HasValue) parts.Add("当前功耗 " + FormatNumber(telemetry.powerDraw.Value) + " W");
            if (telemetry != null && telemetry.coreClock.HasValue) parts.Add("核心 " + FormatNumber(telemetry.coreClock.Value) + " MHz");
            if (telemetry != null && telemetry.memoryClock.HasValue) parts.Add("显存 " + FormatNumber(telemetry.memoryClock.Value) + " MHz");
            if (vfCurve != null && vfCurve.message != null) parts.Add(vfCurve.message);
            return parts.Count > 0 ? string.Join("；", parts.ToArray()) : "未读取到限制回读值。";
        }

        /// <summary>
        /// Any of the five temperature fields makes this true. BuildEcBoundaryValue renders only
        /// the throttle, critical and hardware-critical ones, so a platform with only low/high
        /// values passes here but still shows the placeholder there.
        /// </summary>
        private static bool HasEcBoundary(GpuMsiPlatformState platform)
        {
            return platform != null && (
                platform.gpuLowTemperature.HasValue
                || platform.gpuHighTemperature.HasValue
                || platform.gpuThrottleTemperature.HasValue
                || platform.gpuCriticalTemperature.HasValue
                || platform.gpuHardwareCriticalTemperature.HasValue
            );
        }

        /// <summary>
        /// Low and high temperatures are deliberately absent from this value. Only the three
        /// limit-type temperatures are shown, joined with " / ".
        /// </summary>
        private static string BuildEcBoundaryValue(GpuMsiPlatformState platform)
        {
            if (platform == null)
            {
                return "待接入";
            }

            List<string> parts = new List<string>();
            if (platform.gpuThrottleTemperature.HasValue) parts.Add("节流 " + FormatNumber(platform.gpuThrottleTemperature.Value) + "°C");
            if (platform.gpuCriticalTemperature.HasValue) parts.Add("临界 " + FormatNumber(platform.gpuCriticalTemperature.Value) + "°C");
            if (platform.gpuHardwareCriticalTemperature.HasValue) parts.Add("硬临界 " + FormatNumber(platform.gpuHardwareCriticalTemperature.Value) + "°C");
            return parts.Count > 0 ? string.Join(" / ", parts.ToArray()) : "待接入";
        }

        /// <summary>
        /// Needs platform.detected as well as a non-null platform. When no reading is present it
        /// falls back to platform.message, which can itself be null.
        /// </summary>
        private static string BuildEcBoundaryDetail(GpuMsiPlatformState platform)
        {
            if (platform == null || !platform.detected) return "未确认 MSI 平台层。";
            List<string> parts = new List<string>();
            if (platform.gpuTemperature.HasValue) parts.Add("当前 " + FormatNumber(platform.gpuTemperature.Value) + "°C");
            if (platform.gpuFanRpm.HasValue) parts.Add("风扇 " + platform.gpuFanRpm.Value.ToString(CultureInfo.InvariantCulture) + " RPM");
            if (platform.gpuFanSpeed.HasValue) parts.Add("占空比 " + platform.gpuFanSpeed.Value.ToString(CultureInfo.InvariantCulture) + "%");
            // The fan-index pair is printed when either side exists, and a missing side shows as
            // "-". For example, CPU 2 with no GPU index prints "2/-".
            if (platform.nvWhisperCpuFanIndex.HasValue || platform.nvWhisperGpuFanIndex.HasValue)
            {
                parts.Add("Whisper Fan Index CPU/GPU " + (platform.nvWhisperCpuFanIndex.HasValue ? platform.nvWhisperCpuFanIndex.Value.ToString(CultureInfo.InvariantCulture) : "-") + "/" + (platform.nvWhisperGpuFanIndex.HasValue ? platform.nvWhisperGpuFanIndex.Value.ToString(CultureInfo.InvariantCulture) : "-"));
            }
            return parts.Count > 0 ? string.Join("；", parts.ToArray()) : platform.message;
        }

        /// <summary>
        /// Values within 0.05 of an integer print as that integer, and any other value prints with
        /// at most one decimal. Invariant culture always uses "." as the separator. For example,
        /// 114.97 gives "115", 114.94 gives "114.9" and 114.5 gives "114.5".
        /// </summary>
        private static string FormatNumber(double value)
        {
            return Math.Abs(value - Math.Round(value)) < 0.05
                ? Math.Round(value).ToString(CultureInfo.InvariantCulture)
                : value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs two nvidia-smi queries for the GPU at index. caps.available becomes true if either
        /// query succeeds, so limits can still be filled when the supported-clocks query fails.
        /// When the limits query succeeds, telemetry is dereferenced without a null check and is
        /// mutated.
        /// </summary>
        private SmiCapabilities BuildSmiCapabilities(int index, GpuTelemetry telemetry)
        {
            SmiCapabilities caps = new SmiCapabilities();

            CommandResult clocks = RunNvidiaSmi(index, "--query-supported-clocks=memory,graphics", "--format=csv,noheader,nounits");
            caps.available = clocks.success;
            if (clocks.success)
            {
                // Each CSV row holds a memory,graphics pair. ReadIntValue falls back to -1 for a
                // missing or unparsable field, and the > 0 checks then drop it. The lists are
                // deduplicated and sorted ascending because many rows repeat the same memory
                // clock.
                foreach (string line in SplitLines(clocks.output))
                {
                    string[] fields = SplitCsvLine(line);
                    int mem = ReadIntValue(fields, 0, -1);
                    int gpu = ReadIntValue(fields, 1, -1);
                    if (mem > 0) caps.memoryClocks.Add(mem);
                    if (gpu > 0) caps.graphicsClocks.Add(gpu);
                }
                caps.memoryClocks = caps.memoryClocks.Distinct().OrderBy(delegate(int v) { return v; }).ToList();
                caps.graphicsClocks = caps.graphicsClocks.Distinct().OrderBy(delegate(int v) { return v; }).ToList();
            }

            CommandResult limits = RunNvidiaSmi(index,
                "--query-gpu=power.min_limit,power.max_limit,power.default_limit,enforced.power.limit,gpu.power.current_limit,power.limit,gpu.power.requested_limit,temperature.gpu.tlimit,clocks.max.graphics,clocks.max.memory",
                "--format=csv,noheader,nounits");
            if (limits.success)
            {
                caps.available = true;
                string[] fields = SplitCsvLine(limits.output);
                caps.powerMin = ReadNullableDouble(fields, 0);
                caps.powerMax = ReadNullableDouble(fields, 1);
                caps.powerDefault = ReadNullableDouble(fields, 2);
                // The current limit is the first non-null of fields 3 to 6: enforced, current,
                // power.limit and requested, in that order.
                caps.powerCurrent = FirstNonNullPowerLimit(fields, 3, 4, 5, 6);
                caps.temperatureLimit = ReadNullableDouble(fields, 7);
                caps.maxGraphicsClock = ReadNullableDouble(fields, 8);
                caps.maxMemoryClock = ReadNullableDouble(fields, 9);
                // An SMI reading replaces the telemetry power limit unless the existing source is
                // a private one, so a private-channel value is not overwritten. The else branch
                // only fills an empty limit. It runs when SMI has no current value, or when the
                // source is private but no limit was stored.
                if (caps.powerCurrent.HasValue && !IsPrivatePowerLimitSource(telemetry.powerLimitSource))
                {
                    telemetry.powerLimit = caps.powerCurrent;
                    telemetry.powerLimitSource = "NVIDIA SMI enforced/current limit";
                }
                else if (!telemetry.powerLimit.HasValue)
                {
                    telemetry.powerLimit = caps.powerCurrent;
                    if (caps.powerCurrent.HasValue)
                    {
                        telemetry.powerLimitSource = "NVIDIA SMI enforced/current limit";
                    }
                }
                // The temperature limit is only filled when empty, so an earlier source always
                // takes precedence over SMI here.
                if (!telemetry.temperatureLimit.HasValue) telemetry.temperatureLimit = caps.temperatureLimit;
            }

            // Runs even when both queries failed. It returns early in that case because
            // caps.available is still false.
            EnsureSmiClockFallbacks(caps, telemetry);
            return caps;
        }

        /// <summary>
        /// A list with zero or one entry is replaced by a synthetic list of up to three points.
        /// Graphics uses the bounds 210–3200 and memory uses 405–18000. Nothing changes when caps
        /// is unavailable or telemetry is null.
        /// </summary>
        private static void EnsureSmiClockFallbacks(SmiCapabilities caps, GpuTelemetry telemetry)
        {
            if (!caps.available || telemetry == null)
            {
                return;
            }

            if (caps.graphicsClocks.Count <= 1)
            {
                caps.graphicsClocks = BuildClockFallbackList(telemetry.coreClock, caps.maxGraphicsClock, 210, 3200);
            }
            if (caps.memoryClocks.Count <= 1)
            {
                caps.memoryClocks = BuildClockFallbackList(telemetry.memoryClock, caps.maxMemoryClock, 405, 18000);
            }
        }

        /// <summary>
        /// Picks the maximum from max, then current, then maxFallback. Values at or below
        /// minFallback are reset to maxFallback, and the result is clamped to [minFallback+1,
        /// maxFallback]. The current value is then clamped into [minFallback, resolvedMax]. For
        /// example, current 1500, max null and bounds 210/3200 give [210, 1500]. With both null the
        /// result is [210, 3200].
        /// </summary>
        private static List<int> BuildClockFallbackList(double? current, double? max, int minFallback, int maxFallback)
        {
            int resolvedMax = (int)Math.Round(max ?? (current ?? maxFallback));
            if (resolvedMax <= minFallback) resolvedMax = maxFallback;
            resolvedMax = Clamp(resolvedMax, minFallback + 1, maxFallback);
            int resolvedCurrent = (int)Math.Round(current ?? resolvedMax);
            resolvedCurrent = Clamp(resolvedCurrent, minFallback, resolvedMax);
            // Distinct collapses current and maximum when they are equal, so the list has two or
            // three ascending entries.
            return new[] { minFallback, resolvedCurrent, resolvedMax }.Distinct().OrderBy(delegate(int v) { return v; }).ToList();
        }

        /// <summary>
        /// The lock guards only the cache read and write. The nvidia-smi call runs outside it, so
        /// two concurrent callers can both query and the later write wins. Entries are cloned going
        /// into and out of the cache, so callers can modify the returned objects freely.
        /// </summary>
        private static List<GpuOverclockGpu> QuerySmiGpus()
        {
            lock (GpuIdentityCacheLock)
            {
                if (_gpuIdentityCache != null && (DateTime.UtcNow - _gpuIdentityCacheUtc).TotalMilliseconds < 60000)
                {
                    return CloneGpuOverclockGpus(_gpuIdentityCache);
                }
            }

            List<GpuOverclockGpu> gpus = QuerySmiGpusUncached();
            lock (GpuIdentityCacheLock)
            {
                _gpuIdentityCache = CloneGpuOverclockGpus(gpus);
                _gpuIdentityCacheUtc = DateTime.UtcNow;
            }
            return gpus;
        }

        /// <summary>
        /// The nvpcf driver version is read once and shared by every GPU row. A failed query
        /// returns an empty list rather than null.
        /// </summary>
        private static List<GpuOverclockGpu> QuerySmiGpusUncached()
        {
            List<GpuOverclockGpu> gpus = new List<GpuOverclockGpu>();
            string nvpcfDriverVersion = GetNvpcfDriverVersion();
            CommandResult names = RunNvidiaSmi(null, "--query-gpu=index,name,pci.device_id,pci.sub_device_id,driver_version", "--format=csv,noheader,nounits");
            if (!names.success)
            {
                return gpus;
            }

            foreach (string line in SplitLines(names.output))
            {
                string[] fields = SplitCsvLine(line);
                // An unparsable index defaults to the number of GPUs already added, so rows stay
                // uniquely numbered. Missing columns fall back to a generic name or an empty
                // token.
                int index = ReadIntValue(fields, 0, gpus.Count);
                string name = fields.Length > 1 ? fields[1].Trim() : "NVIDIA GPU";
                string deviceToken = fields.Length > 2 ? fields[2].Trim() : string.Empty;
                string subsystemToken = fields.Length > 3 ? fields[3].Trim() : string.Empty;
                string driverToken = fields.Length > 4 ? fields[4].Trim() : string.Empty;
                gpus.Add(new GpuOverclockGpu
                {
                    index = index,
                    name = name,
                    vendor = "NVIDIA",
                    backend = "NVIDIA SMI",
                    controllable = true,
                    deviceId = ExtractSmiDeviceId(deviceToken),
                    subsystemId = ExtractSmiSubsystemId(subsystemToken),
                    subVendorId = ExtractSmiSubVendorId(subsystemToken),
                    driverVersion = FormatNvidiaDriverVersion(driverToken),
                    nvpcfDriverVersion = nvpcfDriverVersion
                });
            }
            return gpus;
        }

        /// <summary>
        /// Returns false without touching the flags when the property is absent. The offset is read
        /// with a default of 0 and clamped to ±5000. The outcome is collected in local flags first
        /// and then OR-ed into the ref flags, so a true flag left by an earlier setting is never
        /// cleared.
        /// </summary>
        private static bool ApplyOffset(JsonElement settings, string property, string label, Func<int, NvmlReturn> apply, List<string> messages, ref bool anyApplied, ref bool anyFailed)
        {
            JsonElement value;
            if (!settings.TryGetProperty(property, out value))
            {
                return false;
            }

            int offset = Clamp(ReadJsonInt(value, 0), -5000, 5000);
            bool applied = false;
            bool failed = false;
            ApplyNvmlCommand(label, delegate { return apply(offset); }, messages, ref applied, ref failed);
            if (applied)
            {
                anyApplied = true;
            }
            if (failed)
            {
                anyFailed = true;
            }
            return applied;
        }

        /// <summary>
        /// Replaces a control only for each direction the capability supports. An unsupported
        /// direction keeps whatever control was already in place. Both controls use a step of 1 MHz
        /// within the capability's min/max.
        /// </summary>
        private static void ApplyNvapiControlCapability(GpuOverclockControls controls, NvapiOffsetCapability capability)
        {
            if (controls == null || capability == null || !capability.available)
            {
                return;
            }
            if (capability.coreSupported)
            {
                controls.coreClockOffset = EnabledControl(
                    "coreClockOffset",
                    "核心频率偏移",
                    "MHz",
                    capability.coreMin,
                    capability.coreMax,
                    1,
                    capability.coreOffset,
                    "已检测到 NVIDIA NVAPI P-State 2.0 核心频率偏移写入能力。"
                );
            }
            if (capability.memorySupported)
            {
                controls.memoryClockOffset = EnabledControl(
                    "memoryClockOffset",
                    "显存频率偏移",
                    "MHz",
                    capability.memoryMin,
                    capability.memoryMax,
                    1,
                    capability.memoryOffset,
                    "已检测到 NVIDIA NVAPI P-State 2.0 显存频率偏移写入能力。"
                );
            }
        }

        /// <summary>
        /// The TGP control is handled first by its own helper. Each later control is replaced only
        /// when its capability reports available, and a control that is not writable is still
        /// shown, but disabled.
        /// </summary>
        private static void ApplyNvapiPrivateControlCapabilities(
            GpuOverclockControls controls,
            NvapiTargetTemperatureCapability targetTemperature,
            NvapiPStateCapability pState,
            NvapiTgpWattCapability tgpWatt,
            NvapiDNotifierCapability dNotifier)
        {
            if (controls == null)
            {
                return;
            }

            ApplyGpuMonTgpWattControlCapability(controls, tgpWatt);

            if (targetTemperature != null && targetTemperature.available)
            {
                controls.targetTemperature = targetTemperature.writable
                    ? EnabledControl("targetTemperature", "目标温度", "°C", targetTemperature.min, targetTemperature.max, 1, targetTemperature.current, targetTemperature.message)
                    : DisabledControl("targetTemperature", "目标温度", "°C", targetTemperature.min, targetTemperature.max, 1, targetTemperature.current, targetTemperature.message);
                controls.targetTemperature.resetValue = 87;
            }

            if (pState != null && pState.available)
            {
                // When the driver reports no levels, the default options are shown but the control
                // is disabled, because the enabled flag also requires a non-empty level list.
                IEnumerable<GpuControlOption> options = pState.levels != null && pState.levels.Count > 0
                    ? pState.levels.Select(delegate(NvapiPStateLevel level) { return new GpuControlOption { value = level.index, label = level.label }; })
                    : DefaultPStateOptions();
                controls.pStateIndex = SelectControl(
                    "pStateIndex",
                    "P-State Level",
                    "",
                    pState.currentValue,
                    pState.writable && pState.levels != null && pState.levels.Count > 0,
                    pState.message,
                    options
                );
                // -1 matches the value of the first default P-State option. A reset therefore
                // selects that entry.
                controls.pStateIndex.resetValue = -1;
            }

            if (dNotifier != null && dNotifier.available)
            {
                controls.dNotifierLevel = SelectControl(
                    "dNotifierLevel",
                    "D-Notifier",
                    "",
                    dNotifier.currentLevel,
                    dNotifier.writable,
                    dNotifier.message,
                    DefaultDNotifierOptions()
                );
                // The reset value 1 matches the first entry of DefaultDNotifierOptions.
                controls.dNotifierLevel.resetValue = 1;
            }
        }

        /// <summary>
        /// Does nothing unless min, max and current are all present. min and max are rounded to
        /// whole watts. When the rounded range is empty or inverted it becomes 0 to at least 200 W.
        /// For example, min 80, max 80 and current 140 give 0–200, and current 250 gives 0–250.
        /// Current itself is left unrounded.
        /// </summary>
        private static void ApplyGpuMonTgpWattControlCapability(GpuOverclockControls controls, NvapiTgpWattCapability capability)
        {
            if (controls == null || capability == null || !capability.available || !capability.min.HasValue || !capability.max.HasValue || !capability.current.HasValue)
            {
                return;
            }

            double current = capability.current.Value;
            int min = (int)Math.Round(capability.min.Value);
            int max = (int)Math.Round(capability.max.Value);
            if (max <= min)
            {
                min = 0;
                max = Math.Max(200, (int)Math.Round(current));
            }

            controls.powerLimit = capability.writable
                ? EnabledControl("powerLimit", "GPU TGP", "W", min, max, 1, current, capability.message)
                : DisabledControl("powerLimit", "GPU TGP", "W", min, max, 1, current, capability.message);
            controls.powerLimit.resetValue = capability.resetValue;
        }

        /// <summary>
        /// Returns a new array on each call, so callers can hold on to the result without sharing
        /// it.
        /// </summary>
        private static IEnumerable<GpuControlOption> DefaultPStateOptions()
        {
            return new[]
            {
                new GpuControlOption { value = -1, label = "默认" },
                new GpuControlOption { value = 0, label = "P0.TDP" }
            };
        }

        private static IEnumerable<GpuControlOption> DefaultDNotifierOptions()
        {
            return new[]
            {
                new GpuControlOption { value = 1, label = "D1 Unlimited" },
                new GpuControlOption { value = 2, label = "D2" },
                new GpuControlOption { value = 3, label = "D3" },
                new GpuControlOption { value = 4, label = "D4" },
                new GpuControlOption { value = 5, label = "D5" }
            };
        }

        /// <summary>
        /// An absent property is passed as null, and each present one is clamped to ±5000. Returns
        /// true only when NVAPI reports success. When the backend is unavailable no message is
        /// added, so the caller can fall back quietly. This method never sets anyFailed.
        /// </summary>
        private static bool ApplyNvapiOffsets(JsonElement settings, int index, List<string> messages, ref bool anyApplied, ref bool anyFailed)
        {
            bool hasCore = settings.TryGetProperty("coreClockOffset", out JsonElement coreElement);
            bool hasMemory = settings.TryGetProperty("memoryClockOffset", out JsonElement memoryElement);
            if (!hasCore && !hasMemory)
            {
                return false;
            }

            int? core = hasCore ? (int?)Clamp(ReadJsonInt(coreElement, 0), -5000, 5000) : null;
            int? memory = hasMemory ? (int?)Clamp(ReadJsonInt(memoryElement, 0), -5000, 5000) : null;
            NvapiApplyResult result = NvapiClient.TryApplyOffsets(index, core, memory);
            if (result.success)
            {
                messages.Add(result.message);
                anyApplied = true;
                return true;
            }
            if (result.available)
            {
                messages.Add(result.message);
            }

            return false;
        }

        /// <summary>
        /// Writes zero to both offsets. As in ApplyNvapiOffsets, an unavailable backend adds no
        /// message, and anyFailed is never set here.
        /// </summary>
        private static void ApplyNvapiOffsetReset(int index, List<string> messages, ref bool anyApplied, ref bool anyFailed)
        {
            NvapiApplyResult result = NvapiClient.TryApplyOffsets(index, 0, 0);
            if (result.success)
            {
                messages.Add("NVAPI P-State 2.0 频率偏移归零：已应用。");
                anyApplied = true;
                return;
            }
            if (result.available)
            {
                messages.Add("NVAPI P-State 2.0 频率偏移归零：" + result.message);
            }
        }

        /// <summary>
        /// Tries four backends in order and returns at the first confirmed success: the GPUMON TGP
        /// channel, QBoost with an SMI readback, NVML, and finally nvidia-smi -pl. Any path that
        /// does not return falls through to the next. Only when all of them end without
        /// confirmation is anyFailed set.
        /// </summary>
        private static void ApplyPowerLimit(JsonElement settings, IntPtr device, int index, SmiCapabilities smi, List<string> messages, ref bool anyApplied, ref bool anyFailed)
        {
            JsonElement value;
            if (!settings.TryGetProperty("powerLimit", out value))
            {
                return;
            }

            JsonElement element = value;
            // The fallback for an unreadable value is the SMI current limit, then the default,
            // then the maximum, then 0.
            double watts = ReadJsonDouble(element, smi.powerCurrent ?? smi.powerDefault ?? smi.powerMax ?? 0);
            NvapiTgpWattCapability gpuMonTgp = NvapiClient.TryGetTgpWattCapability(index);
            if (gpuMonTgp != null && gpuMonTgp.available && gpuMonTgp.min.HasValue && gpuMonTgp.max.HasValue && gpuMonTgp.max.Value > gpuMonTgp.min.Value)
            {
                // The request is clamped into the private channel's own range, which can differ
                // from the SMI range used below.
                double gpuMonWatts = Math.Max(gpuMonTgp.min.Value, Math.Min(gpuMonTgp.max.Value, watts));
                NvapiApplyResult gpuMonResult = NvapiClient.TryApplyTgpWattLimit(index, gpuMonWatts);
                if (gpuMonResult.success)
                {
                    messages.Add(gpuMonResult.message);
                    anyApplied = true;
                    return;
                }
                if (gpuMonResult.available && !string.IsNullOrWhiteSpace(gpuMonResult.message))
                {
                    messages.Add(gpuMonResult.message);
                }
            }

            double? requestedWatts = null;
            if (smi.powerMin.HasValue && smi.powerMax.HasValue && smi.powerMax.Value > smi.powerMin.Value)
            {
                // requestedWatts is kept so the nvidia-smi step below retries the same clamped
                // target.
                requestedWatts = Math.Max(smi.powerMin.Value, Math.Min(smi.powerMax.Value, watts));
                NvapiApplyResult qboost = NvapiClient.TryApplyQboostTgpLimit(index, requestedWatts.Value);
                if (qboost.success)
                {
                    double? actual = ReadSmiPowerLimit(index);
                    // QBoost reporting success alone is not trusted. Only an SMI readback within 1
                    // W of the target counts as applied.
                    if (actual.HasValue && Math.Abs(actual.Value - requestedWatts.Value) <= 1.0)
                    {
                        messages.Add(string.Format("功耗限制：已通过 GPUMON/QBoost 私有通道应用并确认 {0:0.#} W。", actual.Value));
                        anyApplied = true;
                        return;
                    }
                    messages.Add(actual.HasValue
                        ? string.Format("功耗限制：GPUMON/QBoost 私有通道返回成功，但回读仍是 {0:0.#} W，目标 {1:0.#} W。", actual.Value, requestedWatts.Value)
                        : "功耗限制：GPUMON/QBoost 私有通道返回成功，但无法回读确认。");
                }
                else if (qboost.available && !string.IsNullOrWhiteSpace(qboost.message))
                {
                    messages.Add(qboost.message);
                }
            }

            uint minMilliwatts;
            uint maxMilliwatts;
            // NVML works in milliwatts, and this step is skipped entirely without a device handle
            // or a valid constraint range.
            if (device != IntPtr.Zero && (int)nvmlDeviceGetPowerManagementLimitConstraints(device, out minMilliwatts, out maxMilliwatts) == (int)NvmlReturn.Success && maxMilliwatts > minMilliwatts)
            {
                // Clamps in watts and converts back to milliwatts. For example, constraints of
                // 60000–140000 mW with 150 W requested send 140000.
                uint requested = (uint)Math.Round(Math.Max(minMilliwatts / 1000.0, Math.Min(maxMilliwatts / 1000.0, watts)) * 1000.0);
                NvmlReturn setResult = nvmlDeviceSetPowerManagementLimit(device, requested);
                if (setResult == NvmlReturn.Success)
                {
                    uint actualMilliwatts;
                    NvmlReturn getResult = nvmlDeviceGetPowerManagementLimit(device, out actualMilliwatts);
                    if (getResult == NvmlReturn.Success)
                    {
                        // Both sides are rounded to 0.1 W before the 1 W tolerance check. An
                        // accepted write that reads back differently only adds a message and falls
                        // through to SMI.
                        double actualWatts = Math.Round(actualMilliwatts / 1000.0, 1);
                        double requestedLimitWatts = Math.Round(requested / 1000.0, 1);
                        if (Math.Abs(actualWatts - requestedLimitWatts) <= 1.0)
                        {
                            messages.Add(string.Format("功耗限制：已应用并确认 {0:0.#} W。", actualWatts));
                            anyApplied = true;
                            return;
                        }
                        messages.Add(string.Format("功耗限制：驱动接受了写入，但回读仍是 {0:0.#} W，目标 {1:0.#} W；该机型 VBIOS/驱动可能锁定了 TGP。", actualWatts, requestedLimitWatts));
                    }
                    else
                    {
                        messages.Add("功耗限制：写入后无法回读确认：" + NvmlErrorMessage(getResult));
                    }
                }
                else
                {
                    messages.Add("功耗限制 NVML：" + NvmlErrorMessage(setResult));
                }
            }

            if (smi.powerMin.HasValue && smi.powerMax.HasValue && smi.powerMax.Value > smi.powerMin.Value)
            {
                // Reuses the QBoost target when one was computed, otherwise clamps again. The
                // value is sent with at most two decimals in invariant culture.
                double requestedSmiWatts = requestedWatts ?? Math.Max(smi.powerMin.Value, Math.Min(smi.powerMax.Value, watts));
                CommandResult result = RunNvidiaSmi(index, "-pl", requestedSmiWatts.ToString("0.##", CultureInfo.InvariantCulture));
                if (result.success)
                {
                    double? actual = ReadSmiPowerLimit(index);
                    if (actual.HasValue)
                    {
                        if (Math.Abs(actual.Value - requestedSmiWatts) <= 1.0)
                        {
                            messages.Add(string.Format("功耗限制：已通过 NVIDIA SMI 应用并确认 {0:0.#} W。", actual.Value));
                            anyApplied = true;
                            return;
                        }
                        else
                        {
                            messages.Add(string.Format("功耗限制：NVIDIA SMI 接受了写入，但回读仍是 {0:0.#} W，目标 {1:0.#} W；该机型 VBIOS/驱动可能锁定了 TGP。", actual.Value, requestedSmiWatts));
                        }
                    }
                    else
                    {
                        // A write whose result cannot be read back is reported as not applied.
                        messages.Add("功耗限制：NVIDIA SMI 写入后无法回读确认，已按未生效处理。");
                    }
                }
                else
                {
                    messages.Add("功耗限制 SMI：" + result.ErrorText);
                }
            }
            else
            {
                messages.Add("功耗限制：当前显卡未公开可写范围。");
            }

            // Reached only after every path that was tried failed to confirm, including when no
            // writable range is known.
            anyFailed = true;
        }

        /// <summary>
        /// Does nothing when the property is absent. Unlike the NVAPI offset helpers, any
        /// unsuccessful result here sets anyFailed.
        /// </summary>
        private static void ApplyDynamicBoost(JsonElement settings, int index, List<string> messages, ref bool anyApplied, ref bool anyFailed)
        {
            JsonElement value;
            if (!settings.TryGetProperty("dynamicBoost", out value))
            {
                return;
            }

            // JSON true enables and JSON false disables. Any other value enables when ReadJsonInt,
            // with a default of 0, returns non-zero, so 1 enables and 0 disables.
            bool enabled = value.ValueKind == JsonValueKind.True || (value.ValueKind != JsonValueKind.False && ReadJsonInt(value, 0) != 0);
            NvapiApplyResult result = NvapiClient.TryApplyDynamicBoost(index, enabled);
            if (result.success)
            {
                messages.Add(result.message);
                anyApplied = true;
            }
            else
            {
                // A failure message is added only when it is not blank, but anyFailed is set
                // either way.
                if (!string.IsNullOrWhiteSpace(result.message))
                {
                    messages.Add(result.message);
                }
                anyFailed = true;
            }
        }
    }
}
