using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using ElneTix.Services;
using Microsoft.Win32;

namespace ElneTix.Core
{
    /// <summary>
    /// Locks the GPU core and memory clocks through nvidia-smi while one of the configured apps
    /// runs, and releases them when none does. While the guard is enabled, overclock requests that
    /// move the same clocks are refused (HasConflictingGpuOverclockRequest).
    /// </summary>
    public sealed class GpuClockGuardService : IDisposable
    {
        private const string SettingsKey = "gpu-clock-guard";
        private const int PollIntervalMs = 2000;
        private static readonly string[] ConflictingRequestKeys =
        {
            "coreClockOffset", "memoryClockOffset", "vfCurve", "dNotifierLevel", "pStateIndex", "coreClockLock", "memoryClockLock"
        };
        private static readonly string[] IgnoredGameExecutables = { "unins", "crash", "setup", "redist", "vc_", "dxsetup" };

        private readonly object _lock = new object();
        private readonly SettingsService _settings;
        private readonly Timer _timer;
        private GpuClockGuardConfig _config;
        private string _lockedApp;
        private int _lockedGpuIndex;
        private bool _lockedCoreClock;
        private bool _lockedMemoryClock;
        private string _lastMessage = string.Empty;

        public GpuClockGuardService(SettingsService settings)
        {
            _settings = settings;
            _config = Normalize(_settings.Load<GpuClockGuardConfig>(SettingsKey));
            _timer = new Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
            UpdateTimer();
        }

        /// <summary>
        /// True when the request would move a clock the guard holds: offsets, the VF curve,
        /// D-Notifier, P-State or the SMI clock locks.
        /// </summary>
        public static bool HasConflictingGpuOverclockRequest(JsonElement request)
        {
            return request.ValueKind == JsonValueKind.Object
                && ConflictingRequestKeys.Any(key => request.TryGetProperty(key, out JsonElement value) && value.ValueKind != JsonValueKind.Null);
        }

        public GpuClockGuardState GetState()
        {
            lock (_lock)
            {
                return BuildState(true, _lastMessage);
            }
        }

