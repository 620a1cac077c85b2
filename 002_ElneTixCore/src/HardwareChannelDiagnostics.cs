/*
 * Plain data shapes for a hardware diagnostic report. A root report carries machine identity, the
 * requested options and the connection outcome, and nests objects for hotkey watching, battery
 * channels and extended sensor readings. None of these types holds logic or validates its values.
 * Every nested object and list stays null until something assigns it. Readings that can be missing
 * use nullable numbers, so null means no reading rather than zero.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management;

namespace ElneTix.Core
{
    /// <summary>
    /// Root object. The request options (requestedAreas, watchSeconds and the three flags) sit next
    /// to the results, so a saved report shows what was asked for beside what came back.
    /// </summary>
    public sealed class HardwareChannelDiagnosticReport
    {
        public string generatedAt { get; set; }
        public string machineName { get; set; }
        public string osVersion { get; set; }
        public string systemManufacturer { get; set; }
        public string systemModel { get; set; }
        public string baseBoardProduct { get; set; }
        public string cpuName { get; set; }
        public string requestedAreas { get; set; }
        /// <summary>
        /// watchSeconds also appears on HardwareHotkeyDiagnostic. Nothing here keeps the two copies
        /// in step, so whatever fills the report must set both.
        /// </summary>
        public int watchSeconds { get; set; }
        public bool enableHotkeyDebug { get; set; }
        public bool includeAmdSmu { get; set; }
        public bool includeGpuTpp { get; set; }
        /// <summary>
        /// ecConnected is likewise repeated on the hotkey object and is set independently there.
        /// </summary>
        public bool ecConnected { get; set; }
        public string ecClass { get; set; }
        public string ecInstance { get; set; }
        public string ecError { get; set; }
        public MsiPlatformRuntimeState msiPlatformRuntime { get; set; }
        public HardwareHotkeyDiagnostic hotkey { get; set; }
        public HardwareBatteryDiagnostic battery { get; set; }
        public HardwareExtendedSensorDiagnostic extendedSensors { get; set; }
    }

    public sealed class HardwareHotkeyDiagnostic
    {
        public bool ecConnected { get; set; }
        public int watchSeconds { get; set; }
        /// <summary>
        /// These plain ints default to zero, so a value that was never captured looks the same as a
        /// captured 0.
        /// </summary>
        public int c0Before { get; set; }
        public int c1Before { get; set; }
        public int c0After { get; set; }
        public int c1After { get; set; }
        public int keyboardBacklightD3Before { get; set; }
        public int keyboardBacklightF3Before { get; set; }
        public int keyboardBacklightD3After { get; set; }
        public int keyboardBacklightF3After { get; set; }
        public bool enabledDebugMode { get; set; }
        public string enableDebugMessage { get; set; }
        /// <summary>
        /// None of the three lists has an initializer. Code that adds to them or reads them must
        /// first assign or null-check them.
        /// </summary>
        public List<string> watcherMessages { get; set; }
        public List<string> wmiEvents { get; set; }
        public List<HardwareHotkeyEcSample> ecSamples { get; set; }
    }

    public sealed class HardwareHotkeyEcSample
    {
        /// <summary>
        /// This is the only timing in a sample, so samples can be ordered only by this offset.
        /// </summary>
        public int elapsedMs { get; set; }
        public int c0 { get; set; }
        public int c1 { get; set; }
        public int d3 { get; set; }
        public int f3 { get; set; }
    }

    /// <summary>
    /// Both channels share one shape, so the two results can be compared field for field.
    /// </summary>
    public sealed class HardwareBatteryDiagnostic
    {
        public HardwareBatteryChannelDiagnostic wmiAcpi { get; set; }
        public HardwareBatteryChannelDiagnostic ec { get; set; }
    }

    public sealed class HardwareBatteryChannelDiagnostic
    {
        public string name { get; set; }
        public bool channelAvailable { get; set; }
        public bool readSucceeded { get; set; }
        /// <summary>
        /// With readSucceeded false by default, -1 marks a channel that was never read. Test
        /// readSucceeded rather than the -1, because nothing stops a successful read from storing
        /// -1.
        /// </summary>
        public int value { get; set; } = -1;
        public bool writeSupported { get; set; }
        public string raw { get; set; }
        public string message { get; set; }
        public string detail { get; set; }
    }

    public sealed class HardwareExtendedSensorDiagnostic
    {
        /// <summary>
        /// Each sub-diagnostic below may be null, for example when its area was not filled in.
        /// </summary>
        public bool supportedLikeConsole { get; set; }
        public HardwareThermalInfoDiagnostic thermalInfo { get; set; }
        public HardwarePawnIoAmdDiagnostic pawnIoAmd { get; set; }
        public HardwareAmdSmuDiagnostic amdSmu { get; set; }
        public HardwareGpuTppDiagnostic gpuTpp { get; set; }
    }

    public sealed class HardwareThermalInfoDiagnostic
    {
        public bool available { get; set; }
        public string status { get; set; }
        public string className { get; set; }
        public string instanceName { get; set; }
        /// <summary>
        /// Nullable so a missing sensor is stored as null instead of a false 0 °C or 0 RPM.
        /// </summary>
        public int? cpuTemperature { get; set; }
        public int? gpuTemperature { get; set; }
        public int? motherboardTemperature { get; set; }
        public int? cpuFanRpm { get; set; }
        public int? gpuFanRpm { get; set; }
        public int? thirdFanRpm { get; set; }
        public int? fourthFanRpm { get; set; }
        /// <summary>
        /// These two are PascalCase, unlike their neighbours. Any serializer that keeps property
        /// names as written will give them different casing in the output.
        /// </summary>
        public int? SystemAverageOneSecondWatts { get; set; }
        public int? SystemMaxWatts { get; set; }
        /// <summary>
        /// Kept as the unconverted integer, without units.
        /// </summary>
        public int? cpuGpuPowerLimitRaw { get; set; }
        public string lastError { get; set; }
        public string lastWriteError { get; set; }
    }

    public sealed class HardwareAmdSmuDiagnostic
    {
        public string status { get; set; }
        public string error { get; set; }
        public string pmTableVersion { get; set; }
        public int? pmTableSize { get; set; }
        /// <summary>
        /// Held as text rather than a number, so its formatting depends on whatever fills it.
        /// </summary>
        public string dramBase { get; set; }
        public double? infrastructureThmTemperatureC { get; set; }
        public double? socketPowerWatts { get; set; }
        public double? cpuPowerRailTemperatureC { get; set; }
        public string cpuPowerRailSource { get; set; }
        public AmdTools64DiagnosticSnapshot amdTools64 { get; set; }
    }

    public sealed class HardwarePawnIoAmdDiagnostic
    {
        public bool isAmdProcessor { get; set; }
        public string status { get; set; }
        public string error { get; set; }
        public string ecDeviceVersion { get; set; }
        public string ecModulePath { get; set; }
        public string ecStatusPortRaw { get; set; }
        public string ecDataPortRaw { get; set; }
        public bool ecPortReadable { get; set; }
        public string ecPortStatus { get; set; }
        public bool ecRegisterReadable { get; set; }
        public string ecRegisterStatus { get; set; }
        public string ecRegisterSummary { get; set; }
        public string msrDeviceVersion { get; set; }
        public string msrModulePath { get; set; }
        public bool amdMsrReadable { get; set; }
        public string amdMsrStatus { get; set; }
        public double? amdRaplEnergyUnitJoules { get; set; }
        /// <summary>
        /// Both lists start null. An empty list and a null list therefore mean different things.
        /// </summary>
        public List<HardwarePawnIoRegisterRead> ecRegisters { get; set; }
        public List<HardwarePawnIoMsrRead> amdMsrs { get; set; }
    }

    public sealed class HardwarePawnIoRegisterRead
    {
        public string name { get; set; }
        /// <summary>
        /// The register and its raw value are text. Use readSucceeded, not the contents of raw, to
        /// tell whether the read worked.
        /// </summary>
        public string register { get; set; }
        public string raw { get; set; }
        public bool readSucceeded { get; set; }
    }

    public sealed class HardwarePawnIoMsrRead
    {
        public string name { get; set; }
        public string index { get; set; }
        public string raw { get; set; }
        /// <summary>
        /// Numeric form of raw. It is null when no value was obtained, so check it before use.
        /// </summary>
        public ulong? rawValue { get; set; }
        public bool readSucceeded { get; set; }
        public string error { get; set; }
    }

    public sealed class HardwareGpuTppDiagnostic
    {
        public string powerSource { get; set; }
        public string error { get; set; }
        /// <summary>
        /// Nullable doubles, so each power figure can be missing on its own without the rest being
        /// lost.
        /// </summary>
        public double? tppMeasuredWatts { get; set; }
        public double? acTargetTppLimitWatts { get; set; }
        public double? totalSystemPower { get; set; }
        public double? tgpPower { get; set; }
        public double? powerDraw { get; set; }
    }
}
