/*
 * Reads and sets the Windows power-efficiency overlay and works out the notebook's current GPU
 * mode, returning anonymous result objects that callers serialize. ApplySystemEfficiencyMode
 * normalizes a mode name to a GUID. It writes that GUID for both AC and DC through the powrprof
 * setters, or straight to the registry when the setters fail, then reads both back to decide
 * success. A power-status watcher debounces system power events through a one-shot timer and shows
 * an OSD when the supply changes between AC and battery. GPU mode is resolved in priority order:
 * primary display adapter, then UEFI, then EC, then a count of installed GPUs. The display probe
 * is cached for ten seconds behind a lock.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ElneTix.Core;
using static ElneTix.DriverUpdateService;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;

namespace ElneTix
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Any failure, including a missing Personalize key, is treated as dark theme. Only a
        /// successful read that ResolveWindowsTheme judges "light" returns false.
        /// </summary>
        private static bool IsWindowsDarkTheme()
        {
            try
            {
                // OpenSubKey returns null when the key is absent, and ReadRegistryInt tolerates
                // that through key?.GetValue, so both values then come through as null.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    int? appsUseLightTheme = ReadRegistryInt(key, "AppsUseLightTheme");
                    int? systemUsesLightTheme = ReadRegistryInt(key, "SystemUsesLightTheme");
                    return ResolveWindowsTheme(appsUseLightTheme, systemUsesLightTheme) != "light";
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Accepts a DWORD (boxed int) directly or a string parsed with the invariant culture, so
        /// "1" gives 1. Any other type, an unparsable string such as "abc", a missing value or a
        /// null key gives null.
        /// </summary>
        private static int? ReadRegistryInt(RegistryKey key, string valueName)
        {
            object rawValue = key?.GetValue(valueName);
            if (rawValue is int intValue)
            {
                return intValue;
            }

            if (rawValue is string stringValue &&
                int.TryParse(stringValue, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsedValue))
            {
                return parsedValue;
            }

            return null;
        }

        /// <summary>
        /// Returns an anonymous object whose fields differ by outcome. The success path carries
        /// appliedGuid, modeName and both read-back GUIDs, while the failure paths carry guid
        /// instead, so consumers must tolerate either shape.
        /// </summary>
        private object ApplySystemEfficiencyMode(string mode)
        {
            // Accepts aliases such as "best-performance" or a raw GUID string, so later steps only
            // ever see "balanced", "efficiency", "performance" or the unknown marker.
            mode = NormalizeSystemEfficiencyMode(mode);
            if (!TryGetSystemEfficiencyGuid(mode, out string guid))
            {
                return new
                {
                    success = false,
                    mode = SystemPowerSourceUnknown,
                    guid = (string)null,
                    powerSource = GetCurrentSystemPowerSource(),
                    powerSourceName = GetSystemPowerSourceDisplayName(GetCurrentSystemPowerSource()),
                    message = "不支持的系统能效模式。"
                };
            }

            try
            {
                // Captured once so that appliedGuid and powerSourceName in the result describe the
                // same moment.
                string powerSource = GetCurrentSystemPowerSource();
                // Both AC and DC are written regardless of the current supply, so the chosen mode
                // survives a later plug or unplug.
                bool acApplied = TrySetSystemEfficiencyModeGuid(SystemPowerSourceAc, guid, out string acError);
                bool dcApplied = TrySetSystemEfficiencyModeGuid(SystemPowerSourceDc, guid, out string dcError);
                // Success is judged by reading the registry back rather than trusting the write
                // calls. For example, the setter returning 0 while the stored DC value still
                // differs yields success = false with a "未读回目标状态" detail for DC.
                string appliedAcGuid = ReadSystemEfficiencyModeGuid(SystemPowerSourceAc);
                string appliedDcGuid = ReadSystemEfficiencyModeGuid(SystemPowerSourceDc);
                bool acMatched = string.Equals(appliedAcGuid, guid, StringComparison.OrdinalIgnoreCase);
                bool dcMatched = string.Equals(appliedDcGuid, guid, StringComparison.OrdinalIgnoreCase);
                bool success = acApplied && dcApplied && acMatched && dcMatched;
                return new
                {
                    success = success,
                    mode = mode,
                    appliedGuid = powerSource == SystemPowerSourceDc ? appliedDcGuid : appliedAcGuid,
                    modeName = GetSystemEfficiencyModeDisplayName(mode),
                    powerSource = powerSource,
                    powerSourceName = GetSystemPowerSourceDisplayName(powerSource),
                    appliedAcGuid = appliedAcGuid,
                    appliedDcGuid = appliedDcGuid,
                    message = success
                        ? ("系统能效模式已同步为" + GetSystemEfficiencyModeDisplayName(mode) + "。")
                        : BuildSystemEfficiencyModeWriteMessage(mode, acApplied, dcApplied, acMatched, dcMatched, acError, dcError)
                };
            }
            catch (UnauthorizedAccessException)
            {
                return new
                {
                    success = false,
                    mode = mode,
                    guid = guid,
                    powerSource = GetCurrentSystemPowerSource(),
                    powerSourceName = GetSystemPowerSourceDisplayName(GetCurrentSystemPowerSource()),
                    message = "系统能效模式写入失败，请用管理员身份运行。"
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    mode = mode,
                    guid = guid,
                    powerSource = GetCurrentSystemPowerSource(),
                    powerSourceName = GetSystemPowerSourceDisplayName(GetCurrentSystemPowerSource()),
                    message = "系统能效模式写入失败：" + ex.Message
                };
            }
        }

        /// <summary>
        /// Wraps _timerResolution.BuildState into a serializable object. On failure it reports
        /// "default" mode with null values and an error field, and omits the minimum and maximum
        /// fields.
        /// </summary>
        private object BuildTimerResolutionState()
        {
            try
            {
                TimerResolutionState state = _timerResolution.BuildState();
                return new
                {
                    mode = state.Mode,
                    requestedValue = state.RequestedValue,
                    requestedMs = state.RequestedMs,
                    currentValue = state.CurrentValue,
                    currentMs = state.CurrentMs,
                    minimumValue = state.MinimumValue,
                    minimumMs = state.MinimumMs,
                    maximumValue = state.MaximumValue,
                    maximumMs = state.MaximumMs,
                    isHeldByConsole = state.IsHeldByConsole
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    mode = "default",
                    requestedValue = (int?)null,
                    requestedMs = (double?)null,
                    currentValue = (int?)null,
                    currentMs = (double?)null,
                    isHeldByConsole = false,
                    error = "Timer Resolution 读取失败：" + ex.Message
                };
            }
        }

        /// <summary>
        /// Applies first and then rebuilds state, so the returned values reflect the timer after
        /// the change. Only success and message come from the apply result itself.
        /// </summary>
        private object ApplyTimerResolutionMode(string mode)
        {
            try
            {
                TimerResolutionApplyResult result = _timerResolution.Apply(mode);
                TimerResolutionState state = _timerResolution.BuildState();
                return new
                {
                    success = result.Success,
                    mode = state.Mode,
                    requestedValue = state.RequestedValue,
                    requestedMs = state.RequestedMs,
                    currentValue = state.CurrentValue,
                    currentMs = state.CurrentMs,
                    minimumValue = state.MinimumValue,
                    minimumMs = state.MinimumMs,
                    maximumValue = state.MaximumValue,
                    maximumMs = state.MaximumMs,
                    isHeldByConsole = state.IsHeldByConsole,
                    message = result.Message
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    mode = "default",
                    requestedValue = (int?)null,
                    requestedMs = (double?)null,
                    currentValue = (int?)null,
                    currentMs = (double?)null,
                    isHeldByConsole = false,
                    message = "Timer Resolution 设置失败：" + ex.Message
                };
            }
        }

        private void ReleaseTimerResolutionOnExit()
        {
            _timerResolution.Release();
        }

        /// <summary>
        /// Reads the overlay for whichever supply is active now; an unknown supply reads the AC
        /// value.
        /// </summary>
        private static string ReadSystemEfficiencyModeGuid()
        {
            return ReadSystemEfficiencyModeGuid(GetCurrentSystemPowerSource());
        }

        private static string ReadSystemEfficiencyModeGuid(string powerSource)
        {
            // Opens the 64-bit view explicitly so that a 32-bit process reads the same HKLM power
            // key as the system rather than a redirected copy.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey schemesKey = baseKey.OpenSubKey(PowerSchemesRegistrySubKey))
            {
                // A missing schemes key or a missing value both yield null, and that null never
                // matches a requested GUID in ApplySystemEfficiencyMode.
                if (schemesKey == null)
                {
                    return null;
                }

                object rawValue = schemesKey.GetValue(GetActiveOverlayValueName(powerSource));
                return rawValue == null ? null : rawValue.ToString();
            }
        }

        /// <summary>
        /// Maps WinForms PowerLineStatus to the AC/DC/unknown constants. Statuses other than Online
        /// and Offline, or any exception while querying, give unknown.
        /// </summary>
        private static string GetCurrentSystemPowerSource()
        {
            try
            {
                PowerLineStatus status = SystemInformation.PowerStatus.PowerLineStatus;
                switch (status)
                {
                    case PowerLineStatus.Online:
                        return SystemPowerSourceAc;
                    case PowerLineStatus.Offline:
                        return SystemPowerSourceDc;
                    default:
                        return SystemPowerSourceUnknown;
                }
            }
            catch
            {
                return SystemPowerSourceUnknown;
            }
        }

        private static string GetSystemPowerSourceDisplayName(string powerSource)
        {
            switch (NormalizeSystemPowerSource(powerSource))
            {
                case SystemPowerSourceAc:
                    return "AC";
                case SystemPowerSourceDc:
                    return "DC";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// Input is trimmed and lower-cased before matching, so " Battery " and "OFFLINE" both give
        /// DC. Null becomes "" and falls to unknown, as does any unlisted word.
        /// </summary>
        private static string NormalizeSystemPowerSource(string powerSource)
        {
            switch ((powerSource ?? "").Trim().ToLowerInvariant())
            {
                case SystemPowerSourceAc:
                case "online":
                case "adapter":
                case "plugged":
                case "pluggedin":
                    return SystemPowerSourceAc;
                case SystemPowerSourceDc:
                case "offline":
                case "battery":
                case "unplugged":
                    return SystemPowerSourceDc;
                default:
                    return SystemPowerSourceUnknown;
            }
        }

        /// <summary>
        /// Seeds the baseline so that the first real power event is compared against the supply at
        /// startup rather than being swallowed as initialization.
        /// </summary>
        private void InitializePowerSourceOsdState()
        {
            _lastPowerSourceOsdState = NormalizeSystemPowerSource(GetCurrentSystemPowerSource());
            _powerSourceOsdInitialized = true;
        }

        /// <summary>
        /// Guarded by _powerSourceOsdSubscribed so that repeated calls do not attach the handler
        /// twice, which would make each event fire twice.
        /// </summary>
        private void StartPowerSourceOsdWatcher()
        {
            if (_powerSourceOsdSubscribed)
            {
                return;
            }

            try
            {
                SystemEvents.PowerModeChanged += OnSystemPowerModeChangedForOsd;
                _powerSourceOsdSubscribed = true;
            }
            catch
            {
                // OSD 提示是可选能力，监听失败不能影响系统能效控制。
            }
        }

        /// <summary>
        /// The flag is cleared in finally even when unsubscribing throws, so a later Start call can
        /// subscribe again.
        /// </summary>
        private void StopPowerSourceOsdWatcher()
        {
            try
            {
                if (_powerSourceOsdSubscribed)
                {
                    SystemEvents.PowerModeChanged -= OnSystemPowerModeChangedForOsd;
                }
            }
            catch
            {
            }
            finally
            {
                _powerSourceOsdSubscribed = false;
            }

            // The timer is disposed and nulled so that a late event after a restart builds a fresh
            // timer instead of calling Change on a disposed one.
            try
            {
                _powerSourceOsdDelayTimer?.Dispose();
            }
            catch
            {
            }
            finally
            {
                _powerSourceOsdDelayTimer = null;
            }
        }

        /// <summary>
        /// Only StatusChange events matter here; Resume and Suspend are ignored.
        /// </summary>
        private void OnSystemPowerModeChangedForOsd(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode != PowerModes.StatusChange)
            {
                return;
            }

            try
            {
                // One timer is reused, and each event pushes its single 450 ms due time forward. A
                // burst of status changes three events 100 ms apart therefore produces a single
                // HandlePowerSourceChangedForOsd call about 450 ms after the last one, once
                // PowerLineStatus has settled. That call runs on a thread-pool thread.
                if (_powerSourceOsdDelayTimer == null)
                {
                    _powerSourceOsdDelayTimer = new System.Threading.Timer(
                        _ => HandlePowerSourceChangedForOsd(),
                        null,
                        Timeout.Infinite,
                        Timeout.Infinite);
                }

                _powerSourceOsdDelayTimer.Change(450, Timeout.Infinite);
            }
            catch
            {
                // If the timer cannot be created or rescheduled, the change is handled at once
                // without debouncing, so the OSD is not lost.
                HandlePowerSourceChangedForOsd();
            }
        }

        /// <summary>
        /// Compares the current supply against the last reported one and shows the OSD only on a
        /// real AC/DC transition.
        /// </summary>
        private void HandlePowerSourceChangedForOsd()
        {
            string currentState = NormalizeSystemPowerSource(GetCurrentSystemPowerSource());
            // When the baseline was never seeded, this first call only records the state and shows
            // nothing.
            if (!_powerSourceOsdInitialized)
            {
                _lastPowerSourceOsdState = currentState;
                _powerSourceOsdInitialized = true;
                return;
            }

            // Unknown readings leave the baseline untouched, so a transient unknown between two AC
            // readings does not cause a spurious OSD.
            if (currentState == SystemPowerSourceUnknown)
            {
                return;
            }

            if (string.Equals(_lastPowerSourceOsdState, currentState, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The baseline is updated before the calibration check. A supply change that happens
            // during calibration is therefore absorbed and not shown after calibration ends.
            _lastPowerSourceOsdState = currentState;
            if (IsBatteryCalibrationAdapterOverrideActive())
            {
                return;
            }

            // The final argument is true only for AC; DC is the only other state that can reach
            // this point.
            ShowOsdStatus(
                "供电状态",
                ResolvePowerSourceOsdLabel(currentState),
                "power",
                currentState == SystemPowerSourceAc);
        }

        private static string ResolvePowerSourceOsdLabel(string powerSource)
        {
            switch (NormalizeSystemPowerSource(powerSource))
            {
                case SystemPowerSourceAc:
                    return "外接电源";
                case SystemPowerSourceDc:
                    return "电池供电";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// True only when calibration is active and its adapter control equals the virtual
        /// AC-disconnect label. In that case the supply change was caused by calibration and the
        /// OSD is suppressed. A null controller, a null state or any exception gives false.
        /// </summary>
        private bool IsBatteryCalibrationAdapterOverrideActive()
        {
            try
            {
                MsiWmiAcpiBatteryCalibrationController.CalibrationStateDto state = _batteryCalibrationController?.GetState();
                return state != null &&
                    state.active &&
                    string.Equals(state.adapterControl, "虚拟断开 AC", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only a DC source selects the DC value name; AC and unknown both select the AC value
        /// name.
        /// </summary>
        private static string GetActiveOverlayValueName(string powerSource)
        {
            return NormalizeSystemPowerSource(powerSource) == SystemPowerSourceDc
                ? ActiveOverlayDcPowerSchemeValue
                : ActiveOverlayAcPowerSchemeValue;
        }

        /// <summary>
        /// Tries the powrprof setter for the given supply first and returns true when it reports 0.
        /// On a nonzero code or any exception it records the reason and falls back to writing the
        /// overlay GUID directly into the registry. It returns false only if that fallback fails or
        /// the key is missing, and errorMessage then holds the last failure.
        /// </summary>
        private bool TrySetSystemEfficiencyModeGuid(string powerSource, string guid, out string errorMessage)
        {
            errorMessage = null;
            // guid must parse as a Guid. A malformed value throws here, outside both try blocks,
            // and reaches ApplySystemEfficiencyMode's catch handlers.
            Guid requestedGuid = new Guid(guid);
            string normalizedPowerSource = NormalizeSystemPowerSource(powerSource);
            try
            {
                // Unknown sources are written with the AC setter, matching
                // GetActiveOverlayValueName, which also maps unknown to the AC value.
                uint hr = normalizedPowerSource == SystemPowerSourceDc
                    ? PowerSetUserConfiguredDCPowerMode(requestedGuid)
                    : PowerSetUserConfiguredACPowerMode(requestedGuid);
                if (hr == 0)
                {
                    return true;
                }

                errorMessage = string.Format("powrprof 返回错误码 {0}", hr);
            }
            catch (EntryPointNotFoundException)
            {
                // Older builds do not export these setters; fall through to direct registry writes.
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            try
            {
                // Opened writable in the 64-bit view; writing under HKLM normally needs elevation,
                // and a denial lands in the catch below.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey schemesKey = baseKey.OpenSubKey(PowerSchemesRegistrySubKey, true))
                {
                    if (schemesKey == null)
                    {
                        errorMessage = "没有找到系统能效模式注册表项。";
                        return false;
                    }

                    schemesKey.SetValue(GetActiveOverlayValueName(powerSource), guid, RegistryValueKind.String);
                    return true;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A side that failed to write reports its error, and a side that wrote but read back a
        /// different value reports a mismatch; one side can never produce both. For example, if AC
        /// succeeded and matched while DC failed with error "x", the result is the write message
        /// for the mode followed by "（DC：x）。".
        /// </summary>
        private static string BuildSystemEfficiencyModeWriteMessage(
            string mode,
            bool acApplied,
            bool dcApplied,
            bool acMatched,
            bool dcMatched,
            string acError,
            string dcError)
        {
            var details = new System.Collections.Generic.List<string>();
            if (!acApplied)
            {
                details.Add("AC：" + FirstNonEmpty(acError, "写入失败"));
            }
            if (!dcApplied)
            {
                details.Add("DC：" + FirstNonEmpty(dcError, "写入失败"));
            }
            if (acApplied && !acMatched)
            {
                details.Add("AC：写入后未读回目标状态");
            }
            if (dcApplied && !dcMatched)
            {
                details.Add("DC：写入后未读回目标状态");
            }

            string detail = details.Count > 0 ? "（" + string.Join("，", details) + "）" : "";
            return "系统能效模式已写入为" + GetSystemEfficiencyModeDisplayName(mode) + detail + "。";
        }

        /// <summary>
        /// Maps aliases and the three overlay GUID strings onto canonical names. Unrecognized input
        /// returns the SystemPowerSourceUnknown constant, which ApplySystemEfficiencyMode treats as
        /// unsupported.
        /// </summary>
        private static string NormalizeSystemEfficiencyMode(string mode)
        {
            switch ((mode ?? "").Trim().ToLowerInvariant())
            {
                case "balanced":
                case "balance":
                case SystemEfficiencyBalancedGuid:
                    return "balanced";
                case "efficiency":
                case "best-efficiency":
                case "best_power_efficiency":
                case SystemEfficiencyBestEfficiencyGuid:
                    return "efficiency";
                case "performance":
                case "best-performance":
                case "best_performance":
                case SystemEfficiencyBestPerformanceGuid:
                    return "performance";
                default:
                    return SystemPowerSourceUnknown;
            }
        }

        /// <summary>
        /// Normalizes again, so callers may pass an alias or a GUID string as well as a canonical
        /// name.
        /// </summary>
        private static bool TryGetSystemEfficiencyGuid(string mode, out string guid)
        {
            switch (NormalizeSystemEfficiencyMode(mode))
            {
                case "balanced":
                    guid = SystemEfficiencyBalancedGuid;
                    return true;
                case "efficiency":
                    guid = SystemEfficiencyBestEfficiencyGuid;
                    return true;
                case "performance":
                    guid = SystemEfficiencyBestPerformanceGuid;
                    return true;
                default:
                    guid = null;
                    return false;
            }
        }

        /// <summary>
        /// Reuses the alias table, which lists each overlay GUID, to turn a stored GUID back into a
        /// mode name; an unlisted GUID gives the unknown marker.
        /// </summary>
        private static string SystemEfficiencyGuidToMode(string guid)
        {
            return NormalizeSystemEfficiencyMode(guid);
        }

        private static string GetSystemEfficiencyModeDisplayName(string mode)
        {
            switch (NormalizeSystemEfficiencyMode(mode))
            {
                case "balanced":
                    return "平衡";
                case "efficiency":
                    return "最佳能效";
                case "performance":
                    return "最佳性能";
                default:
                    return "未知模式";
            }
        }

        /// <summary>
        /// Checks run in a fixed order. A failed write wins; a live read-back match reports an
        /// immediate switch; a match only in UEFI reports that a reboot is needed; anything else
        /// reports a mismatch.
        /// </summary>
        private static string BuildGpuSwitchMessage(bool writeSucceeded, bool readBackMatched, bool uefiMatched, int mode)
        {
            if (!writeSucceeded)
            {
                return "显卡模式写入失败，请用管理员身份运行并查看 gpu_switch_debug.txt。";
            }
            if (readBackMatched)
            {
                return "显卡模式已切换为" + GetGpuModeDisplayName(mode) + "，建议重启后确认。";
            }
            if (uefiMatched)
            {
                return "显卡模式已写入为" + GetGpuModeDisplayName(mode) + "，重启后生效。";
            }
            return "显卡模式写入后没有读回目标状态，请查看 gpu_switch_debug.txt。";
        }

        /// <summary>
        /// Any mode outside the three GpuMode members returns the unknown power-source constant as
        /// a generic unknown marker.
        /// </summary>
        private static string GpuModeToPrimeState(int mode)
        {
            switch (mode)
            {
                case (int)DiZalrinorNotebook.GpuMode.Discrete:
                    return "dGPU";
                case (int)DiZalrinorNotebook.GpuMode.Integrated:
                    return "iGPU";
                case (int)DiZalrinorNotebook.GpuMode.Hybrid:
                    return "on-demand";
                default:
                    return SystemPowerSourceUnknown;
            }
        }

        /// <summary>
        /// Each source counts only when it lies between 0 and 2 inclusive, and the first valid one
        /// wins in the order display, UEFI, EC. For example, display null, UEFI 5 and EC 1 resolves
        /// to 1. With no valid source it falls back to the installed GPUs: only discrete gives
        /// Discrete, only integrated gives Integrated, and both or neither give Hybrid.
        /// </summary>
        private int ResolveCurrentGpuMode(int ecMode, int? uefiMode, int? displayMode = null)
        {
            if (IsKnownGpuMode(displayMode))
            {
                return displayMode.Value;
            }

            if (IsKnownGpuMode(uefiMode))
            {
                return uefiMode.Value;
            }

            if (IsKnownGpuMode(ecMode))
            {
                return ecMode;
            }

            bool hasIntegrated = HasIntegratedGpu();
            bool hasDiscrete = HasDiscreteGpu();
            if (!hasIntegrated && hasDiscrete)
            {
                return (int)DiZalrinorNotebook.GpuMode.Discrete;
            }
            if (hasIntegrated && !hasDiscrete)
            {
                return (int)DiZalrinorNotebook.GpuMode.Integrated;
            }
            return (int)DiZalrinorNotebook.GpuMode.Hybrid;
        }

        /// <summary>
        /// Names which input produced resolvedMode, checking in the same priority as
        /// ResolveCurrentGpuMode. "windows" means GPUs were found but the inventory rule did not
        /// give this mode, and "fallback" means no GPU was found at all.
        /// </summary>
        private string GetGpuModeSource(int ecMode, int? uefiMode, DisplayGpuConnectionInfo displayGpu, int resolvedMode)
        {
            // Both inventory checks enumerate devices on every call, even when an earlier branch
            // will return.
            bool hasIntegrated = HasIntegratedGpu();
            bool hasDiscrete = HasDiscreteGpu();
            if (IsKnownGpuMode(displayGpu?.Mode) && displayGpu.Mode.Value == resolvedMode)
            {
                return displayGpu.Source ?? "display";
            }
            if (IsKnownGpuMode(uefiMode) && uefiMode.Value == resolvedMode)
            {
                return "uefi";
            }
            if (IsKnownGpuMode(ecMode) && ecMode == resolvedMode)
            {
                return "ec";
            }
            if (hasIntegrated && hasDiscrete && resolvedMode == (int)DiZalrinorNotebook.GpuMode.Hybrid)
            {
                return "windows-dual-gpu-fallback";
            }
            if (!hasIntegrated && hasDiscrete && resolvedMode == (int)DiZalrinorNotebook.GpuMode.Discrete)
            {
                return "windows-discrete-only";
            }
            if (hasIntegrated && !hasDiscrete && resolvedMode == (int)DiZalrinorNotebook.GpuMode.Integrated)
            {
                return "windows-integrated-only";
            }
            if (hasIntegrated || hasDiscrete)
            {
                return "windows";
            }
            return "fallback";
        }

        private static bool IsKnownGpuMode(int mode)
        {
            return mode >= 0 && mode <= 2;
        }

        private static bool IsKnownGpuMode(int? mode)
        {
            return mode.HasValue && IsKnownGpuMode(mode.Value);
        }

        /// <summary>
        /// Results are cached for ten seconds. The lock is released during the slow enumeration, so
        /// two threads may both probe and the later store wins. Copies go into and out of the cache
        /// so that callers cannot mutate the shared instance. A null result is cached as well,
        /// which means a failed probe keeps returning null for ten seconds.
        /// </summary>
        private static DisplayGpuConnectionInfo DetectDisplayGpuConnection()
        {
            lock (DisplayGpuConnectionCacheLock)
            {
                if (IsGpuDetectionCacheFresh(_displayGpuConnectionCacheUtc))
                {
                    return CloneDisplayGpuConnectionInfo(_displayGpuConnectionCache);
                }
            }

            DisplayGpuConnectionInfo detected = DetectDisplayGpuConnectionUncached();
            lock (DisplayGpuConnectionCacheLock)
            {
                _displayGpuConnectionCache = CloneDisplayGpuConnectionInfo(detected);
                _displayGpuConnectionCacheUtc = DateTime.UtcNow;
            }

            return detected;
        }

        /// <summary>
        /// Picks the adapter driving the primary screen and decides which GPU is wired to it. It
        /// first matches catalogued GPUs against that adapter and falls back to name heuristics.
        /// Any exception, or finding no attached adapter, gives null.
        /// </summary>
        private static DisplayGpuConnectionInfo DetectDisplayGpuConnectionUncached()
        {
            try
            {
                var adapters = EnumerateDisplayAdapters()
                    .Where(IsAttachedDisplayAdapter)
                    .ToList();
                if (adapters.Count == 0)
                {
                    return null;
                }

                string primaryDeviceName = Screen.PrimaryScreen?.DeviceName;
                // The adapter is chosen by matching the primary screen's device name. Failing
                // that, the first adapter with bit 0x4 set in StateFlags is used, and failing
                // that, the first attached adapter.
                var selectedAdapter = string.IsNullOrWhiteSpace(primaryDeviceName)
                    ? null
                    : adapters.FirstOrDefault(adapter => string.Equals(adapter.DeviceName, primaryDeviceName, StringComparison.OrdinalIgnoreCase));

                selectedAdapter = selectedAdapter ?? adapters.FirstOrDefault(adapter => (adapter.StateFlags & 0x00000004) != 0);
                selectedAdapter = selectedAdapter ?? adapters.FirstOrDefault();
                if (selectedAdapter == null)
                {
                    return null;
                }

                var gpuDevices = EnumerateGpuDevices()
                    .Where(device => !IsIgnoredGpuDevice(device))
                    .ToList();

                var gpuDevicesSeen = gpuDevices.Any(IsIntegratedGpu);
                bool catalogHasDiscreteGpu = gpuDevices.Any(IsDiscreteGpu);
                // Matching is per adapter, so with a vendor-level match every GPU from the same
                // vendor counts as connected.
                bool hasIntegratedConnected = gpuDevices.Any(device =>
                    IsIntegratedGpu(device) && MatchesDisplayAdapter(device, selectedAdapter));
                bool hasDiscreteConnected = gpuDevices.Any(device =>
                    IsDiscreteGpu(device) && MatchesDisplayAdapter(device, selectedAdapter));

                int? modeHint = null;
                string source = "display-primary";
                // A discrete GPU only counts as the driver when no integrated GPU matched. If both
                // matched, the integrated branch wins and yields Hybrid when a discrete GPU exists
                // in the catalog.
                if (hasDiscreteConnected && !hasIntegratedConnected)
                {
                    modeHint = (int)DiZalrinorNotebook.GpuMode.Discrete;
                    source = "display-connected-discrete";
                }
                else if (hasIntegratedConnected)
                {
                    modeHint = (int)(catalogHasDiscreteGpu ? DiZalrinorNotebook.GpuMode.Hybrid : DiZalrinorNotebook.GpuMode.Integrated);
                    source = catalogHasDiscreteGpu ? "display-connected-integrated-with-dgpu" : "display-connected-integrated-only";
                }
                else if (LooksLikeDiscreteDisplayAdapter(selectedAdapter))
                {
                    modeHint = (int)DiZalrinorNotebook.GpuMode.Discrete;
                    source = "display-discrete-name";
                }
                else if (LooksLikeIntegratedDisplayAdapter(selectedAdapter))
                {
                    modeHint = (int)(catalogHasDiscreteGpu ? DiZalrinorNotebook.GpuMode.Hybrid : DiZalrinorNotebook.GpuMode.Integrated);
                    source = catalogHasDiscreteGpu ? "display-integrated-name-with-dgpu" : "display-integrated-name-only";
                }

                // The summary lists every attached adapter as device-name:description pairs joined
                // by " | ", not only the selected one.
                string summary = string.Join(
                    " | ",
                    adapters.Select(adapter => FirstNonEmpty(adapter.DeviceName, "N/A") + ":" + FirstNonEmpty(adapter.DeviceString, "N/A")));

                return new DisplayGpuConnectionInfo
                {
                    Mode = modeHint,
                    Source = source,
                    AdapterName = selectedAdapter.DeviceString,
                    AdapterDeviceName = selectedAdapter.DeviceName,
                    AdapterDeviceId = selectedAdapter.DeviceId,
                    HasAttachedIntegratedGpu = hasIntegratedConnected,
                    HasAttachedDiscreteGpu = hasDiscreteConnected,
                    Summary = summary
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// DateTime.MinValue marks a cache that has never been filled. An entry stored 9.9 s ago is
        /// still fresh; one stored 10 s ago is not.
        /// </summary>
        private static bool IsGpuDetectionCacheFresh(DateTime cachedAtUtc)
        {
            return cachedAtUtc != DateTime.MinValue && (DateTime.UtcNow - cachedAtUtc) < TimeSpan.FromSeconds(10);
        }

        private static DisplayGpuConnectionInfo CloneDisplayGpuConnectionInfo(DisplayGpuConnectionInfo source)
        {
            if (source == null)
            {
                return null;
            }

            return new DisplayGpuConnectionInfo
            {
                Mode = source.Mode,
                Source = source.Source,
                AdapterName = source.AdapterName,
                AdapterDeviceName = source.AdapterDeviceName,
                AdapterDeviceId = source.AdapterDeviceId,
                HasAttachedIntegratedGpu = source.HasAttachedIntegratedGpu,
                HasAttachedDiscreteGpu = source.HasAttachedDiscreteGpu,
                Summary = source.Summary
            };
        }

        /// <summary>
        /// Calls EnumDisplayDevices with increasing indexes from 0 until it returns false, so
        /// indexes are assumed to be contiguous. A fresh struct with cb set is used on each pass
        /// because the API reads cb to know the struct size.
        /// </summary>
        private static System.Collections.Generic.List<DisplayAdapterInfo> EnumerateDisplayAdapters()
        {
            var result = new System.Collections.Generic.List<DisplayAdapterInfo>();
            uint deviceNumber = 0;

            while (true)
            {
                DisplayDevice device = CreateDisplayDevice();
                if (!EnumDisplayDevices(null, deviceNumber, ref device, 0))
                {
                    break;
                }

                result.Add(new DisplayAdapterInfo
                {
                    DeviceName = device.DeviceName?.Trim(),
                    DeviceString = device.DeviceString?.Trim(),
                    DeviceId = device.DeviceID?.Trim(),
                    StateFlags = device.StateFlags
                });

                deviceNumber++;
            }

            return result;
        }

        private static DisplayDevice CreateDisplayDevice()
        {
            return new DisplayDevice
            {
                cb = Marshal.SizeOf(typeof(DisplayDevice))
            };
        }

        /// <summary>
        /// An adapter is kept only if bit 0x1 of StateFlags is set, bit 0x8 is clear and the
        /// DisplayDeviceRemote bit is clear. It must also have a device name or a description.
        /// </summary>
        private static bool IsAttachedDisplayAdapter(DisplayAdapterInfo adapter)
        {
            if (adapter == null)
            {
                return false;
            }

            if ((adapter.StateFlags & 0x00000001) == 0)
            {
                return false;
            }

            if ((adapter.StateFlags & 0x00000008) != 0)
            {
                return false;
            }

            if ((adapter.StateFlags & DisplayDeviceRemote) != 0)
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(adapter.DeviceName) || !string.IsNullOrWhiteSpace(adapter.DeviceString);
        }

        /// <summary>
        /// Tries a vendor match from the adapter's device ID first, then a case-insensitive
        /// substring match of names in either direction. For example, GPU "GeForce RTX 4060"
        /// matches adapter "NVIDIA GeForce RTX 4060 Laptop GPU".
        /// </summary>
        private static bool MatchesDisplayAdapter(GpuDeviceInfo gpuDevice, DisplayAdapterInfo displayAdapter)
        {
            if (gpuDevice == null || displayAdapter == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(displayAdapter.DeviceId))
            {
                string adapterVendor = ExtractVendorId(displayAdapter.DeviceId);
                if (HasVendor(gpuDevice, adapterVendor))
                {
                    return true;
                }
            }

            string gpuName = gpuDevice.Name ?? string.Empty;
            string displayName = displayAdapter.DeviceString ?? string.Empty;
            if (string.IsNullOrWhiteSpace(gpuName) || string.IsNullOrWhiteSpace(displayName))
            {
                return false;
            }

            return displayName.IndexOf(gpuName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   gpuName.IndexOf(displayName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns "VEN_" plus the next four characters, upper-cased, so
        /// "PCI\ven_abcd&amp;DEV_1234" gives "VEN_ABCD". Returns empty when there is no marker or
        /// fewer than four characters follow it.
        /// </summary>
        private static string ExtractVendorId(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return string.Empty;
            }

            int idx = deviceId.IndexOf("VEN_", StringComparison.OrdinalIgnoreCase);
            if (idx < 0 || idx + 8 > deviceId.Length)
            {
                return string.Empty;
            }

            return deviceId.Substring(idx, 8).ToUpperInvariant();
        }

        /// <summary>
        /// Heuristic only: the description and the device ID are joined, and any one listed
        /// fragment is enough for a match.
        /// </summary>
        private static bool LooksLikeIntegratedDisplayAdapter(DisplayAdapterInfo adapter)
        {
            string text = ((adapter?.DeviceString ?? string.Empty) + " " + (adapter?.DeviceId ?? string.Empty));
            return ContainsText(text, "Intel") ||
                   ContainsText(text, "UHD") ||
                   ContainsText(text, "Iris") ||
                   ContainsText(text, "Radeon(TM) Graphics") ||
                   ContainsText(text, "Radeon Graphics") ||
                   ContainsText(text, "Vega") ||
                   ContainsText(text, "VEN_8086");
        }

        private static bool LooksLikeDiscreteDisplayAdapter(DisplayAdapterInfo adapter)
        {
            string text = ((adapter?.DeviceString ?? string.Empty) + " " + (adapter?.DeviceId ?? string.Empty));
            return ContainsText(text, "NVIDIA") ||
                   ContainsText(text, "GeForce") ||
                   ContainsText(text, "Radeon RX") ||
                   ContainsText(text, "Radeon Pro") ||
                   ContainsText(text, "Intel Arc") ||
                   ContainsText(text, "VEN_10DE");
        }

        /// <summary>
        /// Re-enumerates devices on each call, skipping ignored ones; there is no caching here,
        /// unlike the display probe.
        /// </summary>
        private static bool HasIntegratedGpu()
        {
            return EnumerateGpuDevices()
                .Where(device => !IsIgnoredGpuDevice(device))
                .Any(IsIntegratedGpu);
        }

        private static bool HasDiscreteGpu()
        {
            return EnumerateGpuDevices()
                .Where(device => !IsIgnoredGpuDevice(device))
                .Any(IsDiscreteGpu);
        }
    }
}
