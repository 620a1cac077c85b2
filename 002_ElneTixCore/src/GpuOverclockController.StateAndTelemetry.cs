/*
 * Builds a snapshot of NVIDIA GPU state (GPU list, merged telemetry, controls, backend label) and
 * resets overclock settings for one GPU. Reset parses a JSON request and either resets only the
 * VF-curve path or runs every NVAPI, Afterburner, NVML and nvidia-smi reset step, each step adding
 * to one shared details list and one pair of success/partial flags passed by ref. BuildNvmlState
 * is the NVML path and hands off to BuildSmiOnlyState when NVML cannot start. Each NVML session
 * opened by TryNvmlInit is closed by TryNvmlShutdown in a finally block. MergeTelemetry layers
 * readings from several sources, filling only missing fields except for a power-limit override
 * rule.
 */
using System;
using System.Collections.Generic;
using System.Management;
using ElneTix.Services;

namespace ElneTix.Core
{
    public sealed partial class GpuOverclockController
    {
        /// <summary>
        /// Index and scope start at 0 and empty; if parsing throws, the warning is logged and
        /// whatever was already read is kept, so malformed JSON still leads to a full reset of GPU
        /// 0.
        /// </summary>
        public GpuOverclockApplyResult Reset(string json)
        {
            int index = 0;
            var scope = string.Empty;
            try
            {
                if (!string.IsNullOrWhiteSpace(json))
                {
                    using (var doc = System.Text.Json.JsonDocument.Parse(json))
                    {
                        index = ReadInt(doc.RootElement, "index", 0);
                        scope = ReadString(doc.RootElement, "scope", string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to parse reset configuration JSON");
            }

            // Case-insensitive match; a "vfCurve" scope takes the narrower reset and skips the
            // offset, P-state, D-notifier and NVML steps below.
            if (string.Equals(scope, "vfCurve", StringComparison.OrdinalIgnoreCase))
            {
                return ResetVfCurve(index);
            }

            // These three values are shared accumulators: every Apply step gets them by ref, so
            // steps run in this order and each can add a detail line or change the flags.
            var details = new List<string>();
            var success = false;
            var partial = false;
            ApplyNvapiOffsetReset(index, details, ref success, ref partial);
            ApplyNvapiPStateReset(index, details, ref success, ref partial);
            ApplyNvapiGpuClockLimitReset(index, details, ref success, ref partial);
            ApplyNvapiDNotifierReset(index, details, ref success, ref partial);
            ApplyAfterburnerVfCurveReset(index, details, ref success, ref partial);

            // NVML is started once; the inner finally shuts it down only on the branch where
            // start-up succeeded, so shutdown stays paired with a successful init.
            var nvml = TryNvmlInit();
            try
            {
                if (nvml.success)
                {
                    try
                    {
                        var device = GetNvmlDevice(index);
                        // Both NVML VF offsets are written as 0 through ApplyNvmlCommand, which
                        // gets a label and the call as a delegate so it can record the outcome in
                        // the shared details and flags.
                        ApplyNvmlCommand("核心频率偏移归零", () => nvmlDeviceSetGpcClkVfOffset(device, 0), details, ref success, ref partial);
                        ApplyNvmlCommand("显存频率偏移归零", () => nvmlDeviceSetMemClkVfOffset(device, 0), details, ref success, ref partial);
                    }
                    finally
                    {
                        TryNvmlShutdown();
                    }
                }
                else
                {
                    // When NVML cannot start, its message goes into the details and the nvidia-smi
                    // reset below still runs.
                    details.Add(nvml.message);
                }

                // The nvidia-smi reset runs whether or not NVML was available.
                ApplySmiReset(index, details, ref success, ref partial);
                // Partial is only reported together with success: for example success false and
                // partial true gives partial false.
                return new GpuOverclockApplyResult
                {
                    success = success,
                    partial = success && partial,
                    message = BuildApplyMessage(details, success, partial),
                    details = details
                };
            }
            catch (Exception ex)
            {
                // Any exception in the NVML or SMI phase, such as from GetNvmlDevice, returns a
                // plain failure and drops the details gathered so far.
                return GpuOverclockApplyResult.Fail("恢复默认失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Pins a clock with nvidia-smi: only -lgc (graphics) and -lmc (memory) are accepted, a
        /// frequency of 0 or less is rejected before running anything, and a blank label is
        /// replaced by a default name.
        /// </summary>
        public static GpuOverclockApplyResult SetSmiClockLock(int index, string label, string command, int frequency)
        {
            var name = string.IsNullOrWhiteSpace(label) ? "显卡锁定频率" : label;
            if (frequency <= 0)
            {
                return GpuOverclockApplyResult.Fail(name + "：目标频率无效。");
            }

            if (command != "-lgc" && command != "-lmc")
            {
                return GpuOverclockApplyResult.Fail(name + "：不支持的 SMI 锁频命令。");
            }

            // The same value is passed as both minimum and maximum, so 1800 gives "1800,1800" and
            // locks the clock at a single frequency.
            var args = string.Format("{0},{1}", frequency, frequency);
            var result = RunNvidiaSmi(index, command, args);
            if (result.success)
            {
                return new GpuOverclockApplyResult
                {
                    success = true,
                    partial = false,
                    message = name + "：已锁定到 " + frequency.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MHz。",
                    details = new List<string> { name + "：已应用 NVIDIA SMI " + command + "。" }
                };
            }

            return GpuOverclockApplyResult.Fail(name + "：" + result.ErrorText);
        }

        /// <summary>
        /// Undoes a clock lock with nvidia-smi -rgc or -rmc; any other command is refused before
        /// nvidia-smi is started.
        /// </summary>
        public static GpuOverclockApplyResult ResetSmiClockLock(int index, string label, string command)
        {
            var name = string.IsNullOrWhiteSpace(label) ? "显卡锁定频率恢复默认" : label;
            if (command != "-rgc" && command != "-rmc")
            {
                return GpuOverclockApplyResult.Fail(name + "：不支持的 SMI 解锁命令。");
            }

            var result = RunNvidiaSmi(index, command);
            if (result.success)
            {
                return new GpuOverclockApplyResult
                {
                    success = true,
                    partial = false,
                    message = name + "：已恢复默认。",
                    details = new List<string> { name + "：已应用 NVIDIA SMI " + command + "。" }
                };
            }

            // A case-insensitive "not supported" in stdout or stderr is reported as a skipped
            // success rather than a failure, so a GPU without lock support does not fail the
            // reset.
            if (result.output.IndexOf("not supported", StringComparison.OrdinalIgnoreCase) >= 0
                || result.error.IndexOf("not supported", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new GpuOverclockApplyResult
                {
                    success = true,
                    partial = false,
                    message = name + "：当前显卡不支持，已跳过。",
                    details = new List<string> { name + "：当前显卡不支持。" }
                };
            }

            return GpuOverclockApplyResult.Fail(name + "：" + result.ErrorText);
        }

        /// <summary>
        /// Narrower reset used for the "vfCurve" scope: clock-limit, Afterburner curve and
        /// nvidia-smi graphics-clock resets, with the same shared accumulators and the same
        /// success-gated partial flag as Reset.
        /// </summary>
        private GpuOverclockApplyResult ResetVfCurve(int index)
        {
            var details = new List<string>();
            var success = false;
            var partial = false;
            ApplyNvapiGpuClockLimitReset(index, details, ref success, ref partial);
            ApplyAfterburnerVfCurveReset(index, details, ref success, ref partial);
            ApplySmiGraphicsClockReset(index, details, ref success, ref partial);
            return new GpuOverclockApplyResult
            {
                success = success,
                partial = success && partial,
                message = BuildApplyMessage(details, success, partial),
                details = details
            };
        }

        /// <summary>
        /// If NVML cannot start, the result comes from BuildSmiOnlyState with the NVML error as its
        /// reason; otherwise the whole state is built inside one NVML session.
        /// </summary>
        private GpuOverclockState BuildNvmlState(int selectedIndex)
        {
            var init = TryNvmlInit();
            if (!init.success)
            {
                return BuildSmiOnlyState(selectedIndex, init.message);
            }

            try
            {
                uint count;
                // Reading the count failing or returning 0 both produce an unavailable state,
                // listing any GPUs WMI reports; the finally below still shuts NVML down on this
                // early return.
                if (nvmlDeviceGetCount_v2(out count) != NvmlReturn.Success || count == 0)
                {
                    var emptyState = BuildUnavailableState("未检测到可由 NVML 管理的 NVIDIA 显卡。");
                    AddWmiGpus(emptyState.gpus);
                    return emptyState;
                }

                // Clamps the requested index into the device range: with 2 devices, 5 becomes 1
                // and -3 becomes 0.
                var selected = Math.Max(0, Math.Min(selectedIndex, (int)count - 1));
                var gpus = new List<GpuOverclockGpu>();
                // nvidia-smi is queried once, outside the loop, and each NVML device is matched to
                // an SMI entry by equal index.
                var smiGpus = QuerySmiGpus();
                for (uint i = 0; i < count; i++)
                {
                    var device = GetNvmlDevice((int)i);
                    var smiGpu = System.Linq.Enumerable.FirstOrDefault(smiGpus, delegate (GpuOverclockGpu gpu)
                    {
                        return gpu.index == (int)i;
                    });
                    // The SMI name wins over the NVML name; the device, subsystem, driver and
                    // NVPCF fields come only from SMI and stay null when no SMI entry has this
                    // index.
                    gpus.Add(new GpuOverclockGpu
                    {
                        index = (int)i,
                        name = smiGpu?.name ?? GetNvmlName(device),
                        vendor = "NVIDIA",
                        backend = "NVML",
                        controllable = true,
                        deviceId = smiGpu == null ? null : smiGpu.deviceId,
                        subsystemId = smiGpu == null ? null : smiGpu.subsystemId,
                        subVendorId = smiGpu == null ? null : smiGpu.subVendorId,
                        driverVersion = smiGpu == null ? null : smiGpu.driverVersion,
                        nvpcfDriverVersion = smiGpu == null ? null : smiGpu.nvpcfDriverVersion
                    });
                }

                var device0 = GetNvmlDevice(selected);
                // Telemetry precedence is NVAPI GPU monitor first, then NVML, then nvidia-smi: the
                // inner merge fills NVML gaps from SMI, and the outer merge fills the NVAPI
                // reading's gaps from that result.
                var nvmlTelemetry = MergeTelemetry(NvapiClient.TryGetGpuMonTelemetry(selected), MergeTelemetry(BuildNvmlTelemetry(device0), BuildSmiTelemetry(selected)));
                // The capabilities read here are derived from the merged telemetry, so they must
                // come after the merge.
                var capabilities = BuildSmiCapabilities(selected, nvmlTelemetry);
                var nvapi = NvapiClient.TryGetRuntimeState(selected);
                var nvapiPrivate = NvapiClient.TryGetPrivateBackendState(selected);
                var nvapiOffsets = NvapiClient.TryGetOffsetCapability(selected);
                var nvapiTgp = NvapiClient.TryGetTgpWattCapability(selected);
                var nvapiDynamicBoost = NvapiClient.TryGetDynamicBoostCapability(selected);
                var nvapiTargetTemperature = NvapiClient.TryGetTargetTemperatureCapability(selected, nvmlTelemetry);
                var nvapiPState = NvapiClient.TryGetPStateCapability(selected, nvmlTelemetry);
                var nvapiDNotifier = NvapiClient.TryGetDNotifierCapability(selected);
                // Controls start from NVML and the NVAPI offset and TGP capabilities, then the
                // next two calls apply the private-interface and notebook dynamic-boost
                // capabilities to the same controls object, in that order.
                var controls = BuildNvmlControls(device0, nvmlTelemetry, capabilities, nvapiOffsets, nvapiTgp);
                ApplyNvapiPrivateControlCapabilities(controls, nvapiTargetTemperature, nvapiPState, nvapiTgp, nvapiDNotifier);
                ApplyNotebookControlCapabilities(controls, nvapiDynamicBoost);
                var backend = BuildNvmlBackend(nvapi, nvapiPrivate, capabilities);
                var available = true;
                // The message has three tiers: NVAPI with a supported offset, NVAPI without one,
                // and no NVAPI.
                return new GpuOverclockState
                {
                    available = available,
                    backend = backend,
                    message = nvapi.available && nvapiOffsets.anySupported
                        ? "已连接 NVIDIA NVAPI / NVML 控制接口；超频偏移会优先尝试 NVAPI P-State 2.0 写入，再按驱动能力兜底。"
                        : nvapi.available
                        ? "已导入 NVIDIA NVAPI / NVML 控制接口；控制项会按当前机型、VBIOS 和驱动能力动态开放。"
                        : "已连接显卡驱动控制接口；控制项会按当前机型、VBIOS 和驱动能力动态开放。",
                    selectedGpu = selected,
                    gpus = gpus,
                    telemetry = nvmlTelemetry,
                    controls = controls,
                    compatibility = _compatibility,
                    nvapi = nvapi,
                    nvapiPrivate = nvapiPrivate,
                    vfCurve = BuildVfCurve(selected, capabilities, nvmlTelemetry),
                    features = BuildFeatureList(controls, capabilities, nvapi, nvapiPrivate),
                    notes = BuildNotes(capabilities, nvapi, nvapiPrivate)
                };
            }
            finally
            {
                // Runs on every exit of the try, including the early return for an empty device
                // count and any exception.
                TryNvmlShutdown();
            }
        }

        /// <summary>
        /// Fallback when NVML is unavailable; GPUs come from nvidia-smi, and WMI is only asked when
        /// SMI lists none.
        /// </summary>
        private GpuOverclockState BuildSmiOnlyState(int selectedIndex, string reason)
        {
            var gpus = QuerySmiGpus();
            if (gpus.Count == 0)
            {
                AddWmiGpus(gpus);
            }

            // With an empty GPU list the selection is 0; otherwise it is clamped like the NVML
            // path, e.g. 3 GPUs and index 7 gives 2.
            var selected = gpus.Count == 0 ? 0 : Math.Max(0, Math.Min(selectedIndex, gpus.Count - 1));
            // NVAPI GPU monitor readings take precedence, with nvidia-smi filling the fields they
            // leave empty.
            var telemetry = MergeTelemetry(NvapiClient.TryGetGpuMonTelemetry(selected), BuildSmiTelemetry(selected));
            var capabilities = BuildSmiCapabilities(selected, telemetry);
            var tgpCapability = NvapiClient.TryGetTgpWattCapability(selected);
            var dynamicBoostCapability = NvapiClient.TryGetDynamicBoostCapability(selected);
            var controls = BuildSmiControls(telemetry, capabilities, reason, tgpCapability);
            var nvapi = NvapiClient.TryGetRuntimeState(selected);
            var nvapiPrivate = NvapiClient.TryGetPrivateBackendState(selected);
            var nvapiOffsets = NvapiClient.TryGetOffsetCapability(selected);
            var nvapiTargetTemperature = NvapiClient.TryGetTargetTemperatureCapability(selected, telemetry);
            var nvapiPState = NvapiClient.TryGetPStateCapability(selected, telemetry);
            var nvapiDNotifier = NvapiClient.TryGetDNotifierCapability(selected);
            // Unlike the NVML path, where offsets feed BuildNvmlControls, the NVAPI offset
            // capability is applied to the SMI controls afterward, before the private and notebook
            // capabilities.
            ApplyNvapiControlCapability(controls, nvapiOffsets);
            ApplyNvapiPrivateControlCapabilities(controls, nvapiTargetTemperature, nvapiPState, tgpCapability, nvapiDNotifier);
            ApplyNotebookControlCapabilities(controls, dynamicBoostCapability);
            // The state counts as available if any of SMI, NVAPI, the NVAPI private interface or
            // the NVAPI offsets is available, and the message falls back to the caller's reason
            // when none of the three tiers applies.
            return new GpuOverclockState
            {
                available = capabilities.available || nvapi.available || nvapiPrivate.available || nvapiOffsets.available,
                backend = BuildSmiOnlyBackend(nvapi, nvapiPrivate, capabilities),
                message = nvapiOffsets.anySupported
                    ? "NVML 不可用，但已检测到 NVIDIA NVAPI；超频偏移会优先尝试 P-State 2.0 写入。"
                    : nvapi.available
                    ? "NVML 不可用，但已导入 NVIDIA NVAPI；当前仅开放已验证的能力。"
                    : capabilities.available
                        ? "NVML 不可用，已切换到 NVIDIA SMI 兼容控制模式。"
                        : reason,
                selectedGpu = selected,
                gpus = gpus,
                telemetry = telemetry,
                controls = controls,
                compatibility = _compatibility,
                nvapi = nvapi,
                nvapiPrivate = nvapiPrivate,
                vfCurve = BuildVfCurve(selected, capabilities, telemetry),
                features = BuildFeatureList(controls, capabilities, nvapi, nvapiPrivate),
                notes = BuildNotes(capabilities, nvapi, nvapiPrivate)
            };
        }

        /// <summary>
        /// Builds the backend label with NVML always present: NVAPI available, private interface
        /// not, SMI available gives "NVIDIA NVAPI + NVIDIA NVML + NVIDIA SMI"; null arguments count
        /// as unavailable.
        /// </summary>
        private static string BuildNvmlBackend(GpuNvapiRuntimeState nvapi, GpuNvapiPrivateBackendState nvapiPrivate, SmiCapabilities smi)
        {
            var parts = new List<string>();
            if (nvapi != null && nvapi.available)
            {
                parts.Add("NVIDIA NVAPI");
            }
            if (nvapiPrivate != null && nvapiPrivate.available)
            {
                parts.Add("NVAPI 私有接口");
            }
            parts.Add("NVIDIA NVML");
            if (smi != null && smi.available)
            {
                parts.Add("NVIDIA SMI");
            }
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// Same labelling without NVML; when no source is available the fixed not-connected text is
        /// returned instead of an empty join.
        /// </summary>
        private static string BuildSmiOnlyBackend(GpuNvapiRuntimeState nvapi, GpuNvapiPrivateBackendState nvapiPrivate, SmiCapabilities smi)
        {
            var parts = new List<string>();
            if (nvapi != null && nvapi.available)
            {
                parts.Add("NVIDIA NVAPI");
            }
            if (nvapiPrivate != null && nvapiPrivate.available)
            {
                parts.Add("NVAPI 私有接口");
            }
            if (smi != null && smi.available)
            {
                parts.Add("NVIDIA SMI");
            }
            if (parts.Count <= 0)
            {
                return "未连接";
            }
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// Each NVML read is independent; a failed call leaves its field unset, so MergeTelemetry
        /// can fill it from another source.
        /// </summary>
        private GpuTelemetry BuildNvmlTelemetry(IntPtr device)
        {
            var telemetry = new GpuTelemetry { powerSource = "NVML" };
            uint temperature = 0;
            // Sensor 0 is NVML's GPU temperature sensor.
            if (TryNvmlCall(() => nvmlDeviceGetTemperature(device, 0, out temperature)))
            {
                telemetry.temperature = temperature;
            }

            var util = default(NvmlUtilization);
            if (TryNvmlCall(() => nvmlDeviceGetUtilizationRates(device, out util)))
            {
                telemetry.usage = util.gpu;
                telemetry.memoryUsage = util.memory;
            }

            uint core = 0;
            // Clock type 0 is NVML's graphics clock and 2 below is its memory clock.
            if (TryNvmlCall(() => nvmlDeviceGetClockInfo(device, 0, out core)))
            {
                telemetry.coreClock = core;
            }

            uint memory = 0;
            if (TryNvmlCall(() => nvmlDeviceGetClockInfo(device, 2, out memory)))
            {
                telemetry.memoryClock = memory;
            }

            uint powerMilliwatts = 0;
            // NVML reports milliwatts; only readings above 0 and under 1,000,000 mW are kept, so
            // 85432 mW becomes 85.4 W and a zero reading stays unset.
            if (TryNvmlCall(() => nvmlDeviceGetPowerUsage(device, out powerMilliwatts))
                && powerMilliwatts > 0
                && powerMilliwatts < 1000000)
            {
                telemetry.powerDraw = Math.Round(powerMilliwatts / 1000.0, 1);
            }

            uint limitMilliwatts = 0;
            // The limit is converted the same way but without a range check, and it is tagged
            // "NVML", which MergeTelemetry treats as neither private nor current.
            if (TryNvmlCall(() => nvmlDeviceGetPowerManagementLimit(device, out limitMilliwatts)))
            {
                telemetry.powerLimit = Math.Round(limitMilliwatts / 1000.0, 1);
                telemetry.powerLimitSource = "NVML";
            }

            uint fan = 0;
            if (TryNvmlCall(() => nvmlDeviceGetFanSpeed(device, out fan)))
            {
                // The fan reading is capped at 100.
                telemetry.fanSpeed = Math.Min(100u, fan);
            }
            return telemetry;
        }

        /// <summary>
        /// Reads one CSV line from nvidia-smi; column positions 0 to 10 follow the order of fields
        /// in the query string, so both must change together. On failure only the source label is
        /// set.
        /// </summary>
        private GpuTelemetry BuildSmiTelemetry(int index)
        {
            var telemetry = new GpuTelemetry { powerSource = "NVIDIA SMI" };
            var query = "--query-gpu=temperature.gpu,utilization.gpu,utilization.memory,clocks.gr,clocks.mem,power.draw,enforced.power.limit,gpu.power.current_limit,power.limit,gpu.power.requested_limit,fan.speed";
            var result = RunNvidiaSmi(index, 1500, query, "--format=csv,noheader,nounits");
            if (!result.success)
            {
                return telemetry;
            }

            var parts = SplitCsvLine(result.output);
            telemetry.temperature = ReadNullableDouble(parts, 0);
            telemetry.usage = ReadNullableDouble(parts, 1);
            telemetry.memoryUsage = ReadNullableDouble(parts, 2);
            telemetry.coreClock = ReadNullableDouble(parts, 3);
            telemetry.memoryClock = ReadNullableDouble(parts, 4);

            var powerDraw = ReadNullableDouble(parts, 5);
            // Power draw is kept only between 0.5 and 500 W exclusive, so a 0 or missing reading
            // stays unset.
            if (powerDraw.HasValue && powerDraw.Value > 0.5 && powerDraw.Value < 500)
            {
                telemetry.powerDraw = powerDraw.Value;
            }
            // Columns 6 to 9 (enforced, current, configured and requested limits) are offered in
            // that order.
            telemetry.powerLimit = FirstNonNullPowerLimit(parts, 6, 7, 8, 9);
            if (telemetry.powerLimit.HasValue)
            {
                // The source text contains "current" and "enforced", so MergeTelemetry lets this
                // limit replace one from a non-private primary source such as NVML.
                telemetry.powerLimitSource = "NVIDIA SMI enforced/current limit";
            }

            telemetry.fanSpeed = ReadNullableDouble(parts, 10);
            // PCIe link data comes from a separate nvidia-smi query and only fills fields still
            // missing.
            ApplySmiPcieTelemetry(index, telemetry);
            return telemetry;
        }

        /// <summary>
        /// Nothing happens for null telemetry or when both PCIe generation and width are already
        /// set.
        /// </summary>
        private static void ApplySmiPcieTelemetry(int index, GpuTelemetry telemetry)
        {
            if (telemetry == null)
            {
                return;
            }
            if (telemetry.pcieGpuGen.HasValue && telemetry.pcieGpuLinkWidth.HasValue)
            {
                return;
            }

            // Query columns are 0 current generation, 1 current width, 2 maximum generation and 3
            // maximum width.
            var result = RunNvidiaSmi(index, 1500, "--query-gpu=pcie.link.gen.current,pcie.link.width.current,pcie.link.gen.max,pcie.link.width.max", "--format=csv,noheader,nounits");
            if (!result.success)
            {
                return;
            }

            var parts = SplitCsvLine(result.output);
            // Columns 2 and 3 are tried first; columns 0 and 1 are used only when those normalize
            // to null.
            var currentGen = NormalizeGpuMonPcieGen(ReadNullableDouble(parts, 2))
                ?? NormalizeGpuMonPcieGen(ReadNullableDouble(parts, 0));
            var currentWidth = NormalizeGpuMonPcieLinkWidth(ReadNullableDouble(parts, 3))
                ?? NormalizeGpuMonPcieLinkWidth(ReadNullableDouble(parts, 1));
            // Only missing fields are filled, so a value from the NVAPI monitor is never replaced.
            if (!telemetry.pcieGpuGen.HasValue && currentGen.HasValue)
            {
                telemetry.pcieGpuGen = currentGen.Value;
            }
            if (!telemetry.pcieGpuLinkWidth.HasValue && currentWidth.HasValue)
            {
                telemetry.pcieGpuLinkWidth = currentWidth.Value;
            }
        }

        /// <summary>
        /// Rounds to the nearest whole generation and keeps 1 to 8: 4.0 gives 4, while 0 or 9 gives
        /// null.
        /// </summary>
        private static int? NormalizeGpuMonPcieGen(double? value)
        {
            if (!value.HasValue)
            {
                return null;
            }
            var generation = (int)Math.Round(value.Value);
            return generation >= 1 && generation <= 8 ? generation : (int?)null;
        }

        /// <summary>
        /// Rounds and keeps only the widths IsGpuMonPcieLinkWidth lists: 16 stays 16, 6 becomes
        /// null.
        /// </summary>
        private static int? NormalizeGpuMonPcieLinkWidth(double? value)
        {
            if (!value.HasValue)
            {
                return null;
            }
            var width = (int)Math.Round(value.Value);
            return IsGpuMonPcieLinkWidth(width) ? width : (int?)null;
        }

        /// <summary>
        /// Accepted link widths are 1, 2, 4, 8, 12, 16 and 32; every other value is rejected.
        /// </summary>
        private static bool IsGpuMonPcieLinkWidth(int value)
        {
            switch (value)
            {
                case 1:
                case 2:
                case 4:
                case 8:
                case 12:
                case 16:
                case 32:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Changes and returns primary; a null primary yields fallback or a new empty object, and a
        /// null fallback returns primary as is. Strings count as missing when blank, and the flag
        /// list when null or empty.
        /// </summary>
        private static GpuTelemetry MergeTelemetry(GpuTelemetry primary, GpuTelemetry fallback)
        {
            if (primary == null)
            {
                return fallback ?? new GpuTelemetry();
            }
            if (fallback == null)
            {
                return primary;
            }

            primary.temperature = primary.temperature ?? fallback.temperature;
            primary.memoryTemperature = primary.memoryTemperature ?? fallback.memoryTemperature;
            primary.usage = primary.usage ?? fallback.usage;
            primary.memoryUsage = primary.memoryUsage ?? fallback.memoryUsage;
            primary.videoUsage = primary.videoUsage ?? fallback.videoUsage;
            primary.coreClock = primary.coreClock ?? fallback.coreClock;
            primary.memoryClock = primary.memoryClock ?? fallback.memoryClock;
            primary.gpcSlowdown = primary.gpcSlowdown ?? fallback.gpcSlowdown;
            primary.powerDraw = primary.powerDraw ?? fallback.powerDraw;
            primary.powerSource = string.IsNullOrWhiteSpace(primary.powerSource) ? fallback.powerSource : primary.powerSource;
            // The limit is taken from fallback when primary has none, or when primary's source is
            // not GPUMON/NVAPI and fallback's source is current or enforced; e.g. primary "NVML"
            // 150 W and fallback SMI enforced 140 W gives 140 W, while an NVAPI-sourced primary
            // keeps its value.
            if (fallback.powerLimit.HasValue)
            {
                var primaryLimitMissing = !primary.powerLimit.HasValue;
                var fallbackLimitMoreCurrent = !IsPrivatePowerLimitSource(primary.powerLimitSource)
                    && IsCurrentPowerLimitSource(fallback.powerLimitSource);
                if (primaryLimitMissing || fallbackLimitMoreCurrent)
                {
                    primary.powerLimit = fallback.powerLimit;
                    primary.powerLimitSource = fallback.powerLimitSource;
                }
            }
            primary.temperatureLimit = primary.temperatureLimit ?? fallback.temperatureLimit;
            primary.targetTemperature = primary.targetTemperature ?? fallback.targetTemperature;
            primary.fanSpeed = primary.fanSpeed ?? fallback.fanSpeed;
            primary.voltage = primary.voltage ?? fallback.voltage;
            primary.pState = string.IsNullOrWhiteSpace(primary.pState) ? fallback.pState : primary.pState;
            primary.pStateIndex = primary.pStateIndex ?? fallback.pStateIndex;
            primary.dNotifierLevel = primary.dNotifierLevel ?? fallback.dNotifierLevel;
            primary.dNotifierLabel = string.IsNullOrWhiteSpace(primary.dNotifierLabel) ? fallback.dNotifierLabel : primary.dNotifierLabel;
            primary.perfCapReason = string.IsNullOrWhiteSpace(primary.perfCapReason) ? fallback.perfCapReason : primary.perfCapReason;
            primary.perfCapReasonFlags = primary.perfCapReasonFlags == null || primary.perfCapReasonFlags.Count == 0
                ? fallback.perfCapReasonFlags
                : primary.perfCapReasonFlags;
            // Uses primary's power draw, already merged at this point, before fallback's TGP: with
            // no primary TGP and a fallback draw of 120 W, both draw and TGP end up 120 W.
            primary.tgpPower = primary.tgpPower ?? primary.powerDraw ?? fallback.tgpPower;
            primary.totalSystemPower = primary.totalSystemPower ?? fallback.totalSystemPower;
            primary.tppMeasuredWatts = primary.tppMeasuredWatts ?? fallback.tppMeasuredWatts;
            primary.acTargetTppLimitWatts = primary.acTargetTppLimitWatts ?? fallback.acTargetTppLimitWatts;
            primary.nvvddPower = primary.nvvddPower ?? fallback.nvvddPower;
            primary.fbvddPower = primary.fbvddPower ?? fallback.fbvddPower;
            primary.msvddPower = primary.msvddPower ?? fallback.msvddPower;
            primary.nvvddVoltage = primary.nvvddVoltage ?? fallback.nvvddVoltage;
            primary.fbvddVoltage = primary.fbvddVoltage ?? fallback.fbvddVoltage;
            primary.msvddVoltage = primary.msvddVoltage ?? fallback.msvddVoltage;
            primary.nvvddSensedVoltage = primary.nvvddSensedVoltage ?? fallback.nvvddSensedVoltage;
            primary.pcieGpuGen = primary.pcieGpuGen ?? fallback.pcieGpuGen;
            primary.pcieGpuLinkWidth = primary.pcieGpuLinkWidth ?? fallback.pcieGpuLinkWidth;
            return primary;
        }

        /// <summary>
        /// Case-insensitive substring test for "GPUMON" or "NVAPI"; null or blank sources are not
        /// private.
        /// </summary>
        private static bool IsPrivatePowerLimitSource(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return false;
            }
            return source.IndexOf("GPUMON", StringComparison.OrdinalIgnoreCase) >= 0
                || source.IndexOf("NVAPI", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A private source always counts as current; otherwise "current" or "enforced" anywhere in
        /// the text does, case-insensitively.
        /// </summary>
        private static bool IsCurrentPowerLimitSource(string source)
        {
            if (IsPrivatePowerLimitSource(source))
            {
                return true;
            }
            if (string.IsNullOrWhiteSpace(source))
            {
                return false;
            }
            return source.IndexOf("current", StringComparison.OrdinalIgnoreCase) >= 0
                || source.IndexOf("enforced", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
