/*
 * Controls the keyboard backlight level, makes the backlight visible after SteelSeries lighting is
 * applied, builds battery charge-state text, and assembles GPU overclock and telemetry state from
 * driver data plus MSI platform data. Backlight changes go through EC register writes first, then
 * WMI up/down step commands, and every write is checked by reading the level back after a short
 * sleep. GPU overclock requests go to the driver controller, and MSI WMI platform events are tried
 * only when the driver result is failed or partial. The shared _ec connection and the lazily
 * cached _msiWmiAuxiliary channel carry all hardware access.
 */
using System;
using System.Windows.Forms;
using ElneTix.Core;
using ElneTix.Services;
using static ElneTix.DriverUpdateService;

namespace ElneTix
{
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Management;
    using System.Threading;
    using System.IO.Compression;
    
    public partial class MainForm : Form
    {
        /// <summary>
        /// Picks the first source that has data. Non-empty event flags are joined with " / ". With
        /// no Windows fallback, the raw status is shown as four hex digits (18 gives "0x0012"), or
        /// null when there is no status. Otherwise labels are built from the Windows status.
        /// </summary>
        private static string BuildBatteryChargeStateText(string[] statusFlags, int? status, WindowsBatteryStatusFallback windowsStatus)
        {
            var eventFlags = statusFlags ?? new string[0];
            if (eventFlags.Length > 0) return string.Join(" / ", eventFlags);

            if (windowsStatus == null)
            {
                return status.HasValue ? string.Format("0x{0:X4}", status.Value) : null;
            }

            List<string> fallbackFlags = new List<string>();
            if (windowsStatus.Critical == true) fallbackFlags.Add("电池严重告警");
            if (windowsStatus.PowerOnline == true) fallbackFlags.Add("外接电源");
            if (windowsStatus.Charging == true) fallbackFlags.Add("正在充电");
            if (windowsStatus.Discharging == true) fallbackFlags.Add("正在放电");
            // Nullable flags count as set only when exactly true. For example, PowerOnline true
            // with Charging null and Discharging false gives "外接电源 / 未充放电". If every flag is unset
            // the method returns null, not an empty string.
            if (windowsStatus.PowerOnline == true && windowsStatus.Charging != true && windowsStatus.Discharging != true)
                fallbackFlags.Add("未充放电");

            return fallbackFlags.Count > 0 ? string.Join(" / ", fallbackFlags) : null;
        }
        /// <summary>
        /// A root array uses its first element, so [{"brightness":2}] applies level 2. An empty
        /// array falls back to the array itself, and TryGetProperty then throws on a non-object. A
        /// fractional or non-numeric brightness makes GetInt32 throw. Bad JSON does the same, and
        /// every one of these ends as false through the catch.
        /// </summary>
        private bool ApplyKeyboardBacklightPayload(string json)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement target = root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0
                        ? root[0]
                        : root;

                    JsonElement brightnessElement;
                    if (!target.TryGetProperty("brightness", out brightnessElement))
                    {
                        return false;
                    }