        /// <summary>
        /// Takes gpuIndex, coreClockMhz, memoryClockMhz and, when given, apps from the JSON; other
        /// fields keep their saved values.
        /// </summary>
        public GpuClockGuardState SaveConfig(string json)
        {
            lock (_lock)
            {
                try
                {
                    using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json))
                    {
                        var root = doc.RootElement;
                        var next = new GpuClockGuardConfig
                        {
                            enabled = _config.enabled,
                            gpuIndex = _config.gpuIndex,
                            coreClockMhz = _config.coreClockMhz,
                            memoryClockMhz = _config.memoryClockMhz,
                            apps = _config.apps.ToList()
                        };
                        if (root.TryGetProperty("gpuIndex", out var gpuIndex) && gpuIndex.TryGetInt32(out int index)) next.gpuIndex = Math.Max(0, index);
                        if (root.TryGetProperty("coreClockMhz", out var core) && core.TryGetInt32(out int coreMhz)) next.coreClockMhz = Math.Max(0, coreMhz);
                        if (root.TryGetProperty("memoryClockMhz", out var memory) && memory.TryGetInt32(out int memoryMhz)) next.memoryClockMhz = Math.Max(0, memoryMhz);
                        if (root.TryGetProperty("apps", out var apps) && apps.ValueKind == JsonValueKind.Array)
                        {
                            next.apps = apps.EnumerateArray()
                                .Select(item => ParseApp(item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText()))
                                .Where(app => app != null)
                                .GroupBy(app => app.name, StringComparer.OrdinalIgnoreCase)
                                .Select(group => group.First())
                                .ToList();
                        }

                        return Commit(next, "应用锁频守护设置已保存。");
                    }
                }
                catch (Exception ex)
                {
                    return BuildState(false, "应用锁频守护设置无效：" + ex.Message);
                }
            }
        }

        public GpuClockGuardState SetEnabled(bool enabled)
        {
            lock (_lock)
            {
                if (enabled && _config.coreClockMhz <= 0 && _config.memoryClockMhz <= 0)
                {
                    return BuildState(false, "请先设置核心或显存锁定频率。");
                }

                _config.enabled = enabled;
                if (!enabled)
                {
                    ReleaseLockLocked();
                }

                return Commit(_config, enabled ? "应用锁频守护已启用。" : "应用锁频守护已关闭。");
            }
        }

        /// <summary>
        /// exePath is a path, or a JSON object with path and name; displayName overrides the name.
        /// </summary>
        public GpuClockGuardState AddApp(string exePath, string displayName)
        {
            lock (_lock)
            {
                var app = ParseApp(exePath);
                if (app == null)
                {
                    return BuildState(false, "没有收到有效的应用程序路径。");
                }

                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    app.displayName = displayName.Trim();
                }

                _config.apps.RemoveAll(item => string.Equals(item.name, app.name, StringComparison.OrdinalIgnoreCase));
                _config.apps.Add(app);
                return Commit(_config, "已添加 " + app.displayName + "。");
            }
        }

        public GpuClockGuardState RemoveApp(string name)
        {
            lock (_lock)
            {
                var target = ParseApp(name)?.name ?? string.Empty;
                int removed = _config.apps.RemoveAll(item => string.Equals(item.name, target, StringComparison.OrdinalIgnoreCase));
                if (removed == 0)
                {
                    return BuildState(false, "锁频守护列表中没有该应用。");
                }

                return Commit(_config, "已移除 " + target + "。");
            }
        }

        /// <summary>
        /// Lists the game executables under the Steam, Epic and Xbox libraries; nothing is added.
        /// </summary>
        public GpuClockGuardScanResult ScanGames()
        {
            var games = new List<GpuClockGuardApp>();
            foreach (var library in GetGameLibraries().Where(Directory.Exists))
            {
                try
                {
                    foreach (var gameDirectory in Directory.GetDirectories(library))
                    {
                        var executable = FindGameExecutable(gameDirectory);
                        if (executable != null)
                        {
                            games.Add(new GpuClockGuardApp
                            {
                                name = Path.GetFileNameWithoutExtension(executable),
                                displayName = Path.GetFileName(gameDirectory),
                                path = executable
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to scan game library " + library);
                }
            }

            return new GpuClockGuardScanResult
            {
                success = true,
                message = games.Count > 0 ? "找到 " + games.Count + " 个游戏。" : "没有在 Steam / Epic / Xbox 游戏库中找到游戏。",
                games = games
            };
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _timer.Dispose();
                ReleaseLockLocked();
            }
        }

        private void Poll()
        {
            lock (_lock)
            {
                if (!_config.enabled)
                {
                    return;
                }

                try
                {
                    string running = FindRunningApp();
                    if (running != null && _lockedApp == null)
                    {
                        var results = new List<GpuOverclockApplyResult>();
                        _lockedGpuIndex = _config.gpuIndex;
                        _lockedCoreClock = _config.coreClockMhz > 0;
                        _lockedMemoryClock = _config.memoryClockMhz > 0;
                        if (_lockedCoreClock) results.Add(GpuOverclockController.SetSmiClockLock(_lockedGpuIndex, "核心锁定频率", "-lgc", _config.coreClockMhz));
                        if (_lockedMemoryClock) results.Add(GpuOverclockController.SetSmiClockLock(_lockedGpuIndex, "显存锁定频率", "-lmc", _config.memoryClockMhz));
                        _lockedApp = running;
                        _lastMessage = running + " 运行中：" + string.Join(" ", results.Select(result => result.message));
                    }
                    else if (running == null && _lockedApp != null)
                    {
                        ReleaseLockLocked();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "GPU clock guard poll failed");
                }
            }
        }

        private void ReleaseLockLocked()
        {
            if (_lockedApp == null)
            {
                return;
            }

            var results = new List<GpuOverclockApplyResult>();
            if (_lockedCoreClock) results.Add(GpuOverclockController.ResetSmiClockLock(_lockedGpuIndex, "核心锁定频率", "-rgc"));
            if (_lockedMemoryClock) results.Add(GpuOverclockController.ResetSmiClockLock(_lockedGpuIndex, "显存锁定频率", "-rmc"));
            _lastMessage = _lockedApp + " 已退出：" + string.Join(" ", results.Select(result => result.message));
            _lockedApp = null;
        }

        private string FindRunningApp()
        {
            var names = new HashSet<string>(_config.apps.Select(app => app.name), StringComparer.OrdinalIgnoreCase);
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    string name;
                    try
                    {
                        name = process.ProcessName;
                    }
                    catch (InvalidOperationException)
                    {
                        // The process exited after the list was taken.
                        continue;
                    }

                    if (names.Contains(name))
                    {
                        return name;
                    }
                }
            }

            return null;
        }

        private GpuClockGuardState Commit(GpuClockGuardConfig config, string message)
        {
            _config = config;
            bool saved = _settings.Save(SettingsKey, _config);
            UpdateTimer();
            _lastMessage = saved ? message : "应用锁频守护设置保存失败。";
            return BuildState(saved, _lastMessage);
        }

        private void UpdateTimer()
        {
            _timer.Change(_config.enabled ? 0 : Timeout.Infinite, _config.enabled ? PollIntervalMs : Timeout.Infinite);
        }

        private GpuClockGuardState BuildState(bool success, string message)
        {
            return new GpuClockGuardState
            {
                success = success,
                message = message,
                enabled = _config.enabled,
                active = _lockedApp != null,
                activeApp = _lockedApp ?? string.Empty,
                gpuIndex = _config.gpuIndex,
                coreClockMhz = _config.coreClockMhz,
                memoryClockMhz = _config.memoryClockMhz,
                apps = _config.apps.ToList()
            };
        }

        private static GpuClockGuardConfig Normalize(GpuClockGuardConfig config)
        {
            config = config ?? new GpuClockGuardConfig();
            config.apps = (config.apps ?? new List<GpuClockGuardApp>()).Where(app => !string.IsNullOrWhiteSpace(app?.name)).ToList();
            return config;
        }

        private static GpuClockGuardApp ParseApp(string value)
        {
            string text = (value ?? string.Empty).Trim();
            string path = text;
            string displayName = null;
            if (text.StartsWith("{", StringComparison.Ordinal))
            {
                using (var doc = JsonDocument.Parse(text))
                {
                    var root = doc.RootElement;
                    path = root.TryGetProperty("path", out var pathElement) ? pathElement.GetString() : null;
                    path = path ?? (root.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null);
                    displayName = root.TryGetProperty("displayName", out var displayElement) ? displayElement.GetString() : null;
                }
            }

            string name = Path.GetFileNameWithoutExtension((path ?? string.Empty).Trim().Replace('\\', Path.DirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            return new GpuClockGuardApp { name = name, path = path.Trim(), displayName = string.IsNullOrWhiteSpace(displayName) ? name : displayName };
        }

        private static IEnumerable<string> GetGameLibraries()
        {
            string steam = null;
            try
            {
                steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to read the Steam path");
            }

            if (!string.IsNullOrWhiteSpace(steam))
            {
                yield return Path.Combine(steam, "steamapps", "common");
            }

            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrWhiteSpace(programFiles))
            {
                yield return Path.Combine(programFiles, "Epic Games");
            }

            string systemDirectory = Environment.SystemDirectory;
            string systemRoot = string.IsNullOrEmpty(systemDirectory) ? null : Path.GetPathRoot(systemDirectory);
            if (!string.IsNullOrWhiteSpace(systemRoot))
            {
                yield return Path.Combine(systemRoot, "XboxGames");
            }
        }

        /// <summary>The largest executable in the game folder or one level below it.</summary>
        private static string FindGameExecutable(string gameDirectory)
        {
            return Directory.GetFiles(gameDirectory, "*.exe")
                .Concat(Directory.GetDirectories(gameDirectory).SelectMany(directory => Directory.GetFiles(directory, "*.exe")))
                .Where(file => !IgnoredGameExecutables.Any(word => Path.GetFileName(file).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(file => new FileInfo(file).Length)
                .FirstOrDefault();
        }
    }

    public sealed class GpuClockGuardConfig
    {
        public bool enabled { get; set; }
        public int gpuIndex { get; set; }
        public int coreClockMhz { get; set; }
        public int memoryClockMhz { get; set; }
        public List<GpuClockGuardApp> apps { get; set; } = new List<GpuClockGuardApp>();
    }

    public sealed class GpuClockGuardApp
    {
        public string name { get; set; }
        public string displayName { get; set; }
        public string path { get; set; }
    }

    public sealed class GpuClockGuardState
    {
        public bool success { get; set; }
        public string message { get; set; }
        public bool enabled { get; set; }
        public bool active { get; set; }
        public string activeApp { get; set; }
        public int gpuIndex { get; set; }
        public int coreClockMhz { get; set; }
        public int memoryClockMhz { get; set; }
        public List<GpuClockGuardApp> apps { get; set; }
    }

    public sealed class GpuClockGuardScanResult
    {
        public bool success { get; set; }
        public string message { get; set; }
        public List<GpuClockGuardApp> games { get; set; }
    }
}
