/*
 * Turns a JSON settings object into GPU driver writes and builds the GPU state records reported
 * back. Each Apply helper reads one property, clamps or snaps it, and calls NvapiClient, an
 * nvidia-smi process or an NVML delegate. It then appends a line to a shared message list and may
 * set the shared ref flags anyApplied and anyFailed, which BuildApplyMessage condenses into one
 * summary at the end. ApplyVfCurveLock reads a ref flag that the eight-argument
 * ApplyVfCurveOffsets sets, so it must run after that overload. The rest starts nvidia-smi, starts
 * and stops NVML, lists adapters through WMI and parses PnP hardware IDs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using ElneTix.Services;

namespace ElneTix.Core
{
    public sealed partial class GpuOverclockController
    {
        /// <summary>
        /// A missing targetTemperature property returns without a message or any flag change, so an
        /// unset field never counts as applied or failed.
        /// </summary>
        private static void ApplyTargetTemperature(
            JsonElement settings,
            int index,
            List<string> messages,
            ref bool anyApplied,
            ref bool anyFailed)
        {
            JsonElement element;
            if (!settings.TryGetProperty("targetTemperature", out element))
            {
                return;
            }

            // An unreadable value falls back to 87, then it is capped at 87 and raised to
            // GpuMonTargetTemperatureMinCelsius; for example 95 becomes 87. The outer Math.Max
            // runs last, so the minimum constant wins if the two bounds ever cross.
            var target = Math.Max(GpuMonTargetTemperatureMinCelsius, Math.Min(87d, ReadJsonDouble(element, 87d)));
            var result = NvapiClient.TryApplyTargetTemperature(index, target);
            if (result.success)
            {
                messages.Add(result.message);
                anyApplied = true;
            }
            else
            {
                // NvapiClient may return a null message on failure, so a fixed fallback text keeps
                // the message list free of nulls.
                messages.Add(result.message ?? "目标温度：当前驱动未开放写入接口。");
                anyFailed = true;
            }
        }

        private static void ApplyPStateIndex(
            JsonElement settings,
            int index,
            List<string> messages,
            ref bool anyApplied,
            ref bool anyFailed)
        {
            JsonElement element;
            if (!settings.TryGetProperty("pStateIndex", out element))
            {
                return;
            }

            // An unreadable value becomes -1, and the value is clamped to -1..32, so 40 becomes
            // 32. The value -1 is also what ApplyNvapiPStateReset sends to restore the default.
            var target = Clamp(ReadJsonInt(element, -1), -1, 32);
            // The pStateHigherLocking flag is read from the same top-level settings object, not
            // from the pStateIndex element, and defaults to false when absent.
            var forceHigher = ReadBool(settings, "pStateHigherLocking", false);
            var result = NvapiClient.TryApplyPState(index, target, forceHigher);
            if (result.success)
            {
                messages.Add(result.message);
                anyApplied = true;
            }
            else
            {
                messages.Add(result.message ?? "P-State：当前驱动未开放写入接口。");
                anyFailed = true;
            }
        }

        private static void ApplyDNotifierLevel(
            JsonElement settings,
            int index,
            List<string> messages,
            ref bool anyApplied,
            ref bool anyFailed)
        {
            JsonElement element;
            if (!settings.TryGetProperty("dNotifierLevel", out element))
            {
                return;
            }

            // The level is clamped to 1..5 with 1 as the default for unreadable input. Level 1 is
            // also the value ApplyNvapiDNotifierReset writes.
            var target = Clamp(ReadJsonInt(element, 1), 1, 5);
            var result = NvapiClient.TryApplyDNotifierLevel(index, target);
            if (result.success)
            {
                messages.Add(result.message);
                anyApplied = true;
            }
            else
            {
                messages.Add(result.message ?? "D-Notifier：当前驱动未开放写入接口。");
                anyFailed = true;
            }
        }

        /// <summary>
        /// A reset needs no settings input. Only success changes a flag. When the backend reports
        /// itself unavailable nothing is added at all, and an available-but-failed reset adds a
        /// message but leaves anyFailed unchanged.
        /// </summary>
        private static void ApplyNvapiPStateReset(int index, List<string> messages, ref bool anyApplied, ref bool anyFailed)
        {
            var result = NvapiClient.TryApplyPState(index, -1, false);
            if (result.success)
            {
                messages.Add("P-State：已恢复默认。");
                anyApplied = true;
            }
            else if (result.available)
            {
                messages.Add("P-State 恢复默认：" + result.message);
            }
        }

        private static void ApplyNvapiDNotifierReset(int index, List<string> messages, ref bool anyApplied, ref bool anyFailed)
        {
            // Writing level 1 is how this reset returns the D-Notifier to its D1 setting.
            var result = NvapiClient.TryApplyDNotifierLevel(index, 1);
            if (result.success)
            {
                messages.Add("D-Notifier：已恢复 D1 Unlimited。");
                anyApplied = true;
            }
            else if (result.available)
            {
                messages.Add("D-Notifier 恢复默认：" + result.message);
            }
        }

        private static void ApplyNvapiGpuClockLimitReset(int index, List<string> messages, ref bool anyApplied, ref bool anyFailed)
        {
            // A limit of -1 is the value passed to clear the GPU clock limit.
            var result = NvapiClient.TryApplyGpuClockLimit(index, -1);
            if (result.success)
            {
                messages.Add("GPU clock limit：已清除。");
                anyApplied = true;
            }
            else if (result.available)
            {
                messages.Add("GPU clock limit 清除：" + result.message);
            }
        }

        /// <summary>
        /// Unlike the other reset helpers, a failure from an available backend here sets anyFailed,
        /// so it affects the summary from BuildApplyMessage.
        /// </summary>
        private static void ApplyAfterburnerVfCurveReset(int index, List<string> messages, ref bool anyApplied, ref bool anyFailed)
        {
            var result = NvapiClient.TryResetAfterburnerVfCurve(index);
            if (result.success)
            {
                messages.Add(result.message);
                anyApplied = true;
            }
            else if (result.available)
            {
                messages.Add(result.message);
                anyFailed = true;
            }
        }

        /// <summary>
        /// Four power-limit fields are queried in one CSV row, and column indexes 0 to 3 are passed
        /// in the same order the fields were named. A failed nvidia-smi run yields null rather than
        /// an exception.
        /// </summary>
        private static double? ReadSmiPowerLimit(int index)
        {
            var readResult = RunNvidiaSmi(
                index,
                "--query-gpu=enforced.power.limit,gpu.power.current_limit,power.limit,gpu.power.requested_limit",
                "--format=csv,noheader,nounits");
            if (!readResult.success)
            {
                return null;
            }

            return FirstNonNullPowerLimit(SplitCsvLine(readResult.output), 0, 1, 2, 3);
        }

        private static void ApplySmiClockLock(
            JsonElement settings,
            string property,
            string label,
            string command,
            List<int> supportedClocks,
            int index,
            List<string> messages,
            ref bool anyApplied,
            ref bool anyFailed)
        {
            JsonElement element;
            if (!settings.TryGetProperty(property, out element))
            {
                return;
            }

            // When the property exists but cannot be read as an int, the target defaults to the
            // highest supported clock. A null or empty list gives 0.
            var max = supportedClocks != null && supportedClocks.Count > 0 ? supportedClocks.Max() : 0;
            var target = ReadJsonInt(element, max);
            // The requested value is snapped to a supported clock. A result of zero or less is
            // reported as invalid and counts as a failure without starting nvidia-smi.
            var clock = NearestClock(supportedClocks, target);
            if (clock <= 0)
            {
                messages.Add(label + "：频率值无效。");
                anyFailed = true;
                return;
            }

            // The clock is sent as a min,max pair with both ends equal, for example 1800,1800,
            // which pins the clock to that single value.
            var result = RunNvidiaSmi(index, command, string.Format("{0},{1}", clock, clock));
            if (result.success)
            {
                messages.Add(string.Format("{0}：已锁定到 {1} MHz。", label, clock));
                anyApplied = true;
            }
            else
            {
                messages.Add(label + "：" + result.ErrorText);
                anyFailed = true;
            }
        }

        /// <summary>
        /// Acts only when vfCurve is an object whose lockSelected is literally true; the smi and
        /// index arguments are not read here. It relies on afterburnerStyleVfLockApplied from the
        /// ApplyVfCurveOffsets overload that exposes it.
        /// </summary>
        private static void ApplyVfCurveLock(
            JsonElement settings,
            SmiCapabilities smi,
            int index,
            bool afterburnerStyleVfLockApplied,
            List<string> messages,
            ref bool anyApplied,
            ref bool anyFailed)
        {
            JsonElement curve;
            if (!settings.TryGetProperty("vfCurve", out curve) || curve.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            JsonElement lockSelectedElement;
            if (!(curve.TryGetProperty("lockSelected", out lockSelectedElement) &&
                  lockSelectedElement.ValueKind == JsonValueKind.True))
            {
                return;
            }

            if (afterburnerStyleVfLockApplied)
            {
                messages.Add("电压/频率曲线：Afterburner 同款锁点已写入，未再叠加 GPU clock limit。");
                return;
            }

            // A missing lock records a failure only when nothing has failed yet. If an earlier
            // step already set anyFailed, for example the VF write itself, no second message is
            // added.
            if (!anyFailed)
            {
                messages.Add("电压/频率曲线：Afterburner 同款锁点未写入，未再使用 GPU clock limit 兜底。");
                anyFailed = true;
            }
        }

        private static void ApplyVfCurveOffsets(
            JsonElement settings,
            int index,
            SmiCapabilities smi,
            GpuTelemetry telemetry,
            List<string> messages,
            ref bool anyApplied,
            ref bool anyFailed)
        {
            // This overload is for callers that do not need to know whether the selected-point
            // lock was written; the flag is kept in a local and dropped.
            var afterburnerStyleVfLockApplied = false;
            ApplyVfCurveOffsets(settings, index, smi, telemetry, messages, ref anyApplied, ref anyFailed, ref afterburnerStyleVfLockApplied);
        }

        private static void ApplyVfCurveOffsets(
            JsonElement settings,
            int index,
            SmiCapabilities smi,
            GpuTelemetry telemetry,
            List<string> messages,
            ref bool anyApplied,
            ref bool anyFailed,
            ref bool afterburnerStyleVfLockApplied)
        {
            JsonElement curve;
            if (!settings.TryGetProperty("vfCurve", out curve) || curve.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            JsonElement points;
            if (!curve.TryGetProperty("points", out points) || points.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            // Change detection has two modes. Once any point carries a changed property, only
            // changed:true counts, and offsetMhz is ignored for every later point. Points before
            // the first flagged point are still judged by a non-zero offsetMhz. For example,
            // [{offsetMhz:15},{changed:false}] counts as a change, while
            // [{changed:false},{offsetMhz:15}] does not.
            var hasEffectiveVoltageChange = false;
            var explicitChangeFlags = false;
            var lockSelectedElement = default(JsonElement);
            var hasLockSelected = curve.TryGetProperty("lockSelected", out lockSelectedElement) &&
                                  lockSelectedElement.ValueKind == JsonValueKind.True;
            foreach (var point in points.EnumerateArray())
            {
                JsonElement changedElement;
                if (point.TryGetProperty("changed", out changedElement))
                {
                    explicitChangeFlags = true;
                    if (changedElement.ValueKind == JsonValueKind.True)
                    {
                        hasEffectiveVoltageChange = true;
                        break;
                    }

                    continue;
                }

                if (!explicitChangeFlags && Math.Abs(ReadInt(point, "offsetMhz", 0)) > 0)
                {
                    hasEffectiveVoltageChange = true;
                    break;
                }
            }

            // A valid selected lock point forces the write even when no offsets changed, so
            // lock-only requests still reach the backend.
            if (hasLockSelected && HasAfterburnerStyleSelectedVfLock(curve, points))
            {
                hasEffectiveVoltageChange = true;
                explicitChangeFlags = true;
            }

            // Without any effective change the curve is not written and the flags stay untouched.
            if (!hasEffectiveVoltageChange)
            {
                return;
            }

            // The available flag on the result separates a backend that ran and may have failed
            // from one that could not be used. Both paths add a message, and a failure from either
            // sets anyFailed.
            var afterburnerResult = NvapiClient.TryApplyAfterburnerVfCurve(index, curve, smi, telemetry);
            if (afterburnerResult.available)
            {
                var prefix = hasLockSelected
                    ? "电压/频率曲线：Afterburner 同款锁点。"
                    : string.Empty;
                messages.Add(prefix + afterburnerResult.message);
                if (afterburnerResult.success)
                {
                    anyApplied = true;
                    if (hasLockSelected)
                    {
                        // The lock flag is set only when the write succeeded and a lock was
                        // selected. This is the value ApplyVfCurveLock checks afterwards.
                        afterburnerStyleVfLockApplied = true;
                    }
                }
                else
                {
                    anyFailed = true;
                }
                return;
            }

            messages.Add("Afterburner VF 曲线：" + afterburnerResult.message);
            anyFailed = true;
        }

        /// <summary>
        /// selectedIndex is a zero-based position in the points array. The point there must have
        /// positive voltageMv and frequencyMhz, so selectedIndex 5 with three points returns false,
        /// and so does a point with frequencyMhz 0.
        /// </summary>
        private static bool HasAfterburnerStyleSelectedVfLock(JsonElement curve, JsonElement points)
        {
            JsonElement lockSelectedElement;
            if (!(curve.TryGetProperty("lockSelected", out lockSelectedElement) &&
                  lockSelectedElement.ValueKind == JsonValueKind.True))
            {
                return false;
            }

            var selectedIndex = ReadInt(curve, "selectedIndex", -1);
            if (selectedIndex < 0 || points.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            var pointIndex = 0;
            foreach (var point in points.EnumerateArray())
            {
                if (pointIndex == selectedIndex)
                {
                    var voltageMv = ReadInt(point, "voltageMv", 0);
                    var frequencyMhz = ReadInt(point, "frequencyMhz", 0);
                    return voltageMv > 0 && frequencyMhz > 0;
                }

                pointIndex++;
            }

            return false;
        }

        /// <summary>
        /// Same snapping and min,max locking as ApplySmiClockLock, but the frequency is passed in
        /// directly instead of being read from settings. An invalid snapped clock fails without
        /// running nvidia-smi.
        /// </summary>
        private static void ApplySmiClockValue(
            int index,
            string label,
            string command,
            int frequency,
            List<int> supportedClocks,
            List<string> messages,
            ref bool anyApplied,
            ref bool anyFailed)
        {
            var clock = NearestClock(supportedClocks, frequency);
            if (clock <= 0)
            {
                messages.Add(label + "：频率值无效。");
                anyFailed = true;
                return;
            }

            var result = RunNvidiaSmi(index, command, string.Format("{0},{1}", clock, clock));
            if (result.success)
            {
                messages.Add(string.Format("{0}：已锁定到 {1} MHz。", label, clock));
                anyApplied = true;
            }
            else
            {
                messages.Add(label + "：" + result.ErrorText);
                anyFailed = true;
            }
        }

        /// <summary>
        /// Resets graphics clocks, then memory clocks, then application clocks, as three separate
        /// nvidia-smi runs. A failing step does not stop the ones after it.
        /// </summary>
        private static void ApplySmiReset(int index, List<string> messages, ref bool anyApplied, ref bool anyFailed)
        {
            ApplySmiGraphicsClockReset(index, messages, ref anyApplied, ref anyFailed);
            ApplySmiCommand(index, "显存锁定频率恢复默认", "-rmc", messages, ref anyApplied, ref anyFailed);
            ApplySmiCommand(index, "应用频率恢复默认", "-rac", messages, ref anyApplied, ref anyFailed);
        }

        private static void ApplySmiGraphicsClockReset(int index, List<string> messages, ref bool anyApplied, ref bool anyFailed)
        {
            ApplySmiCommand(index, "核心锁定频率恢复默认", "-rgc", messages, ref anyApplied, ref anyFailed);
        }

        private static void ApplySmiCommand(
            int index,
            string label,
            string command,
            List<string> messages,
            ref bool anyApplied,
            ref bool anyFailed)
        {
            var result = RunNvidiaSmi(index, command);
            if (result.success)
            {
                messages.Add(label + "：已应用。");
                anyApplied = true;
            }
            else if (result.output.IndexOf("not supported", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     result.error.IndexOf("not supported", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                messages.Add(label + "：当前显卡不支持。");
            }
            else
            {
                messages.Add(label + "：" + result.ErrorText);
                anyFailed = true;
            }
        }

        /// <summary>
        /// NotSupported and FunctionNotFound return codes add no message and set no flag. A missing
        /// export (EntryPointNotFoundException) adds a message without failing, and any other
        /// exception or return code sets anyFailed.
        /// </summary>
        private static void ApplyNvmlCommand(string label, Func<NvmlReturn> command, List<string> messages, ref bool anyApplied, ref bool anyFailed)
        {
            try
            {
                var rc = command();
                if (rc == NvmlReturn.Success)
                {
                    messages.Add(label + "：已应用。");
                    anyApplied = true;
                }
                else if (rc != NvmlReturn.NotSupported && rc != NvmlReturn.FunctionNotFound)
                {
                    messages.Add(label + "：" + NvmlErrorMessage(rc));
                    anyFailed = true;
                }
            }
            catch (EntryPointNotFoundException)
            {
                messages.Add(label + "：当前驱动缺少该接口。");
            }
            catch (Exception ex)
            {
                messages.Add(label + "：" + ex.Message);
                anyFailed = true;
            }
        }

        /// <summary>
        /// Any exception from the call is swallowed and reported as false, so callers only learn
        /// whether the call returned Success.
        /// </summary>
        private static bool TryNvmlCall(Func<NvmlReturn> call)
        {
            try
            {
                return call() == NvmlReturn.Success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The checks run in order: everything applied with no failure gives the full-success text,
        /// and any success alongside a failure gives the partial text without the details. Only
        /// when nothing applied are the collected messages joined with spaces. With no messages at
        /// all, a fixed "nothing to apply" text is returned.
        /// </summary>
        private static string BuildApplyMessage(List<string> messages, bool anyApplied, bool anyFailed)
        {
            if (anyApplied && !anyFailed)
            {
                return "显卡超频设置已应用。";
            }

            if (anyApplied)
            {
                return "部分显卡超频设置已应用，其余项目被驱动拒绝或当前机型不支持。";
            }

            if (messages.Count > 0)
            {
                return string.Join(" ", messages.ToArray());
            }

            return "没有可应用的显卡超频项目。";
        }

        /// <summary>
        /// Uses a default timeout of 8000 ms.
        /// </summary>
        private static CommandResult RunNvidiaSmi(int? index, params string[] args)
        {
            return RunNvidiaSmi(index, 8000, args);
        }

        private static CommandResult RunNvidiaSmi(int? index, int timeoutMs, params string[] args)
        {
            try
            {
                // A device index is placed first as "-i N", with negative indexes clamped to 0.
                // Null, empty or whitespace arguments are dropped, so a caller may pass optional
                // parts as empty strings.
                var allArgs = new List<string>();
                if (index.HasValue)
                {
                    allArgs.Add("-i");
                    allArgs.Add(Math.Max(0, index.Value).ToString(CultureInfo.InvariantCulture));
                }
                if (args != null)
                {
                    allArgs.AddRange(args.Where(arg => !string.IsNullOrWhiteSpace(arg)));
                }

                var psi = new ProcessStartInfo
                {
                    FileName = "nvidia-smi.exe",
                    Arguments = string.Join(" ", allArgs.Select(EscapeArgument)),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                using (var process = Process.Start(psi))
                {
                    if (process == null)
                    {
                        return CommandResult.Fail("无法启动 nvidia-smi。");
                    }

                    // Both redirected streams start draining before WaitForExit. Waiting first
                    // could leave the child blocked on a full pipe buffer until the timeout.
                    var stdoutTask = process.StandardOutput.ReadToEndAsync();
                    var stderrTask = process.StandardError.ReadToEndAsync();
                    // The wait is never shorter than 500 ms. On timeout the process is killed, and
                    // a failed kill is only logged before the timeout result is returned.
                    if (!process.WaitForExit(Math.Max(500, timeoutMs)))
                    {
                        try { process.Kill(); }
                        catch (Exception ex) { Logger.LogWarning(ex, "Failed to kill nvidia-smi process after timeout"); }
                        return CommandResult.Fail("nvidia-smi 执行超时。");
                    }

                    var stdout = stdoutTask.GetAwaiter().GetResult();
                    var stderr = stderrTask.GetAwaiter().GetResult();
                    // Success means exit code 0. Output and error are never null here, which
                    // ApplySmiCommand relies on when it searches them.
                    return new CommandResult
                    {
                        success = process.ExitCode == 0,
                        output = stdout ?? string.Empty,
                        error = stderr ?? string.Empty
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as nvidia-smi.exe not being found on the path, becomes a
                // failed result carrying the exception message.
                return CommandResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Empty input becomes a pair of quotes so the argument keeps its position. Text without a
        /// space, tab or quote passes unchanged, and anything else is wrapped in quotes with each
        /// quote backslash-escaped, so a"b c becomes "a\"b c".
        /// </summary>
        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value)) return "\"\"";
            if (value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Each field falls back to the matching value from fallback when the key is absent, so a
        /// partial JSON object only overrides what it names. The fallback argument must not be
        /// null.
        /// </summary>
        private static GpuOverclockCompatibility ReadCompatibility(JsonElement root, GpuOverclockCompatibility fallback)
        {
            return new GpuOverclockCompatibility
            {
                hardwareControl = ReadBool(root, "hardwareControl", fallback.hardwareControl),
                lowLevelIoDriver = ReadBool(root, "lowLevelIoDriver", fallback.lowLevelIoDriver),
                lowLevelAccess = ReadString(root, "lowLevelAccess", fallback.lowLevelAccess),
                restoreAfterSuspend = ReadBool(root, "restoreAfterSuspend", fallback.restoreAfterSuspend),
                unlockVoltageControl = ReadBool(root, "unlockVoltageControl", fallback.unlockVoltageControl),
                voltageControlMode = ReadString(root, "voltageControlMode", fallback.voltageControlMode),
                unlockVoltageMonitoring = ReadBool(root, "unlockVoltageMonitoring", fallback.unlockVoltageMonitoring),
                forceConstantVoltage = ReadBool(root, "forceConstantVoltage", fallback.forceConstantVoltage)
            };
        }

        private static NvmlResult TryNvmlInit()
        {
            try
            {
                // AlreadyInitialized also counts as success, so a repeated init does not report a
                // failure.
                var rc = nvmlInit_v2();
                if (rc == NvmlReturn.Success || rc == NvmlReturn.AlreadyInitialized)
                {
                    return new NvmlResult { success = true };
                }

                return new NvmlResult { success = false, message = "NVIDIA 驱动接口初始化失败：" + NvmlErrorMessage(rc) };
            }
            catch (DllNotFoundException)
            {
                return new NvmlResult { success = false, message = "未找到 NVIDIA NVML 驱动库。" };
            }
            catch (Exception ex)
            {
                return new NvmlResult { success = false, message = "NVIDIA 驱动接口初始化失败：" + ex.Message };
            }
        }

        /// <summary>
        /// Negative indexes are clamped to 0. Unlike the result-returning helpers, a non-success
        /// code throws InvalidOperationException, so callers must catch it.
        /// </summary>
        private static IntPtr GetNvmlDevice(int index)
        {
            IntPtr device;
            var rc = nvmlDeviceGetHandleByIndex_v2((uint)Math.Max(0, index), out device);
            if (rc != NvmlReturn.Success)
            {
                throw new InvalidOperationException("读取 NVIDIA 显卡失败：" + NvmlErrorMessage(rc));
            }

            return device;
        }

        private static string GetNvmlName(IntPtr device)
        {
            // The name buffer holds 96 characters. A failed call or an empty name yields the
            // generic "NVIDIA GPU".
            var name = new StringBuilder(96);
            if (nvmlDeviceGetName(device, name, (uint)name.Capacity) != NvmlReturn.Success || name.Length <= 0)
            {
                return "NVIDIA GPU";
            }

            return name.ToString();
        }

        /// <summary>
        /// Shutdown errors are logged and never thrown, so this can run in cleanup paths.
        /// </summary>
        private static void TryNvmlShutdown()
        {
            try { nvmlShutdown(); }
            catch (Exception ex) { Logger.LogWarning(ex, "Failed to shutdown NVML"); }
        }

        /// <summary>
        /// Every control is built disabled, with the same message as its reason, but min, max and
        /// default values are still filled in. The toggles and selects are created with writable
        /// false, so they report supported false too.
        /// </summary>
        private static GpuOverclockState BuildUnavailableState(string message)
        {
            return new GpuOverclockState
            {
                available = false,
                backend = "未连接",
                message = message,
                selectedGpu = 0,
                gpus = new List<GpuOverclockGpu>(),
                telemetry = new GpuTelemetry(),
                controls = new GpuOverclockControls
                {
                    coreVoltage = DisabledControl("coreVoltage", "核心电压", "mV", -100, 100, 1, 0, message),
                    coreClockOffset = DisabledControl("coreClockOffset", "核心频率偏移", "MHz", GpuMonCoreClockOffsetMinMhz, GpuMonCoreClockOffsetMaxMhz, 1, 0, message),
                    memoryClockOffset = DisabledControl("memoryClockOffset", "显存频率偏移", "MHz", GpuMonMemoryClockOffsetMinMhz, GpuMonMemoryClockOffsetMaxMhz, 1, 0, message),
                    coreClockLock = DisabledControl("coreClockLock", "核心锁定频率", "MHz", 0, 1, 1, 0, message),
                    memoryClockLock = DisabledControl("memoryClockLock", "显存锁定频率", "MHz", 0, 1, 1, 0, message),
                    gpuClockLimit = DisabledControl("gpuClockLimit", "GPU 频率限制", "MHz", 210, 3200, 15, 0, message),
                    powerLimit = DisabledControl("powerLimit", "GPU TGP", "W", 0, 200, 1, 0, message),
                    temperatureLimit = DisabledControl("temperatureLimit", "温度限制", "°C", GpuMonTargetTemperatureMinCelsius, 87, 1, 87, message),
                    targetTemperature = DisabledControl("targetTemperature", "目标温度", "°C", GpuMonTargetTemperatureMinCelsius, 87, 1, 87, message),
                    pStateIndex = DisabledControl("pStateIndex", "P-State 索引", "", -1, 32, 1, -1, message),
                    dNotifierLevel = SelectControl("dNotifierLevel", "D-Notifier", "", 1, false, message, DefaultDNotifierOptions()),
                    dynamicBoost = ToggleControl("dynamicBoost", "PPAB 动态增强", true, false, message),
                    whisperMode = ToggleControl("whisperMode", "Whisper Mode", false, false, message),
                    whisperModeMode = SelectControl("whisperModeMode", "Whisper 声学档", "", 1, false, message, new[]
                    {
                        new GpuControlOption { value = 0, label = "更安静" },
                        new GpuControlOption { value = 1, label = "安静" },
                        new GpuControlOption { value = 2, label = "均衡" }
                    }),
                    batteryBoost = ToggleControl("batteryBoost", "Battery Boost", false, false, message),
                    cpuPowerLimit = DisabledControl("cpuPowerLimit", "CPU TDP", "W", 5, 150, 1, 45, message),
                    cpuClockLimit = DisabledControl("cpuClockLimit", "CPU 频率限制", "MHz", 400, 6500, 100, 4500, message)
                },
                compatibility = GpuOverclockCompatibility.Default(),
                nvapi = GpuNvapiRuntimeState.Unavailable("未检测到可用 NVIDIA 显卡控制接口。"),
                nvapiPrivate = GpuNvapiPrivateBackendState.Unavailable("未检测到可用 NVIDIA 私有接口。"),
                msiPlatform = GpuMsiPlatformState.Empty(string.Empty, string.Empty, "尚未连接 MSI EC 平台接口。"),
                vfCurve = new GpuVfCurve
                {
                    supported = false,
                    points = new List<GpuVfCurvePoint>(),
                    message = message
                },
                features = new List<GpuFeatureStatus>(),
                notes = new List<string>
                {
                    "显卡控制会在支持的 NVIDIA/AMD/Intel 驱动接口可用时开放。"
                }
            };
        }

        /// <summary>
        /// A degenerate range is widened to one step: min 100, max 100 and step 15 become 100..115.
        /// The value is then clamped into that range, so 130 becomes 115, and the step is raised to
        /// at least 1.
        /// </summary>
        private static GpuControlCapability EnabledControl(string key, string label, string unit, int min, int max, int step, double value, string reason = "")
        {
            if (min >= max)
            {
                max = min + Math.Max(1, step);
            }

            return new GpuControlCapability
            {
                key = key,
                label = label,
                unit = unit,
                supported = true,
                writable = true,
                type = "range",
                min = min,
                max = max,
                step = Math.Max(1, step),
                value = Math.Max(min, Math.Min(max, value)),
                reason = reason
            };
        }

        /// <summary>
        /// Unlike EnabledControl, the range is not widened and the value is not clamped to it; only
        /// the step is raised to at least 1.
        /// </summary>
        private static GpuControlCapability DisabledControl(string key, string label, string unit, int min, int max, int step, double value, string reason)
        {
            return new GpuControlCapability
            {
                key = key,
                label = label,
                unit = unit,
                supported = false,
                writable = false,
                type = "range",
                min = min,
                max = max,
                step = Math.Max(1, step),
                value = value,
                reason = reason
            };
        }

        /// <summary>
        /// Supported mirrors writable, and the bool value is stored as 1 or 0 within a fixed 0..1
        /// range.
        /// </summary>
        private static GpuControlCapability ToggleControl(string key, string label, bool value, bool writable, string reason)
        {
            return new GpuControlCapability
            {
                key = key,
                label = label,
                unit = string.Empty,
                supported = writable,
                writable = writable,
                type = "toggle",
                min = 0,
                max = 1,
                step = 1,
                value = value ? 1 : 0,
                reason = reason
            };
        }

        private static GpuControlCapability SelectControl(string key, string label, string unit, double value, bool writable, string reason, IEnumerable<GpuControlOption> options)
        {
            // Null options become an empty list, and an empty list gives a 0..1 range. Otherwise
            // min and max are the smallest and largest option values, so options 0, 1 and 2 give
            // 0..2.
            var optionList = options == null ? new List<GpuControlOption>() : options.ToList();
            return new GpuControlCapability
            {
                key = key,
                label = label,
                unit = unit,
                supported = writable,
                writable = writable,
                type = "select",
                min = optionList.Count == 0 ? 0 : optionList.Min(option => option.value),
                max = optionList.Count == 0 ? 1 : optionList.Max(option => option.value),
                step = 1,
                value = value,
                reason = reason,
                options = optionList
            };
        }

        private static void AddWmiGpus(List<GpuOverclockGpu> gpus)
        {
            try
            {
                // The NVPCF driver version is read once before the query and attached only to
                // entries classified as NVIDIA.
                var nvpcfVersion = GetNvpcfDriverVersion();
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT Name, PNPDeviceID, DriverVersion FROM Win32_VideoController WHERE Name IS NOT NULL"))
                {
                    // New entries are numbered from the current list length, so WMI indexes follow
                    // any GPUs already added.
                    var index = gpus.Count;
                    foreach (System.Management.ManagementObject item in searcher.Get())
                    {
                        var name = item["Name"]?.ToString()?.Trim();
                        // Adapters whose name matches an existing entry case-insensitively are
                        // skipped, so GPUs already added are not listed twice.
                        if (string.IsNullOrWhiteSpace(name) ||
                            gpus.Any(gpu => string.Equals(gpu.name, name, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        var pnpDeviceId = item["PNPDeviceID"]?.ToString() ?? string.Empty;
                        var driverVersion = item["DriverVersion"]?.ToString()?.Trim() ?? string.Empty;
                        // Vendor checks run in order: the NVIDIA vendor ID or name first, then
                        // VEN_1002, AMD or Radeon, then an Intel name, and otherwise the generic
                        // "GPU". A name containing both NVIDIA and AMD therefore counts as NVIDIA.
                        var vendor = pnpDeviceId.IndexOf("VEN_10DE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0
                            ? "NVIDIA"
                            : pnpDeviceId.IndexOf("VEN_1002", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              name.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              name.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0
                                ? "AMD"
                                : name.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0
                                    ? "Intel"
                                    : "GPU";
                        // WMI entries are always marked not controllable, and only NVIDIA driver
                        // versions go through FormatNvidiaDriverVersion.
                        gpus.Add(new GpuOverclockGpu
                        {
                            index = index++,
                            name = name,
                            vendor = vendor,
                            backend = "WMI",
                            controllable = false,
                            deviceId = ExtractPnpDeviceId(pnpDeviceId),
                            subsystemId = ExtractPnpSubsystemId(pnpDeviceId),
                            subVendorId = ExtractPnpSubVendorId(pnpDeviceId),
                            driverVersion = vendor == "NVIDIA" ? FormatNvidiaDriverVersion(driverVersion) : driverVersion,
                            nvpcfDriverVersion = vendor == "NVIDIA" ? nvpcfVersion : string.Empty
                        });
                    }
                }
            }
            catch (Exception ex) { Logger.LogWarning(ex, "Failed to query GPU information via WMI"); }
        }

        /// <summary>
        /// Each entry is copied field by field into a new object, so edits to the returned list do
        /// not reach the source. Null input gives an empty list.
        /// </summary>
        private static List<GpuOverclockGpu> CloneGpuOverclockGpus(IEnumerable<GpuOverclockGpu> gpus)
        {
            if (gpus == null)
            {
                return new List<GpuOverclockGpu>();
            }

            return gpus.Select(gpu => new GpuOverclockGpu
            {
                index = gpu.index,
                name = gpu.name,
                vendor = gpu.vendor,
                backend = gpu.backend,
                controllable = gpu.controllable,
                deviceId = gpu.deviceId,
                subsystemId = gpu.subsystemId,
                subVendorId = gpu.subVendorId,
                driverVersion = gpu.driverVersion,
                nvpcfDriverVersion = gpu.nvpcfDriverVersion
            }).ToList();
        }

        private static string ExtractSmiDeviceId(string value)
        {
            // Takes the first four characters of the normalized text; anything shorter than four
            // gives an empty string.
            var normalized = NormalizeHex(value);
            return normalized.Length >= 4 ? "0x" + normalized.Substring(0, 4) : string.Empty;
        }

        private static string ExtractSmiSubsystemId(string value)
        {
            var normalized = NormalizeHex(value);
            return normalized.Length >= 4 ? "0x" + normalized.Substring(0, 4) : string.Empty;
        }

        private static string ExtractSmiSubVendorId(string value)
        {
            var normalized = NormalizeHex(value);
            // The sub-vendor ID is characters 4 to 7 of the normalized text, so normalized
            // "1234ABCD" gives "0xABCD", while ExtractSmiSubsystemId gives "0x1234".
            return normalized.Length >= 8 ? "0x" + normalized.Substring(4, 4) : string.Empty;
        }

        private static string ExtractPnpDeviceId(string pnpDeviceId)
        {
            // The hex run after DEV_ is passed to FormatHex4. For example,
            // PCI\VEN_10DE&DEV_1234&SUBSYS_ABCD5678 yields the token "1234".
            return FormatHex4(ExtractPnpToken(pnpDeviceId, "DEV_"));
        }

        private static string ExtractPnpSubsystemId(string pnpDeviceId)
        {
            var subsystem = ExtractPnpToken(pnpDeviceId, "SUBSYS_");
            // SUBSYS_ is followed by eight hex digits, and the subsystem part is the first four.
            // For ABCD5678 that is "ABCD", and a shorter token gives FormatHex4 an empty string.
            return FormatHex4(subsystem.Length >= 4 ? subsystem.Substring(0, 4) : string.Empty);
        }

        private static string ExtractPnpSubVendorId(string pnpDeviceId)
        {
            var subsystem = ExtractPnpToken(pnpDeviceId, "SUBSYS_");
            // The sub-vendor part is the last four of the eight SUBSYS_ digits, "5678" in the
            // ABCD5678 example.
            return FormatHex4(subsystem.Length >= 8 ? subsystem.Substring(4, 4) : string.Empty);
        }

        private static string ExtractPnpToken(string text, string marker)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(marker))
            {
                return string.Empty;
            }

            // The marker is matched case-insensitively, and only its first occurrence is used. A
            // missing marker or blank input gives an empty string.
            var start = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            // Copies consecutive hex digits in upper case and stops at the first non-hex
            // character, so DEV_28a0&SUBSYS gives "28A0".
            for (var i = start + marker.Length; i < text.Length; i++)
            {
                var ch = text[i];
                if (!Uri.IsHexDigit(ch))
                {
                    break;
                }
                sb.Append(char.ToUpperInvariant(ch));
            }

            return sb.ToString();
        }

    }
}
