/*
 * Lets a caller pick one of a few named timer-resolution presets, has TimerResolutionKeeperRunner
 * hold the chosen value, and saves the choice across runs in a small JSON file. The constructor
 * reads the saved mode, then asks the keeper to reapply it, and falls back to the default preset
 * if either step fails. Apply and BuildState share the active preset under one lock. Apply changes
 * the preset only after the keeper accepts the new value, and then saves it. TimerResolutionNative
 * reads the live system values in 100-nanosecond units.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ElneTix.Core
{
    internal sealed class TimerResolutionController : IDisposable
    {
        /// <summary>
        /// Resolutions are counted in 100-nanosecond units, so 10000 of them make one millisecond.
        /// </summary>
        private const uint TimerResolution100NsPerMs = 10000u;
        private const string SettingsFileName = "timer-resolution.json";

        /// <summary>
        /// Guards _activePreset and _disposed. Every public method takes it, so BuildState never
        /// sees a preset that Apply has only half changed.
        /// </summary>
        private readonly object _lock = new object();
        private bool _disposed;
        private TimerResolutionPreset _activePreset = TimerResolutionPreset.Default;

        /// <summary>
        /// LoadPersistedPreset must run first, because ApplyLoadedPreset acts on the preset it
        /// loads. Neither step throws, so construction succeeds even when the file or the keeper
        /// fails.
        /// </summary>
        public TimerResolutionController()
        {
            LoadPersistedPreset();
            ApplyLoadedPreset();
        }

        /// <summary>
        /// Combines the live system values with the preset this controller holds. The Requested
        /// fields are null for the default preset; for the game preset RequestedValue is 5200,
        /// reported as 0.52 ms.
        /// </summary>
        public TimerResolutionState BuildState()
        {
            lock (_lock)
            {
                TimerResolutionNative.QueryTimerResolution(out var minimum, out var maximum, out var current);

                return new TimerResolutionState
                {
                    Mode = _activePreset.Mode,
                    RequestedValue = _activePreset.IsDefault ? (int?)null : (int)_activePreset.Resolution100Ns,
                    RequestedMs = _activePreset.IsDefault ? (double?)null : ToMilliseconds(_activePreset.Resolution100Ns),
                    CurrentValue = (int)current,
                    CurrentMs = ToMilliseconds(current),
                    MinimumValue = (int)minimum,
                    MinimumMs = ToMilliseconds(minimum),
                    MaximumValue = (int)maximum,
                    MaximumMs = ToMilliseconds(maximum),
                    IsHeldByConsole = !_activePreset.IsDefault
                };
            }
        }

        /// <summary>
        /// An unknown mode string becomes the default preset through FromMode, so it stops the
        /// keeper. Presets are compared by Mode rather than by reference, because FromMode creates
        /// a new instance on every non-default call.
        /// </summary>
        public TimerResolutionApplyResult Apply(string mode)
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return TimerResolutionApplyResult.Fail("Timer Resolution 控制器已释放。");
                }

                var preset = TimerResolutionPreset.FromMode(mode);
                // Picking the current mode again does not rewrite the file. It still stops the
                // keeper for the default preset, or restarts or updates it for other presets, and
                // the result carries no current values.
                if (preset.Mode == _activePreset.Mode)
                {
                    if (preset.IsDefault)
                    {
                        TimerResolutionKeeperRunner.StopAndUnregister();
                        return BuildSuccessResult(preset, "Timer Resolution 已保持不变。");
                    }

                    if (!TimerResolutionKeeperRunner.StartOrUpdate(preset.Resolution100Ns))
                    {
                        return TimerResolutionApplyResult.Fail("Timer Resolution 后台守护启动失败。");
                    }

                    return BuildSuccessResult(preset, "Timer Resolution 已保持不变。");
                }

                if (preset.IsDefault)
                {
                    TimerResolutionKeeperRunner.StopAndUnregister();
                    _activePreset = preset;
                    PersistPreset(preset);

                    return BuildSuccessResult(preset, "已恢复系统默认 Timer Resolution。");
                }

                // The keeper must accept the value before _activePreset changes, so a failed start
                // leaves the previous preset both active and saved.
                if (!TimerResolutionKeeperRunner.StartOrUpdate(preset.Resolution100Ns))
                {
                    return TimerResolutionApplyResult.Fail("Timer Resolution 后台守护启动失败。");
                }

                _activePreset = preset;
                PersistPreset(preset);

                TimerResolutionNative.QueryTimerResolution(out _, out _, out var current);
                return new TimerResolutionApplyResult
                {
                    Success = true,
                    Mode = preset.Mode,
                    RequestedValue = (int)preset.Resolution100Ns,
                    RequestedMs = ToMilliseconds(preset.Resolution100Ns),
                    CurrentValue = (int)current,
                    CurrentMs = ToMilliseconds(current),
                    IsHeldByConsole = true,
                    Message = $"Timer Resolution 已切换为 {preset.DisplayName}。"
                };
            }
        }

        public void Release()
        {
            lock (_lock)
            {
                // Timer Resolution 现在由独立的后台进程维持，控制台退出时不再逐项清理。
                _ = _disposed;
            }
        }

        /// <summary>
        /// Only sets the flag, and a second call returns early. After it, Apply fails while
        /// BuildState still works, and the keeper is not stopped.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Used on the paths that do not query the system, so CurrentValue and CurrentMs stay null.
        /// </summary>
        private static TimerResolutionApplyResult BuildSuccessResult(TimerResolutionPreset preset, string message)
        {
            return new TimerResolutionApplyResult
            {
                Success = true,
                Mode = preset.Mode,
                RequestedValue = preset.IsDefault ? (int?)null : (int)preset.Resolution100Ns,
                RequestedMs = preset.IsDefault ? (double?)null : ToMilliseconds(preset.Resolution100Ns),
                CurrentValue = null,
                CurrentMs = null,
                IsHeldByConsole = !preset.IsDefault,
                Message = message
            };
        }

        /// <summary>
        /// Example: 5200 / 10000.0 = 0.52 ms, and 10000 gives 1.0 ms.
        /// </summary>
        private static double ToMilliseconds(uint value100Ns)
        {
            return value100Ns / (double)TimerResolution100NsPerMs;
        }

        /// <summary>
        /// Keeps the Default preset when the file is absent. An I/O error, invalid JSON or any
        /// other exception also gives Default, and a null model or a missing Mode reaches Default
        /// through FromMode(null).
        /// </summary>
        private void LoadPersistedPreset()
        {
            try
            {
                var settingsPath = GetSettingsPath();
                if (!File.Exists(settingsPath))
                {
                    return;
                }

                var json = File.ReadAllText(settingsPath);
                var model = JsonSerializer.Deserialize<TimerResolutionPersistenceModel>(json);
                _activePreset = TimerResolutionPreset.FromMode(model?.Mode);
            }
            catch
            {
                _activePreset = TimerResolutionPreset.Default;
            }
        }

        /// <summary>
        /// If the keeper refuses or throws, only the in-memory preset falls back to Default. The
        /// file still names the old mode, so the next construction tries that mode again.
        /// </summary>
        private void ApplyLoadedPreset()
        {
            if (_activePreset.IsDefault)
            {
                return;
            }

            try
            {
                if (!TimerResolutionKeeperRunner.StartOrUpdate(_activePreset.Resolution100Ns))
                {
                    _activePreset = TimerResolutionPreset.Default;
                }
            }
            catch
            {
                _activePreset = TimerResolutionPreset.Default;
            }
        }

        /// <summary>
        /// Creates the folder if needed and writes only the mode name, for example {"Mode":"game"}.
        /// Failures are swallowed, so the in-memory preset and the file can disagree.
        /// </summary>
        private static void PersistPreset(TimerResolutionPreset preset)
        {
            try
            {
                var settingsPath = GetSettingsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
                var json = JsonSerializer.Serialize(new TimerResolutionPersistenceModel
                {
                    Mode = preset.Mode
                });
                File.WriteAllText(settingsPath, json);
            }
            catch
            {
                // 持久化失败不影响当前运行态。
            }
        }

        private static string GetSettingsPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElneTix",
                SettingsFileName);
        }

        /// <summary>
        /// Stores the mode name rather than the resolution number, so after a restart the applied
        /// value is whatever FromMode then maps that name to.
        /// </summary>
        private sealed class TimerResolutionPersistenceModel
        {
            public string Mode { get; set; }
        }
    }

    internal sealed class TimerResolutionState
    {
        public string Mode { get; set; }
        public int? RequestedValue { get; set; }
        public double? RequestedMs { get; set; }
        public int? CurrentValue { get; set; }
        public double? CurrentMs { get; set; }
        public int MinimumValue { get; set; }
        public double MinimumMs { get; set; }
        public int MaximumValue { get; set; }
        public double MaximumMs { get; set; }
        public bool IsHeldByConsole { get; set; }
    }

    /// <summary>
    /// The Current fields are filled only when Apply switches to a new non-default preset; other
    /// results leave them null.
    /// </summary>
    internal sealed class TimerResolutionApplyResult
    {
        public bool Success { get; set; }
        public string Mode { get; set; }
        public int? RequestedValue { get; set; }
        public double? RequestedMs { get; set; }
        public int? CurrentValue { get; set; }
        public double? CurrentMs { get; set; }
        public bool IsHeldByConsole { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Always reports the default mode, whatever preset is actually active, and leaves every
        /// value null and IsHeldByConsole false.
        /// </summary>
        public static TimerResolutionApplyResult Fail(string message)
        {
            return new TimerResolutionApplyResult
            {
                Success = false,
                Mode = "default",
                Message = message
            };
        }
    }

    /// <summary>
    /// The constructor is private, so instances come only from Default and FromMode. Default is one
    /// shared instance with a resolution of 0.
    /// </summary>
    internal sealed class TimerResolutionPreset
    {
        public static TimerResolutionPreset Default { get; } = new TimerResolutionPreset("default", "默认", 0, true);

        private TimerResolutionPreset(string mode, string displayName, uint resolution100Ns, bool isDefault)
        {
            Mode = mode;
            DisplayName = displayName;
            Resolution100Ns = resolution100Ns;
            IsDefault = isDefault;
        }

        public string Mode { get; }
        public string DisplayName { get; }
        public uint Resolution100Ns { get; }
        public bool IsDefault { get; }

        /// <summary>
        /// Trims and lower-cases the input, accepts English and Chinese aliases, and returns
        /// Default for null, empty or unknown text. For example, " Gaming " becomes "gaming" and
        /// gives the game preset with 5200 (0.52 ms), while "turbo" gives Default.
        /// </summary>
        public static TimerResolutionPreset FromMode(string mode)
        {
            switch ((mode ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "powersave":
                case "power-save":
                case "省电":
                    return new TimerResolutionPreset("powersave", "省电", 10000u, false);
                case "balanced":
                case "平衡":
                    return new TimerResolutionPreset("balanced", "平衡", 6000u, false);
                case "game":
                case "gaming":
                case "游戏":
                    return new TimerResolutionPreset("game", "游戏", 5200u, false);
                case "extreme":
                case "ultra":
                case "极限":
                    return new TimerResolutionPreset("extreme", "极限", 5000u, false);
                default:
                    return Default;
            }
        }
    }

    /// <summary>
    /// Converts each returned NTSTATUS to a bool, treating any non-negative status as success.
    /// </summary>
    internal static class TimerResolutionNative
    {
        [DllImport("ntdll.dll")]
        private static extern int NtQueryTimerResolution(out uint minimumResolution, out uint maximumResolution, out uint currentResolution);

        [DllImport("ntdll.dll")]
        private static extern int NtSetTimerResolution(uint desiredResolution, byte setResolution, out uint currentResolution);

        public static bool QueryTimerResolution(out uint minimum, out uint maximum, out uint current)
        {
            return NtQueryTimerResolution(out minimum, out maximum, out current) >= 0;
        }

        public static bool SetTimerResolution(uint resolution100Ns, bool set, out uint current)
        {
            return NtSetTimerResolution(resolution100Ns, set ? (byte)1 : (byte)0, out current) >= 0;
        }
    }
}
