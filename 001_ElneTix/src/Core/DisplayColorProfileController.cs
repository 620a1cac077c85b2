/*
 * Manages display colour modes built from imported ICC profiles. ImportProfiles checks the
 * profiles described in a JSON document, copies them into a per-user folder and records the set in
 * _config, which Save persists through SettingsService. ApplyMode installs the chosen profile and
 * ties it to the primary monitor. It then turns the profile's curves into a gamma ramp through
 * LoadCurve, ReadVcgt and BuildRamp, scaled by brightness, and writes it with ApplyRamp. Every
 * public method holds _lock, because _config, _lastAppliedRamp and _previewBrightness are shared
 * with the guard's ReapplyConfiguredModeForGuard calls. Those calls compare the last written ramp
 * with the display's current one to decide whether to write again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using ElneTix.Services;

namespace ElneTix.Core
{
    /// <summary>
    /// Display colour modes from imported ICC profiles. The imported set is kept under
    /// %LOCALAPPDATA%\ElneTix\display-color-profiles, its settings under the key
    /// "display-color-profile". A mode is applied by installing and associating its profile with
    /// the primary monitor and loading the profile's video card gamma table (vcgt), scaled by the
    /// brightness, into the display's gamma ramp. The guard process reapplies the ramp when the
    /// shell resets it.
    /// </summary>
    public sealed class DisplayColorProfileController
    {
        private const string SettingsKey = "display-color-profile";
        private const string ProfileFolderName = "display-color-profiles";
        /// <summary>
        /// Lower bound for brightness, so a ramp is never scaled by less than 0.1. SetBrightness
        /// and BuildRamp both clamp to it.
        /// </summary>
        private const double MinimumBrightness = 10.0;
        /// <summary>
        /// Passed as the scope argument to both Wcs association calls, so the same scope is used
        /// for associating and for disassociating.
        /// </summary>
        private const int WcsScopeCurrentUser = 1;
        /// <summary>
        /// Passed as the flags argument only when enumerating the monitor under the chosen adapter;
        /// adapter enumeration passes 0.
        /// </summary>
        private const uint EddGetDeviceInterfaceName = 1;

        private readonly object _lock = new object();
        private readonly SettingsService _settings;
        private readonly string _profileDirectory;
        /// <summary>
        /// Mutable copy of the persisted settings. After construction or a forced reload its
        /// profiles list is non-null, which every LINQ lookup over it relies on.
        /// </summary>
        private DisplayColorProfileSettings _config;
        /// <summary>
        /// The ramp from the last successful SetDeviceGammaRamp call. It stays null until a write
        /// succeeds, so the guard's skip test cannot pass before then.
        /// </summary>
        private GammaRamp? _lastAppliedRamp;
        /// <summary>
        /// Non-null only while an unsaved brightness preview is active. The guard prefers it over
        /// the saved brightness, and ApplyMode, a persisted SetBrightness, Disable and
        /// RemoveImportedSet clear it.
        /// </summary>
        private double? _previewBrightness;

        public DisplayColorProfileController()
            : this(new SettingsService())
        {
        }

        public DisplayColorProfileController(SettingsService settings)
        {
            _settings = settings;
            _profileDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElneTix",
                ProfileFolderName);
            // With no stored key, defaults apply: no profiles, no mode and 100% brightness.
            _config = _settings.Load<DisplayColorProfileSettings>(SettingsKey) ?? new DisplayColorProfileSettings();
            // Stored JSON with a null profiles list would leave the property null, so it is
            // replaced with an empty list.
            _config.profiles = _config.profiles ?? new List<DisplayColorProfileEntry>();
        }

        public DisplayColorProfileState GetState()
        {
            lock (_lock)
            {
                return BuildState(_config.profiles.Count > 0 ? "已导入色彩配置 " + _config.setName + "。" : "尚未导入色彩配置。");
            }
        }

        /// <summary>
        /// Replaces the imported set. JSON: { "name": …, "profiles": [ { "mode", "label",
        /// "path" or "data" (Base64 file content), "fileName" } ] }; each file must be .icc/.icm.
        /// </summary>
        public DisplayColorProfileResult ImportProfiles(string json)
        {
            lock (_lock)
            {
                List<DisplayColorProfileEntry> entries;
                var files = new List<KeyValuePair<string, byte[]>>();
                string setName;
                try
                {
                    // Null or blank input parses as an empty object, which yields no entries and
                    // ends in the "nothing to import" failure below.
                    using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json))
                    {
                        var root = doc.RootElement;
                        setName = ReadString(root, "name") ?? "导入的色彩配置";
                        entries = new List<DisplayColorProfileEntry>();
                        // A missing or non-array profiles property leaves entries empty rather
                        // than failing the parse.
                        if (root.TryGetProperty("profiles", out var profiles) && profiles.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in profiles.EnumerateArray())
                            {
                                // ReadProfile throws on the first invalid item. The filter below
                                // turns that into a failure for the whole import, before anything
                                // on disk or in _config has changed.
                                var entry = ReadProfile(item, out byte[] content);
                                // Modes are compared trimmed and case-insensitively, so "Warm" and
                                // " warm" in one document reject the import.
                                if (entries.Any(existing => string.Equals(existing.mode, entry.mode, StringComparison.OrdinalIgnoreCase)))
                                {
                                    return Fail("色彩模式重复：" + entry.mode);
                                }

                                entries.Add(entry);
                                files.Add(new KeyValuePair<string, byte[]>(entry.fileName, content));
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
                {
                    return Fail("色彩配置导入失败：" + ex.Message);
                }

                if (entries.Count == 0)
                {
                    return Fail("没有可导入的色彩配置。");
                }

                try
                {
                    // The old folder is removed first so it ends up holding only the new set's
                    // files. _config is changed only after every file has been written.
                    DeleteProfileDirectory();
                    Directory.CreateDirectory(_profileDirectory);
                    foreach (var file in files)
                    {
                        // Names carry the mode prefix from ReadProfile, so two items that both
                        // name "a.icc" are stored as "x-a.icc" and "y-a.icc" and do not overwrite
                        // each other.
                        File.WriteAllBytes(Path.Combine(_profileDirectory, file.Key), file.Value);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to store display colour profiles");
                    return Fail("色彩配置保存失败：" + ex.Message);
                }

                // The active mode survives a re-import only if the new set has a mode with the
                // same name; otherwise it is cleared.
                bool keepMode = entries.Any(entry => string.Equals(entry.mode, _config.configuredMode, StringComparison.OrdinalIgnoreCase));
                _config.setName = setName;
                // "o" gives a round-trippable ISO 8601 UTC timestamp.
                _config.importedAtUtc = DateTime.UtcNow.ToString("o");
                _config.profiles = entries;
                _config.configuredMode = keepMode ? _config.configuredMode : null;
                return Save("已导入 " + entries.Count + " 个色彩配置。");
            }
        }

        public DisplayColorProfileResult ApplyMode(string mode)
        {
            lock (_lock)
            {
                // A null mode becomes an empty string. That matches no entry, because ReadProfile
                // rejects blank modes.
                var entry = _config.profiles.FirstOrDefault(item => string.Equals(item.mode, (mode ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    return Fail(string.IsNullOrWhiteSpace(mode) ? "没有收到色彩模式。" : "没有导入色彩模式：" + mode);
                }

                // The saved brightness is used, not a pending preview, and the preview is dropped
                // once the mode is stored.
                if (!ApplyProfile(entry, _config.brightness, out string message))
                {
                    return Fail(message);
                }

                // The entry's own casing is stored, not the caller's spelling.
                _config.configuredMode = entry.mode;
                _previewBrightness = null;
                return Save("已切换到 " + entry.label + "。");
            }
        }

        public DisplayColorProfileResult SetBrightness(double percent, bool persist)
        {
            lock (_lock)
            {
                // NaN counts as 100. Other values are clamped to 10–100, so 150 gives 100 and 5
                // gives 10.
                double brightness = Math.Max(MinimumBrightness, Math.Min(100.0, double.IsNaN(percent) ? 100.0 : percent));
                if (!persist)
                {
                    // The reapply passes keep the preview until a saved change replaces it.
                    _previewBrightness = brightness;
                }

                // The ramp uses the configured mode's curve, or a linear curve when no mode is set
                // or its file cannot be read.
                if (!ApplyRamp(BuildRamp(LoadConfiguredCurve(), brightness), out string message))
                {
                    return Fail(message);
                }

                if (!persist)
                {
                    // A preview is not saved: the returned state still reports the stored
                    // brightness, while the display shows the preview.
                    return new DisplayColorProfileResult { success = true, message = "亮度已预览。", state = BuildState("亮度已预览。") };
                }

                _config.brightness = brightness;
                _previewBrightness = null;
                return Save("亮度已设置为 " + brightness.ToString("0.#") + "%。");
            }
        }

        /// <summary>
        /// Restores the linear gamma ramp, releases the profile association and forgets the mode;
        /// the imported files stay.
        /// </summary>
        public DisplayColorProfileResult Disable()
        {
            lock (_lock)
            {
                // If restoring the linear ramp fails, the mode and brightness in _config stay as
                // they were.
                if (!RestoreDisplay(out string message))
                {
                    return Fail(message);
                }

                _config.configuredMode = null;
                _config.brightness = 100.0;
                _previewBrightness = null;
                return Save("已恢复系统默认色彩。");
            }
        }

        public DisplayColorProfileResult RemoveImportedSet()
        {
            lock (_lock)
            {
                // The display is restored only when a mode or reduced brightness is in effect. The
                // result is ignored, so deletion goes ahead even if the ramp write fails.
                if (_config.configuredMode != null || _config.brightness < 100.0)
                {
                    RestoreDisplay(out _);
                }

                try
                {
                    DeleteProfileDirectory();
                }
                catch (Exception ex)
                {
                    return Fail("删除色彩配置失败：" + ex.Message);
                }

                // In-memory settings return to defaults and the stored key is deleted, so a later
                // load also sees defaults.
                _config = new DisplayColorProfileSettings();
                _previewBrightness = null;
                _settings.Delete(SettingsKey);
                return new DisplayColorProfileResult { success = true, message = "已删除导入的色彩配置。", state = BuildState("已删除导入的色彩配置。") };
            }
        }

        /// <summary>
        /// False when there is nothing to keep (no mode and full brightness), which ends the
        /// guard. Otherwise the ramp is written when forced or when the display's ramp no longer
        /// matches the one this controller set (the shell reset it).
        /// </summary>
        public bool ReapplyConfiguredModeForGuard(bool force)
        {
            lock (_lock)
            {
                if (force)
                {
                    // A forced pass follows a reload signal: the console may have changed the mode.
                    _config = _settings.Load<DisplayColorProfileSettings>(SettingsKey) ?? new DisplayColorProfileSettings();
                    _config.profiles = _config.profiles ?? new List<DisplayColorProfileEntry>();
                }

                // With configuredMode null, no entry matches, because imported modes are never
                // null.
                var entry = _config.profiles.FirstOrDefault(item => string.Equals(item.mode, _config.configuredMode, StringComparison.OrdinalIgnoreCase));
                double brightness = _previewBrightness ?? _config.brightness;
                // Returning false tells the guard there is nothing left to maintain.
                if (entry == null && brightness >= 100.0)
                {
                    return false;
                }

                // An entry whose profile has no readable curves still yields a linear ramp scaled
                // by brightness.
                var expected = BuildRamp(entry == null ? null : LoadCurve(entry), brightness);
                // The write is skipped only when the last ramp written equals the expected one and
                // the display still holds it. A failed read is treated as a reset and leads to a
                // rewrite.
                if (!force && _lastAppliedRamp.HasValue && _lastAppliedRamp.Value.SameAs(expected) && ReadCurrentRamp(out GammaRamp current) && current.SameAs(expected))
                {
                    return true;
                }

                // A forced pass with a mode also reinstalls and reassociates the profile;
                // otherwise only the ramp is written. Either way, failures are ignored and true is
                // returned.
                if (force && entry != null)
                {
                    ApplyProfile(entry, brightness, out _);
                }
                else
                {
                    ApplyRamp(expected, out _);
                }

                return true;
            }
        }

        private DisplayColorProfileEntry ReadProfile(JsonElement item, out byte[] content)
        {
            string mode = ReadString(item, "mode");
            if (string.IsNullOrWhiteSpace(mode))
            {
                throw new InvalidOperationException("色彩配置缺少 mode。");
            }

            string path = ReadString(item, "path");
            string data = ReadString(item, "data");
            // Inline Base64 data takes precedence over a path. A path is read at import time, so
            // the bytes are copied into the profile folder.
            content = !string.IsNullOrWhiteSpace(data) ? Convert.FromBase64String(data)
                : !string.IsNullOrWhiteSpace(path) ? File.ReadAllBytes(path)
                : throw new InvalidOperationException(mode + " 缺少 path 或 data。");
            // The name comes from fileName, then path, then mode + ".icc". Backslashes map to the
            // platform separator so GetFileName keeps only the last segment, for example
            // "C:\p\x.icm" gives "x.icm".
            string fileName = Path.GetFileName((ReadString(item, "fileName") ?? path ?? mode + ".icc").Replace('\\', Path.DirectorySeparatorChar));
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (extension != ".icc" && extension != ".icm")
            {
                throw new InvalidOperationException(fileName + " 不是 ICC/ICM 色彩配置文件。");
            }

            // The check requires a 128-byte header plus the 4-byte tag count, and the header
            // signature at bytes 36–39.
            if (content.Length < 132 || content[36] != (byte)'a' || content[37] != (byte)'c' || content[38] != (byte)'s' || content[39] != (byte)'p')
            {
                throw new InvalidOperationException(fileName + " 不是有效的 ICC 配置文件。");
            }

            return new DisplayColorProfileEntry
            {
                mode = mode.Trim(),
                label = ReadString(item, "label") ?? mode.Trim(),
                fileName = mode.Trim() + "-" + fileName
            };
        }

        private bool ApplyProfile(DisplayColorProfileEntry entry, double brightness, out string message)
        {
            string path = Path.Combine(_profileDirectory, entry.fileName);
            if (!File.Exists(path))
            {
                message = "色彩配置文件不存在：" + entry.fileName;
                return false;
            }

            try
            {
                // Failure reports the Win32 error, which is available because the import sets
                // SetLastError.
                if (!InstallColorProfileW(null, path))
                {
                    message = "安装色彩配置失败，Win32Error=" + Marshal.GetLastWin32Error();
                    return false;
                }

                // With no primary adapter found, the association is skipped but the ramp is still
                // applied. The association's return value is not checked.
                string deviceKey = GetPrimaryMonitorDeviceKey();
                if (deviceKey != null)
                {
                    WcsAssociateColorProfileWithDevice(WcsScopeCurrentUser, Path.GetFileName(path), deviceKey);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                message = "当前系统没有 Windows 色彩管理接口：" + ex.Message;
                return false;
            }

            return ApplyRamp(BuildRamp(LoadCurve(entry), brightness), out message);
        }

        private bool RestoreDisplay(out string message)
        {
            // The configured entry is looked up before _config is changed; with no mode, no
            // disassociation is attempted.
            var entry = _config.profiles.FirstOrDefault(item => string.Equals(item.mode, _config.configuredMode, StringComparison.OrdinalIgnoreCase));
            try
            {
                string deviceKey = entry == null ? null : GetPrimaryMonitorDeviceKey();
                if (deviceKey != null)
                {
                    WcsDisassociateColorProfileFromDevice(WcsScopeCurrentUser, entry.fileName, deviceKey);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                message = "当前系统没有 Windows 色彩管理接口：" + ex.Message;
                return false;
            }

            // A null curve at 100% gives the identity ramp n*257.
            return ApplyRamp(BuildRamp(null, 100.0), out message);
        }

        /// <summary>
        /// Returns null when no mode is configured or its profile file cannot be read or parsed.
        /// </summary>
        private ushort[][] LoadConfiguredCurve()
        {
            var entry = _config.profiles.FirstOrDefault(item => string.Equals(item.mode, _config.configuredMode, StringComparison.OrdinalIgnoreCase));
            return entry == null ? null : LoadCurve(entry);
        }

        private ushort[][] LoadCurve(DisplayColorProfileEntry entry)
        {
            try
            {
                // Any read or parse error is logged and returns null, so callers fall back to a
                // linear ramp instead of failing.
                return ReadVcgt(File.ReadAllBytes(Path.Combine(_profileDirectory, entry.fileName)));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read display colour profile " + entry.fileName);
                return null;
            }
        }

        /// <summary>
        /// The profile's vcgt tag as three 256-entry 16-bit curves, or null when it has none
        /// (then the ramp is linear). Table (type 0) and formula (type 1) forms are read.
        /// </summary>
        internal static ushort[][] ReadVcgt(byte[] icc)
        {
            // The tag count follows the 128-byte header. Each 12-byte tag entry from offset 132
            // holds signature, offset and size.
            int tagCount = ReadBigEndianInt(icc, 128);
            for (int i = 0; i < tagCount; i++)
            {
                int entry = 132 + i * 12;
                // Entries that run past the end or carry another signature are skipped.
                // Out-of-range reads return 0, so they never match.
                if (entry + 12 > icc.Length || ReadBigEndianInt(icc, entry) != 0x76636774)
                {
                    continue;
                }

                int offset = ReadBigEndianInt(icc, entry + 4);
                // The tag data must start with the same signature; otherwise parsing stops with
                // null. Only the first matching entry is considered.
                if (offset + 12 > icc.Length || ReadBigEndianInt(icc, offset) != 0x76636774)
                {
                    return null;
                }

                var curves = new ushort[3][];
                // The type follows the 4-byte signature and 4 reserved bytes.
                int gammaType = ReadBigEndianInt(icc, offset + 8);
                if (gammaType == 0)
                {
                    int channels = ReadBigEndianShort(icc, offset + 12);
                    int count = ReadBigEndianShort(icc, offset + 14);
                    int size = ReadBigEndianShort(icc, offset + 16);
                    int data = offset + 18;
                    // The bounds check needs at least one channel's data even when channels is 0.
                    // For example, 3 channels × 256 entries × 2 bytes need 1536 bytes after the
                    // header.
                    if (count < 2 || (size != 1 && size != 2) || data + Math.Max(1, channels) * count * size > icc.Length)
                    {
                        return null;
                    }

                    for (int c = 0; c < 3; c++)
                    {
                        // A single-channel table is shared by red, green and blue.
                        int channel = channels == 1 ? 0 : c;
                        curves[c] = Enumerable.Range(0, 256).Select(n =>
                        {
                            // Resamples to 256 points. With count 1024, n = 128 maps to
                            // round(513.51) = 514 and n = 255 to 1023; with count 256 the mapping
                            // is the identity.
                            int source = (int)Math.Round(n * (count - 1) / 255.0);
                            int at = data + (channel * count + source) * size;
                            // 8-bit entries are widened by ×257, so 255 becomes 65535.
                            return size == 2 ? (ushort)ReadBigEndianShort(icc, at) : (ushort)(icc[at] * 257);
                        }).ToArray();
                    }

                    return curves;
                }

                // The formula form holds three channels of 12 bytes each (gamma, min, max as 16.16
                // fixed point) from offset+12, 48 bytes in all.
                if (gammaType == 1 && offset + 48 <= icc.Length)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        double gamma = ReadBigEndianInt(icc, offset + 12 + c * 12) / 65536.0;
                        double min = ReadBigEndianInt(icc, offset + 16 + c * 12) / 65536.0;
                        double max = ReadBigEndianInt(icc, offset + 20 + c * 12) / 65536.0;
                        // Each value is clamped to 0–1 before scaling. Gamma 1.0, min 0 and max
                        // 1.0 reproduce the linear n*257 curve.
                        curves[c] = Enumerable.Range(0, 256)
                            .Select(n => (ushort)Math.Round(65535 * Math.Max(0, Math.Min(1, min + (max - min) * Math.Pow(n / 255.0, gamma)))))
                            .ToArray();
                    }

                    return curves;
                }

                // Any other gamma type yields no curve.
                return null;
            }

            return null;
        }

        /// <summary>The curve (linear without one) scaled by brightness percent.</summary>
        internal static GammaRamp BuildRamp(ushort[][] curve, double brightness)
        {
            var ramp = GammaRamp.Create();
            // The clamp is repeated here because the guard and RestoreDisplay pass brightness
            // directly; the scale always lies in 0.1–1.0.
            double scale = Math.Max(MinimumBrightness, Math.Min(100.0, brightness)) / 100.0;
            for (int n = 0; n < 256; n++)
            {
                // Without a curve, the input is n*257. At 50%, n = 255 gives round(32767.5) =
                // 32768 under round-half-to-even.
                ramp.Red[n] = Scale(curve?[0][n] ?? n * 257, scale);
                ramp.Green[n] = Scale(curve?[1][n] ?? n * 257, scale);
                ramp.Blue[n] = Scale(curve?[2][n] ?? n * 257, scale);
            }

            return ramp;
        }

        private static ushort Scale(int value, double scale)
        {
            return (ushort)Math.Round(Math.Min(65535, value * scale));
        }

        private bool ApplyRamp(GammaRamp ramp, out string message)
        {
            try
            {
                // GetDC with a zero handle gives the screen DC. It is released in finally even
                // when the write fails.
                IntPtr dc = GetDC(IntPtr.Zero);
                try
                {
                    if (!SetDeviceGammaRamp(dc, ref ramp))
                    {
                        message = "显示器拒绝了 gamma 表，Win32Error=" + Marshal.GetLastWin32Error();
                        return false;
                    }
                }
                finally
                {
                    ReleaseDC(IntPtr.Zero, dc);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                message = "当前系统没有 Windows gamma 接口：" + ex.Message;
                return false;
            }

            // Only a successful write is recorded, so the guard never compares against a ramp the
            // display rejected.
            _lastAppliedRamp = ramp;
            message = "ok";
            return true;
        }

        private static bool ReadCurrentRamp(out GammaRamp ramp)
        {
            // The arrays are allocated first because marshalling as ByValArray expects exactly 256
            // elements in each.
            ramp = GammaRamp.Create();
            try
            {
                IntPtr dc = GetDC(IntPtr.Zero);
                try
                {
                    return GetDeviceGammaRamp(dc, ref ramp);
                }
                finally
                {
                    ReleaseDC(IntPtr.Zero, dc);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the device key of the first monitor on the first adapter with bit 0x4 set in
        /// StateFlags, or null.
        /// </summary>
        private static string GetPrimaryMonitorDeviceKey()
        {
            var adapter = new DisplayDevice { cb = Marshal.SizeOf(typeof(DisplayDevice)) };
            for (uint index = 0; EnumDisplayDevices(null, index, ref adapter, 0); index++)
            {
                if ((adapter.StateFlags & 0x4) != 0)
                {
                    var monitor = new DisplayDevice { cb = Marshal.SizeOf(typeof(DisplayDevice)) };
                    return EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, EddGetDeviceInterfaceName) ? monitor.DeviceKey : null;
                }

                // cb is set again before each next call, since the struct is passed by ref and
                // reused.
                adapter.cb = Marshal.SizeOf(typeof(DisplayDevice));
            }

            return null;
        }

        private void DeleteProfileDirectory()
        {
            if (Directory.Exists(_profileDirectory))
            {
                Directory.Delete(_profileDirectory, true);
            }
        }

        private DisplayColorProfileResult Save(string message)
        {
            // success mirrors the persistence result, and the state message changes with it.
            bool saved = _settings.Save(SettingsKey, _config);
            return new DisplayColorProfileResult
            {
                success = saved,
                message = saved ? message : "色彩配置设置保存失败。",
                state = BuildState(saved ? message : "色彩配置设置保存失败。")
            };
        }

        private DisplayColorProfileResult Fail(string message)
        {
            return new DisplayColorProfileResult { success = false, message = message, state = BuildState(message) };
        }

        private DisplayColorProfileState BuildState(string message)
        {
            return new DisplayColorProfileState
            {
                imported = _config.profiles.Count > 0,
                setName = _config.setName ?? string.Empty,
                importedAtUtc = _config.importedAtUtc ?? string.Empty,
                modes = _config.profiles.Select(item => new DisplayColorProfileEntry { mode = item.mode, label = item.label, fileName = item.fileName }).ToList(),
                activeMode = _config.configuredMode ?? string.Empty,
                enabled = _config.configuredMode != null,
                brightness = _config.brightness,
                profileDirectory = _profileDirectory,
                message = message
            };
        }

        private static string ReadString(JsonElement element, string name)
        {
            // Only string-valued properties count; numbers, null and non-object elements give
            // null.
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        private static int ReadBigEndianInt(byte[] data, int offset)
        {
            // Reads past the end return 0, which makes truncated profiles fail the signature
            // checks instead of throwing. Values with the top bit set come out negative.
            return offset + 4 <= data.Length ? (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3] : 0;
        }

        private static int ReadBigEndianShort(byte[] data, int offset)
        {
            return offset + 2 <= data.Length ? (data[offset] << 8) | data[offset + 1] : 0;
        }

        /// <summary>
        /// Three 256-entry ushort arrays laid out in sequence, passed by ref to the gdi32 ramp
        /// calls. Instances must come from Create so each array has the marshalled length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct GammaRamp
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public ushort[] Red;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public ushort[] Green;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public ushort[] Blue;

            public static GammaRamp Create()
            {
                return new GammaRamp { Red = new ushort[256], Green = new ushort[256], Blue = new ushort[256] };
            }

            /// <summary>
            /// Element-wise equality across all three channels.
            /// </summary>
            public bool SameAs(GammaRamp other)
            {
                return Red.SequenceEqual(other.Red) && Green.SequenceEqual(other.Green) && Blue.SequenceEqual(other.Blue);
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DisplayDevice lpDisplayDevice, uint dwFlags);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool SetDeviceGammaRamp(IntPtr hDC, ref GammaRamp lpRamp);

        [DllImport("gdi32.dll")]
        private static extern bool GetDeviceGammaRamp(IntPtr hDC, ref GammaRamp lpRamp);

        [DllImport("mscms.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool InstallColorProfileW(string machineName, string profileName);

        [DllImport("mscms.dll", CharSet = CharSet.Unicode)]
        private static extern bool WcsAssociateColorProfileWithDevice(int scope, string profileName, string deviceName);

        [DllImport("mscms.dll", CharSet = CharSet.Unicode)]
        private static extern bool WcsDisassociateColorProfileFromDevice(int scope, string profileName, string deviceName);
    }

    /// <summary>
    /// Persisted form of the controller's settings. brightness defaults to 100, meaning an unscaled
    /// ramp.
    /// </summary>
    public sealed class DisplayColorProfileSettings
    {
        public string setName { get; set; }
        public string importedAtUtc { get; set; }
        public List<DisplayColorProfileEntry> profiles { get; set; } = new List<DisplayColorProfileEntry>();
        public string configuredMode { get; set; }
        public double brightness { get; set; } = 100.0;
    }

    public sealed class DisplayColorProfileEntry
    {
        public string mode { get; set; }
        public string label { get; set; }
        public string fileName { get; set; }
    }

    /// <summary>
    /// Snapshot handed back to callers; enabled is true whenever a mode is configured.
    /// </summary>
    public sealed class DisplayColorProfileState
    {
        public bool imported { get; set; }
        public string setName { get; set; }
        public string importedAtUtc { get; set; }
        public List<DisplayColorProfileEntry> modes { get; set; }
        public string activeMode { get; set; }
        public bool enabled { get; set; }
        public double brightness { get; set; }
        public string profileDirectory { get; set; }
        public string message { get; set; }
    }

    public sealed class DisplayColorProfileResult
    {
        public bool success { get; set; }
        public string message { get; set; }
        public DisplayColorProfileState state { get; set; }
    }

    /// <summary>DISPLAY_DEVICEW for EnumDisplayDevices.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DisplayDevice
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }
}
