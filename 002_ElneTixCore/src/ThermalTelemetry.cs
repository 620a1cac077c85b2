/*
 * Plain, mutable data records for AMD SMU telemetry readings and for driver-access diagnostics,
 * with no logic beyond copying. AmdSmuTelemetrySnapshot can duplicate itself through Clone.
 * AmdTools64DiagnosticSnapshot gathers arrays of per-device and per-open-attempt records.
 */
using System;

namespace ElneTix.Core
{
    /// <summary>
    /// Last published AMD SMU metrics.
    /// </summary>
    public sealed class AmdSmuTelemetrySnapshot
    {
        /// <summary>
        /// Each nullable reading sits next to a Source string. A null value means the reading
        /// wasn't available, not that it was zero.
        /// </summary>
        public double? InfrastructureThmTemperatureC { get; set; }
        public string InfrastructureThmSource { get; set; }
        public double? SocketPowerWatts { get; set; }
        public string SocketPowerSource { get; set; }
        public double? CpuPowerRailTemperatureC { get; set; }
        public string CpuPowerRailSource { get; set; }
        public uint? PmTableVersion { get; set; }
        public int? PmTableSize { get; set; }
        public ulong? DramBase { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
        public DateTime UpdatedUtc { get; set; }

        /// <summary>
        /// Copies each property one by one. Strings are immutable and the nullable numbers are
        /// copied by value, so the copy is fully independent of this instance. A property added to
        /// the class must also be added here, or clones will silently drop it.
        /// </summary>
        public AmdSmuTelemetrySnapshot Clone()
        {
            return new AmdSmuTelemetrySnapshot
            {
                InfrastructureThmTemperatureC = InfrastructureThmTemperatureC,
                InfrastructureThmSource = InfrastructureThmSource,
                SocketPowerWatts = SocketPowerWatts,
                SocketPowerSource = SocketPowerSource,
                CpuPowerRailTemperatureC = CpuPowerRailTemperatureC,
                CpuPowerRailSource = CpuPowerRailSource,
                PmTableVersion = PmTableVersion,
                PmTableSize = PmTableSize,
                DramBase = DramBase,
                Status = Status,
                Error = Error,
                UpdatedUtc = UpdatedUtc
            };
        }
    }

    /// <summary>
    /// Driver-access diagnostic observation.
    /// </summary>
    public sealed class AmdTools64DiagnosticSnapshot
    {
        public string DriverDirectory { get; set; }
        public bool DriverFilesPresent { get; set; }
        public string DriverAddResult { get; set; }
        public string DriverBindResult { get; set; }
        public string RootDeviceResult { get; set; }
        /// <summary>
        /// The array properties start out null and no setter copies what it is given. Readers must
        /// handle null and may share the array with whoever assigned it.
        /// </summary>
        public string[] DriverPathsChecked { get; set; }
        public AmdTools64PnpDeviceDiagnostic[] PnpDevices { get; set; }
        public AmdTools64OpenAttemptDiagnostic[] OpenAttempts { get; set; }
        public string SystemDriverState { get; set; }
        public string SystemDriverStartMode { get; set; }
        public string SystemDriverPath { get; set; }
        public string DriverStoreStatus { get; set; }
    }

    /// <summary>
    /// Snapshot of a PnP device entry.
    /// </summary>
    public sealed class AmdTools64PnpDeviceDiagnostic
    {
        public string PnpDeviceId { get; set; }
        public string HardwareId { get; set; }
        public string ClassGuid { get; set; }
        public string Status { get; set; }
        public string ErrorCode { get; set; }
    }

    /// <summary>
    /// Result of one driver open attempt.
    /// </summary>
    public sealed class AmdTools64OpenAttemptDiagnostic
    {
        public string Path { get; set; }
        /// <summary>
        /// This holds an integer error code and is kept apart from Success, so a failed attempt
        /// still carries the code it reported.
        /// </summary>
        public int ErrorCode { get; set; }
        public bool Success { get; set; }
    }
}
