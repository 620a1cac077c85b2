/*
 * Plain data types for the app's state: window-behaviour, shortcut, fan-calibration and fan-curve
 * settings; battery, display and GPU descriptors; CPU, GPU and IPF telemetry snapshots; MSI Center
 * OSD event descriptors; a keyboard-hook struct; and the GPU mode numbering. Apart from the two
 * Default factories, one shallow Clone and an interop layout, the types only carry values and hold
 * no logic. Nullable members let an unread value stay apart from a real zero or false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ElneTix.Core;

namespace ElneTix
{
    /// <summary>Window behaviour the page sets; app-behavior.json, default JSON names.</summary>
    public sealed class AppBehaviorSettings
    {
        /// <summary>
        /// Because the JSON names are the property names, these lowercase names are the keys in the
        /// saved file, so renaming one stops older files from filling that setting.
        /// </summary>
        public bool closeToTray { get; set; }
        public bool autoStart { get; set; }
        public bool startMinimized { get; set; }

        /// <summary>
        /// Builds a new object on each call, so a caller can change the result without touching
        /// other defaults; close-to-tray starts on while auto-start and start-minimized start off.
        /// </summary>
        public static AppBehaviorSettings Default()
        {
            return new AppBehaviorSettings { closeToTray = true, autoStart = false, startMinimized = false };
        }
    }

    public sealed class SavedScenarioProfileState
    {
        public string lastProfileId { get; set; }
    }

    public sealed class ShortcutBindingState
    {
        public string fullBlast { get; set; }
        public string touchpad { get; set; }

        public static ShortcutBindingState Default()
        {
            // Both defaults come from MainForm's fixed shortcut constants, so changing those
            // constants changes what a fresh binding state holds.
            return new ShortcutBindingState { fullBlast = MainForm.FixedFullBlastShortcut, touchpad = MainForm.FixedTouchpadShortcut };
        }
    }

    public sealed class ShortcutRegistrationResult
    {
        /// <summary>
        /// success and message report how the registration went, and bindings carries the shortcut
        /// state that goes with that result.
        /// </summary>
        public bool success { get; set; }
        public string message { get; set; }
        public ShortcutBindingState bindings { get; set; }
    }

    /// <summary>fan-calibration.json; default JSON names (PascalCase).</summary>
    public sealed class FanCalibrationState
    {
        public int Version { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Each RPM value and sample count is nullable, so a fan that was never measured stays null
        /// rather than reading as zero RPM or zero samples.
        /// </summary>
        public double? CpuMaxRpm { get; set; }
        public double? GpuMaxRpm { get; set; }
        public double? CpuRpmRef { get; set; }
        public double? GpuRpmRef { get; set; }
        public int? CpuSampleCount { get; set; }
        public int? CpuCleanCount { get; set; }
        public int? GpuSampleCount { get; set; }
        public int? GpuCleanCount { get; set; }
    }

    public sealed class SavedManualFanCurveState
    {
        public int Version { get; set; }
        public string HardwareModelKey { get; set; }
        public SavedManualFanCurveEntry Cpu { get; set; }
        public SavedManualFanCurveEntry Gpu { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class SavedManualFanCurveEntry
    {
        /// <summary>
        /// These are int arrays, while FanCurvePreset uses byte arrays that hold only 0 to 255, so
        /// a value such as 300 or -5 fits here but not in a preset.
        /// </summary>
        public int[] Temps { get; set; }
        public int[] Speeds { get; set; }
        public int[] Offsets { get; set; }
        public string Source { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public sealed class FanCurvePreset
    {
        /// <summary>
        /// byte limits every temperature and speed point to 0 to 255; a cast from a larger int
        /// wraps, so 300 becomes 44.
        /// </summary>
        public byte[] CpuTemps { get; set; }
        public byte[] CpuSpeeds { get; set; }
        public byte[] GpuTemps { get; set; }
        public byte[] GpuSpeeds { get; set; }
        public string Source { get; set; }
        public bool IsModelSpecific { get; set; }
    }

    public sealed class FanPolicyConditionPayload
    {
        /// <summary>
        /// Both bounds are nullable, so a payload can set one side only and leave the other null.
        /// </summary>
        public int? down { get; set; }
        public int? up { get; set; }
    }

    public sealed class WindowsBatteryStatusFallback
    {
        /// <summary>
        /// The units are in the names: milliamps, millivolts, milliwatt-hours and watts; each stays
        /// null when the reading is not available.
        /// </summary>
        public int? CurrentMa { get; set; }
        public int? VoltageMv { get; set; }
        public int? RemainingCapacityMwh { get; set; }
        public int? FullChargeCapacityMwh { get; set; }
        public double? PowerW { get; set; }
        public bool? PowerOnline { get; set; }
        public bool? Critical { get; set; }
        public bool? Charging { get; set; }
        public bool? Discharging { get; set; }
        public string Source { get; set; }
    }

    public sealed class BatteryReportCapacityFallback
    {
        /// <summary>
        /// Design and full-charge capacity are both in milliwatt-hours, so their ratio gives wear;
        /// for example 45000 of a 50000 design is 90 percent.
        /// </summary>
        public int? DesignCapacityMwh { get; set; }
        public int? FullChargeCapacityMwh { get; set; }
        public int? CycleCount { get; set; }
        public string Source { get; set; }
    }

    public sealed class DisplayGpuConnectionInfo
    {
        public int? Mode { get; set; }
        public string Source { get; set; }
        public string AdapterName { get; set; }
        public string AdapterDeviceName { get; set; }
        public string AdapterDeviceId { get; set; }
        public bool HasAttachedIntegratedGpu { get; set; }
        public bool HasAttachedDiscreteGpu { get; set; }
        public string Summary { get; set; }
    }

    public sealed class DisplayAdapterInfo
    {
        public string DeviceName { get; set; }
        public string DeviceString { get; set; }
        public string DeviceId { get; set; }
        public int StateFlags { get; set; }
    }

    /// <summary>A video controller as WMI lists it.</summary>
    public sealed class GpuDeviceInfo
    {
        public string Name { get; set; }
        public string PnpDeviceId { get; set; }
        public string DriverVersion { get; set; }
        /// <summary>
        /// AdapterRam is a long, so sizes above the 2 GB range of an int still fit.
        /// </summary>
        public long AdapterRam { get; set; }
    }

    public sealed class CpuSensorSnapshot
    {
        public double? FrequencyGhz { get; set; }
        public double? PackagePowerWatts { get; set; }
        public string PackagePowerHardware { get; set; }
        public string PackagePowerSource { get; set; }
    }

    public sealed class IpfTelemetrySnapshot
    {
        public double? AverageCoreFrequencyGhz { get; set; }
        public double? MinCoreFrequencyGhz { get; set; }
        public double? MaxCoreFrequencyGhz { get; set; }
        /// <summary>
        /// Unlike the frequency values, the count is not nullable, so it reads 0 when no core
        /// frequencies were counted.
        /// </summary>
        public int CoreFrequencyCount { get; set; }
        public string CoreFrequencySource { get; set; }
        public double? IaPowerWatts { get; set; }
        public string IaPowerSource { get; set; }
        public double? PackageTemperatureC { get; set; }
        public string PackageTemperatureSource { get; set; }
        public string ExtendedWorkloadPrediction { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }

    /// <summary>Fan count of this model, from FanModelMap.txt or the built-in model table.</summary>
    public sealed class ExtendedSensorLayoutInfo
    {
        public string Model { get; set; }
        public int FanCount { get; set; }
        public string Source { get; set; }
    }

    public sealed class MsiCenterOsdEventDescriptor
    {
        public string Key { get; set; }
        /// <summary>
        /// Code is nullable, so a descriptor can carry a key and names with no matching enum value.
        /// </summary>
        public MsiCenterOsdWmiEventCode? Code { get; set; }
        public string Source { get; set; }
        public string EnglishName { get; set; }
        public string ChineseName { get; set; }
    }

    public sealed class MsiCenterLegacyOsdCommandDescriptor
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public sealed class OfficialShortcutOsdDescriptor
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Status { get; set; }
        public string Icon { get; set; }
        public string Action { get; set; }
        public bool FallbackLevelHit { get; set; }
        /// <summary>
        /// Codes and Hints are arrays, so one shortcut descriptor can match several numeric codes
        /// and carry several hint strings.
        /// </summary>
        public int[] Codes { get; set; }
        public string[] Hints { get; set; }
    }

    /// <summary>MSI Center OSD event codes in the order the MSI event data reports them.</summary>
    public enum MsiCenterOsdWmiEventCode
    {
        /// <summary>
        /// Only the first member is numbered and each later one counts up by one: CoolerBoost is 2,
        /// FnKeyPress 4, Wifi 23, UserDefine2 27. Adding, removing or moving a member shifts every
        /// value after it.
        /// </summary>
        TurnOnCameraAP = 1,
        CoolerBoost,
        MonitorOffModernStandby,
        FnKeyPress,
        WebcamLock,
        PdOn,
        MediaPlayer,
        MicrophoneMute,
        LaptopMode,
        ShiftingSpeed,
        SlateMode,
        OnlineBroadcasting,
        GraphicsSwitch,
        ScreenRotate,
        TouchpadOsdOn,
        TouchpadOsdOff,
        BerserkModeOn,
        MonitorOffNew,
        Bluetooth,
        Webcam,
        FnLock,
        TabletMode,
        Wifi,
        UsbDeviceAbnormal,
        UserDefine,
        TabletModeRecover,
        UserDefine2
    }

    /// <summary>
    /// Sequential layout mirrors the Win32 KBDLLHOOKSTRUCT that a low-level keyboard hook receives.
    /// The field order and widths must stay as they are, and dwExtraInfo is an IntPtr so it is 4
    /// bytes in a 32-bit process and 8 in a 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KbdLlHookStruct
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>The latest monitor sample, shared between the sampler and the page calls.</summary>
    public sealed class MonitoringTelemetry
    {
        public double? CpuFrequencyGhz { get; set; }
        public string CpuFrequencySource { get; set; }
        /// <summary>
        /// Each reading has its own source and UTC timestamp, so frequency and power can be updated
        /// at different times and checked for age one by one.
        /// </summary>
        public DateTime CpuFrequencyUpdatedUtc { get; set; }
        public double? CpuPowerWatts { get; set; }
        public string CpuPowerSource { get; set; }
        public DateTime CpuPowerUpdatedUtc { get; set; }
        public double? GpuFrequencyGhz { get; set; }
        public string GpuFrequencySource { get; set; }
        public DateTime GpuFrequencyUpdatedUtc { get; set; }
        public double? GpuPowerWatts { get; set; }
        public string GpuPowerSource { get; set; }
        public DateTime GpuPowerUpdatedUtc { get; set; }
        public IpfTelemetrySnapshot IpfTelemetry { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy: the nullable numbers, strings and timestamps are
        /// copied, but IpfTelemetry stays the same object in both, so changing that snapshot
        /// through the clone also changes it in the original.
        /// </summary>
        public MonitoringTelemetry Clone()
        {
            return (MonitoringTelemetry)MemberwiseClone();
        }
    }
}

namespace ElneTix
{
    /// <summary>Notebook-level values shared by the GPU mode code.</summary>
    public static class DiZalrinorNotebook
    {
        /// <summary>The EC, UEFI and MSI GPU mode numbering.</summary>
        public enum GpuMode
        {
            /// <summary>
            /// The values are explicit and fixed at 0, 1 and 2, so reordering the members does not
            /// change the numbers passed to or read from the EC, UEFI or MSI code.
            /// </summary>
            Hybrid = 0,
            Discrete = 1,
            Integrated = 2
        }
    }
}
