/*
 * Routes named calls from the WebView2 front end to host actions and returns each result as JSON
 * text. HandleMethod switches on the method name, unpacks positional arguments from a JSON array,
 * calls a form method or a helper object (keyboard lighting, display color profile, battery
 * calibration, driver updates), and serializes what it returns. Unknown names yield the literal
 * "null". tmrMonitor_Tick writes collected script errors to a file when diagnostics are on and
 * queues a monitor sample. InitializeDisplayColorProfileRuntime reapplies the color profile once
 * before starting the timer and watcher that follow it.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using ElneTix.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace ElneTix
{
    /// <summary>
    /// 主窗体。
    /// WebView2 宿主，负责把前端调用分派到各硬件控制功能。
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Expects args to be a JSON array of positional arguments. Every case that reads it first
        /// checks for an array with at least one element; otherwise it falls back to a failure
        /// object, a default value or the literal "false". Every return is valid JSON text,
        /// including the bare literals "true", "false" and "null".
        /// </summary>
        private string HandleMethod(string method, JsonElement args)
        {
            switch (method)
            {
                case "close":
                    // The arguments are applied and the settings are then reloaded, so the
                    // closeToTray check reads the freshly loaded value rather than the old cached
                    // field. When it is false the app exits outright; otherwise CloseFromTitlebar
                    // handles the close.
                    ApplyAppBehaviorSettingsFromArgs(args);
                    _appBehaviorSettings = LoadAppBehaviorSettings();
                    if (!_appBehaviorSettings.closeToTray)
                    {
                        ForceExitFromTitlebar();
                        return "true";
                    }
                    CloseFromTitlebar();
                    return "true";
                case "forceClose":
                    // Unlike "close", this path exits whatever closeToTray holds, but still
                    // applies any settings passed with the call first.
                    ApplyAppBehaviorSettingsFromArgs(args);
                    ForceExitFromTitlebar();
                    return "true";
                case "minimize":
                    // The front end's minimize request is routed to HideToTray, not to a normal
                    // taskbar minimize.
                    HideToTray();
                    return "true";
                case "maximize":
                    ToggleWindowMaximize();
                    return "true";
                case "beginDrag":
                    BeginWindowDrag();
                    return "true";
                case "dumpErrors":
                    // Writes the first argument to errors_js.txt in the application base
                    // directory. WriteAllText replaces the file, so only the latest dump is kept.
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        var errs = args[0].GetString();
                        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "errors_js.txt"), errs);
                    }
                    return "true";
                case "openExternal":
                    // The reply is the serialized result of OpenExternalUrl. A missing argument
                    // gives "false" without attempting to open anything.
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        var url = args[0].GetString();
                        return JsonSerializer.Serialize(OpenExternalUrl(url));
                    }
                    return "false";
                case "getPrimeState":
                    return JsonSerializer.Serialize(BuildPrimeState());
                case "getSystemEfficiencyMode":
                    return JsonSerializer.Serialize(BuildSystemEfficiencyModeState());
                case "getTimerResolutionState":
                    return JsonSerializer.Serialize(BuildTimerResolutionState());
                case "getWindowsTheme":
                    return JsonSerializer.Serialize(BuildWindowsThemeState());
                case "setNativeWindowTheme":
                    ApplyNativeWindowThemeFromArgs(args);
                    return "true";
                case "setLanguage":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        UpdateHostLanguage(args[0].GetString());
                    }
                    return "true";
                case "setSystemEfficiencyMode":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        return JsonSerializer.Serialize(ApplySystemEfficiencyMode(args[0].GetString()));
                    }
                    return JsonSerializer.Serialize(new { success = false, message = "没有收到系统能效模式参数。" });
                case "setTimerResolutionMode":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        return JsonSerializer.Serialize(ApplyTimerResolutionMode(args[0].GetString()));
                    }
                    return JsonSerializer.Serialize(new { success = false, message = "没有收到 Timer Resolution 档位参数。" });
                case "getSettings":
                    return JsonSerializer.Serialize(BuildSettings());
                case "getCpuName":
                    return JsonSerializer.Serialize(GetCpuName());
                case "getGpuNames":
                    return JsonSerializer.Serialize(BuildGpuNames());
                case "getGpuOverclockState":
                    // A first argument that is not a JSON integer makes GetInt32 throw, and the
                    // catch falls back to GPU 0. For example, [1.5] or ["1"] both select index 0.
                    var gpuIndex = 0;
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        try { gpuIndex = args[0].GetInt32(); }
                        catch { gpuIndex = 0; }
                    }
                    return JsonSerializer.Serialize(BuildGpuOverclockState(gpuIndex));
                case "getGpuTelemetryState":
                    // Parses the index the same way as getGpuOverclockState: a missing or
                    // non-integer argument means GPU 0.
                    var telemetryGpuIndex = 0;
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        try { telemetryGpuIndex = args[0].GetInt32(); }
                        catch { telemetryGpuIndex = 0; }
                    }
                    return JsonSerializer.Serialize(BuildGpuTelemetryState(telemetryGpuIndex));
                case "getGpuClockGuardState":
                    return JsonSerializer.Serialize(BuildGpuClockGuardState());
                case "getMsiNbFoundationCapabilities":
                    return JsonSerializer.Serialize(BuildMsiNbFoundationCapabilities());
                case "applyGpuOverclock":
                    // The first argument is forwarded as a string. A missing argument returns a
                    // GpuOverclockApplyResult failure, so the reply keeps the same shape as a real
                    // attempt.
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        return JsonSerializer.Serialize(ApplyGpuOverclockWithMsiFallback(args[0].GetString()));
                    }
                    return JsonSerializer.Serialize(GpuOverclockApplyResult.Fail("没有收到显卡超频参数。"));
                case "resetGpuOverclock":
                    // Despite its name, this variable carries JSON text, not an index. It defaults
                    // to "{}". Any non-string argument also becomes "{}" rather than its raw JSON,
                    // unlike the guard-config cases below.
                    var gpuIndexForReset = "{}";
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        gpuIndexForReset = args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : "{}";
                    }
                    return JsonSerializer.Serialize(ResetGpuOverclockWithMsiFallback(gpuIndexForReset));
                case "saveGpuClockGuardConfig":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // Accepts both a string that contains JSON and an inline JSON value. A
                        // string is unwrapped and anything else is passed as raw text. For
                        // example, ["{\"a\":1}"] and [{"a":1}] both deliver {"a":1}. With no
                        // argument, "{}" is saved.
                        var guardConfigJson = args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : args[0].GetRawText();
                        return JsonSerializer.Serialize(SaveGpuClockGuardConfig(guardConfigJson));
                    }
                    return JsonSerializer.Serialize(SaveGpuClockGuardConfig("{}"));
                case "setGpuClockGuardEnabled":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // Only JSON true or a string that bool.TryParse reads as true enables the
                        // guard. TryParse ignores case and surrounding spaces. So " True " enables
                        // it, while 1, "yes" or "on" disable it. A missing argument also disables
                        // it.
                        var enabled = args[0].ValueKind == JsonValueKind.True ||
                                      (args[0].ValueKind == JsonValueKind.String &&
                                       bool.TryParse(args[0].GetString(), out var enabledValue) &&
                                       enabledValue);
                        return JsonSerializer.Serialize(SetGpuClockGuardEnabled(enabled));
                    }
                    return JsonSerializer.Serialize(SetGpuClockGuardEnabled(false));
                case "addGpuClockGuardApp":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // Uses the same string-or-raw unpacking; a missing argument passes an
                        // empty string to AddGpuClockGuardApp.
                        var appJson = args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : args[0].GetRawText();
                        return JsonSerializer.Serialize(AddGpuClockGuardApp(appJson));
                    }
                    return JsonSerializer.Serialize(AddGpuClockGuardApp(string.Empty));
                case "removeGpuClockGuardApp":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // A non-string argument reaches RemoveGpuClockGuardApp as raw JSON text,
                        // so [5] passes "5". A JSON string is passed unquoted.
                        var processName = args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : args[0].GetRawText();
                        return JsonSerializer.Serialize(RemoveGpuClockGuardApp(processName));
                    }
                    return JsonSerializer.Serialize(RemoveGpuClockGuardApp(string.Empty));
                case "scanGpuClockGuardGames":
                    return JsonSerializer.Serialize(ScanGpuClockGuardGames());
                case "getLightingState":
                    // The lighting cases delegate wholly to _keyboardLighting and serialize its
                    // results.
                    return JsonSerializer.Serialize(_keyboardLighting.BuildState());
                case "installSteelSeriesLightingDriver":
                    return JsonSerializer.Serialize(_keyboardLighting.InstallSteelSeriesLightingDriver());
                case "recoverLightingDevices":
                    return JsonSerializer.Serialize(_keyboardLighting.RecoverSteelSeriesLightingDevices());
                case "softResetLightingMcu":
                    return JsonSerializer.Serialize(_keyboardLighting.SoftResetSteelSeriesLightingMcu());
                case "applyLighting":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // The lighting payload may arrive as a JSON string or an inline object.
                        // The failure reply for a missing payload still carries the current
                        // lighting state.
                        var lightingJson = args[0].ValueKind == JsonValueKind.String
                            ? args[0].GetString()
                            : args[0].GetRawText();
                        return JsonSerializer.Serialize(ApplyKeyboardLighting(lightingJson));
                    }
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = "没有收到键盘灯效参数。",
                        state = _keyboardLighting.BuildState()
                    });
                case "saveLighting":
                    // Save and Cancel take no arguments; any earlier applyLighting changes are
                    // what they act on.
                    return JsonSerializer.Serialize(_keyboardLighting.Save());
                case "cancelLighting":
                    return JsonSerializer.Serialize(_keyboardLighting.Cancel());
                case "restartComputer":
                    return JsonSerializer.Serialize(RestartComputer());
                case "getHardwareInfo":
                    return JsonSerializer.Serialize(BuildHardwareInfo());
                case "getDriverUpdateState":
                    // Both driver cases call the same builder and differ only in the two flags:
                    // false/false for the state read, true/true for the scan.
                    return JsonSerializer.Serialize(DriverUpdateService.BuildState(false, false));
                case "scanMsiDriverUpdates":
                    return JsonSerializer.Serialize(DriverUpdateService.BuildState(true, true));
                case "getMsiSupportTarget":
                    return JsonSerializer.Serialize(BuildMsiSupportTarget());
                case "downloadMsiDriverPackage":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // The first argument is passed as the driver package ID. A missing ID
                        // returns a failure object instead of calling DriverUpdateService.
                        return JsonSerializer.Serialize(DriverUpdateService.DownloadPackage(args[0].GetString()));
                    }
                    return JsonSerializer.Serialize(new { success = false, message = "没有收到驱动包 ID。" });
                case "installMsiDriverPackage":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        return JsonSerializer.Serialize(DriverUpdateService.InstallPackage(args[0].GetString()));
                    }
                    return JsonSerializer.Serialize(new { success = false, message = "没有收到驱动包 ID。" });
                case "backupDrivers":
                    return JsonSerializer.Serialize(BackupInstalledDrivers());
                case "openWindowsUpdate":
                    return JsonSerializer.Serialize(OpenWindowsUpdateSettings());
                case "openDriverBackupFolder":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // A missing path argument returns "false" without calling
                        // OpenDriverBackupFolder.
                        return JsonSerializer.Serialize(OpenDriverBackupFolder(args[0].GetString()));
                    }
                    return "false";
                case "getDeviceSettings":
                    return JsonSerializer.Serialize(BuildDeviceSettings());
                case "getDisplayColorProfileState":
                    return JsonSerializer.Serialize(_displayColorProfile.GetState());
                case "importDisplayColorProfiles":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // Uses the same string-or-raw unpacking as the other JSON payloads; with
                        // no argument, ImportProfiles receives "{}".
                        var profileJson = args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : args[0].GetRawText();
                        return JsonSerializer.Serialize(_displayColorProfile.ImportProfiles(profileJson));
                    }
                    return JsonSerializer.Serialize(_displayColorProfile.ImportProfiles("{}"));
                case "applyDisplayColorProfile":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // A non-string argument, or no argument at all, passes null as the mode to
                        // ApplyMode.
                        var profileMode = args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : null;
                        return JsonSerializer.Serialize(_displayColorProfile.ApplyMode(profileMode));
                    }
                    return JsonSerializer.Serialize(_displayColorProfile.ApplyMode(null));
                case "setDisplayColorBrightness":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // A JSON number is read directly. A string is parsed with the invariant
                        // culture, so "85.5" works under any system locale. Anything that fails
                        // falls back to 100. JSON null gives GetString() == null, which becomes
                        // "100".
                        double brightness = 100.0;
                        try { brightness = args[0].ValueKind == JsonValueKind.Number ? args[0].GetDouble() : double.Parse(args[0].GetString() ?? "100", CultureInfo.InvariantCulture); }
                        catch { brightness = 100.0; }
                        // persist defaults to true and changes only when a second argument is
                        // given. JSON true or a string parsing to true keeps it true. JSON false,
                        // a number, or the string "false" make it false. An unparsable string such
                        // as "abc" throws inside bool.Parse and the catch restores true.
                        bool persist = true;
                        if (args.GetArrayLength() > 1)
                        {
                            try { persist = args[1].ValueKind == JsonValueKind.True || (args[1].ValueKind == JsonValueKind.String && bool.Parse(args[1].GetString() ?? "true")); }
                            catch { persist = true; }
                        }
                        return JsonSerializer.Serialize(_displayColorProfile.SetBrightness(brightness, persist));
                    }
                    // With no arguments, brightness is set to 100 and persisted.
                    return JsonSerializer.Serialize(_displayColorProfile.SetBrightness(100.0, true));
                case "disableDisplayColorProfile":
                    return JsonSerializer.Serialize(_displayColorProfile.Disable());
                case "removeDisplayColorProfiles":
                    return JsonSerializer.Serialize(_displayColorProfile.RemoveImportedSet());
                case "collectHardwareDebugDiagnostics":
                    return JsonSerializer.Serialize(BuildHardwareDebugDiagnostics());
                case "checkAdminPrivilege":
                    // Reports elevation as a flag with a matching message. The elevation check
                    // runs separately for each field.
                    return JsonSerializer.Serialize(new
                    {
                        isAdmin = Program.IsRunningAsAdministrator(),
                        message = Program.IsRunningAsAdministrator() ? "当前以管理员权限运行" : "当前未以管理员权限运行，部分硬件控制功能可能无法使用"
                    });
                case "restartAsAdministrator":
                    // When the elevated restart is launched, this instance exits through
                    // ForceExitFromTitlebar before replying. The message text is the same either
                    // way; only success tells the caller whether a restart began.
                    var restarted = Program.RestartAsAdministrator();
                    if (restarted)
                    {
                        ForceExitFromTitlebar();
                    }

                    return JsonSerializer.Serialize(new { success = restarted, message = "正在以管理员权限重启..." });
                case "generateDiagnosticReport":
                    return JsonSerializer.Serialize(GenerateDiagnosticReport());
                case "getAppBehaviorSettings":
                    return JsonSerializer.Serialize(BuildAppBehaviorSettingsState());
                case "applyAppBehaviorSettings":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        var behaviorJson = args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : args[0].GetRawText();
                        // A missing payload returns success false along with the current settings,
                        // and no changes are applied.
                        return JsonSerializer.Serialize(ApplyAppBehaviorSettings(behaviorJson));
                    }
                    return JsonSerializer.Serialize(new { success = false, settings = BuildAppBehaviorSettingsState() });
                case "getShortcutBindings":
                    return JsonSerializer.Serialize(BuildShortcutBindingsState());
                case "setShortcutBindings":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        var shortcutJson = args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : args[0].GetRawText();
                        return JsonSerializer.Serialize(ApplyShortcutBindings(shortcutJson));
                    }
                    // The failure reply uses the same ShortcutRegistrationResult type as a real
                    // attempt and includes the current bindings.
                    return JsonSerializer.Serialize(new ShortcutRegistrationResult
                    {
                        success = false,
                        message = "没有收到快捷键参数。",
                        bindings = BuildShortcutBindingsState()
                    });
                case "getBatteryHealth":
                    return JsonSerializer.Serialize(BuildBatteryHealth());
                case "getBatteryCalibrationState":
                    // The battery calibration cases delegate to _batteryCalibrationController.
                    // Cancel uses CancelAndRecover rather than a plain cancel.
                    return JsonSerializer.Serialize(_batteryCalibrationController.GetState());
                case "startBatteryCalibration":
                    return JsonSerializer.Serialize(_batteryCalibrationController.Start());
                case "cancelBatteryCalibration":
                    return JsonSerializer.Serialize(_batteryCalibrationController.CancelAndRecover());
                case "recoverBatteryCalibration":
                    return JsonSerializer.Serialize(_batteryCalibrationController.Recover());
                case "getActiveProfile":
                    return JsonSerializer.Serialize(BuildActiveProfile());
                case "getFullBlast":
                    return JsonSerializer.Serialize(ReadFullBlastState());
                case "setFullBlast":
                    {
                        if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                        {
                            // The first argument must be a JSON boolean, since GetBoolean throws
                            // for other kinds. An optional second string argument names the
                            // source; otherwise the source is null.
                            var enabled = args[0].GetBoolean();
                            var source = args.GetArrayLength() > 1 && args[1].ValueKind == JsonValueKind.String ? args[1].GetString() : null;
                            var change = SetFullBlastState(enabled, source);
                            return JsonSerializer.Serialize(change);
                        }
                        return "false";
                    }
                case "setFanControlModeContext":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // A non-string argument, or none, sets the context to null.
                        return JsonSerializer.Serialize(SetFanControlModeContext(args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : null));
                    }
                    return JsonSerializer.Serialize(SetFanControlModeContext(null));
                case "setDashboardMonitorView":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // Always answers "true", even when no view argument was supplied and
                        // nothing was called.
                        SetDashboardMonitorView(args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : null);
                    }
                    return "true";
                case "startFanCalibration":
                    return JsonSerializer.Serialize(StartFanCalibration());
                case "getFanCalibrationStatus":
                    return JsonSerializer.Serialize(GetFanCalibrationStatus());
                case "checkFanCalibrationNeeded":
                    {
                        // Calibration data is loaded before the references are read. Calibration
                        // counts as needed only when neither the CPU nor the GPU reference is
                        // calibrated, so one calibrated fan is enough. References are rounded with
                        // Math.Round's default to-even rule, so 2450.5 becomes 2450. Absent
                        // references serialize as null.
                        EnsureFanCalibrationLoadedForCheck();
                        var needsCalibration = !HasCalibratedRpmRef(_cpuFanRpmRef) && !HasCalibratedRpmRef(_gpuFanRpmRef);
                        int? cpuRef = _cpuFanRpmRef.HasValue ? (int?)Math.Round(_cpuFanRpmRef.Value) : null;
                        int? gpuRef = _gpuFanRpmRef.HasValue ? (int?)Math.Round(_gpuFanRpmRef.Value) : null;
                        return JsonSerializer.Serialize(new { needsCalibration, cpuRef, gpuRef });
                    }
                case "cancelFanCalibration":
                    return JsonSerializer.Serialize(CancelFanCalibration());
                case "restartSystem":
                    return JsonSerializer.Serialize(RestartSystem());
                case "getProfiles":
                    // getProfiles and getDefaultProfiles both return BuildDefaultProfiles.
                    // getCustomProfiles always returns an empty array. getDefaultValuesProfile
                    // returns the same BuildActiveProfile result as getActiveProfile.
                    return JsonSerializer.Serialize(BuildDefaultProfiles());
                case "getAiScenarioProfile":
                    return JsonSerializer.Serialize(BuildAiScenarioProfile());
                case "getDttTelemetryState":
                    return JsonSerializer.Serialize(BuildDttTelemetryState());
                case "getCustomProfiles":
                    return JsonSerializer.Serialize(Array.Empty<object>());
                case "getDefaultProfiles":
                    return JsonSerializer.Serialize(BuildDefaultProfiles());
                case "getDefaultValuesProfile":
                    return JsonSerializer.Serialize(BuildActiveProfile());
                case "setTempProfileById":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        var profileId = args[0].GetString();
                        return JsonSerializer.Serialize(ApplyProfile(profileId));
                    }
                    return "false";
                case "primeSelect":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        var id = args[0].GetString();
                        // Maps the mode name to a state code: "dGPU" is 1, "iGPU" is 2, and
                        // anything else is 0, including null. The comparison is ordinal and
                        // case-sensitive, so "dgpu" maps to 0.
                        var gpuState = id == "dGPU" ? 1 : id == "iGPU" ? 2 : 0;
                        return JsonSerializer.Serialize(ApplyGpuMode(gpuState));
                    }
                    return "false";
                case "loadFanCurve":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // The first argument names the curve type passed to
                        // SendFanCurveToFrontend; without it the reply is "false".
                        var type = args[0].GetString();
                        return JsonSerializer.Serialize(SendFanCurveToFrontend(type));
                    }
                    return "false";
                case "getFanCurveDefault":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // A non-string type defaults to "cpu". With no argument at all, the reply
                        // is a bare success false and no default curve is built.
                        var type = args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : "cpu";
                        return JsonSerializer.Serialize(BuildDefaultFanCurve(type));
                    }
                    return JsonSerializer.Serialize(new { success = false });
                case "applyFanCurve":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // The curve arrives as one string argument; a missing one gives a failure
                        // object with a message.
                        return JsonSerializer.Serialize(ApplyFanCurve(args[0].GetString()));
                    }
                    return JsonSerializer.Serialize(new { success = false, message = "风扇曲线参数缺失。" });
                case "applyAdvanced":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // Only stores the JSON text in _lastAdvancedSettingsJson; no hardware call
                        // is made here. A JSON null argument stores "{}".
                        _lastAdvancedSettingsJson = args[0].GetString() ?? "{}";
                    }
                    return "true";
                case "applyDeviceSettings":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // The first argument is passed as a string and the boolean outcome is
                        // serialized as "true" or "false".
                        var ok = ApplyDeviceSettings(args[0].GetString());
                        return JsonSerializer.Serialize(ok);
                    }
                    return "false";
                case "setTouchpadEnabled":
                    if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0)
                    {
                        // The first argument must be a JSON boolean. The second parameter is
                        // always passed as true from this route.
                        var ok = SetTouchpadEnabled(args[0].GetBoolean(), true);
                        return JsonSerializer.Serialize(ok);
                    }
                    return "false";
                default:
                    // Unrecognized method names get the JSON literal null, not an error.
                    return "null";
            }
        }

        /// <summary>
        /// Tray mode is read once per tick so both checks below agree. While the window is being
        /// moved or resized outside tray mode, the whole tick is skipped: no error write and no
        /// sample. In tray mode, sampling goes on during a move.
        /// </summary>
        private void tmrMonitor_Tick(object sender, EventArgs e)
        {
            bool trayMode = IsTrayBackgroundMode();
            if (_windowMoveResizeActive && !trayMode) return;
            // Rewrites errors.txt with the whole _jsErrors list on every tick while it is
            // non-empty and diagnostics are enabled. The list is not cleared here. Write failures
            // are swallowed so they cannot stop the sample below.
            if (_jsErrors.Count > 0 && IsDiagnosticsEnabled())
            {
                try
                {
                    File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "errors.txt"), _jsErrors);
                }
                catch { }
            }
            // The sample is queued with the tray flag, and queuing is the only work done per tick.
            QueueMonitorSample(trayMode);
        }

        /// <summary>
        /// Reapplies the current color profile once, with true, before anything else. It then calls
        /// TakeOverForMainConsole on DisplayColorProfileGuardRunner, starts the recurring reapply
        /// timer, and starts the shell gamma-reset watcher, in that order.
        /// </summary>
        private void InitializeDisplayColorProfileRuntime()
        {
            ReapplyDisplayColorProfileGuarded(true);
            DisplayColorProfileGuardRunner.TakeOverForMainConsole();
            StartDisplayColorProfileReapplyTimer();
            StartShellGammaResetWatcher();
        }
    }
}
