/*
 * Plain data holders for hardware diagnostics: a telemetry snapshot of readings with source labels
 * and table metadata, and a diagnostic snapshot of driver setup results, device entries and
 * device-open attempts. The types only hold values, and only the telemetry snapshot can copy
 * itself. Nullable numbers keep a missing reading distinct from a real zero.
 */
using System;

namespace ElneTix.Core;

/// <summary>
/// Each reading is paired with a string property naming where it came from, alongside Status, Error
/// and the UTC time of the update.
/// </summary>
public sealed class AmdSmuTelemetrySnapshot
{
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
    /// Copies every property into a new instance; since all of them are nullable value types,
    /// strings or a DateTime, the copy shares no mutable state with the original, so later changes
    /// to either leave the other unchanged.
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

public sealed class AmdTools64DiagnosticSnapshot
{
    public string DriverDirectory { get; set; }

    public bool DriverFilesPresent { get; set; }

    public string DriverAddResult { get; set; }

    public string DriverBindResult { get; set; }

    public string RootDeviceResult { get; set; }

    public string[] DriverPathsChecked { get; set; }

    public AmdTools64PnpDeviceDiagnostic[] PnpDevices { get; set; }

    public AmdTools64OpenAttemptDiagnostic[] OpenAttempts { get; set; }

    public string SystemDriverState { get; set; }

    public string SystemDriverStartMode { get; set; }

    public string SystemDriverPath { get; set; }

    public string DriverStoreStatus { get; set; }
}

public sealed class AmdTools64PnpDeviceDiagnostic
{
    public string PnpDeviceId { get; set; }

    public string HardwareId { get; set; }

    public string ClassGuid { get; set; }

    public string Status { get; set; }

    public string ErrorCode { get; set; }
}

public sealed class AmdTools64OpenAttemptDiagnostic
{
    public string Path { get; set; }

    public int ErrorCode { get; set; }

    public bool Success { get; set; }
}
