/*
 * Turns detected GPU capabilities into the control, VF-curve, feature and note models shown by the
 * overclocking UI, and formats telemetry for read-only diagnostics. BuildNvmlControls starts from
 * the set BuildSmiControls returns, applies the NVAPI offset capability, then probes NVML clock
 * offsets and power limits, and reapplies the TGP watt capability last. BuildVfCurve uses a curve
 * read through NvapiClient when it reports support, otherwise a synthetic 23-point preview. The
 * probe lookups, Has* predicates and Build*Value formatters are static and stateless, and return
 * fallbacks or placeholder text when handed null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace ElneTix.Core
{
    public sealed partial class GpuOverclockController
    {
        /// <summary>
        /// Builds the control set for an NVML-reachable device. The NVML core and memory offsets
        /// are only consulted for whichever axis NVAPI did not report as supported, so an
        /// NVAPI-backed control is never replaced here.
        /// </summary>
        private GpuOverclockControls BuildNvmlControls(
            IntPtr device,
            GpuTelemetry telemetry,
            SmiCapabilities smi,
            NvapiOffsetCapability nvapiOffsets,
            NvapiTgpWattCapability tgpWatt)
        {
            GpuOverclockControls controls = BuildSmiControls(telemetry, smi, string.Empty, tgpWatt);
            ApplyNvapiControlCapability(controls, nvapiOffsets);

            // Both bounds start at zero and are only filled by the NVML call; the range checks
            // below reject the untouched 0/0 pair because min must be strictly below max.
            int minOffset = 0;
            int maxOffset = 0;
            // Ranges outside the open interval -10000..10000 MHz are treated as garbage readings
            // and skipped, leaving the control from BuildSmiControls in place.
            if ((nvapiOffsets == null || !nvapiOffsets.coreSupported) &&
                TryNvmlCall(() => nvmlDeviceGetGpcClkMinMaxVfOffset(device, out minOffset, out maxOffset)) &&
                minOffset < maxOffset &&
                minOffset > -10000 &&
                maxOffset < 10000)
            {
                int currentOffset = 0;
                // The reported range is narrowed through the clamp helpers before it reaches the
                // UI; for example a driver range of -1000..1500 is offered with a maximum capped
                // against 1000.
                int safeMin = ClampReasonableMin(minOffset, GpuMonMemoryClockOffsetMinMhz);
                int safeMax = ClampReasonableMax(maxOffset, 1000);
                if (TryNvmlCall(() => nvmlDeviceGetGpcClkVfOffset(device, out currentOffset)))
                {
                    // Writes back the offset just read, so the clock does not change; the return
                    // code only serves as a test of whether the driver accepts writes.
                    NvmlReturn writeResult = nvmlDeviceSetGpcClkVfOffset(device, currentOffset);
                    controls.coreClockOffset = writeResult == NvmlReturn.Success
                        ? EnabledControl("coreClockOffset", "核心频率偏移", "MHz", safeMin, safeMax, 1, currentOffset, "已验证当前驱动允许写入核心频率偏移。")
                        : DisabledControl("coreClockOffset", "核心频率偏移", "MHz", safeMin, safeMax, 1, currentOffset,
                            "已检测到核心频率偏移范围，但当前驱动拒绝写入：" + NvmlErrorMessage(writeResult) + "。");
                }
                else
                {
                    // Without a readable current offset the range is still shown, but the control
                    // is disabled and its value pinned to 0.
                    controls.coreClockOffset = DisabledControl("coreClockOffset", "核心频率偏移", "MHz", safeMin, safeMax, 1, 0, "已检测到核心频率偏移范围，但无法读取当前偏移值，已禁用写入。");
                }
            }

            int memoryMinOffset = 0;
            int memoryMaxOffset = 0;
            if ((nvapiOffsets == null || !nvapiOffsets.memorySupported) &&
                TryNvmlCall(() => nvmlDeviceGetMemClkMinMaxVfOffset(device, out memoryMinOffset, out memoryMaxOffset)) &&
                memoryMinOffset < memoryMaxOffset &&
                memoryMinOffset > -10000 &&
                memoryMaxOffset < 10000)
            {
                int currentOffset = 0;
                // Memory uses a wider clamp window than core: ±4000 MHz.
                int safeMin = ClampReasonableMin(memoryMinOffset, -4000);
                int safeMax = ClampReasonableMax(memoryMaxOffset, 4000);
                if (TryNvmlCall(() => nvmlDeviceGetMemClkVfOffset(device, out currentOffset)))
                {
                    NvmlReturn writeResult = nvmlDeviceSetMemClkVfOffset(device, currentOffset);
                    controls.memoryClockOffset = writeResult == NvmlReturn.Success
                        ? EnabledControl("memoryClockOffset", "显存频率偏移", "MHz", safeMin, safeMax, 1, currentOffset, "已验证当前驱动允许写入显存频率偏移。")
                        : DisabledControl("memoryClockOffset", "显存频率偏移", "MHz", safeMin, safeMax, 1, currentOffset,
                            "已检测到显存频率偏移范围，但当前驱动拒绝写入：" + NvmlErrorMessage(writeResult) + "。");
                }
                else
                {
                    controls.memoryClockOffset = DisabledControl("memoryClockOffset", "显存频率偏移", "MHz", safeMin, safeMax, 1, 0, "已检测到显存频率偏移范围，但无法读取当前偏移值，已禁用写入。");
                }
            }

            uint minLimit = 0u;
            uint maxLimit = 0u;
            // NVML reports limits in milliwatts; a zero minimum or an inverted pair means no
            // usable constraint and the power control from BuildSmiControls stays.
            if (TryNvmlCall(() => nvmlDeviceGetPowerManagementLimitConstraints(device, out minLimit, out maxLimit)) &&
                minLimit > 0 &&
                maxLimit > minLimit)
            {
                // Initial value falls back from live telemetry to the SMI current, then the SMI
                // default, then the NVML maximum converted to watts with one decimal (for example
                // 115000 mW gives 115.0).
                double current = telemetry.powerLimit ??
                    smi.powerCurrent ??
                    smi.powerDefault ??
                    Math.Round(maxLimit / 1000.0, 1);
                // Bounds are rounded to whole watts: 35000..115000 mW becomes a 35..115 W slider
                // with step 1.
                controls.powerLimit = EnabledControl("powerLimit", "GPU TGP", "W",
                    (int)Math.Round(minLimit / 1000.0),
                    (int)Math.Round(maxLimit / 1000.0),
                    1, current, GpuMonPowerLimitReason);
                // resetValue is the SMI default and may stay null when SMI did not report one.
                controls.powerLimit.resetValue = smi.powerDefault;
            }

            // Runs after the NVML power block, so whatever it applies to the controls is the last
            // word on TGP, even though BuildSmiControls already ran it once.
            ApplyGpuMonTgpWattControlCapability(controls, tgpWatt);

            return controls;
        }

        /// <summary>
        /// Produces the baseline control set: every control starts disabled with its reason text,
        /// and only clock locks and the power limit can be switched on from SMI data.
        /// unavailableReason replaces the default message for the two clock-lock controls only.
        /// </summary>
        private GpuOverclockControls BuildSmiControls(GpuTelemetry telemetry, SmiCapabilities smi, string unavailableReason, NvapiTgpWattCapability tgpWatt = null)
        {
            string unavailable = string.IsNullOrWhiteSpace(unavailableReason)
                ? "当前显卡或驱动没有开放该写入接口。"
                : unavailableReason;
            // Clock-lock placeholders use a dummy 0..1 range; their values come from telemetry,
            // defaulting to 0 when no clock was read.
            GpuOverclockControls controls = new GpuOverclockControls
            {
                coreVoltage = DisabledControl("coreVoltage", "核心电压", "mV", -100, 100, 1, 0, "电压写入需要显卡 VBIOS/驱动开放接口；通用公开后端不会强写电压。"),
                coreClockOffset = DisabledControl("coreClockOffset", "核心频率偏移", "MHz", GpuMonCoreClockOffsetMinMhz, GpuMonCoreClockOffsetMaxMhz, 1, 0, "当前驱动未开放核心频率偏移；该机型可能由 VBIOS 锁定超频。"),
                memoryClockOffset = DisabledControl("memoryClockOffset", "显存频率偏移", "MHz", GpuMonMemoryClockOffsetMinMhz, GpuMonMemoryClockOffsetMaxMhz, 1, 0, "当前驱动未开放显存频率偏移；该机型可能由 VBIOS 锁定超频。"),
                coreClockLock = DisabledControl("coreClockLock", "核心锁定频率", "MHz", 0, 1, 1, telemetry.coreClock ?? 0, unavailable),
                memoryClockLock = DisabledControl("memoryClockLock", "显存锁定频率", "MHz", 0, 1, 1, telemetry.memoryClock ?? 0, unavailable),
                powerLimit = DisabledControl("powerLimit", "GPU TGP", "W", 0, 200, 1, telemetry.powerLimit ?? 0, "当前显卡不支持 GPUMON TGP 写入。"),
                temperatureLimit = DisabledControl("temperatureLimit", "温度限制", "°C", GpuMonTargetTemperatureMinCelsius, 87, 1, telemetry.temperatureLimit ?? 87, "笔记本温度墙通常由 VBIOS/EC 锁定，当前不写入。"),
                targetTemperature = DisabledControl("targetTemperature", "目标温度", "°C", GpuMonTargetTemperatureMinCelsius, 87, 1, telemetry.targetTemperature ?? 87, "当前驱动未开放 GPUMON Target Temp 写入入口。"),
                pStateIndex = SelectControl("pStateIndex", "P-State Level", "", -1, false, "当前驱动未开放 GPUMON Set P-State 写入入口。", DefaultPStateOptions()),
                dNotifierLevel = SelectControl("dNotifierLevel", "D-Notifier", "", 1, false, "当前驱动未开放 GPUMON D-Notifier 写入入口。", DefaultDNotifierOptions())
            };

            // A lock range needs at least two distinct SMI clock entries; a single entry would
            // give min equal to max.
            if (smi.graphicsClocks.Count > 1)
            {
                int min = smi.graphicsClocks.Min();
                int max = smi.graphicsClocks.Max();
                // With no live core clock the starting value is the highest supported clock;
                // either way it is passed through NearestClock with the SMI list so it matches a
                // listed step.
                int current = NearestClock(smi.graphicsClocks, (int)Math.Round(telemetry.coreClock ?? max));
                controls.coreClockLock = EnabledControl("coreClockLock", "核心锁定频率", "MHz", min, max, 1, current,
                    "通过 NVIDIA SMI 锁定核心频率范围，适合不开放偏移接口的笔记本显卡。");
            }

            if (smi.memoryClocks.Count > 1)
            {
                int min = smi.memoryClocks.Min();
                int max = smi.memoryClocks.Max();
                int current = NearestClock(smi.memoryClocks, (int)Math.Round(telemetry.memoryClock ?? max));
                controls.memoryClockLock = EnabledControl("memoryClockLock", "显存锁定频率", "MHz", min, max, 1, current,
                    "通过 NVIDIA SMI 锁定显存频率范围，适合不开放偏移接口的笔记本显卡。");
            }

            // Power stays disabled unless SMI reported both bounds with max strictly greater than
            // min.
            if (smi.powerMin.HasValue && smi.powerMax.HasValue && smi.powerMax.Value > smi.powerMin.Value)
            {
                // Same fallback order as the NVML path, but the last resort is the SMI maximum in
                // watts.
                double current = telemetry.powerLimit ?? smi.powerCurrent ?? smi.powerDefault ?? smi.powerMax.Value;
                controls.powerLimit = EnabledControl("powerLimit", "GPU TGP", "W",
                    (int)Math.Round(smi.powerMin.Value),
                    (int)Math.Round(smi.powerMax.Value),
                    1, current, GpuMonPowerLimitReason);
                controls.powerLimit.resetValue = smi.powerDefault;
            }

            // Called after the SMI power block so the TGP capability is applied over whatever SMI
            // produced.
            ApplyGpuMonTgpWattControlCapability(controls, tgpWatt);

            // Only the displayed value changes; the temperature control remains disabled.
            if (smi.temperatureLimit.HasValue)
            {
                controls.temperatureLimit.value = smi.temperatureLimit.Value;
            }

            return controls;
        }

        /// <summary>
        /// Sets the dynamic-boost toggle from the NVAPI capability; a null controls object is
        /// ignored.
        /// </summary>
        private static void ApplyNotebookControlCapabilities(GpuOverclockControls controls, NvapiDynamicBoostCapability capability)
        {
            if (controls == null)
            {
                return;
            }

            // A missing capability becomes an off, non-writable toggle with a "not yet read"
            // message, so the UI always gets a dynamicBoost entry.
            capability = capability ?? new NvapiDynamicBoostCapability
            {
                value = false,
                writable = false,
                message = "尚未读取到 GPUMON PPAB 状态。"
            };

            controls.dynamicBoost = ToggleControl("dynamicBoost", "PPAB 动态增强",
                capability.value,
                capability.writable,
                capability.message);
        }

        /// <summary>
        /// Prefers the real curve from NvapiClient; an unsupported or null result falls through to
        /// the preview, carrying the reader's message so the user sees why.
        /// </summary>
        private GpuVfCurve BuildVfCurve(int gpuIndex, SmiCapabilities smi, GpuTelemetry telemetry)
        {
            GpuVfCurve afterburnerCurve = NvapiClient.TryReadAfterburnerVfCurve(gpuIndex, smi, telemetry);
            if (afterburnerCurve != null && afterburnerCurve.supported)
            {
                return afterburnerCurve;
            }

            return BuildPreviewVfCurve(smi, telemetry, afterburnerCurve?.message);
        }

        /// <summary>
        /// Synthesizes a read-only curve of 23 points that spreads voltage linearly from 700 to
        /// 1250 mV against frequencies drawn from the known clock range; nothing on it is writable
        /// or locked.
        /// </summary>
        private GpuVfCurve BuildPreviewVfCurve(SmiCapabilities smi, GpuTelemetry telemetry, string realCurveMessage = null)
        {
            // SMI clocks are de-duplicated and sorted; with one or no entry a 23-step synthetic
            // ladder around the live core clock is used instead, so freqs is never empty here and
            // Min/Max cannot throw.
            List<int> freqs = smi.graphicsClocks.Count > 1
                ? smi.graphicsClocks.Distinct().OrderBy(v => v).ToList()
                : BuildFallbackFrequencies(23, telemetry.coreClock);

            int min = freqs.Min();
            int max = freqs.Max();

            List<GpuVfCurvePoint> points = new List<GpuVfCurvePoint>();
            for (int i = 0; i < 23; i++)
            {
                // n runs 0..1 over the 23 points; for i = 11, n = 0.5, voltage = 700 + 275 = 975
                // mV and the frequency is the list entry nearest the midpoint of min..max.
                double n = i / 22.0;
                int voltage = (int)Math.Round(700 + (550 * n));
                int frequency = NearestClock(freqs, (int)Math.Round(min + ((max - min) * n)));
                points.Add(new GpuVfCurvePoint
                {
                    index = i,
                    voltageMv = voltage,
                    frequencyMhz = frequency,
                    offsetMhz = 0,
                    locked = false
                });
            }

            // supported is true because the loop always adds 23 points. The frequency axis gets
            // headroom: 150 MHz below min (floored at 0) and the maximum core offset above max.
            return new GpuVfCurve
            {
                supported = points.Count > 0,
                perPointWritable = false,
                lockWritable = false,
                minVoltageMv = 700,
                maxVoltageMv = 1250,
                minFrequencyMhz = Math.Max(0, min - 150),
                maxFrequencyMhz = max + GpuMonCoreClockOffsetMaxMhz,
                selectedIndex = -1,
                points = points,
                message = (string.IsNullOrWhiteSpace(realCurveMessage) ? string.Empty : realCurveMessage + "；") +
                    "当前显示的是预览曲线：非 Afterburner 真实 VF 表，曲线编辑器仅用于查看/配置预览，锁频需要真实 Afterburner VF 写入链路。"
            };
        }

        /// <summary>
        /// Builds an evenly spaced ladder of count frequencies. With a live clock above 1000 MHz
        /// the top is that clock plus 300, else 2100; the bottom sits 1600 below, floored at 180.
        /// Example: current 1500 gives 200..1800, step about 72.7, so the second entry is 273.
        /// </summary>
        private static List<int> BuildFallbackFrequencies(int count, double? current)
        {
            int top = current.HasValue && current.Value > 1000
                ? (int)Math.Round(current.Value + 300)
                : 2100;
            int bottom = Math.Max(180, top - 1600);
            List<int> values = new List<int>();
            for (int i = 0; i < count; i++)
            {
                // count == 1 yields just the bottom value and avoids dividing by zero; count 0
                // yields an empty list.
                double n = count == 1 ? 0 : i / (double)(count - 1);
                values.Add((int)Math.Round(bottom + ((top - bottom) * n)));
            }
            return values;
        }

        /// <summary>
        /// Summarises which backends and features are live. controls may be null; smi must not be,
        /// since its availability is read directly.
        /// </summary>
        private static List<GpuFeatureStatus> BuildFeatureList(GpuOverclockControls controls, SmiCapabilities smi, GpuNvapiRuntimeState nvapi, GpuNvapiPrivateBackendState nvapiPrivate)
        {
            // Null backend states are replaced by "not probed" placeholders so their available
            // flag and message can be read unconditionally.
            nvapi = nvapi ?? GpuNvapiRuntimeState.Unavailable("尚未探测 NVIDIA NVAPI。");
            nvapiPrivate = nvapiPrivate ?? GpuNvapiPrivateBackendState.Unavailable("尚未探测 NVAPI 私有接口。");
            // The notebook power-mode entry counts as available when any one of the three toggles
            // is writable; null controls give false.
            bool maxQAvailable = controls?.dynamicBoost?.writable == true ||
                controls?.whisperMode?.writable == true ||
                controls?.batteryBoost?.writable == true;
            bool voltageWritable = controls?.coreVoltage?.writable == true;
            return new List<GpuFeatureStatus>
            {
                Feature("硬件控制与监控", true, "已启用动态监控和能力检测。"),
                Feature("低级 IO 驱动", false, "不抽取第三方签名驱动；使用系统公开驱动接口。"),
                Feature("NVIDIA NVAPI 后端", nvapi.available, nvapi.message),
                Feature("NVAPI 私有接口后端", nvapiPrivate.available, nvapiPrivate.message),
                Feature("底层硬件访问接口", smi.available, smi.available ? "当前可使用 NVIDIA SMI 兼容路径。" : "未检测到可用兼容路径。"),
                Feature("笔记本 Max-Q 控制", maxQAvailable, "Dynamic Boost / WhisperMode / Battery Boost 会按当前可用后端开放。"),
                Feature("解锁电压调整控制", voltageWritable, voltageWritable ? "当前驱动允许电压写入。" : controls?.coreVoltage?.reason ?? "当前驱动未开放电压写入。"),
                Feature("解锁电压监控控制", false, "当前通用后端未检测到电压监控读数。"),
                Feature("强行使用电压", false, "为避免蓝屏和硬件风险，不在未公开接口上强写电压。"),
                Feature("睡眠恢复设置", true, "设置会在应用侧保留，恢复后重新检测能力。")
            };
        }

        private static GpuFeatureStatus Feature(string name, bool enabled, string message)
        {
            return new GpuFeatureStatus
            {
                name = name,
                enabled = enabled,
                message = message
            };
        }

        /// <summary>
        /// Builds the explanatory notes: two fixed lines, then one line each chosen by SMI, NVAPI
        /// and private-interface availability, always five in total.
        /// </summary>
        private static List<string> BuildNotes(SmiCapabilities smi, GpuNvapiRuntimeState nvapi, GpuNvapiPrivateBackendState nvapiPrivate)
        {
            nvapi = nvapi ?? GpuNvapiRuntimeState.Unavailable("尚未探测 NVIDIA NVAPI。");
            nvapiPrivate = nvapiPrivate ?? GpuNvapiPrivateBackendState.Unavailable("尚未探测 NVAPI 私有接口。");
            List<string> notes = new List<string>
            {
                "本页不会绑定某一台机器的数值；所有范围来自当前显卡、VBIOS、驱动和系统接口的实时检测。",
                "小飞机的公开 SDK 显示 VF 曲线由电压点、频率和频率偏移组成；本控制台按这个模型复刻交互，但只通过可分发的公开接口写入。"
            };
            if (smi.available)
            {
                notes.Add("已检测到 NVIDIA SMI；功耗限制会在写入后回读确认，未生效时会提示驱动或 VBIOS 锁定。");
            }
            else
            {
                notes.Add("未检测到 NVIDIA SMI；功耗限制 fallback 暂不可用。");
            }

            notes.Add("显卡电压和温度墙在很多笔记本上由 VBIOS/EC 锁定，未检测到安全写入接口时不会强制写入。");
            notes.Add(nvapi.available
                ? "已导入系统 NVIDIA 驱动自带的 nvapi64.dll；当前只启用已验证的 NVAPI P-State 2.0 写入和运行时状态检测。"
                : "未导入 nvapi64.dll；请确认 NVIDIA 驱动正常安装，或使用当前可用的 NVML / SMI / MSI 平台兜底。");
            notes.Add(nvapiPrivate.available
                ? "已直接解析内置 NVAPI 私有接口映射；当前只做函数指针探测和只读诊断，写入结构体待实机验证。"
                : "未解析到可用 NVAPI 私有接口；会继续使用公开 NVAPI / NVML / SMI / MSI 平台兜底。");
            return notes;
        }

        /// <summary>
        /// Normalises blank fields: value and source become "N/A", status becomes "pending" and
        /// detail becomes empty, so the diagnostics view never shows null or whitespace.
        /// </summary>
        private static GpuReadOnlyDiagnosticItem DiagnosticItem(string label, string value, string status, string source, string detail)
        {
            return new GpuReadOnlyDiagnosticItem
            {
                label = label,
                value = string.IsNullOrWhiteSpace(value) ? "N/A" : value,
                status = string.IsNullOrWhiteSpace(status) ? "pending" : status,
                source = string.IsNullOrWhiteSpace(source) ? "N/A" : source,
                detail = string.IsNullOrWhiteSpace(detail) ? string.Empty : detail
            };
        }

        /// <summary>
        /// Returns the first probe whose key matches case-insensitively, or null when the state,
        /// its probe list or a match is missing.
        /// </summary>
        private static GpuNvapiPrivateProbe FindPrivateProbe(GpuNvapiPrivateBackendState nvapiPrivate, string key)
        {
            if (nvapiPrivate == null)
            {
                return null;
            }
            List<GpuNvapiPrivateProbe> probes = nvapiPrivate.probes;
            // Probe entries themselves are dereferenced, so the list must not contain null items.
            return probes == null
                ? null
                : probes.FirstOrDefault(item => string.Equals(item.key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// ProbeValue, ProbeStatus and ProbeSource share one rule: use the probe's field when it
        /// has non-blank text, otherwise the caller's fallback, which is also used when the probe
        /// is null.
        /// </summary>
        private static string ProbeValue(GpuNvapiPrivateProbe probe, string fallback)
        {
            return string.IsNullOrWhiteSpace(probe?.value) ? fallback : probe.value;
        }

        private static string ProbeStatus(GpuNvapiPrivateProbe probe, string fallback)
        {
            return string.IsNullOrWhiteSpace(probe?.status) ? fallback : probe.status;
        }

        private static string ProbeSource(GpuNvapiPrivateProbe probe, string fallback)
        {
            return string.IsNullOrWhiteSpace(probe?.source) ? fallback : probe.source;
        }

        /// <summary>
        /// Unlike its siblings this merges instead of choosing. A null probe returns the fallback
        /// as is, which may itself be null.
        /// </summary>
        private static string ProbeDetail(GpuNvapiPrivateProbe probe, string fallback)
        {
            if (probe == null)
            {
                return fallback;
            }
            List<string> pieces = new List<string>();
            if (!string.IsNullOrWhiteSpace(probe.detail))
            {
                pieces.Add(probe.detail);
            }
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                pieces.Add(fallback);
            }
            // Blank parts are dropped and duplicates removed before joining, so detail "X" with
            // fallback "X" yields just "X"; if both are blank the result is empty.
            return pieces.Count <= 0 ? string.Empty : string.Join("；", pieces.Distinct());
        }

        /// <summary>
        /// first is the Whisper flag and second the Battery flag: both true shows "both available",
        /// only one names that one, neither shows the pending placeholder.
        /// </summary>
        private static string BuildPairValue(bool first, bool second)
        {
            return first && second ? "两项可用" : first || second ? (!first ? "Battery 可用" : "Whisper 可用") : "待接入";
        }

        /// <summary>
        /// The Has* predicates return false for null telemetry and true as soon as one listed
        /// reading is present; they decide whether a diagnostics group has anything to show.
        /// </summary>
        private static bool HasAnyGpuMonTemperature(GpuTelemetry telemetry)
        {
            return telemetry != null && (telemetry.temperature.HasValue || telemetry.memoryTemperature.HasValue);
        }

        private static bool HasAnyGpuMonClock(GpuTelemetry telemetry)
        {
            return telemetry != null && (telemetry.coreClock.HasValue || telemetry.memoryClock.HasValue || telemetry.gpcSlowdown.HasValue);
        }

        private static bool HasAnyGpuMonUtilization(GpuTelemetry telemetry)
        {
            return telemetry != null && (telemetry.usage.HasValue || telemetry.memoryUsage.HasValue || telemetry.videoUsage.HasValue);
        }

        /// <summary>
        /// Null-conditional access makes this safe for null telemetry; blank strings do not count
        /// as readings.
        /// </summary>
        private static bool HasAnyGpuMonPolicy(GpuTelemetry telemetry)
        {
            return !string.IsNullOrWhiteSpace(telemetry?.pState) || !string.IsNullOrWhiteSpace(telemetry?.perfCapReason);
        }

        private static bool HasAnyGpuMonPower(GpuTelemetry telemetry)
        {
            return telemetry != null && (telemetry.tgpPower.HasValue || telemetry.totalSystemPower.HasValue || telemetry.nvvddPower.HasValue || telemetry.fbvddPower.HasValue || telemetry.msvddPower.HasValue || telemetry.powerDraw.HasValue);
        }

        private static bool HasAnyGpuMonVoltage(GpuTelemetry telemetry)
        {
            return telemetry != null && (telemetry.nvvddVoltage.HasValue || telemetry.fbvddVoltage.HasValue || telemetry.msvddVoltage.HasValue || telemetry.nvvddSensedVoltage.HasValue || telemetry.voltage.HasValue);
        }

        /// <summary>
        /// Uses the telemetry's own power-source label when set, otherwise a generic list of the
        /// backends that could have supplied the readings.
        /// </summary>
        private static string BuildGpuMonTelemetrySource(GpuTelemetry telemetry)
        {
            return string.IsNullOrWhiteSpace(telemetry?.powerSource) ? "NVAPI 私有接口 / NVML / SMI" : telemetry.powerSource;
        }

        /// <summary>
        /// The Build*Value formatters list only the readings present, each with its label and unit,
        /// joined by " / ", and fall back to the pending placeholder when none exist. For example
        /// GPU 65 and Target 87 give "GPU 65°C / Target 87°C".
        /// </summary>
        private static string BuildGpuMonTemperatureValue(GpuTelemetry telemetry)
        {
            List<string> items = new List<string>();
            if (telemetry?.temperature.HasValue == true)
            {
                items.Add("GPU " + FormatNumber(telemetry.temperature.Value) + "°C");
            }
            if (telemetry?.memoryTemperature.HasValue == true)
            {
                items.Add("Memory " + FormatNumber(telemetry.memoryTemperature.Value) + "°C");
            }
            if (telemetry?.targetTemperature.HasValue == true)
            {
                items.Add("Target " + FormatNumber(telemetry.targetTemperature.Value) + "°C");
            }
            return items.Count <= 0 ? "待接入" : string.Join(" / ", items);
        }

        private static string BuildGpuMonClockValue(GpuTelemetry telemetry)
        {
            List<string> items = new List<string>();
            if (telemetry?.coreClock.HasValue == true)
            {
                items.Add("GPC " + FormatNumber(telemetry.coreClock.Value) + " MHz");
            }
            if (telemetry?.memoryClock.HasValue == true)
            {
                items.Add("Memory " + FormatNumber(telemetry.memoryClock.Value) + " MHz");
            }
            if (telemetry?.gpcSlowdown.HasValue == true)
            {
                items.Add("Slowdown " + FormatNumber(telemetry.gpcSlowdown.Value) + "%");
            }
            return items.Count <= 0 ? "待接入" : string.Join(" / ", items);
        }

        private static string BuildGpuMonUtilizationValue(GpuTelemetry telemetry)
        {
            List<string> items = new List<string>();
            if (telemetry?.usage.HasValue == true)
            {
                items.Add("GPU " + FormatNumber(telemetry.usage.Value) + "%");
            }
            if (telemetry?.memoryUsage.HasValue == true)
            {
                items.Add("FB " + FormatNumber(telemetry.memoryUsage.Value) + "%");
            }
            if (telemetry?.videoUsage.HasValue == true)
            {
                items.Add("Video " + FormatNumber(telemetry.videoUsage.Value) + "%");
            }
            return items.Count <= 0 ? "待接入" : string.Join(" / ", items);
        }

        private static string BuildGpuMonPolicyValue(GpuTelemetry telemetry)
        {
            List<string> items = new List<string>();
            if (!string.IsNullOrWhiteSpace(telemetry?.pState))
            {
                items.Add(telemetry.pState);
            }
            if (!string.IsNullOrWhiteSpace(telemetry?.perfCapReason))
            {
                items.Add(telemetry.perfCapReason);
            }
            return items.Count <= 0 ? "待接入" : string.Join(" / ", items);
        }

        /// <summary>
        /// Board power prefers the TGP reading and only shows the plain draw when TGP is absent, so
        /// at most one of the two appears; the rail readings follow in a fixed order.
        /// </summary>
        private static string BuildGpuMonPowerValue(GpuTelemetry telemetry)
        {
            List<string> items = new List<string>();
            if (telemetry?.tgpPower.HasValue == true)
            {
                items.Add("TGP " + FormatNumber(telemetry.tgpPower.Value) + " W");
            }
            else if (telemetry?.powerDraw.HasValue == true)
            {
                items.Add("GPU " + FormatNumber(telemetry.powerDraw.Value) + " W");
            }
            if (telemetry?.totalSystemPower.HasValue == true)
            {
                items.Add("System " + FormatNumber(telemetry.totalSystemPower.Value) + " W");
            }
            if (telemetry?.nvvddPower.HasValue == true)
            {
                items.Add("NVVDD " + FormatNumber(telemetry.nvvddPower.Value) + " W");
            }
            if (telemetry?.fbvddPower.HasValue == true)
            {
                items.Add("FBVDD " + FormatNumber(telemetry.fbvddPower.Value) + " W");
            }
            if (telemetry?.msvddPower.HasValue == true)
            {
                items.Add("MSVDD " + FormatNumber(telemetry.msvddPower.Value) + " W");
            }
            return items.Count <= 0 ? "待接入" : string.Join(" / ", items);
        }

        /// <summary>
        /// Per-rail voltages are listed first; the generic voltage reading is used only when no
        /// rail reading exists.
        /// </summary>
        private static string BuildGpuMonVoltageValue(GpuTelemetry telemetry)
        {
            List<string> items = new List<string>();
            if (telemetry?.nvvddVoltage.HasValue == true)
            {
                items.Add("NVVDD " + FormatNumber(telemetry.nvvddVoltage.Value) + " mV");
            }
            if (telemetry?.fbvddVoltage.HasValue == true)
            {
                items.Add("FBVDD " + FormatNumber(telemetry.fbvddVoltage.Value) + " mV");
            }
            if (telemetry?.msvddVoltage.HasValue == true)
            {
                items.Add("MSVDD " + FormatNumber(telemetry.msvddVoltage.Value) + " mV");
            }
            if (telemetry?.nvvddSensedVoltage.HasValue == true)
            {
                items.Add("NVVDDS " + FormatNumber(telemetry.nvvddSensedVoltage.Value) + " mV");
            }
            // Checked after all rails so the generic value never duplicates a rail reading: with
            // only voltage 850 the result is "850 mV".
            if (items.Count == 0 && telemetry?.voltage.HasValue == true)
            {
                items.Add(FormatNumber(telemetry.voltage.Value) + " mV");
            }
            return items.Count <= 0 ? "待接入" : string.Join(" / ", items);
        }
    }
}
