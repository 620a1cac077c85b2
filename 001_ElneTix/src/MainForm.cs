/*
 * Saves and restores this form's fan calibration, app behavior, shortcut bindings and last
 * scenario profile as JSON files under the local application data folder, and builds hardware keys
 * that tie stored data to a machine. Fan calibration goes through a versioned state object:
 * loading checks the machine key and the stored ranges, and when it migrates or resets values it
 * sets the dirty flag and rewrites the file. A low-level keyboard hook callback feeds reactive
 * lighting, the touchpad toggle and the OSD handlers, and WMI event watchers on root\WMI pass
 * firmware hotkey events to the same OSD paths. WMI payloads are flattened into text descriptors
 * and integer lists so that touchpad codes can be matched against them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using ElneTix.Core;
using ElneTix.Services;
using static ElneTix.DriverUpdateService;

namespace ElneTix
{
    public partial class MainForm : Form
    {
        /// <summary>Returns median of a list of ints.</summary>
        private static double Median(List<int> values)
        {
            // A null or empty list gives 0, not an exception, so callers get a neutral value when
            // there are no samples.
            if (values == null || values.Count == 0) return 0;
            // Sorts a copy, so the caller's list keeps its order. Example: [3,1,2] sorts to
            // [1,2,3] and gives 2, while [4,1,3,2] gives (2+3)/2.0 = 2.5.
            var sorted = values.OrderBy(v => v).ToArray();
            int n = sorted.Length;
            return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
        }

        /// <summary>
        /// A reference counts as calibrated only if it is at least FanMaxCalibrationFloorRpm and
        /// strictly below FanRpmHardCeiling. This is the same window NormalizeStoredFanRpmRef uses,
        /// so a ref that survives loading passes this test.
        /// </summary>
        private static bool HasCalibratedRpmRef(double? rpmRef)
        {
            return rpmRef.HasValue &&
                rpmRef.Value >= FanMaxCalibrationFloorRpm &&
                rpmRef.Value < FanRpmHardCeiling;
        }

        private static double? EstimateFanPercentFromRpmRef(int currentRpm, double? rpmRef)
        {
            // A stopped or unreadable fan (0 or negative RPM) gives null instead of 0%, so the
            // caller can tell that no estimate exists.
            if (currentRpm <= 0) return null;
            if (!HasCalibratedRpmRef(rpmRef)) return null;
            // HasCalibratedRpmRef has just ensured rpmRef has a value within range, so Value is
            // safe here and the divisor is not zero.
            var ratio = currentRpm / rpmRef.Value;
            // The ratio is capped at 1.05 and then the percentage at 100. For example, 5200 RPM
            // against a 4000 RPM ref gives 1.3, which becomes 1.05 and so 100%.
            ratio = Math.Min(ratio, 1.05);
            return Math.Min(100.0, ratio * 100.0);
        }

        private static string BuildFanCalibrationCompletedMessage(double? cpuRpmRef, double? gpuRpmRef)
        {
            var parts = new List<string>();
            if (cpuRpmRef.HasValue) parts.Add($"CPU 满速基准 {Math.Round(cpuRpmRef.Value):0} RPM");
            if (gpuRpmRef.HasValue) parts.Add($"GPU 满速基准 {Math.Round(gpuRpmRef.Value):0} RPM");
            // Neither side has a reference after the calibration run, so the user sees a message
            // saying no valid full-speed data was collected.
            if (parts.Count == 0) return "风扇校准完成，但这 30 秒内没有采到有效的满转速数据。";
            return "风扇校准完成，已记录 " + string.Join("，", parts) + "。";
        }

        /// <summary>
        /// Loads the calibration only if the saved key matches this machine's manufacturer and
        /// model. When the file is missing or the key differs, the fields keep their current
        /// values.
        /// </summary>
        private void LoadFanCalibration()
        {
            // The key is stored before the file check so SaveFanCalibration can reuse it even when
            // no file exists yet.
            _fanCalibrationKey = BuildFanCalibrationKey();
            var path = GetFanCalibrationPath();
            if (!File.Exists(path))
                return;

            try
            {
                var json = File.ReadAllText(path);
                var state = JsonSerializer.Deserialize<FanCalibrationState>(json);
                // The key match ignores case. A file written on another machine model is ignored
                // but left on disk.
                if (state == null || !string.Equals(state.Key, _fanCalibrationKey, StringComparison.OrdinalIgnoreCase))
                    return;

                // Files in an older format keep only their in-range max RPM values. The RPM
                // references and sample counts are dropped, and the file is rewritten at version
                // 3.
                if (state.Version != 3)
                {
                    var cpuMax = NormalizeStoredFanMax(state.CpuMaxRpm);
                    var gpuMax = NormalizeStoredFanMax(state.GpuMaxRpm);
                    _cpuFanMaxRpm = cpuMax;
                    _gpuFanMaxRpm = gpuMax;
                    _cpuFanRpmRef = null;
                    _gpuFanRpmRef = null;
                    _cpuFanRpmRefSampleCount = 0;
                    _cpuFanRpmRefCleanCount = 0;
                    _gpuFanRpmRefSampleCount = 0;
                    _gpuFanRpmRefCleanCount = 0;
                    // The dirty flag must be set first, because SaveFanCalibration returns without
                    // writing while it is false.
                    _fanCalibrationDirty = true;
                    SaveFanCalibration();
                    return;
                }

                var normalizedCpuMax = NormalizeStoredFanMax(state.CpuMaxRpm);
                var normalizedGpuMax = NormalizeStoredFanMax(state.GpuMaxRpm);
                // A version 3 file whose stored max lies outside the accepted range is treated as
                // corrupt. Every field is cleared and the file is rewritten empty, instead of
                // keeping only part of the calibration.
                if ((state.CpuMaxRpm.HasValue && !normalizedCpuMax.HasValue) ||
                    (state.GpuMaxRpm.HasValue && !normalizedGpuMax.HasValue))
                {
                    _cpuFanMaxRpm = null;
                    _gpuFanMaxRpm = null;
                    _cpuFanRpmRef = null;
                    _gpuFanRpmRef = null;
                    _cpuFanRpmRefSampleCount = 0;
                    _cpuFanRpmRefCleanCount = 0;
                    _gpuFanRpmRefSampleCount = 0;
                    _gpuFanRpmRefCleanCount = 0;
                    _fanCalibrationDirty = true;
                    SaveFanCalibration();
                    return;
                }

                _cpuFanMaxRpm = normalizedCpuMax;
                _gpuFanMaxRpm = normalizedGpuMax;
                _cpuFanRpmRef = NormalizeStoredFanRpmRef(state.CpuRpmRef);
                _gpuFanRpmRef = NormalizeStoredFanRpmRef(state.GpuRpmRef);
                // Counts saved as null, which SaveFanCalibration does for zero, load back as 0.
                _cpuFanRpmRefSampleCount = state.CpuSampleCount ?? 0;
                _cpuFanRpmRefCleanCount = state.CpuCleanCount ?? 0;
                _gpuFanRpmRefSampleCount = state.GpuSampleCount ?? 0;
                _gpuFanRpmRefCleanCount = state.GpuCleanCount ?? 0;
            }
            catch (Exception ex)
            {
                // A read or parse failure only logs, leaving whatever fields were already set
                // before the exception.
                Logger.LogWarning(ex, "Failed to load fan calibration from disk");
            }
        }

        /// <summary>
        /// Reloads from disk only when neither fan has a usable reference. If at least one is
        /// valid, the values in memory are kept and no file I/O happens.
        /// </summary>
        private void EnsureFanCalibrationLoadedForCheck()
        {
            if (HasCalibratedRpmRef(_cpuFanRpmRef) || HasCalibratedRpmRef(_gpuFanRpmRef)) return;
            LoadFanCalibration();
        }

        private void SaveFanCalibration()
        {
            // Writes happen only after a change marks the state dirty, so repeated calls do not
            // rewrite the file.
            if (!_fanCalibrationDirty) return;
            try
            {
                var path = GetFanCalibrationPath();
                // Creates the ElneTix folder on first save. CreateDirectory does nothing if the
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                // Values go through the same normalizers used on load, so anything out of range is
                // stored as null rather than persisted. Zero counts become null to match how
                // loading maps null to 0.
                var state = new FanCalibrationState
                {
                    Version = 3,
                    Key = _fanCalibrationKey ?? BuildFanCalibrationKey(),
                    CpuMaxRpm = NormalizeStoredFanMax(_cpuFanMaxRpm),
                    GpuMaxRpm = NormalizeStoredFanMax(_gpuFanMaxRpm),
                    CpuRpmRef = NormalizeStoredFanRpmRef(_cpuFanRpmRef),
                    GpuRpmRef = NormalizeStoredFanRpmRef(_gpuFanRpmRef),
                    CpuSampleCount = _cpuFanRpmRefSampleCount > 0 ? _cpuFanRpmRefSampleCount : (int?)null,
                    CpuCleanCount = _cpuFanRpmRefCleanCount > 0 ? _cpuFanRpmRefCleanCount : (int?)null,
                    GpuSampleCount = _gpuFanRpmRefSampleCount > 0 ? _gpuFanRpmRefSampleCount : (int?)null,
                    GpuCleanCount = _gpuFanRpmRefCleanCount > 0 ? _gpuFanRpmRefCleanCount : (int?)null,
                };
                var json = JsonSerializer.Serialize(state);
                File.WriteAllText(path, json);
                // The flag is cleared only after a successful write, so after a failure a later
                // call tries the save again.
                _fanCalibrationDirty = false;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to save fan calibration to disk");
            }
        }

        /// <summary>
        /// Max RPM uses FanMaxLearnedCeilingRpm as its upper bound, unlike the RPM ref, which uses
        /// FanRpmHardCeiling. Values that pass are rounded to whole RPM.
        /// </summary>
        private static double? NormalizeStoredFanMax(double? value)
        {
            if (!value.HasValue) return null;
            if (value.Value < FanMaxCalibrationFloorRpm || value.Value >= FanMaxLearnedCeilingRpm)
                return null;
            return Math.Round(value.Value, 0);
        }

        /// <summary>
        /// Same lower bound as the max, but capped by FanRpmHardCeiling to match
        /// HasCalibratedRpmRef. A value of 2999.6 that is in range is stored as 3000.
        /// </summary>
        private static double? NormalizeStoredFanRpmRef(double? value)
        {
            if (!value.HasValue) return null;
            if (value.Value < FanMaxCalibrationFloorRpm || value.Value >= FanRpmHardCeiling)
                return null;
            return Math.Round(value.Value, 0);
        }

        /// <summary>
        /// Manufacturer and model are joined by a space. This string is what LoadFanCalibration
        /// compares, ignoring case, against the saved key.
        /// </summary>
        private static string BuildFanCalibrationKey()
        {
            return JoinNonEmpty(" ",
                GetSystemManufacturer(),
                GetSystemModel());
        }

        /// <summary>
        /// Tries three sources in turn: baseboard product, then system SKU, then BIOS version. Each
        /// is reduced to an "MS-dddd" form, and the first that yields one wins. If none does, the
        /// result is an empty string.
        /// </summary>
        private static string BuildFanCurveHardwareModelKey()
        {
            string baseBoardProduct = NormalizeBaseBoardProduct(ReadBaseBoardProduct());
            if (!string.IsNullOrWhiteSpace(baseBoardProduct))
                return baseBoardProduct;

            string sku = NormalizeBaseBoardProduct(GetSystemSku());
            if (!string.IsNullOrWhiteSpace(sku))
                return sku;

            string biosVersion = NormalizeBaseBoardProduct(ReadBiosVersionForModelKey());
            if (!string.IsNullOrWhiteSpace(biosVersion))
                return biosVersion;

            return string.Empty;
        }

        /// <summary>
        /// Asks WMI first and returns the first non-blank Product. If WMI throws or yields nothing,
        /// it falls back to the BaseBoardProduct value in the registry's BIOS description key.
        /// </summary>
        private static string ReadBaseBoardProduct()
        {
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT Product FROM Win32_BaseBoard"))
                {
                    foreach (System.Management.ManagementObject obj in searcher.Get())
                    {
                        var value = obj["Product"]?.ToString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(value))
                            return value;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read baseboard product from WMI");
            }

            try
            {
                // Registry.GetValue returns null when the key is missing and the given default
                // when only the value is missing. Both cases end up as an empty string.
                return Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
                    "BaseBoardProduct",
                    string.Empty)?.ToString()?.Trim() ?? string.Empty;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read baseboard product from registry");
                return string.Empty;
            }
        }

        private static string ReadBiosVersionForModelKey()
        {
            try
            {
                return Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
                    "BIOSVersion",
                    string.Empty)?.ToString()?.Trim() ?? string.Empty;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read BIOS version from registry");
                return string.Empty;
            }
        }

        /// <summary>
        /// Extracts a four-digit model number and always returns it as "MS-dddd", or an empty
        /// string if no pattern matches. The patterns are tried in order and ignore case.
        /// </summary>
        private static string NormalizeBaseBoardProduct(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var trimmed = value.Trim();
            // Accepts "MS" followed by optional dashes, spaces or underscores and then four
            // digits. For example "ms_1234" gives "MS-1234". Any digits after the first four are
            // ignored.
            var msMatch = System.Text.RegularExpressions.Regex.Match(
                trimmed,
                @"MS[-\s_]*(\d{4})",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (msMatch.Success)
                return$"MS-{msMatch.Groups[1].Value}";

            // Handles the digits sitting between a leading E and a trailing "IMS", as in
            // "E1234IMS". The first pattern does not match that form, because no digits follow its
            // "MS".
            var embeddedMatch = System.Text.RegularExpressions.Regex.Match(
                trimmed,
                @"E(\d{4})IMS",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (embeddedMatch.Success)
                return$"MS-{embeddedMatch.Groups[1].Value}";

            // As a last resort, takes a standalone four-digit group, optionally followed by a dot
            // suffix. "1234.A1" gives "MS-1234", but "12345" gives nothing, because no word
            // boundary falls after four digits.
            var numericMatch = System.Text.RegularExpressions.Regex.Match(
                trimmed,
                @"\b(\d{4})(?:\.[A-Za-z0-9]+)?\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!numericMatch.Success)
                return string.Empty;

            return$"MS-{numericMatch.Groups[1].Value}";
        }

        /// <summary>
        /// Each settings file has its own getter, and all of them sit in the ElneTix folder under
        /// the per-user local application data directory.
        /// </summary>
        private static string GetFanCalibrationPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElneTix",
                "fan-calibration.json");
        }

        private static string GetFanCurveStatePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElneTix",
                "fan-curve-state.json");
        }

        private static string GetShortcutBindingsPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElneTix",
                "shortcuts.json");
        }

        private static string GetAppBehaviorSettingsPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElneTix",
                "app-behavior.json");
        }

        private static string GetScenarioProfileMemoryPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElneTix",
                "scenario-profile-memory.json");
        }

        private static string GetScenarioProfileFirstRunMarkerPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElneTix",
                "scenario-profile-first-run.json");
        }

        /// <summary>
        /// A missing file, unreadable JSON, or JSON that deserializes to null all give default
        /// settings, so callers always get a non-null object.
        /// </summary>
        private static AppBehaviorSettings LoadAppBehaviorSettings()
        {
            var path = GetAppBehaviorSettingsPath();
            if (!File.Exists(path))
                return AppBehaviorSettings.Default();

            try
            {
                var json = File.ReadAllText(path);
                return NormalizeAppBehaviorSettings(JsonSerializer.Deserialize<AppBehaviorSettings>(json));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to load app behavior settings, using defaults");
                return AppBehaviorSettings.Default();
            }
        }

        private void SaveAppBehaviorSettings()
        {
            try
            {
                var path = GetAppBehaviorSettingsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Normalizing before serializing means a null settings field is saved as the
                // defaults instead of the literal null.
                File.WriteAllText(path, JsonSerializer.Serialize(NormalizeAppBehaviorSettings(_appBehaviorSettings)));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to save app behavior settings to disk");
            }
        }

        private static AppBehaviorSettings NormalizeAppBehaviorSettings(AppBehaviorSettings settings)
        {
            return settings ?? AppBehaviorSettings.Default();
        }

        /// <summary>
        /// Returns null when there is no file, when the JSON fails to parse, or when
        /// IsScenarioProfileMemoryAllowed rejects the stored id. Otherwise the id is normalized on
        /// the returned object.
        /// </summary>
        private static SavedScenarioProfileState LoadLastScenarioProfile()
        {
            var path = GetScenarioProfileMemoryPath();
            if (!File.Exists(path))
                return null;

            try
            {
                var json = File.ReadAllText(path);
                var state = JsonSerializer.Deserialize<SavedScenarioProfileState>(json);
                if (state == null || !IsScenarioProfileMemoryAllowed(state.lastProfileId))
                    return null;

                state.lastProfileId = NormalizeScenarioProfileId(state.lastProfileId);
                return state;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to load last scenario profile from disk");
                return null;
            }
        }

        /// <summary>
        /// A missing file leaves _shortcutBindings as it is, while a parse error replaces it with
        /// the defaults.
        /// </summary>
        private void LoadShortcutBindings()
        {
            var path = GetShortcutBindingsPath();
            if (!File.Exists(path))
                return;

            try
            {
                var json = File.ReadAllText(path);
                var bindings = JsonSerializer.Deserialize<ShortcutBindingState>(json);
                _shortcutBindings = NormalizeShortcutBindingState(bindings);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to load shortcut bindings, using defaults");
                _shortcutBindings = ShortcutBindingState.Default();
            }
        }

        private void SaveShortcutBindings()
        {
            try
            {
                var path = GetShortcutBindingsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var json = JsonSerializer.Serialize(BuildShortcutBindingsState());
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to save shortcut bindings to disk");
            }
        }

        private ShortcutBindingState BuildShortcutBindingsState()
        {
            return NormalizeShortcutBindingState(_shortcutBindings);
        }

        /// <summary>
        /// Ignores its argument and always builds a fresh state from the two fixed shortcuts.
        /// Whatever the file holds, loading and saving both produce those fixed bindings.
        /// </summary>
        private static ShortcutBindingState NormalizeShortcutBindingState(ShortcutBindingState state)
        {
            return new ShortcutBindingState
            {
                fullBlast = FixedFullBlastShortcut,
                touchpad = FixedTouchpadShortcut
            };
        }

        /// <summary>
        /// Makes sure bit 0x80 of EC register 0xC1 is set and records the outcome in
        /// _msiHotkeyDebugRegisterEnabled. It returns false if the EC is absent, not connected, or
        /// the read fails.
        /// </summary>
        private bool TryEnableMsiHotkeyDebugRegister()
        {
            if (_ec == null || !_ec.IsConnected)
                return false;

            try
            {
                var current = _ec.ReadEc(0xC1);
                // ReadEc signals a failed read with a negative value, so only 0 to 255 go on to
                // the bit test.
                if (current < 0)
                    return false;

                // The bit is already set, so it is not written again; only the flag is updated.
                if ((current & 0x80) != 0)
                {
                    _msiHotkeyDebugRegisterEnabled = true;
                    return true;
                }

                // Only bit 0x80 is ORed in and the other bits are kept. For example, 0x12 becomes
                // 0x92.
                var next = (byte)(current | 0x80);
                var wrote = _ec.WriteEc(0xC1, next);
                _msiHotkeyDebugRegisterEnabled = wrote;
                if (wrote)
                {
                    WriteShortcutDiagnostics($"Enabled EC hotkey debug register C1: 0x{current:X2} -> 0x{next:X2}");
                }
                return wrote;
            }
            catch (Exception ex)
            {
                // The diagnostic line is written only if the register was previously recorded as
                // enabled. The flag is reset either way.
                if (_msiHotkeyDebugRegisterEnabled)
                    WriteShortcutDiagnostics("EC hotkey debug register read failed: " + ex.Message);
                _msiHotkeyDebugRegisterEnabled = false;
                return false;
            }
        }

        private void TryClearMsiHotkeyDebugValue()
        {
            try
            {
                // When _ec is null the write is skipped, but the cached last value is still reset
                // to 0.
                _ec?.WriteEc(0xC0, 0);
                _lastMsiHotkeyDebugValue = 0;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to clear MSI hotkey debug value");
            }
        }

        /// <summary>
        /// Low-level keyboard hook. An nCode of 0 means the message carries a key event to act on,
        /// and 0x0104 is the Windows WM_SYSKEYDOWN message, so key presses made while Alt is held
        /// are handled too.
        /// </summary>
        private IntPtr ShortcutKeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                if (nCode == 0 && (wParam == (IntPtr)WmKeyDown || wParam == (IntPtr)0x0104))
                {
                    var info = (KbdLlHookStruct)System.Runtime.InteropServices.Marshal.PtrToStructure(
                        lParam,
                        typeof(KbdLlHookStruct));
                    var key = (Keys)info.vkCode;

                    // Reactive lighting sees every key-down, including the touchpad shortcut,
                    // before any shortcut handling.
                    _keyboardLighting.HandleReactiveKeyDown(info.vkCode, info.scanCode);

                    if (IsTouchpadShortcutVirtualKey(key))
                    {
                        WriteShortcutDiagnostics(
                            $"Keyboard hook matched touchpad shortcut: vk=0x{info.vkCode:X2} scan=0x{info.scanCode:X2}");
                        // The device scan and pnputil run off the hook, which Windows drops when it runs too long.
                        System.Threading.Tasks.Task.Run(() => TriggerShortcutAction("touchpad"));
                    }
                    else
                    {
                        // Any key-down that is not the touchpad shortcut goes to the OSD handler,
                        // with true meaning a key-down.
                        TryShowOfficialShortcutOsdFromKeyboard(key, true);
                    }
                }
                else if (nCode == 0 && (wParam == (IntPtr)WmKeyUp || wParam == (IntPtr)WmSysKeyUp))
                {
                    var info = (KbdLlHookStruct)System.Runtime.InteropServices.Marshal.PtrToStructure(
                        lParam,
                        typeof(KbdLlHookStruct));
                    var key = (Keys)info.vkCode;

                    // On key-up, Caps Lock and Num Lock go to the queued lock-key check instead of
                    // the shortcut OSD handler. All other keys reach that handler with false.
                    _keyboardLighting.HandleReactiveKeyUp(info.vkCode, info.scanCode);
                    TrackMsiCenterKeyboardLockOsdEvent(key);
                    if (key == Keys.Capital)
                    {
                        QueueLockKeyOsdCheck(Keys.Capital);
                    }
                    else if (key == Keys.NumLock)
                    {
                        QueueLockKeyOsdCheck(Keys.NumLock);
                    }
                    else
                    {
                        TryShowOfficialShortcutOsdFromKeyboard(key, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to process keyboard hook callback");
            }

            // The next hook is always called, even after an exception, so other hooks and
            // applications still receive the key.
            return CallNextHookEx(_shortcutKeyboardHookHandle, nCode, wParam, lParam);
        }

        /// <summary>
        /// F20 always counts as the touchpad key. Plain F4 counts only when no Shift, Ctrl, Alt or
        /// Windows key is held, so combinations such as Alt+F4 keep their usual meaning.
        /// </summary>
        private static bool IsTouchpadShortcutVirtualKey(Keys key)
        {
            if (key == Keys.F20)
                return true;

            return key == Keys.F4 && !IsStandardShortcutModifierPressed();
        }

        private static bool IsStandardShortcutModifierPressed()
        {
            return IsVirtualKeyPressed((int)Keys.ShiftKey)
                || IsVirtualKeyPressed(VkControl)
                || IsVirtualKeyPressed(VkMenu)
                || IsVirtualKeyPressed(VkLWin)
                || IsVirtualKeyPressed(VkRWin);
        }

        private static bool IsVirtualKeyPressed(int key)
        {
            // GetAsyncKeyState sets the high bit (0x8000) while the key is physically down at the
            // time of the call.
            return (GetAsyncKeyState(key) & 0x8000) != 0;
        }

        /// <summary>
        /// Stops any existing watchers first, so calling this again does not leave duplicate
        /// subscriptions. If connecting to root\WMI throws, no watchers are left running.
        /// </summary>
        private void StartMsiHotkeyWatchers()
        {
            StopMsiHotkeyWatchers();

            try
            {
                var scope = new System.Management.ManagementScope(@"\\.\root\WMI");
                scope.Options.EnablePrivileges = true;
                scope.Connect();

                // The set ignores case, so a candidate class listed twice in different case is
                // watched only once.
                var seenQueries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var eventClass in MsiHotkeyEventClassCandidates)
                {
                    // Only candidate classes whose watcher actually started are added to the
                    // trusted set, which IsTrustedMsiHotkeyEvent checks later.
                    if (seenQueries.Add(eventClass) && AddMsiHotkeyWatcher(scope, "SELECT * FROM " + eventClass))
                    {
                        _trustedMsiHotkeyEventClasses.Add(eventClass);
                    }
                }

                // The generic WMIEvent watcher is added after the candidates and never marked
                // trusted, unless a candidate with that name already covered it.
                if (seenQueries.Add("WMIEvent"))
                {
                    AddMsiHotkeyWatcher(scope, "SELECT * FROM WMIEvent");
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to start MSI hotkey watchers");
            }
        }

        private void StopMsiHotkeyWatchers()
        {
            // Iterates over a snapshot, and each of unsubscribe, stop and dispose has its own try.
            // A failure in one step neither skips the other steps nor the remaining watchers.
            foreach (var watcher in _msiHotkeyWatchers.ToArray())
            {
                try
                {
                    watcher.EventArrived -= OnMsiHotkeyEvent;
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to unsubscribe from MSI hotkey watcher event");
                }

                try
                {
                    watcher.Stop();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to stop MSI hotkey watcher");
                }

                try
                {
                    watcher.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to dispose MSI hotkey watcher");
                }
            }

            _msiHotkeyWatchers.Clear();
            // The trusted set is cleared along with the watchers, so classes from a previous start
            // do not stay trusted.
            _trustedMsiHotkeyEventClasses.Clear();
        }

        private bool AddMsiHotkeyWatcher(System.Management.ManagementScope scope, string query)
        {
            try
            {
                var watcher = new System.Management.ManagementEventWatcher(
                    scope,
                    new System.Management.WqlEventQuery(query));
                watcher.EventArrived += OnMsiHotkeyEvent;
                watcher.Start();
                // A watcher is added to the list only after Start succeeds, so
                // StopMsiHotkeyWatchers only sees watchers that are running.
                _msiHotkeyWatchers.Add(watcher);
                WriteShortcutDiagnostics("MSI hotkey watcher started: " + query);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to add MSI hotkey watcher for query: " + query);
                WriteShortcutDiagnostics("MSI hotkey watcher failed: " + query);
                return false;
            }
        }

        private void OnMsiHotkeyEvent(object sender, System.Management.EventArrivedEventArgs e)
        {
            try
            {
                // Each event goes first to the Center OSD tracker and then to the shortcut OSD
                // handler. An exception in either is logged and does not propagate to the watcher.
                TrackMsiCenterOsdEventFromWmi(e.NewEvent);
                TryHandleOfficialShortcutOsdFromMsiHotkeyEvent(e.NewEvent);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to handle MSI hotkey event");
            }
        }

        /// <summary>
        /// Logs every event, then returns true only for trusted event classes whose descriptor
        /// mentions the touchpad or whose payload holds one of the touchpad codes.
        /// </summary>
        private bool IsMsiTouchpadHotkeyEvent(System.Management.ManagementBaseObject newEvent)
        {
            if (newEvent == null)
                return false;

            var eventClass = GetWmiEventClassName(newEvent);
            var descriptor = BuildWmiEventDescriptor(newEvent);
            WriteShortcutDiagnostics("MSI WMI hotkey event: " + TruncateShortcutDiagnostic(descriptor, ShortcutPollIntervalMs));

            var isMsiHotkeyEvent = IsTrustedMsiHotkeyEvent(eventClass, descriptor);
            if (!isMsiHotkeyEvent)
                return false;

            if (ContainsText(descriptor, "touchpad") || ContainsText(descriptor, "touch pad"))
                return true;

            var numericValues = ExtractWmiNumericValues(newEvent);
            return numericValues.Any(IsMsiTouchpadHotkeyCode);
        }

        private static string GetWmiEventClassName(System.Management.ManagementBaseObject newEvent)
        {
            try
            {
                // Uses the class name from the class path first and the __CLASS system property
                // second. The trailing empty string is the final fallback.
                return FirstNonEmpty(
                    newEvent.ClassPath?.ClassName,
                    Convert.ToString(newEvent["__CLASS"], System.Globalization.CultureInfo.InvariantCulture),
                    string.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to get WMI event class name");
                return string.Empty;
            }
        }

        private static bool IsMsiTouchpadHotkeyCode(int value)
        {
            // Only the low 16 bits are compared, so 0x10083 matches the same way as 0x0083.
            var normalized = value & 0xffff;
            return normalized == 0x0008 ||
                normalized == 0x0083 ||
                normalized == 0x00BE;
        }

        /// <summary>
        /// Flattens all integers in a WMI object, including nested objects, arrays and numbers
        /// written in strings, into one list for IsMsiTouchpadHotkeyCode to scan.
        /// </summary>
        private static List<int> ExtractWmiNumericValues(System.Management.ManagementBaseObject item)
        {
            var values = new List<int>();
            AppendWmiNumericValue(values, item, depth: 0);
            return values;
        }

        private static void AppendWmiNumericValue(List<int> values, object value, int depth)
        {
            // The top object is depth 0, so nesting deeper than three levels below it is ignored.
            // This bounds recursion on deeply nested payloads.
            if (value == null || depth > 3)
                return;

            try
            {
                if (value is System.Management.ManagementBaseObject item)
                {
                    foreach (System.Management.PropertyData property in item.Properties)
                    {
                        AppendWmiNumericValue(values, property.Value, depth + 1);
                    }
                    return;
                }

                // Arrays are walked element by element, and byte[] is handled here too, so each
                // byte adds its own entries.
                if (value is Array array && !(value is string))
                {
                    foreach (var element in array)
                    {
                        AppendWmiNumericValue(values, element, depth + 1);
                    }
                    return;
                }

                if (value is string text)
                {
                    // Tokens are either "0x"-prefixed hex or whole decimal numbers. "code 0x1F and
                    // 12" yields 31 and 12. Tokens too large for int fail TryParse and are
                    // skipped.
                    var matches = System.Text.RegularExpressions.Regex.Matches(
                        text,
                        @"0x[0-9a-fA-F]+|\b\d+\b");
                    foreach (System.Text.RegularExpressions.Match match in matches)
                    {
                        if (match.Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                            int.TryParse(match.Value.Substring(2),
                                System.Globalization.NumberStyles.HexNumber,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out int hex))
                        {
                            values.Add(hex);
                        }
                        else if (int.TryParse(match.Value,
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out int number))
                        {
                            values.Add(number);
                        }
                    }
                    return;
                }

                // Only integer type codes from SByte to UInt64 are taken. Char, Boolean,
                // floating-point values and anything else are ignored.
                var typeCode = Type.GetTypeCode(value.GetType());
                if (typeCode >= TypeCode.SByte && typeCode <= TypeCode.UInt64)
                {
                    // A UInt64 above long.MaxValue makes this conversion throw. The catch below
                    // logs it and the value adds nothing.
                    long number = Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
                    // Each integer adds up to three entries: the full value if it fits in int, the
                    // low byte, and the low 16 bits. For example, 0x1BE adds 446, 0xBE and 446
                    // again.
                    if (number >= int.MinValue && number <= int.MaxValue)
                        values.Add((int)number);
                    values.Add((int)(number & 0xff));
                    values.Add((int)(number & 0xffff));
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to append WMI numeric value");
            }
        }

        /// <summary>
        /// Builds "ClassName Prop=Value Prop=Value" for logging and text search. If enumerating
        /// properties throws, whatever was built so far is still returned.
        /// </summary>
        private static string BuildWmiEventDescriptor(System.Management.ManagementBaseObject newEvent)
        {
            var sb = new StringBuilder();
            sb.Append(GetWmiEventClassName(newEvent));
            try
            {
                foreach (System.Management.PropertyData property in newEvent.Properties)
                {
                    sb.Append(' ');
                    sb.Append(property.Name);
                    sb.Append('=');
                    sb.Append(WmiValueToText(property.Value));
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to build WMI event descriptor");
            }

            return sb.ToString();
        }

        private static string WmiValueToText(object value)
        {
            if (value == null)
                return string.Empty;

            try
            {
                if (value is System.Management.ManagementBaseObject item)
                {
                    var parts = new List<string>();
                    foreach (System.Management.PropertyData property in item.Properties)
                    {
                        parts.Add(property.Name + "=" + WmiValueToText(property.Value));
                    }
                    return string.Join(" ", parts);
                }

                // byte[] is checked before the general array case so bytes appear as
                // dash-separated hex pairs such as "0A-FF" rather than as decimal numbers joined
                // by commas.
                if (value is byte[] bytes)
                    return BitConverter.ToString(bytes);

                if (value is Array array && !(value is string))
                {
                    var parts = new List<string>();
                    foreach (var element in array)
                    {
                        parts.Add(WmiValueToText(element));
                    }
                    return string.Join(",", parts);
                }

                // Other values are formatted with the invariant culture so numbers look the same
                // in the descriptor whatever the user's locale.
                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to convert WMI value to text");
                return string.Empty;
            }
        }
    }
}
