/*
 * Handles the page's hardware requests. It maps scenario profile ids to firmware targets, writes
 * them through a controller and reads them back. It parses fan curves from JSON and writes them,
 * runs a timed fan calibration on a background task, reports and switches the GPU mode, and reads
 * or sets the Win/Fn swap, charge limit, keyboard backlight and touchpad. Most entry points return
 * anonymous objects with success and message fields for the page to serialise, and the WMI helpers
 * turn a missing or unconvertible property into null or zero instead of throwing. The static
 * caches for the GPU device list, the UEFI GPU mode and the processor platform each sit behind a
 * lock. Calibration state is shared between the calling thread and the worker under
 * _fanCalibrationLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElneTix.Core;
using ElneTix.Services;
using Microsoft.Win32;
using static ElneTix.DriverUpdateService;

namespace ElneTix
{
    /// <summary>
    /// The hardware jobs behind the page: profiles, fans and calibration, GPU mode, power and
    /// device settings, plus the system identity and WMI readers they share.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// This order fixes the order in which BuildDefaultProfiles lists the profiles, and
        /// NormalizeScenarioProfileId accepts only these ids, so a profile must be added here
        /// before anything can resolve it.
        /// </summary>
        private static readonly string[] ScenarioProfileIds = { "default_ai", "default_performance", "default_balanced", "default_silent", "default_battery", "default_fullblast", "default_berserk" };
        /// <summary>
        /// Lazy, so the WMI model and baseboard reads happen once, on the first berserk resolution,
        /// and the answer then holds for the life of the process.
        /// </summary>
        private static readonly Lazy<bool> BerserkModelAllowed = new Lazy<bool>(() => IsBerserkModelAllowed(GetSystemModel(), ReadBaseBoardProduct()));
        /// <summary>
        /// Holds the last WMI adapter list. EnumerateGpuDevices hands out list copies and never the
        /// cached list itself.
        /// </summary>
        private static List<GpuDeviceInfo> _gpuDeviceCache;
        /// <summary>
        /// -1 means the variable could not be read. Whether the value is still usable is decided by
        /// _gpuModeUefiCacheUtc, not by this field.
        /// </summary>
        private static int _gpuModeUefiCache = -1;
        /// <summary>
        /// Null until the first query. After that it is never refreshed, so a false result is kept
        /// as well.
        /// </summary>
        private static bool? _amdProcessorPlatformCache;
        private readonly object _fanCalibrationLock = new object();
        /// <summary>
        /// Non-null exactly while a calibration is running. StartFanCalibration uses it as the busy
        /// flag, and FinishFanCalibration clears it on every outcome.
        /// </summary>
        private CancellationTokenSource _fanCalibrationCancellation;
        /// <summary>
        /// Takes the values "idle", "running", "cancelled" and "completed". GetFanCalibrationStatus
        /// bases its progress figure on "completed".
        /// </summary>
        private string _fanCalibrationStatus = "idle";
        private string _fanCalibrationMessage = string.Empty;
        /// <summary>
        /// Stays MinValue until the first start, and the status report then shows zero elapsed
        /// seconds.
        /// </summary>
        private DateTime _fanCalibrationStartedUtc = DateTime.MinValue;

        private static string GetSystemManufacturer()
        {
            return MsiLightingProfileCatalog.GetSystemManufacturer();
        }

        private static string GetSystemModel()
        {
            return MsiLightingProfileCatalog.GetSystemModel();
        }

        private static string GetSystemSku()
        {
            // Reads the SKU only from the first Win32_ComputerSystem row that WMI returns.
            return WmiString(FirstWmi("SELECT SystemSKUNumber FROM Win32_ComputerSystem"), "SystemSKUNumber");
        }

        private static bool IsMsiManufacturer(string manufacturer)
        {
            // Either of the two substrings is enough to qualify the manufacturer.
            return ContainsText(manufacturer, "Micro-Star") || ContainsText(manufacturer, "MSI");
        }

        private static bool IsAmdProcessorPlatform()
        {
            lock (AmdProcessorPlatformCacheLock)
            {
                // The processor query runs only on the first call. Whatever that call yields,
                // false included, is kept for every later call.
                if (!_amdProcessorPlatformCache.HasValue)
                {
                    string cpu = WmiString(FirstWmi("SELECT Name FROM Win32_Processor"), "Name");
                    _amdProcessorPlatformCache = ContainsText(cpu, "AMD") || ContainsText(cpu, "Ryzen");
                }

                return _amdProcessorPlatformCache.Value;
            }
        }

        private static bool ContainsAny(string text, string[] values)
        {
            // A null or empty text, a null array or an empty array all give false.
            return !string.IsNullOrEmpty(text) && values != null && values.Any(value => ContainsText(text, value));
        }

        private static long WmiLong(ManagementObject item, string property)
        {
            // An absent or unconvertible property becomes 0, so this cannot tell zero apart from
            // missing. Use WmiNullableLong when the difference matters.
            return WmiNullableLong(item, property) ?? 0;
        }

        private static long? WmiNullableLong(ManagementObject item, string property)
        {
            double? value = WmiNullableDouble(item, property);
            // Math.Round defaults to rounding halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            return value.HasValue ? (long?)Math.Round(value.Value) : null;
        }

        private static double? WmiNullableDouble(ManagementObject item, string property)
        {
            // Any exception from the property indexer or from the conversion becomes null, so
            // callers never see a WMI failure from here.
            try
            {
                object value = item?[property];
                return value == null ? (double?)null : Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool? WmiNullableBool(ManagementObject item, string property)
        {
            try
            {
                object value = item?[property];
                // Convert.ToBoolean accepts "True"/"False" strings and numbers, where any non-zero
                // number is true. Other strings throw and come back as null.
                return value == null ? (bool?)null : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string NormalizeScenarioProfileId(string profileId)
        {
            // Example: " Silent " becomes "silent", then "default_silent". "default_ai" stays as
            // it is. "turbo" becomes "default_turbo", which is not listed, so the result is null.
            // An empty or null id stays empty and also gives null.
            string id = (profileId ?? string.Empty).Trim().ToLowerInvariant();
            if (id.Length > 0 && !id.StartsWith("default_", StringComparison.Ordinal))
            {
                id = "default_" + id;
            }

            return ScenarioProfileIds.Contains(id) ? id : null;
        }

        /// <summary>Every profile but full blast is remembered and restored at start.</summary>
        private static bool IsScenarioProfileMemoryAllowed(string profileId)
        {
            string id = NormalizeScenarioProfileId(profileId);
            // A full blast id is never remembered, so startup never restores the state with the
            // fans at full speed.
            return id != null && id != "default_fullblast";
        }

        private static MsiScenarioModeTarget ResolveScenarioTarget(string profileId)
        {
            // Balanced and silent share a shift value and differ only by silenceMode. Performance
            // and full blast share one and differ only by the fullBlast flag. Berserk resolves to
            // null on models outside the allow lists, so callers treat it like an unknown id.
            switch (NormalizeScenarioProfileId(profileId))
            {
                case "default_ai": return new MsiScenarioModeTarget { profileId = "default_ai", shiftMode = 0xC0 };
                case "default_performance": return new MsiScenarioModeTarget { profileId = "default_performance", shiftMode = 0xC4 };
                case "default_battery": return new MsiScenarioModeTarget { profileId = "default_battery", shiftMode = 0xC2 };
                case "default_silent": return new MsiScenarioModeTarget { profileId = "default_silent", shiftMode = 0xC1, silenceMode = true };
                case "default_fullblast": return new MsiScenarioModeTarget { profileId = "default_fullblast", shiftMode = 0xC4, fullBlast = true };
                case "default_balanced": return new MsiScenarioModeTarget { profileId = "default_balanced", shiftMode = 0xC1 };
                case "default_berserk": return BerserkModelAllowed.Value ? new MsiScenarioModeTarget { profileId = "default_berserk", shiftMode = 0xC5 } : null;
                default: return null;
            }
        }

        private static string GetScenarioProfileName(string profileId)
        {
            // Expects an id that is already normalized. A raw "silent" falls to the default and is
            // shown as unknown.
            switch (profileId)
            {
                case "default_ai": return "AI 智能";
                case "default_performance": return "极致性能";
                case "default_balanced": return "平衡";
                case "default_silent": return "静音";
                case "default_battery": return "超级电池";
                case "default_fullblast": return "狂暴散热";
                case "default_berserk": return "狂暴模式";
                default: return "未知";
            }
        }

        private object BuildActiveProfile()
        {
            try
            {
                // A new controller is built on each call, and it reads the current state through
                // _ec.
                var state = new MsiScenarioModeController(_dataCommands).ReadCurrentState(_ec);
                // An active full blast overrides the profile that was read. An id that does not
                // normalize is passed through raw rather than dropped.
                string id = state.fullBlast ? "default_fullblast" : NormalizeScenarioProfileId(state.profileId) ?? state.profileId;
                return new { id, name = GetScenarioProfileName(id), state.shiftMode, state.silenceMode, state.fullBlast, state.shiftSource, state.silenceSource, lastProfileId = _lastScenarioProfile?.lastProfileId };
            }
            catch (Exception ex)
            {
                // Any read failure becomes an object with a null id and the error text, so the
                // page still gets the last remembered profile.
                return new { id = (string)null, name = "未知", message = "读取情景模式失败：" + ex.Message, lastProfileId = _lastScenarioProfile?.lastProfileId };
            }
        }

        private object BuildDefaultProfiles()
        {
            // ResolveScenarioTarget returns null for berserk on models that are not allowed, so
            // this list has six or seven entries in ScenarioProfileIds order.
            return ScenarioProfileIds.Select(ResolveScenarioTarget).Where(target => target != null).Select(target =>
            {
                string id = target.profileId;
                return new { id, name = GetScenarioProfileName(id), shiftMode = target.shiftMode, silenceMode = target.silenceMode, fullBlast = target.fullBlast };
            }).ToList();
        }

        private object BuildAiScenarioProfile()
        {
            var target = ResolveScenarioTarget("default_ai");
            // Unlike BuildActiveProfile there is no try here, so an exception from the state read
            // reaches the caller.
            return new { id = target.profileId, name = GetScenarioProfileName(target.profileId), shiftMode = target.shiftMode, available = new MsiScenarioModeController(_dataCommands).ReadCurrentState(_ec).shiftSource != "unavailable" };
        }

        /// <summary>
        /// Berserk is offered on the whitelisted and ODVP-verified models: a product name matches the
        /// system model, a bare number the model code in the baseboard product (MS-2632).
        /// </summary>
        private static bool IsBerserkModelAllowed(string model, string baseBoardProduct)
        {
            // An entry made only of digits is looked for inside the baseboard product string. Any
            // other entry must equal the whole trimmed model, ignoring case, so a model with an
            // extra suffix does not match it.
            return MsiCenterBerserkModelWhitelist.Concat(MsiCenterBerserkVerifiedOdvpModels).Any(entry => entry.All(char.IsDigit)
                ? ContainsText(baseBoardProduct, entry)
                : string.Equals(entry, (model ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Writes the profile, sets Cooler Boost to match, reads it back and remembers it.</summary>
        private object ApplyProfile(string profileId)
        {
            // An unknown id, or berserk on a model that is not allowed, is refused before anything
            // is written.
            var target = ResolveScenarioTarget(profileId);
            if (target == null)
            {
                return new { success = false, message = "未知的情景模式：" + profileId };
            }

            var controller = new MsiScenarioModeController(_dataCommands);
            // The profile is written first, and then full blast is set to the target's flag.
            // Switching from full blast to any other profile therefore also turns full blast off.
            bool written = controller.ApplyProfile(target);
            var coolerBoost = new MsiCoolerBoostController(_dataCommands, () => _ec);
            bool fullBlastWritten = coolerBoost.SetFullBlast(target.fullBlast);
            // Waits before the readback so the firmware has time to apply the write. Reading back
            // at once could report the old state.
            Thread.Sleep(ScenarioProfileVerifyDelayMs);
            var state = controller.ReadCurrentState(_ec, true);
            bool matched = MatchesScenarioProfileReadback(target, state.shiftMode, state.silenceMode, state.fullBlast);
            // Whether the profile is remembered depends only on the write succeeding, not on the
            // readback matching.
            if (written && IsScenarioProfileMemoryAllowed(target.profileId))
            {
                _lastScenarioProfile = new SavedScenarioProfileState { lastProfileId = target.profileId };
                SaveLastScenarioProfile();
            }

            // A failed full blast write counts against success only when the target asks for full
            // blast. The readback result is reported on its own as verified.
            return new
            {
                success = written && (fullBlastWritten || !target.fullBlast),
                verified = matched,
                profileId = target.profileId,
                message = !written ? "情景模式写入失败：" + FirstNonEmpty(controller.LastError, "固件未接受。")
                    : matched ? "已切换到" + GetScenarioProfileName(target.profileId) + "。"
                    : "已写入" + GetScenarioProfileName(target.profileId) + "，但回读未确认。"
            };
        }

        private void SaveLastScenarioProfile()
        {
            try
            {
                var path = GetScenarioProfileMemoryPath();
                // The folder is created on the first save. A failure is only logged, and the
                // profile that was applied stays in effect.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(_lastScenarioProfile));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to save last scenario profile");
            }
        }

        private object ReadFullBlastState()
        {
            var controller = new MsiCoolerBoostController(_dataCommands, () => _ec);
            bool enabled = controller.GetFullBlast();
            // LastError is returned as the message even when the read succeeded.
            return new { enabled, message = controller.LastError };
        }

        private object SetFullBlastState(bool enabled, string source)
        {
            var controller = new MsiCoolerBoostController(_dataCommands, () => _ec);
            bool success = controller.SetFullBlast(enabled);
            // The on-screen status appears only for the "shortcut" source, so a change made from
            // the page shows no overlay.
            if (success && source == "shortcut")
            {
                ShowOsdStatus("Cooler Boost", enabled ? "强冷开启" : "强冷关闭", "fan", enabled);
            }

            // After a failed write the state read back from the controller is reported, not the
            // state that was asked for.
            return new { success, enabled = success ? enabled : controller.GetFullBlast(), source, message = success ? string.Empty : controller.LastError };
        }

        private static string NormalizeFanControlMode(string mode)
        {
            // Null, blank or unrecognized modes all map to "auto".
            switch ((mode ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "manual":
                case "custom":
                    return "manual";
                case "advanced":
                    return "advanced";
                case "fullblast":
                case "cooler-boost":
                    return "fullblast";
                default:
                    return "auto";
            }
        }

        private object SetFanControlModeContext(string mode)
        {
            // This only records the mode for later use. Nothing is written to the hardware here.
            _lastKnownFanControlMode = NormalizeFanControlMode(mode);
            return new { success = true, mode = _lastKnownFanControlMode };
        }

        private void SetDashboardMonitorView(string view)
        {
            // A null or blank view falls back to "overview".
            _dashboardMonitorView = string.IsNullOrWhiteSpace(view) ? "overview" : view.Trim();
        }

        /// <summary>
        /// JSON {fan, temps[7] or thresholds[6], speeds[7], offsets[6]}; written through ThermalInfo
        /// first, then the EC, and remembered for manual mode.
        /// </summary>
        private object ApplyFanCurve(string json)
        {
            try
            {
                using (var doc = JsonDocument.Parse(json ?? "{}"))
                {
                    var root = doc.RootElement;
                    // Any value other than "gpu", including a missing fan field, selects the CPU
                    // fan. A non-string value throws InvalidOperationException, which is caught
                    // below.
                    string fan = root.TryGetProperty("fan", out var fanElement) && fanElement.GetString() == "gpu" ? "gpu" : "cpu";
                    byte[] speeds = NormalizeSpeeds(ReadByteArray(root, "speeds"), FanCurveSpeedMax);
                    byte[] temps = ReadByteArray(root, "temps");
                    // Seven temps drop their first point to leave six thresholds, so
                    // [40,50,60,70,75,80,90] gives [50,60,70,75,80,90]. Without seven temps, the
                    // "thresholds" array is used.
                    byte[] thresholds = temps != null && temps.Length == 7 ? temps.Skip(1).ToArray() : ReadByteArray(root, "thresholds");
                    // When offsets are absent, each of the six down-offsets defaults to 3.
                    byte[] offsets = ReadByteArray(root, "offsets") ?? Enumerable.Repeat((byte)3, 6).ToArray();
                    // A length mismatch in any of the three arrays refuses the whole request
                    // before anything is written.
                    if (speeds == null || speeds.Length != 7 || thresholds == null || thresholds.Length != 6 || offsets.Length != 6)
                    {
                        return new { success = false, message = "风扇曲线需要 7 个转速点、6 个温度阈值和 6 个降温偏移。" };
                    }

                    // The thresholds are forced into ascending order with a 100 °C cap. Display
                    // temperatures are kept only when all seven temps were given.
                    var curve = new EcDataParser.FanCurve
                    {
                        SpeedPoints = speeds,
                        TempThresholdsUp = NormalizeTemperatures(thresholds),
                        TempOffsetDown = offsets.Select(value => (byte)Math.Min(ScenarioProfileVerifyDelayMs, (int)value)).ToArray(),
                        DisplayTemps = temps != null && temps.Length == 7 ? NormalizeTemperatures(temps) : null
                    };
                    // ThermalInfo is tried first and the EC is the fallback. writePath names
                    // whichever one succeeded, and the success message reports it.
                    if (!TryWriteFanCurveWithThermalInfoPriority(fan, curve, out string failure, out string writePath))
                    {
                        return new { success = false, message = FirstNonEmpty(failure, "风扇曲线写入失败。") };
                    }

                    // The curve is saved for manual mode only after a successful write, so the
                    // saved state matches what was accepted.
                    SaveManualFanCurveStateFromApply(fan, curve, writePath);
                    return new { success = true, message = (fan == "gpu" ? "GPU" : "CPU") + " 风扇曲线已通过 " + writePath + " 写入。", path = writePath };
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is FormatException)
            {
                return new { success = false, message = "风扇曲线参数无效：" + ex.Message };
            }
        }

        private static byte[] ReadByteArray(JsonElement root, string name)
        {
            // Each element is clamped to 0..255 before the byte cast, so 300 becomes 255 and -5
            // becomes 0. A missing or non-array property gives null.
            return root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Array
                ? element.EnumerateArray().Select(item => (byte)Math.Max(0, Math.Min(255, item.GetInt32()))).ToArray()
                : null;
        }

        private string BuildThermalInfoFanCurveFailureMessage()
        {
            // The write error takes precedence over the general reader error, and "unknown reason"
            // is used when neither is set.
            return "ThermalInfo 风扇曲线写入失败：" + FirstNonEmpty(_thermalInfoReader?.LastWriteError, _thermalInfoReader?.LastError, "未知原因") + "，改用 EC。";
        }

        /// <summary>Seven ascending temperatures from 0 to 120 °C.</summary>
        private static bool IsValidTemperatureCurve(byte[] temps)
        {
            // Because the values must not decrease, a last value of 0 means the whole curve is
            // zero, and that is rejected.
            if (temps == null || temps.Length != 7 || temps.Any(value => value > 120) || temps[6] == 0)
            {
                return false;
            }

            // Equal neighbours pass the check; only a drop fails it.
            for (int i = 1; i < temps.Length; i++)
            {
                if (temps[i] < temps[i - 1])
                {
                    return false;
                }
            }

            return true;
        }

        private static byte[] NormalizeSpeeds(byte[] speeds, int maxSpeed)
        {
            // Null input stays null, so the length checks in ApplyFanCurve catch a missing array.
            return speeds?.Select(value => (byte)Math.Min(maxSpeed, (int)value)).ToArray();
        }

        /// <summary>Caps at 100 °C and keeps each temperature at least the one before it.</summary>
        private static byte[] NormalizeTemperatures(byte[] temps)
        {
            if (temps == null)
            {
                return null;
            }

            var result = new byte[temps.Length];
            for (int i = 0; i < temps.Length; i++)
            {
                // Example: [50,45,110] becomes 50, then max(50,45)=50, then min(100,
                // max(50,110))=100, giving [50,50,100].
                result[i] = (byte)Math.Min(100, Math.Max(i == 0 ? 0 : result[i - 1], (int)temps[i]));
            }

            return result;
        }

        /// <summary>A start-up curve whose last three speeds are all at the top, where the preset's are not, was taken during Cooler Boost.</summary>
        private static bool IsSuspiciousFullScaleTailSnapshot(EcDataParser.FanCurve curve, FanCurvePreset preset, bool isGpu)
        {
            byte[] speeds = curve?.SpeedPoints;
            byte[] presetSpeeds = isGpu ? preset?.GpuSpeeds : preset?.CpuSpeeds;
            if (speeds == null || speeds.Length != 7)
            {
                return false;
            }

            // Skip(4) checks indices 4 to 6, the last three of the seven speed points.
            bool tailAtTop = speeds.Skip(4).All(value => value >= 100);
            // A missing or malformed preset counts as not topped out, so a curve whose tail sits
            // at the top is then treated as suspicious.
            bool presetTailAtTop = presetSpeeds != null && presetSpeeds.Length == 7 && presetSpeeds.Skip(4).All(value => value >= 100);
            return tailAtTop && !presetTailAtTop;
        }

        private static bool IsSuspiciousLowFanPercent(int percent, int rpm)
        {
            // A reading below 5% while the fan turns at 1500 rpm or more is treated as
            // implausible.
            return percent < 5 && rpm >= 1500;
        }

        private static bool IsValidFanPercent(double percent)
        {
            // Both ends of the range are inclusive.
            return percent >= 0 && percent <= FanCurveSpeedMax;
        }

        /// <summary>The generic MSI curve; the start-up BIOS snapshot is preferred where there is one.</summary>
        private FanCurvePreset GetFanCurvePreset()
        {
            // A new object is built on each call. Its CPU and GPU curves are identical and marked
            // as not model specific.
            return new FanCurvePreset
            {
                CpuTemps = new byte[] { 40, 50, 60, 70, 75, 80, 90 },
                CpuSpeeds = new byte[] { 0, 40, 50, 60, 70, 80, 100 },
                GpuTemps = new byte[] { 40, 50, 60, 70, 75, 80, 90 },
                GpuSpeeds = new byte[] { 0, 40, 50, 60, 70, 80, 100 },
                Source = "MSI generic",
                IsModelSpecific = false
            };
        }

        /// <summary>The first curve read after start-up is kept as the BIOS default.</summary>
        private void EnsureBiosDefaultFanCurvesSnapshot(string fan)
        {
            lock (_fanCurveStateLock)
            {
                bool isGpu = fan == "gpu";
                // Only the first successful read is kept. If the read returns null, the field
                // stays null and the next call tries again. Nothing is read when both the EC and
                // ThermalInfo are absent.
                if ((isGpu ? _biosDefaultGpuFanCurve : _biosDefaultCpuFanCurve) != null || (_ec == null && _thermalInfoReader == null))
                {
                    return;
                }

                try
                {
                    var curve = ReadFanCurveWithThermalInfoPriority(isGpu ? "gpu" : "cpu");
                    if (isGpu)
                    {
                        _biosDefaultGpuFanCurve = curve;
                    }
                    else
                    {
                        _biosDefaultCpuFanCurve = curve;
                    }
                }
                catch (Exception ex)
                {
                    // A failed read is only logged and leaves the snapshot empty, so a later call
                    // can still take it.
                    Logger.LogWarning(ex, "Failed to snapshot the BIOS fan curve");
                }
            }
        }

        /// <summary>
        /// Turns Cooler Boost on for 30 s, samples both fans' RPM every 500 ms, and keeps the median
        /// of the plausible samples as each fan's full-speed reference.
        /// </summary>
        private object StartFanCalibration()
        {
            lock (_fanCalibrationLock)
            {
                // A second start while a run is in progress returns the current status instead of
                // starting another run.
                if (_fanCalibrationCancellation != null)
                {
                    return GetFanCalibrationStatus();
                }

                // Calibration needs either the EC or a ThermalInfo snapshot that reports it is
                // available.
                if (_ec == null && _thermalInfoReader.GetSnapshot()?.IsAvailable != true)
                {
                    return new { success = false, running = false, message = "EC 与 ThermalInfo 均不可用，无法校准风扇。" };
                }

                _fanCalibrationCancellation = new CancellationTokenSource();
                // The sample lists are cleared under the lock before the worker starts, so the
                // status counts restart at zero.
                _fanCalibrationCpuSamples.Clear();
                _fanCalibrationGpuSamples.Clear();
                _fanCalibrationStatus = "running";
                _fanCalibrationMessage = "风扇校准中，30 秒内风扇会全速运转。";
                _fanCalibrationStartedUtc = DateTime.UtcNow;
                var token = _fanCalibrationCancellation.Token;
                // The worker runs outside this lock and takes it only briefly to add each sample.
                Task.Run(() => RunFanCalibration(token));
            }

            return GetFanCalibrationStatus();
        }

        private void RunFanCalibration(CancellationToken token)
        {
            var coolerBoost = new MsiCoolerBoostController(_dataCommands, () => _ec);
            // The earlier full blast state is kept so that it can be restored afterwards instead
            // of always being switched off.
            bool wasOn = coolerBoost.GetFullBlast();
            try
            {
                coolerBoost.SetFullBlast(true);
                var end = DateTime.UtcNow.AddSeconds(30);
                while (DateTime.UtcNow < end && !token.IsCancellationRequested)
                {
                    var thermal = _thermalInfoReader?.GetSnapshot();
                    // The EC reading goes first and the ThermalInfo reading second. A missing EC
                    // contributes 0, and SelectFanRpmValue picks the value to use.
                    int cpu = SelectFanRpmValue(_ec?.GetFanRpm(0xC8) ?? 0, thermal?.CpuFanRpm);
                    int gpu = SelectFanRpmValue(_ec?.GetFanRpm(0xCA) ?? 0, thermal?.GpuFanRpm);
                    lock (_fanCalibrationLock)
                    {
                        if (IsUsableFanRpm(cpu)) _fanCalibrationCpuSamples.Add(cpu);
                        if (IsUsableFanRpm(gpu)) _fanCalibrationGpuSamples.Add(gpu);
                    }

                    // The wait ends early once cancellation is signalled. Otherwise it paces the
                    // loop at about 60 samples per fan over the 30 seconds.
                    token.WaitHandle.WaitOne(500);
                }
            }
            finally
            {
                // The earlier full blast state is restored whether the loop ended by timeout, by
                // cancellation or by an exception.
                coolerBoost.SetFullBlast(wasOn);
            }

            // A run counts as cancelled if the token was signalled at any point, even after the
            // last sample.
            FinishFanCalibration(token.IsCancellationRequested);
        }

        /// <summary>The median of each fan's samples becomes its full-speed reference, saved to disk.</summary>
        private void FinishFanCalibration(bool cancelled)
        {
            lock (_fanCalibrationLock)
            {
                if (cancelled)
                {
                    // A cancelled run leaves the earlier references and sample counts unchanged.
                    _fanCalibrationStatus = "cancelled";
                    _fanCalibrationMessage = "风扇校准已取消。";
                }
                else
                {
                    _cpuFanRpmRefSampleCount = _fanCalibrationCpuSamples.Count;
                    _gpuFanRpmRefSampleCount = _fanCalibrationGpuSamples.Count;
                    // With no usable samples the reference becomes null. Otherwise the median goes
                    // through NormalizeStoredFanRpmRef before it is stored.
                    _cpuFanRpmRef = NormalizeStoredFanRpmRef(_fanCalibrationCpuSamples.Count > 0 ? Median(_fanCalibrationCpuSamples) : (double?)null);
                    _gpuFanRpmRef = NormalizeStoredFanRpmRef(_fanCalibrationGpuSamples.Count > 0 ? Median(_fanCalibrationGpuSamples) : (double?)null);
                    // The clean count equals the sample count only when the reference survived
                    // normalization; otherwise it is 0.
                    _cpuFanRpmRefCleanCount = _cpuFanRpmRef.HasValue ? _cpuFanRpmRefSampleCount : 0;
                    _gpuFanRpmRefCleanCount = _gpuFanRpmRef.HasValue ? _gpuFanRpmRefSampleCount : 0;
                    _fanCalibrationDirty = true;
                    _fanCalibrationStatus = "completed";
                    _fanCalibrationMessage = BuildFanCalibrationCompletedMessage(_cpuFanRpmRef, _gpuFanRpmRef);
                }

                // Cleared on both outcomes, so a new calibration can start.
                _fanCalibrationCancellation = null;
            }

            // Saved outside the lock, and also after a cancelled run.
            SaveFanCalibration();
        }

        private object GetFanCalibrationStatus()
        {
            lock (_fanCalibrationLock)
            {
                // Example: 15 seconds into a run gives (int)(15*100/30)=50. A run that goes past
                // 30 seconds is capped at 100. After a run ends, only "completed" shows 100.
                double elapsed = _fanCalibrationStartedUtc == DateTime.MinValue ? 0 : (DateTime.UtcNow - _fanCalibrationStartedUtc).TotalSeconds;
                return new
                {
                    success = true,
                    running = _fanCalibrationCancellation != null,
                    status = _fanCalibrationStatus,
                    progress = _fanCalibrationCancellation != null ? Math.Min(100, (int)(elapsed * 100 / 30)) : _fanCalibrationStatus == "completed" ? 100 : 0,
                    message = _fanCalibrationMessage,
                    cpuSamples = _fanCalibrationCpuSamples.Count,
                    gpuSamples = _fanCalibrationGpuSamples.Count,
                    cpuRef = _cpuFanRpmRef.HasValue ? (int?)Math.Round(_cpuFanRpmRef.Value) : null,
                    gpuRef = _gpuFanRpmRef.HasValue ? (int?)Math.Round(_gpuFanRpmRef.Value) : null
                };
            }
        }

        private object CancelFanCalibration()
        {
            lock (_fanCalibrationLock)
            {
                // This only signals the token. The worker finishes on its own thread, so the
                // status returned right away may still show the run as active.
                _fanCalibrationCancellation?.Cancel();
            }

            return GetFanCalibrationStatus();
        }

        private object BuildPrimeState()
        {
            // -1 stands for no EC reading.
            int ecMode = _ec?.GetGpuMode() ?? -1;
            int uefiMode = ReadGpuModeUefiMode();
            var display = DetectDisplayGpuConnection();
            // The EC, UEFI and display readings are combined by ResolveCurrentGpuMode. An
            // unreadable UEFI value (-1) is passed as null.
            int mode = ResolveCurrentGpuMode(ecMode, uefiMode >= 0 ? (int?)uefiMode : null, display?.Mode);
            return new
            {
                state = GpuModeToPrimeState(mode),
                mode,
                name = GetGpuModeDisplayName(mode),
                source = GetGpuModeSource(ecMode, uefiMode >= 0 ? (int?)uefiMode : null, display, mode),
                display = display?.Summary
            };
        }

        /// <summary>Writes the mode through MsiGpuModeController, then reads EC and UEFI back.</summary>
        private object ApplyGpuMode(int mode)
        {
            var result = new MsiGpuModeController(_dataCommands).ApplyMode(mode, _ec);
            lock (GpuModeUefiCacheLock)
            {
                // Resetting the timestamp makes the next ReadGpuModeUefiMode read the variable
                // again, so the readback below sees the new write and not a cached value.
                _gpuModeUefiCacheUtc = DateTime.MinValue;
            }

            int ecMode = _ec?.GetGpuMode() ?? -1;
            int uefiMode = ReadGpuModeUefiMode();
            // The message depends on whether the write succeeded and on whether each readback
            // already equals the requested mode.
            string message = BuildGpuSwitchMessage(result.success, ecMode == mode, uefiMode == mode, mode);
            try
            {
                // WriteAllText replaces the file, so only the latest switch attempt is kept. A
                // failure to write it is only logged.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gpu_switch_debug.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " mode=" + mode + " success=" + result.success
                    + " path=" + result.path + " ec=" + ecMode + " uefi=" + uefiMode + " message=" + result.message + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to write gpu_switch_debug.txt");
            }

            // On failure the controller's own message is preferred over the built one.
            return new { success = result.success, mode, state = GpuModeToPrimeState(mode), requiresRestart = result.requiresPowerOff, message = result.success ? message : FirstNonEmpty(result.message, message) };
        }

        /// <summary>MsiDCVarData byte 5, low two bits; -1 when the variable cannot be read. Cached 10 s.</summary>
        private static int ReadGpuModeUefiMode()
        {
            lock (GpuModeUefiCacheLock)
            {
                // A fresh cache is returned as it is, -1 included, so an unreadable variable is
                // not queried again until the cache expires.
                if (IsGpuDetectionCacheFresh(_gpuModeUefiCacheUtc))
                {
                    return _gpuModeUefiCache;
                }

                byte[] data = UefiVariable.GetVariable("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", 4096u);
                // Example: byte 5 = 0x06 masks to 2 and is kept, while 0x07 masks to 3 and becomes
                // -1. Data of six bytes or fewer, or none at all, also gives -1.
                _gpuModeUefiCache = data != null && data.Length > 5 && (data[5] & 0x03) <= 2 ? data[5] & 0x03 : -1;
                _gpuModeUefiCacheUtc = DateTime.UtcNow;
                return _gpuModeUefiCache;
            }
        }

        private static List<GpuDeviceInfo> EnumerateGpuDevices()
        {
            lock (GpuDeviceCacheLock)
            {
                if (_gpuDeviceCache != null && IsGpuDetectionCacheFresh(_gpuDeviceCacheUtc))
                {
                    // ToList returns a shallow copy, so callers can change the list but still
                    // share the GpuDeviceInfo objects with the cache.
                    return _gpuDeviceCache.ToList();
                }

                var devices = new List<GpuDeviceInfo>();
                foreach (var item in QueryWmi("SELECT Name, PNPDeviceID, DriverVersion, AdapterRAM FROM Win32_VideoController"))
                {
                    devices.Add(new GpuDeviceInfo
                    {
                        Name = WmiString(item, "Name"),
                        PnpDeviceId = WmiString(item, "PNPDeviceID"),
                        DriverVersion = WmiString(item, "DriverVersion"),
                        AdapterRam = WmiLong(item, "AdapterRAM")
                    });
                }

                // An empty result is cached too, so it is not re-queried while it is fresh.
                _gpuDeviceCache = devices;
                _gpuDeviceCacheUtc = DateTime.UtcNow;
                return devices.ToList();
            }
        }

        private static bool IsIgnoredGpuDevice(GpuDeviceInfo device)
        {
            // Adapters with no name, or whose name contains a remote, virtual or basic display
            // marker, are excluded from both classifications.
            return device == null || string.IsNullOrWhiteSpace(device.Name)
                || ContainsAny(device.Name, new[] { "Basic Display", "Basic Render", "Remote", "Virtual", "Parsec", "Meta Virtual", "Citrix" });
        }

        private static bool IsIntegratedGpu(GpuDeviceInfo device)
        {
            // An AMD adapter whose name contains an RX or Radeon Pro marker is not counted as
            // integrated.
            return !IsIgnoredGpuDevice(device)
                && (HasVendor(device, "Intel") || (HasVendor(device, "AMD") && !ContainsAny(device.Name, new[] { " RX ", "RX ", "Radeon Pro" })));
        }

        private static bool IsDiscreteGpu(GpuDeviceInfo device)
        {
            // An adapter is discrete only when it is not ignored, not integrated, and matches one
            // of the listed vendor or name checks.
            return !IsIgnoredGpuDevice(device) && !IsIntegratedGpu(device)
                && (HasVendor(device, "NVIDIA") || HasVendor(device, "AMD") || ContainsText(device.Name, "Arc"));
        }

        private static bool HasVendor(GpuDeviceInfo device, string vendor)
        {
            if (device == null || string.IsNullOrWhiteSpace(vendor))
            {
                return false;
            }

            // Three vendor names map to a PCI vendor id string that is looked for in PNPDeviceID.
            // Any other vendor is matched only by its name.
            string vendorId = vendor.Equals("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "VEN_10DE"
                : vendor.Equals("Intel", StringComparison.OrdinalIgnoreCase) ? "VEN_8086"
                : vendor.Equals("AMD", StringComparison.OrdinalIgnoreCase) ? "VEN_1002"
                : null;
            return ContainsText(device.Name, vendor) || (vendorId != null && ContainsText(device.PnpDeviceId, vendorId))
                || (vendor.Equals("AMD", StringComparison.OrdinalIgnoreCase) && ContainsText(device.Name, "Radeon"));
        }

        private static string FormatGpuDisplayName(GpuDeviceInfo device)
        {
            // Example: "Intel(R) UHD Graphics" becomes "Intel UHD Graphics".
            return (device?.Name ?? string.Empty).Replace("(R)", string.Empty).Replace("(TM)", string.Empty).Trim();
        }

        private MsiNbFoundationCapabilities BuildMsiNbFoundationCapabilities()
        {
            return new MsiNbFoundationController(_dataCommands).GetCapabilities();
        }

        /// <summary>The SteelSeries types the controller writes to; steelseries-driver-required has no channel yet.</summary>
        private static bool IsSteelSeriesKeyboardLightingDevice(string deviceType)
        {
            return deviceType == "steelseries-native" || deviceType == "steelseries-fw-basic";
        }

        private object BuildSystemEfficiencyModeState()
        {
            string powerSource = GetCurrentSystemPowerSource();
            // Both the AC and DC settings are read. The reported mode follows the current source,
            // and any source other than DC falls back to the AC setting.
            string acMode = SystemEfficiencyGuidToMode(ReadSystemEfficiencyModeGuid(SystemPowerSourceAc));
            string dcMode = SystemEfficiencyGuidToMode(ReadSystemEfficiencyModeGuid(SystemPowerSourceDc));
            string mode = powerSource == SystemPowerSourceDc ? dcMode : acMode;
            return new
            {
                success = mode != SystemPowerSourceUnknown,
                mode,
                modeName = GetSystemEfficiencyModeDisplayName(mode),
                acMode,
                dcMode,
                powerSource,
                powerSourceName = GetSystemPowerSourceDisplayName(powerSource)
            };
        }

        private object BuildDeviceSettings()
        {
            var chargeController = new MsiWmiAcpiBatteryChargeController();
            // The WMI/ACPI controller is asked first, and a negative result means it failed. The
            // EC is then the fallback.
            int chargeLimit = chargeController.GetBatteryChargeLimit();
            if (chargeLimit < 0 && _ec != null)
            {
                int raw = _ec.GetBatteryChargeLimit();
                // Masking keeps the low seven bits, so a raw 0xD0 (208) reports 80. A raw value of
                // 0 or less reports -1, which is shown as null.
                chargeLimit = raw > 0 ? raw & 0x7F : -1;
            }

            // A failed backlight read is reported as null instead of a level.
            bool backlightRead = TryReadKeyboardBacklightLevel(out int backlight);
            return new
            {
                ecConnected = _ec != null && _ec.IsConnected,
                winFnSwap = _ec != null && _ec.GetWinFnSwap(),
                batteryChargeLimit = chargeLimit >= 0 ? (int?)chargeLimit : null,
                keyboardBacklight = backlightRead ? (int?)backlight : null,
                touchpadEnabled = ReadTouchpadEnabled(),
                message = _ec == null ? "EC 未连接，设备设置不可用。" : FirstNonEmpty(chargeController.LastError)
            };
        }

        /// <summary>Takes winFnSwap, batteryChargeLimit and brightness (keyboard backlight); true when every given value was written.</summary>
        private bool ApplyDeviceSettings(string json)
        {
            try
            {
                using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json))
                {
                    var root = doc.RootElement;
                    bool ok = true;
                    // Only JSON true or false is accepted. Any other kind is skipped without
                    // counting as a failure.
                    if (root.TryGetProperty("winFnSwap", out var winFn) && (winFn.ValueKind == JsonValueKind.True || winFn.ValueKind == JsonValueKind.False))
                    {
                        ok &= _ec != null && _ec.SetWinFnSwap(winFn.GetBoolean());
                    }

                    if (root.TryGetProperty("batteryChargeLimit", out var limit) && limit.TryGetInt32(out int percent))
                    {
                        // The limit is clamped to 50..100, so 30 becomes 50 and 120 becomes 100.
                        // WMI/ACPI is tried first, then the EC.
                        byte value = (byte)Math.Max(50, Math.Min(100, percent));
                        ok &= new MsiWmiAcpiBatteryChargeController().SetBatteryChargeLimit(value) || (_ec != null && _ec.SetBatteryChargeLimit(value));
                    }

                    // The whole payload is passed on, and the backlight handler reads the
                    // brightness field itself.
                    if (root.TryGetProperty("brightness", out _))
                    {
                        ok &= ApplyKeyboardBacklightPayload(json);
                    }

                    // Keys that are absent leave ok true, so an empty object returns true.
                    return ok;
                }
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Enables or disables the touchpad device (found by name among the PnP devices) with
        /// pnputil, and shows the OSD when the key changed it.
        /// </summary>
        private bool SetTouchpadEnabled(bool enabled, bool fromUi)
        {
            var device = FindTouchpadDevice();
            if (device == null)
            {
                return false;
            }

            // Only exit code 0 counts as success. A timeout or a failed start returns -1 from
            // RunHiddenProcess.
            bool ok = RunHiddenProcess("pnputil.exe", (enabled ? "/enable-device \"" : "/disable-device \"") + WmiString(device, "PNPDeviceID") + "\"", 15000) == 0;
            // The overlay appears only for changes that did not come from the page.
            if (ok && !fromUi)
            {
                ShowOsdStatus("触摸板", enabled ? "已开启" : "已关闭", "touchpad", enabled);
            }

            return ok;
        }

        private static ManagementObject FindTouchpadDevice()
        {
            // The first HID or mouse device whose lowercased name contains one of the hints is
            // taken, so the hints must be written in lowercase.
            return QueryWmi("SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass = 'HIDClass' OR PNPClass = 'Mouse'")
                .FirstOrDefault(item => ContainsAny((WmiString(item, "Name") ?? string.Empty).ToLowerInvariant(), DirectTouchpadDeviceNameHints));
        }

        /// <summary>A disabled device reports ConfigManagerErrorCode 22; null when no touchpad is found.</summary>
        private static bool? ReadTouchpadEnabled()
        {
            var device = FindTouchpadDevice();
            // A device with no readable error code reads as 0 and is therefore reported as
            // enabled.
            return device == null ? (bool?)null : WmiLong(device, "ConfigManagerErrorCode") != 22;
        }

        private static int RunHiddenProcess(string fileName, string arguments, int timeoutMs)
        {
            try
            {
                // Runs without a shell or a window, and the output is not redirected.
                using (var process = Process.Start(new ProcessStartInfo { FileName = fileName, Arguments = arguments, UseShellExecute = false, CreateNoWindow = true }))
                {
                    // On timeout -1 is returned. Disposing the Process object releases the handle
                    // but does not end the process.
                    return process != null && process.WaitForExit(timeoutMs) ? process.ExitCode : -1;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to run " + fileName);
                return -1;
            }
        }
    }
}