                    return ApplyKeyboardBacklight(brightnessElement.GetInt32());
                }
            }
            catch
            {
                return false;
            }
        }

        private MsiKeyboardLightingController.LightingOperationResult ApplyKeyboardLighting(string lightingJson)
        {
            var result = _keyboardLighting.Apply(lightingJson);
            // The backlight is made visible only for the SteelSeries device the apply wrote to;
            // preparation swallows its own errors.
            if (result.success)
            {
                // state may be null; deviceType is then passed as null and checked by the
                // SteelSeries test.
                PrepareSteelSeriesKeyboardBacklightForLightingApply(result.state?.deviceType);
            }

            return result;
        }

        /// <summary>
        /// Uses level 3 as the preferred visible level. All exceptions are swallowed so the
        /// lighting result already returned is never changed by backlight preparation.
        /// </summary>
        private void PrepareSteelSeriesKeyboardBacklightForLightingApply(string deviceType)
        {
            try
            {
                if (!IsSteelSeriesKeyboardLightingDevice(deviceType))
                {
                    return;
                }

                ForceKeyboardBacklightVisibleForSteelSeries(3);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clamps the preferred level to 1..3 so this path never switches the backlight off. It
        /// runs up to three escalating attempts, and `changed` collects whether any of them
        /// reported sending something.
        /// </summary>
        private void ForceKeyboardBacklightVisibleForSteelSeries(int preferredLevel)
        {
            try
            {
                int targetLevel = Math.Max(1, Math.Min(3, preferredLevel));
                bool changed = false;

                if (_ec != null)
                {
                    // 先用 EC 寄存器强制切到可见亮度；MsiWmiInterface.SetKeyboardBacklight 对
                    // SteelSeries 机型会额外走平台事件和亮度档位重置，容易把效果刚刷出来就盖掉。
                    changed |= ApplyKeyboardBacklightByEcRegisters(targetLevel, true);
                }

                int currentLevel;
                // Runs a full reset-and-step only when the level cannot be read or reads as off. A
                // readable non-zero level is left as it is.
                if (!TryReadKeyboardBacklightLevel(out currentLevel) || currentLevel <= 0)
                {
                    changed |= ResetAndStepKeyboardBacklightToLevel(targetLevel);
                }

                // Last resort when nothing reported a change: a single step up, used only when the
                // target is the maximum.
                if (!changed && targetLevel >= 3)
                {
                    changed |= SendKeyboardBacklightStep(true);
                }

                // The 90 ms pause happens only when some request went out; with nothing sent the
                // method returns without delay.
                if (changed)
                {
                    Thread.Sleep(90);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Requires _ec and returns false without it. The value is clamped to 0..3 (5 becomes 3, -1
        /// becomes 0). If the read-back level already equals the target, nothing is written.
        /// Otherwise it tries EC registers, then WMI steps from the known level, or a full reset
        /// when the level is unknown, verifying after each attempt.
        /// </summary>
        private bool ApplyKeyboardBacklight(int value)
        {
            if (_ec == null)
            {
                return false;
            }

            int targetLevel = Math.Max(0, Math.Min(3, value));
            int currentLevel;
            bool canReadLevel = TryReadKeyboardBacklightLevel(out currentLevel);
            if (canReadLevel && currentLevel == targetLevel)
            {
                return true;
            }

            bool requested = ApplyKeyboardBacklightByEcRegisters(targetLevel);
            if (VerifyKeyboardBacklightLevel(targetLevel))
            {
                return true;
            }

            if (canReadLevel)
            {
                requested |= StepKeyboardBacklightToLevel(currentLevel, targetLevel);
                if (VerifyKeyboardBacklightLevel(targetLevel))
                {
                    return true;
                }
            }
            else
            {
                requested |= ResetAndStepKeyboardBacklightToLevel(targetLevel);
                if (VerifyKeyboardBacklightLevel(targetLevel))
                {
                    return true;
                }
            }

            int fallbackLevel;
            // Final outcome: true only when some request reported success and the level cannot be
            // read back to disprove it. A readable but wrong level gives false.
            return requested && !TryReadKeyboardBacklightLevel(out fallbackLevel);
        }

        /// <summary>
        /// Callers check _ec for null before calling. In SteelSeries-safe mode the generic
        /// SetKeyboardBacklight call is skipped and only one register is tried.
        /// </summary>
        private bool ApplyKeyboardBacklightByEcRegisters(int level, bool steelSeriesSafe = false)
        {
            bool requested = false;

            if (!steelSeriesSafe)
            {
                requested |= _ec.SetKeyboardBacklight((byte)level);
            }

            requested |= SetKeyboardBacklightMode(level);

            foreach (byte register in ResolveKeyboardBacklightWriteRegisters(steelSeriesSafe))
            {
                int currentRegister = _ec.ReadEc(register);
                // A register is written only when its current content already looks like a
                // backlight value. Registers holding anything else are left untouched.
                if (IsKeyboardBacklightRegisterValue(register, currentRegister))
                {
                    byte expectedValue = BuildKeyboardBacklightRegisterValue(level);
                    requested |= _ec.WriteEc(register, expectedValue);
                    Thread.Sleep(DwmWaCaptionColor);
                    // Returns as soon as one register write verifies, so later registers are not
                    // written.
                    if (VerifyKeyboardBacklightLevel(level))
                    {
                        return true;
                    }
                }
            }

            return requested;
        }

        /// <summary>
        /// Safe mode restricts writes to the first entry of KeyboardBacklightRegisters; normal mode
        /// uses the whole list in its stored order.
        /// </summary>
        private static IEnumerable<byte> ResolveKeyboardBacklightWriteRegisters(bool steelSeriesSafe)
        {
            if (!steelSeriesSafe)
            {
                return KeyboardBacklightRegisters;
            }

            return new[] { KeyboardBacklightRegisters[0] };
        }

        /// <summary>
        /// Adjusts mode register 0x2C only for a non-zero level on a connected EC. Mode 0x00
        /// returns true without a write. Mode 0x08 is rewritten to 0x00 and the write result is
        /// returned. Any other mode is left alone and gives false.
        /// </summary>
        private bool SetKeyboardBacklightMode(int level)
        {
            if (level <= 0 || _ec == null || !_ec.IsConnected)
            {
                return false;
            }

            int currentMode = _ec.ReadEc(0x2C);
            switch (currentMode)
            {
                case 0x00:
                case 0x08:
                    return currentMode == 0x00 || _ec.WriteEc(0x2C, 0x00);
            }

            return false;
        }

        /// <summary>
        /// Every call sleeps 45 ms before reading, so each verification in the retry chain adds at
        /// least that delay. A register matches only if it passes the value check and its low two
        /// bits equal the clamped target; for example, 0x82 matches target 2.
        /// </summary>
        private bool VerifyKeyboardBacklightLevel(int targetLevel)
        {
            Thread.Sleep(45);

            int normalizedTarget = Math.Max(0, Math.Min(3, targetLevel));
            if (_ec == null || !_ec.IsConnected)
            {
                return false;
            }

            foreach (byte register in KeyboardBacklightRegisters)
            {
                int observed = _ec.ReadEc(register);
                if (IsKeyboardBacklightRegisterValue(register, observed) &&
                    NormalizeKeyboardBacklightValue(observed) == normalizedTarget)
                {
                    return true;
                }
            }

            // If no register matches, the EC's own backlight getter is tried; a negative result
            // counts as unavailable.
            int fallbackLevel = _ec.GetKeyboardBacklight();
            return fallbackLevel >= 0 && Math.Max(0, Math.Min(3, fallbackLevel)) == normalizedTarget;
        }

        /// <summary>
        /// The first register in list order that holds a plausible value decides the level, even if
        /// later registers differ. level stays -1 when nothing can be read.
        /// </summary>
        private bool TryReadKeyboardBacklightLevel(out int level)
        {
            level = -1;
            if (_ec == null || !_ec.IsConnected)
            {
                return false;
            }

            foreach (byte register in KeyboardBacklightRegisters)
            {
                int observed = _ec.ReadEc(register);
                if (IsKeyboardBacklightRegisterValue(register, observed))
                {
                    level = Math.Max(0, Math.Min(3, NormalizeKeyboardBacklightValue(observed)));
                    return true;
                }
            }

            int fallbackLevel = _ec.GetKeyboardBacklight();
            if (fallbackLevel >= 0)
            {
                level = Math.Max(0, Math.Min(3, fallbackLevel));
                return true;
            }

            return false;
        }

        /// <summary>
        /// A negative read counts as a failed read. Any value with bit 0x80 set is accepted for
        /// every register (0x81 passes), while 0x02 passes only for register 0xF3 and 0x05 never
        /// passes.
        /// </summary>
        private static bool IsKeyboardBacklightRegisterValue(byte register, int value)
        {
            if (value < 0)
            {
                return false;
            }

            if ((value & 0x80) != 0)
            {
                return true;
            }

            // 只有 0xF3 可以直接显示 0/1/2/3；其他寄存器保留最高位校验。
            return register == 0xF3 && value >= 0x00 && value <= 0x03;
        }

        /// <summary>
        /// Keeps the low two bits: 0x83 gives 3 and 0x80 gives 0.
        /// </summary>
        private static int NormalizeKeyboardBacklightValue(int value)
        {
            return value & 0x03;
        }

        /// <summary>
        /// level &amp; 0x03 wraps values above 3 (4 would give 0x80), so callers clamp first; level
        /// 2 gives 0x82.
        /// </summary>
        private static byte BuildKeyboardBacklightRegisterValue(int level)
        {
            // MSI 键盘背光实测寄存器值不是普通 0/1/2/3，需保留高位控制位。
            return (byte)(0x80 | (level & 0x03));
        }

        /// <summary>
        /// Sends at most four steps, so the loop ends even if the read-back never changes. After
        /// each step it waits 80 ms and re-reads. When reading fails, it assumes the step worked
        /// and moves its estimate by one within 0..3. Example: current 0, target 2 gives up, read
        /// 1, up, read 2, stop.
        /// </summary>
        private bool StepKeyboardBacklightToLevel(int currentLevel, int targetLevel)
        {
            bool requested = false;
            int normalizedCurrent = Math.Max(0, Math.Min(3, currentLevel));
            int normalizedTarget = Math.Max(0, Math.Min(3, targetLevel));
            int maxSteps = 4;

            while (normalizedCurrent != normalizedTarget && maxSteps-- > 0)
            {
                bool targetAboveCurrent = normalizedTarget > normalizedCurrent;
                requested |= SendKeyboardBacklightStep(targetAboveCurrent);
                Thread.Sleep(80);

                int updatedLevel;
                if (TryReadKeyboardBacklightLevel(out updatedLevel))
                {
                    normalizedCurrent = updatedLevel;
                }
                else
                {
                    normalizedCurrent += targetAboveCurrent ? 1 : -1;
                    normalizedCurrent = Math.Max(0, Math.Min(3, normalizedCurrent));
                }
            }

            return requested;
        }

        /// <summary>
        /// Does not read back. Four down steps cover the whole 0..3 range and bring any level to 0,
        /// then targetLevel up steps follow, each with a 70 ms pause. Target 3 sends 7 commands and
        /// sleeps about 490 ms. Target 0 or below sends only the down steps.
        /// </summary>
        private bool ResetAndStepKeyboardBacklightToLevel(int targetLevel)
        {
            bool requested = false;
            int downtoZeroSteps = 4;
            for (int i = 0; i < downtoZeroSteps; i++)
            {
                requested |= SendKeyboardBacklightStep(false);
                Thread.Sleep(70);
            }

            for (int i = 0; i < targetLevel; i++)
            {
                requested |= SendKeyboardBacklightStep(true);
                Thread.Sleep(70);
            }

            return requested;
        }

        /// <summary>
        /// Up sends 0x47 and down sends 0x48, each with value 0x01. The command goes to _ec when it
        /// is a WMI interface, and to the auxiliary channel only when that is a different object.
        /// Without the reference check, a connected primary returned as auxiliary would receive it
        /// twice.
        /// </summary>
        private bool SendKeyboardBacklightStep(bool up)
        {
            byte command = up ? (byte)0x47 : (byte)0x48;
            bool requested = false;

            MsiWmiInterface primaryWmi = _ec as MsiWmiInterface;
            if (primaryWmi != null)
            {
                requested |= primaryWmi.SetDataCommand(command, 0x01);
            }

            MsiWmiInterface auxiliaryWmi = GetMsiWmiAuxiliary();
            if (auxiliaryWmi != null && !object.ReferenceEquals(auxiliaryWmi, _ec))
            {
                requested |= auxiliaryWmi.SetDataCommand(command, 0x01);
            }

            return requested;
        }

        /// <summary>
        /// Lookup order is the connected primary _ec, then the cached instance, then one new
        /// connection. A cached instance that has lost its connection yields null and no new
        /// instance is created. A new instance that fails to connect is disposed, and exceptions
        /// end as null.
        /// </summary>
        private MsiWmiInterface GetMsiWmiAuxiliary()
        {
            MsiWmiInterface primaryWmi = _ec as MsiWmiInterface;
            if (primaryWmi != null && primaryWmi.IsConnected)
            {
                return primaryWmi;
            }
            if (_msiWmiAuxiliary != null)
            {
                return _msiWmiAuxiliary.IsConnected ? _msiWmiAuxiliary : null;
            }

            try
            {
                MsiWmiInterface interfaceWmi = new MsiWmiInterface();
                if (interfaceWmi.Connect())
                {
                    _msiWmiAuxiliary = interfaceWmi;
                    return _msiWmiAuxiliary;
                }
                interfaceWmi.Dispose();
            }
            catch { }

            return null;
        }
        
        /// <summary>
        /// Starts from the driver state for the selected GPU. MSI platform data only fills
        /// temperature and fan speed when the driver left them empty. The temperature limit takes
        /// the first non-null of throttle, high, critical and hardware-critical temperatures. Lists
        /// are created when null so MSI features and the platform note can be put first.
        /// Diagnostics are built last so they see the merged state.
        /// </summary>
        private GpuOverclockState BuildGpuOverclockState(int selectedIndex)
        {
            GpuOverclockState state = _gpuOverclock.GetState(selectedIndex);
            GpuMsiPlatformState msiState = BuildMsiGpuPlatformState();
            state.msiPlatform = msiState;
            state.nbFoundation = BuildMsiNbFoundationCapabilities();
            if (state.telemetry == null)
            {
                state.telemetry = new GpuTelemetry();
            }
            if (!state.telemetry.temperature.HasValue && msiState.gpuTemperature.HasValue)
            {
                state.telemetry.temperature = msiState.gpuTemperature;
            }
            if (!state.telemetry.fanSpeed.HasValue && msiState.gpuFanSpeed.HasValue)
            {
                state.telemetry.fanSpeed = msiState.gpuFanSpeed;
            }
            if (!state.telemetry.temperatureLimit.HasValue)
            {
                state.telemetry.temperatureLimit =
                    msiState.gpuThrottleTemperature
                    ?? msiState.gpuHighTemperature
                    ?? msiState.gpuCriticalTemperature
                    ?? msiState.gpuHardwareCriticalTemperature;
            }
            if (state.features == null)
            {
                state.features = new List<GpuFeatureStatus>();
            }
            if (msiState.features != null && msiState.features.Count > 0)
            {
                state.features.InsertRange(0, msiState.features);
            }
            if (state.notes == null)
            {
                state.notes = new List<string>();
            }
            state.notes.Insert(0, msiState.detected
                ? "已检测到微星笔记本平台层：EC 提供显卡切换、GPU 温度、节流温度和风扇转速等状态，超频写入仍按显卡驱动公开能力开放。"
                : "未确认当前设备为 MSI 笔记本，显卡超频页会保留驱动级检测，但不会启用 MSI 平台专属状态。");
            state.diagnostics = GpuOverclockController.BuildReadOnlyDiagnostics(state);
            return state;
        }

        /// <summary>
        /// The clock-guard entry points below forward to _gpuClockGuard and return its results
        /// unchanged. AddGpuClockGuardApp passes null as the second AddApp argument.
        /// </summary>
        private object BuildGpuClockGuardState()
        {
            return _gpuClockGuard.GetState();
        }

        private object SaveGpuClockGuardConfig(string json)
        {
            return _gpuClockGuard.SaveConfig(json);
        }

        private object SetGpuClockGuardEnabled(bool enabled)
        {
            return _gpuClockGuard.SetEnabled(enabled);
        }

        private object AddGpuClockGuardApp(string exePath)
        {
            return _gpuClockGuard.AddApp(exePath, null);
        }

        private object RemoveGpuClockGuardApp(string exePath)
        {
            return _gpuClockGuard.RemoveApp(exePath);
        }

        private object ScanGpuClockGuardGames()
        {
            return _gpuClockGuard.ScanGames();
        }

        /// <summary>
        /// A null driver result is replaced by an empty GpuTelemetry. The msi part is null when no
        /// EC is connected.
        /// </summary>
        private object BuildGpuTelemetryState(int selectedIndex)
        {
            var driverTelemetry = _gpuOverclock.GetTelemetry(selectedIndex) ?? new GpuTelemetry();
            object msiRealtimeState = BuildMsiGpuPlatformRealtimeState();
            return new
            {
                driver = driverTelemetry,
                msi = msiRealtimeState
            };
        }

        /// <summary>
        /// _thermalInfoReader may be null, which makes every snapshot source null. Fan percent
        /// takes the first source that normalizes to a value: snapshot percent, then snapshot PWM
        /// duty, then EC register 0x89. RPM is reported only when IsUsableFanRpm accepts it.
        /// </summary>
        private object BuildMsiGpuPlatformRealtimeState()
        {
            if (_ec == null || !_ec.IsConnected)
            {
                return null;
            }

            MsiThermalInfoSnapshot thermalInfo = _thermalInfoReader?.GetSnapshot();
            int gpuRpm = SelectFanRpmValue(_ec.GetFanRpm(0xCA), thermalInfo?.GpuFanRpm);
            double? gpuPwmDuty = ReadEcNullable(0x89);
            int? gpuFanPercent = NormalizePlatformFanPercent(thermalInfo?.GpuFanPercent)
                ?? NormalizePlatformFanPercent(thermalInfo?.GpuFanPwmDuty)
                ?? NormalizePlatformFanPercent(gpuPwmDuty);

            return new
            {
                gpuFanSpeed = IsUsableFanRpm(gpuRpm) ? gpuRpm : (int?)null,
                gpuFanPercent = gpuFanPercent
            };
        }

        /// <summary>
        /// The clock-guard conflict check runs before the driver, and a conflict rejects the whole
        /// request. A null driver result becomes a failure. Each MSI fallback runs only when the
        /// request has its field and the current result is failed or partial. Power limit goes
        /// first, so if it turns the result into a full success, Dynamic Boost is not attempted.
        /// </summary>
        private GpuOverclockApplyResult ApplyGpuOverclockWithMsiFallback(string json)
        {
            if (IsGpuClockGuardConflictingRequest(json))
            {
                return GpuOverclockApplyResult.Fail("应用锁频守护已启用：核心/显存偏移、VF 曲线、D-Notifier、P-State 和旧锁频入口已被临时禁用。");
            }

            GpuOverclockApplyResult result = _gpuOverclock.Apply(json);
            if (result == null)
            {
                result = GpuOverclockApplyResult.Fail("显卡超频应用失败。");
            }

            string msiPowerLimitMessage = string.Empty;
            double requestedPowerLimit;
            double requestedPowerLimitMin;
            double requestedPowerLimitMax;
            // Because of short-circuiting, when the driver fully succeeded the fallback is never
            // called, the message stays empty, and nothing is appended.
            if (TryReadGpuPowerLimitRequest(json, out requestedPowerLimit, out requestedPowerLimitMin, out requestedPowerLimitMax) &&
                (!result.success || result.partial) &&
                TryApplyMsiGpuPowerLimitFallback(requestedPowerLimit, requestedPowerLimitMin, requestedPowerLimitMax, out msiPowerLimitMessage))
            {
                bool hadExistingPartial = !result.success || result.partial;
                AppendGpuOverclockDetail(result, msiPowerLimitMessage);
                result.success = true;
                // Partial stays set only when other details exist. A failed driver result with no
                // details becomes a full success, and its message is replaced by the MSI message.
                result.partial = hadExistingPartial && result.details?.Count > 1;
                result.message = result.partial
                    ? JoinNonEmpty(" ", result.message, msiPowerLimitMessage)
                    : msiPowerLimitMessage;
            }
            else if (!string.IsNullOrWhiteSpace(msiPowerLimitMessage))
            {
                AppendGpuOverclockDetail(result, msiPowerLimitMessage);
            }

            string msiDynamicBoostMessage = string.Empty;
            bool requestedDynamicBoost;
            if (TryReadGpuDynamicBoostRequest(json, out requestedDynamicBoost) &&
                (!result.success || result.partial) &&
                TryApplyMsiDynamicBoostFallback(requestedDynamicBoost, out msiDynamicBoostMessage))
            {
                bool hadExistingPartial = !result.success || result.partial;
                AppendGpuOverclockDetail(result, msiDynamicBoostMessage);
                result.success = true;
                result.partial = hadExistingPartial && result.details?.Count > 1;
                result.message = result.partial
                    ? JoinNonEmpty(" ", result.message, msiDynamicBoostMessage)
                    : msiDynamicBoostMessage;
            }
            else if (!string.IsNullOrWhiteSpace(msiDynamicBoostMessage))
            {
                AppendGpuOverclockDetail(result, msiDynamicBoostMessage);
            }

            return result;
        }

        /// <summary>
        /// Returns false when the guard is disabled, its state is null, the JSON is blank, or
        /// parsing throws, so in those cases the request goes on to the driver. A "settings" object
        /// is checked when present, otherwise the root.
        /// </summary>
        private bool IsGpuClockGuardConflictingRequest(string json)
        {
            try
            {
                var state = _gpuClockGuard.GetState();
                if (state == null || !state.enabled || string.IsNullOrWhiteSpace(json))
                {
                    return false;
                }

                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement settings;
                    JsonElement request = root.TryGetProperty("settings", out settings) ? settings : root;
                    return GpuClockGuardService.HasConflictingGpuOverclockRequest(request);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike apply, reset has no MSI fallback; only a null result is turned into a failure.
        /// </summary>
        private GpuOverclockApplyResult ResetGpuOverclockWithMsiFallback(string json)
        {
            GpuOverclockApplyResult result = _gpuOverclock.Reset(json);
            if (result == null)
            {
                return GpuOverclockApplyResult.Fail("显卡超频恢复默认失败。");
            }

            return result;
        }

        /// <summary>
        /// Every exit sets a message so the caller can add it to details. The PPAB enable event
        /// 0xD7 is sent first, followed by an 80 ms pause and the level command. Only a failure of
        /// the level command returns false; a failed 0xD7 only changes the success wording. Watts
        /// use "0.#" formatting, so 112.5 stays "112.5" and 115 gives "115".
        /// </summary>
        private bool TryApplyMsiGpuPowerLimitFallback(double watts, double minWatts, double maxWatts, out string message)
        {
            message = string.Empty;
            if (!IsMsiManufacturer(GetSystemManufacturer()))
            {
                message = "MSI EC 功耗档位：当前不是 MSI 笔记本，已跳过平台事件。";
                return false;
            }

            if (GetMsiWmiAuxiliary() == null)
            {
                message = "MSI EC 功耗档位：未找到可用的 MSI WMI 平台事件通道。";
                return false;
            }

            int level = ResolveMsiVgaPowerLimitLevel(watts, minWatts, maxWatts);
            byte command = MsiWmiVgaPowerLimitCommands[level - 1];
            bool dynamicBoostRequested = TrySendMsiWmiDataCommand(0xD7, 0x01);
            Thread.Sleep(80);
            if (!TrySendMsiWmiDataCommand(command, 0x01))
            {
                message = string.Format(CultureInfo.InvariantCulture, "MSI EC 功耗档位：VGAPowerLimit_D{0} 平台事件发送失败。", level);
                return false;
            }

            message = dynamicBoostRequested
                ? string.Format(CultureInfo.InvariantCulture, "MSI EC 功耗档位：已发送 VGAPowerLimit_D{0}，目标约 {1} W。", level, watts.ToString("0.#", CultureInfo.InvariantCulture))
                : string.Format(CultureInfo.InvariantCulture, "MSI EC 功耗档位：已发送 VGAPowerLimit_D{0}，但 PPAB 启用事件未确认。", level);
            return true;
        }

        private bool TryApplyMsiDynamicBoostFallback(bool enabled, out string message)
        {
            message = string.Empty;
            if (!IsMsiManufacturer(GetSystemManufacturer()))
            {
                message = "MSI Dynamic Boost：当前不是 MSI 笔记本，已跳过 PPAB 平台事件。";
                return false;
            }

            if (GetMsiWmiAuxiliary() == null)
            {
                message = "MSI Dynamic Boost：未找到可用的 MSI WMI 平台事件通道。";
                return false;
            }

            // 0xD7 enables and 0xD6 disables, matching the event names in the messages below.
            byte command = enabled ? (byte)0xD7 : (byte)0xD6;
            if (!TrySendMsiWmiDataCommand(command, 0x01))
            {
                message = enabled
                    ? "MSI Dynamic Boost：VGA_Enable_PPAB 平台事件发送失败。"
                    : "MSI Dynamic Boost：VGA_Disable_PPAB 平台事件发送失败。";
                return false;
            }

            message = enabled
                ? "MSI Dynamic Boost：已发送 VGA_Enable_PPAB 平台事件。"
                : "MSI Dynamic Boost：已发送 VGA_Disable_PPAB 平台事件。";
            return true;
        }

        /// <summary>
        /// Same dual-channel sending as the step command: primary _ec if it is WMI, plus a distinct
        /// auxiliary. It is true if either reports success.
        /// </summary>
        private bool TrySendMsiWmiDataCommand(byte command, byte value)
        {
            bool requested = false;
            MsiWmiInterface primaryWmi = _ec as MsiWmiInterface;
            if (primaryWmi != null)
            {
                requested |= primaryWmi.SetDataCommand(command, value);
            }

            MsiWmiInterface auxiliaryWmi = GetMsiWmiAuxiliary();
            if (auxiliaryWmi != null && !object.ReferenceEquals(auxiliaryWmi, _ec))
            {
                requested |= auxiliaryWmi.SetDataCommand(command, value);
            }

            return requested;
        }

        /// <summary>
        /// Without a usable range (max ≤ min or max ≤ 0), fixed bands apply: 100 W gives level 3
        /// and 200 W gives level 5. Otherwise the ratio is clamped to 0..1, scaled across the
        /// command table, rounded away from zero, and shifted to start at 1. With five commands,
        /// min 80, max 160 and 120 W give ratio 0.5, then 2.0, so level 3.
        /// </summary>
        private static int ResolveMsiVgaPowerLimitLevel(double watts, double minWatts, double maxWatts)
        {
            if (maxWatts <= minWatts || maxWatts <= 0)
            {
                if (watts <= 60) return 1;
                if (watts <= 90) return 2;
                if (watts <= 120) return 3;
                if (watts <= 150) return 4;
                return 5;
            }

            double ratio = (watts - minWatts) / (maxWatts - minWatts);
            int level = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, ratio)) * (MsiWmiVgaPowerLimitCommands.Length - 1), MidpointRounding.AwayFromZero) + 1;
            return Math.Max(1, Math.Min(MsiWmiVgaPowerLimitCommands.Length, level));
        }

        /// <summary>
        /// Reads from "settings" when present, else the root. "powerLimit" is required. The
        /// "__meta" bounds are optional, and when missing they stay 0, which sends the level choice
        /// to the fixed watt bands. Parse errors give false without logging.
        /// </summary>
        private static bool TryReadGpuPowerLimitRequest(string json, out double watts, out double minWatts, out double maxWatts)
        {
            watts = 0;
            minWatts = 0;
            maxWatts = 0;

            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement settings;
                    JsonElement target = root.TryGetProperty("settings", out settings) ? settings : root;
                    if (!TryReadJsonDouble(target, "powerLimit", out watts))
                    {
                        return false;
                    }

                    JsonElement meta;
                    if (target.TryGetProperty("__meta", out meta))
                    {
                        TryReadJsonDouble(meta, "powerLimitMin", out minWatts);
                        TryReadJsonDouble(meta, "powerLimitMax", out maxWatts);
                    }

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts JSON true/false, integer numbers (non-zero means enabled), and strings parsed as
        /// a boolean, ignoring case, or as an integer. A fractional number, null, or other text
        /// gives false, and parse exceptions are logged as a warning.
        /// </summary>
        private static bool TryReadGpuDynamicBoostRequest(string json, out bool enabled)
        {
            enabled = false;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement settings;
                    JsonElement target = root.TryGetProperty("settings", out settings) ? settings : root;
                    JsonElement dynamicBoost;
                    if (!target.TryGetProperty("dynamicBoost", out dynamicBoost))
                    {
                        return false;
                    }

                    if (dynamicBoost.ValueKind == JsonValueKind.True)
                    {
                        enabled = true;
                        return true;
                    }
                    if (dynamicBoost.ValueKind == JsonValueKind.False)
                    {
                        enabled = false;
                        return true;
                    }

                    int intValue;
                    if (dynamicBoost.ValueKind == JsonValueKind.Number && dynamicBoost.TryGetInt32(out intValue))
                    {
                        enabled = intValue != 0;
                        return true;
                    }

                    if (dynamicBoost.ValueKind == JsonValueKind.String)
                    {
                        string strValue = dynamicBoost.GetString();
                        bool parsedBool;
                        if (bool.TryParse(strValue, out parsedBool))
                        {
                            enabled = parsedBool;
                            return true;
                        }
                        int parsedInt;
                        if (int.TryParse(strValue, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedInt))
                        {
                            enabled = parsedInt != 0;
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read JSON boolean value");
            }

            return false;
        }

        /// <summary>
        /// Accepts numbers or numeric strings in the invariant culture. NumberStyles.Any also
        /// allows group separators, so "1,200" reads as 1200. A non-object root makes
        /// TryGetProperty throw, and that is logged and gives false.
        /// </summary>
        private static bool TryReadJsonDouble(JsonElement root, string property, out double value)
        {
            value = 0;
            try
            {
                JsonElement element;
                if (!root.TryGetProperty(property, out element))
                {
                    return false;
                }

                if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out value))
                {
                    return true;
                }

                if (element.ValueKind == JsonValueKind.String)
                {
                    return double.TryParse(element.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read JSON double value");
            }

            return false;
        }

        /// <summary>
        /// Does nothing for a null result or a blank message. Creates the list when needed and does
        /// not filter duplicates.
        /// </summary>
        private static void AppendGpuOverclockDetail(GpuOverclockApplyResult result, string message)
        {
            if (result == null || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (result.details == null)
            {
                result.details = new List<string>();
            }

            result.details.Add(message);
        }
    }
}
