/*
 * Describes WMI method calls as immutable records and performs no I/O itself. Each record holds a
 * method name, one to three byte parameters, a payload length and an optional output index.
 * ThermalInfoCapabilityCatalog builds every ThermalInfoWmiOperation once through its Read and
 * Write helpers, which fix the access kind and write-risk rating. It then hands the records out
 * through GetAll or through a case-insensitive Find by key. ThermalInfoPackageLayout keeps the
 * namespace, instance path and length constants for these calls. ThermalInfoRawResult pairs an
 * operation with the bytes and status a caller got for it.
 */
using System;
using System.Collections.Generic;

namespace ElneTix.Core
{
    /// <summary>
    /// MSI_ACPI package compatibility layout.
    /// </summary>
    public sealed class ThermalInfoPackageLayout
    {
        /// <summary>
        /// Both are verbatim strings, so the doubled backslashes in the instance path stay in the
        /// text as written. They form the escaping of the WMI object path itself, not C# escapes.
        /// </summary>
        public const string RootWmiNamespace = @"root\WMI";
        public const string MsiAcpiInstancePath = @"MSI_ACPI.InstanceName='ACPI\\PNP0C14\\0_0'";

        /// <summary>
        /// In the catalog, Set_Range writes declare a payload of 29. Adding RangeHeaderLength (2)
        /// gives 31, the payload the matching Get_Range reads declare.
        /// </summary>
        public const int Package32Length = 32;
        public const int Package64Length = 80;
        public const int RangeHeaderLength = 2;

        /// <summary>
        /// The private constructor means the type can't be created; it only carries constants.
        /// </summary>
        private ThermalInfoPackageLayout()
        {
        }
    }

    /// <summary>
    /// One catalog entry describing a single WMI method call. All properties are get-only and set
    /// once in the constructor, so an entry can be shared freely after the catalog builds it.
    /// </summary>
    public sealed class ThermalInfoWmiOperation
    {
        public string Key { get; }
        public string Category { get; }
        public ThermalInfoAccess Access { get; }
        public ThermalInfoWriteRisk WriteRisk { get; }
        public string MethodName { get; }
        public byte Parameter1 { get; }
        /// <summary>
        /// Parameter2 and Parameter3 are null for single-parameter methods and are both set for
        /// Get_Range/Set_Range entries.
        /// </summary>
        public byte? Parameter2 { get; }
        public byte? Parameter3 { get; }
        /// <summary>
        /// This is the declared byte count for the call's data. The constructor doesn't check it
        /// against ThermalInfoPackageLayout or any other limit.
        /// </summary>
        public int PayloadLength { get; }
        /// <summary>
        /// Only some reads set this, for example 1 for the Get_Data entries and 5 for
        /// ReadCpuPowerByte. The catalog's Write helper always passes null.
        /// </summary>
        public int? OutputIndex { get; }
        public string Description { get; }

        public bool IsWrite => Access == ThermalInfoAccess.Write;
        /// <summary>
        /// Both optional parameters must be present. An entry with only one of them counts as
        /// non-range, and ToString then prints just Parameter1.
        /// </summary>
        public bool IsRange => Parameter2.HasValue && Parameter3.HasValue;

        public ThermalInfoWmiOperation(
            string key,
            string category,
            ThermalInfoAccess access,
            ThermalInfoWriteRisk writeRisk,
            string methodName,
            byte parameter1,
            byte? parameter2,
            byte? parameter3,
            int payloadLength,
            int? outputIndex,
            string description)
        {
            // Null strings become empty strings, so callers can compare and format Key, Category,
            // MethodName and Description without null checks. Numeric arguments are taken as
            // given, with no range checks.
            Key = key ?? string.Empty;
            Category = category ?? string.Empty;
            Access = access;
            WriteRisk = writeRisk;
            MethodName = methodName ?? string.Empty;
            Parameter1 = parameter1;
            Parameter2 = parameter2;
            Parameter3 = parameter3;
            PayloadLength = payloadLength;
            OutputIndex = outputIndex;
            Description = description ?? string.Empty;
        }

        public override string ToString()
        {
            // Uses the same test as IsRange. string.Format prints the bytes in decimal, so
            // ReadCpuTjDownRange shows as "Get_Range(2, 149, 3)" and ReadThermalState as
            // "Get_Thermal(0)".
            return Parameter2.HasValue && Parameter3.HasValue
                ? string.Format("{0}({1}, {2}, {3})", MethodName, Parameter1, Parameter2.Value, Parameter3.Value)
                : string.Format("{0}({1})", MethodName, Parameter1);
        }
    }

    /// <summary>
    /// Holds the outcome of running one operation. The class stores what it is given and runs
    /// nothing itself.
    /// </summary>
    public sealed class ThermalInfoRawResult
    {
        public DateTime Timestamp { get; }
        public ThermalInfoWmiOperation Operation { get; }
        public bool Success { get; }
        /// <summary>
        /// The array reference is kept as passed, with no copy, so later changes the caller makes
        /// to that array show through. Operation and Bytes aren't null-checked.
        /// </summary>
        public byte[] Bytes { get; }
        public string Status { get; }

        public ThermalInfoRawResult(ThermalInfoWmiOperation operation, bool success, byte[] bytes, string status)
        {
            Operation = operation;
            Success = success;
            Bytes = bytes;
            Status = status ?? string.Empty;
            // The timestamp is local time taken when this object is built, not a UTC value and not
            // the moment the hardware call ran.
            Timestamp = DateTime.Now;
        }
    }

    /// <summary>
    /// Read-only capability catalog. This class never executes hardware I/O.
    /// </summary>
    public static class ThermalInfoCapabilityCatalog
    {
        /// <summary>
        /// A static readonly field, so the list is built once, the first time the class is used.
        /// Every later call sees that same instance.
        /// </summary>
        private static readonly IReadOnlyList<ThermalInfoWmiOperation> AllOperations = BuildOperations();

        /// <summary>
        /// Returns the shared list itself rather than a copy, in the order BuildOperations lists
        /// the entries.
        /// </summary>
        public static IReadOnlyList<ThermalInfoWmiOperation> GetAll()
        {
            return AllOperations;
        }

        public static ThermalInfoWmiOperation Find(string key)
        {
            // A null, empty or whitespace-only key returns null without scanning the list.
            if (string.IsNullOrWhiteSpace(key)) return null;
            foreach (var item in AllOperations)
            {
                // The linear scan ignores case, so "readthermalstate" finds ReadThermalState. If
                // two keys matched, the earlier list entry would win, and no match returns null.
                if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Entries appear in the order written here, grouped by category. Reads go through Read and
        /// writes through Write, so access and risk are never set by hand in the list.
        /// </summary>
        private static IReadOnlyList<ThermalInfoWmiOperation> BuildOperations()
        {
            // Some entries share one call: ReadCpuTemperatureSummary and ReadGpuTemperatureSummary
            // both describe Get_Temperature(0) with 3 bytes. ReadFanSwitchByte and both switch
            // writes address the same 0xdc parameter with one-byte payloads. No entry carries a
            // bit mask, so which bit a switch write changes depends on the payload the caller
            // builds. Range reads declare 31 bytes and range writes 29. The ARM cache offsets
            // named in the descriptions step by 80 (916, 996, 1076 and so on).
            var items = new List<ThermalInfoWmiOperation>
            {
                // ThermalInfo monitoring/battery/status reads.
                Read("ReadThermalState", "Monitoring", "Get_Thermal", 0, null, null, 2, 1,
                    "Thermal State"),

                Read("ReadFanRpmAll", "Monitoring", "Get_Fan", 0, null, null, 8, null,
                    "CPU/GPU/third/fourth fan RPM"),

                Read("ReadCpuGpuPwmDuty", "Monitoring", "Get_SlaveBattery", 2, null, null, 8, null,
                    "CPU/GPU fan PWM duty"),

                Read("ReadMasterBatteryStatus", "Battery", "Get_MasterBattery", 2, null, null, 8, null,
                    "Master battery current/relative charge/full capacity/current draw"),

                Read("ReadMasterBatteryRemaining", "Battery", "Get_MasterBattery", 3, null, null, 8, null,
                    "Master battery remain capacity/voltage/temperature/charging voltage"),

                Read("ReadSystemAverageWattHigh", "Monitoring", "Get_Data", 0x63, null, null, 1, 1,
                    "System average 1 second watt high byte"),
                Read("ReadSystemAverageWattLow", "Monitoring", "Get_Data", 0x64, null, null, 1, 1,
                    "System average 1 second watt low byte"),
                Read("ReadSystemMaxWattHigh", "Monitoring", "Get_Data", 0x65, null, null, 1, 1,
                    "System max watt high byte"),
                Read("ReadSystemMaxWattLow", "Monitoring", "Get_Data", 0x66, null, null, 1, 1,
                    "System max watt low byte"),
                Read("ReadCpuGpuPowerLimit", "Monitoring", "Get_Data", 0x67, null, null, 1, 1,
                    "CPU and GPU power limit raw byte"),
                Read("ReadMbTs1Primary", "Monitoring", "Get_Data", 0xf8, null, null, 1, 1,
                    "MB thermal sensor 1 primary"),
                Read("ReadMbTs2Primary", "Monitoring", "Get_Data", 0xf9, null, null, 1, 1,
                    "MB thermal sensor 2 primary"),
                Read("ReadMbTs1Fallback", "Monitoring", "Get_Data", 0x58, null, null, 1, 1,
                    "MB thermal sensor 1 fallback"),
                Read("ReadMbTs2Fallback", "Monitoring", "Get_Data", 0x59, null, null, 1, 1,
                    "MB thermal sensor 2 fallback"),
                Read("ReadFanSwitchByte", "Switches", "Get_Data", 0xdc, null, null, 1, 1,
                    "FanSpeedFullSwitch and SmartFanDisableSwitch source byte"),

                // CPU_FAN_POLICY read paths.
                Read("ReadCpuTemperatureSummary", "CpuFanPolicy", "Get_Temperature", 0, null, null, 3, null,
                    "CPU/GPU/MB temperature summary"),
                Read("ReadCpuTemperaturePolicy", "CpuFanPolicy", "Get_Temperature", 1, null, null, 8, null,
                    "CPU temperature policy table"),
                Read("ReadCpuThermalPolicy", "CpuFanPolicy", "Get_Thermal", 1, null, null, 7, null,
                    "CPU thermal throttle/shutdown policy"),
                Read("ReadCpuFanPolicy", "CpuFanPolicy", "Get_Fan", 1, null, null, 8, null,
                    "CPU fan percentage policy"),
                Read("ReadCpuTjDownRange", "CpuFanPolicy", "Get_Range", 2, 0x95, 3, 31, null,
                    "CPU Tj down range"),
                Read("ReadCpuFanMaxRange", "CpuFanPolicy", "Get_Range", 2, 0x9D, 2, 31, null,
                    "CPU fan max/RPM range"),
                Read("ReadCpuPowerByte", "CpuFanPolicy", "Get_AP", 2, null, null, 7, 5,
                    "CPU power byte"),

                // CPU_FAN_POLICY write paths.
                Write("WriteCpuFanPolicyTemperature", "WriteCpuFanPolicy", "Set_Temperature", 1, null, null, 8,
                    "CPU Tj up / temperature policy"),
                Write("WriteCpuFanPolicyFan", "WriteCpuFanPolicy", "Set_Fan", 1, null, null, 8,
                    "CPU fan percentage policy"),
                Write("WriteCpuFanPolicyThermal", "WriteCpuFanPolicy", "Set_Thermal", 1, null, null, 7,
                    "CPU thermal throttle/shutdown policy"),
                Write("WriteCpuTjDownRange", "WriteCpuFanPolicy", "Set_Range", 2, 0x95, 3, 29,
                    "CPU Tj down range"),
                Write("WriteCpuFanMaxRange", "WriteCpuFanPolicy", "Set_Range", 2, 0x9D, 2, 29,
                    "CPU fan max/RPM range"),
                Write("WriteCpuTjUpData", "WriteCpuFanPolicy", "Set_Data", 0x79, null, null, 1,
                    "CPU Tj up single data byte"),

                // GPU_FAN_POLICY read paths.
                Read("ReadGpuTemperatureSummary", "GpuFanPolicy", "Get_Temperature", 0, null, null, 3, null,
                    "GPU temperature summary"),
                Read("ReadGpuTemperaturePolicy", "GpuFanPolicy", "Get_Temperature", 2, null, null, 8, null,
                    "GPU temperature policy table"),
                Read("ReadGpuThermalPolicy", "GpuFanPolicy", "Get_Thermal", 2, null, null, 7, null,
                    "GPU thermal throttle/shutdown policy"),
                Read("ReadGpuFanPolicy", "GpuFanPolicy", "Get_Fan", 2, null, null, 8, null,
                    "GPU fan percentage policy"),
                Read("ReadGpuTjDownRange", "GpuFanPolicy", "Get_Range", 2, 0x98, 4, 31, null,
                    "GPU Tj down range"),
                Read("ReadGpuPowerRange", "GpuFanPolicy", "Get_Range", 2, 0x9b, 2, 31, null,
                    "GPU power range"),
                Read("ReadGpuFanMaxRange", "GpuFanPolicy", "Get_Range", 2, 0x9f, 2, 31, null,
                    "GPU fan max/RPM range"),

                // GPU_FAN_POLICY write paths.
                Write("WriteGpuFanPolicyTemperature", "WriteGpuFanPolicy", "Set_Temperature", 2, null, null, 8,
                    "GPU Tj up / temperature policy"),
                Write("WriteGpuFanPolicyFan", "WriteGpuFanPolicy", "Set_Fan", 2, null, null, 8,
                    "GPU fan percentage policy"),
                Write("WriteGpuFanPolicyThermal", "WriteGpuFanPolicy", "Set_Thermal", 2, null, null, 7,
                    "GPU thermal throttle/shutdown policy"),
                Write("WriteGpuTjDownRange", "WriteGpuFanPolicy", "Set_Range", 2, 0x98, 3, 29,
                    "GPU Tj down range"),
                Write("WriteGpuFanMaxRange", "WriteGpuFanPolicy", "Set_Range", 2, 0x9f, 2, 29,
                    "GPU fan max/RPM range"),
                Write("WriteGpuTjUpData", "WriteGpuFanPolicy", "Set_Data", 0x91, null, null, 1,
                    "GPU Tj up single data byte"),

                // RpmComparePolicy.
                Read("ReadRpmComparePolicy", "RpmComparePolicy", "Get_Range", 2, 0x21, 5, 31, null,
                    "CPU/GPU RPM compare state"),
                Write("WriteCpuRpmComparePolicy", "WriteRpmComparePolicy", "Set_Range", 2, 0x21, 1, 29,
                    "CPU RPM compare switch"),
                Write("WriteGpuRpmComparePolicy", "WriteRpmComparePolicy", "Set_Range", 2, 0x25, 1, 29,
                    "GPU RPM compare switch"),

                // FanSpeedFullSwitch / SmartFanDisableSwitch.
                Write("WriteFanSpeedFullSwitch", "FanSpeedFullSwitch", "Set_Data", 0xdc, null, null, 1,
                    "FAN Speed Full ON bit in 0xDC"),
                Write("WriteSmartFanDisableSwitch", "SmartFanDisableSwitch", "Set_Data", 0xdc, null, null, 1,
                    "SmartFan Disable bit in 0xDC"),

                // WattSensorPolicy.
                Read("ReadWattSensorDown", "WattSensorPolicy", "Get_Range", 2, 0x83, 6, 31, null,
                    "Watt and Sensor PART1 Watt Down"),
                Read("ReadWattSensorUp", "WattSensorPolicy", "Get_Range", 2, 0xa1, 0x12, 31, null,
                    "Watt and Sensor PART2 Watt Up"),
                Read("ReadWattSensorSensorDownUp1", "WattSensorPolicy", "Get_Range", 2, 0x89, 0x0c, 31, null,
                    "Watt and Sensor PART3 Sensor Down and Up1"),
                Read("ReadWattSensorSensorUp2", "WattSensorPolicy", "Get_Range", 2, 0x19, 6, 31, null,
                    "Watt and Sensor PART4 Sensor Up2"),
                Write("WriteWattSensorDown", "WriteWattSensorPolicy", "Set_Range", 2, 0x83, 6, 29,
                    "Watt and Sensor PART1 Watt Down"),
                Write("WriteWattSensorUp", "WriteWattSensorPolicy", "Set_Range", 2, 0xa1, 0x12, 29,
                    "Watt and Sensor PART2 Watt Up"),
                Write("WriteWattSensorSensorDownUp1", "WriteWattSensorPolicy", "Set_Range", 2, 0x89, 0x0c, 29,
                    "Watt and Sensor PART3 Sensor Down and Up1"),
                Write("WriteWattSensorSensorUp2", "WriteWattSensorPolicy", "Set_Range", 2, 0x19, 6, 29,
                    "Watt and Sensor PART4 Sensor Up2"),

                // ReadArmThermalCache batch operations.
                Read("ReadArmEcRamCache", "ReadArmThermalCache", "Get_EC", 0, null, null, 32, null,
                    "ARM batch ECRAM cache at ThermalInfo offset 916"),
                Read("ReadArmBiosCache", "ReadArmThermalCache", "Get_BIOS", 0, null, null, 32, null,
                    "ARM batch BIOS cache at ThermalInfo offset 996"),
                Read("ReadArmSlaveBatteryCache", "ReadArmThermalCache", "Get_SlaveBattery", 0, null, null, 26, null,
                    "ARM batch SlaveBattery cache at ThermalInfo offset 1076"),
                Read("ReadArmThermalCache", "ReadArmThermalCache", "Get_Thermal", 0, null, null, 58, null,
                    "ARM batch Thermal cache at ThermalInfo offset 1156"),
                Read("ReadArmFanCache", "ReadArmThermalCache", "Get_Fan", 0, null, null, 8, null,
                    "ARM batch Fan cache at ThermalInfo offset 1236"),
                Read("ReadArmApCache", "ReadArmThermalCache", "Get_AP", 0, null, null, 16, null,
                    "ARM batch AP cache at ThermalInfo offset 1316"),
            };

            return items;
        }

        /// <summary>
        /// Builds a read entry. Access is always Read and WriteRisk always None, whatever the
        /// method name.
        /// </summary>
        private static ThermalInfoWmiOperation Read(
            string key,
            string category,
            string methodName,
            byte parameter1,
            byte? parameter2,
            byte? parameter3,
            int payloadLength,
            int? outputIndex,
            string description)
        {
            return new ThermalInfoWmiOperation(
                key,
                category,
                ThermalInfoAccess.Read,
                ThermalInfoWriteRisk.None,
                methodName,
                parameter1,
                parameter2,
                parameter3,
                payloadLength,
                outputIndex,
                description);
        }

        /// <summary>
        /// Builds a write entry. Writes never get an output index, so OutputIndex is always null on
        /// the result.
        /// </summary>
        private static ThermalInfoWmiOperation Write(
            string key,
            string category,
            string methodName,
            byte parameter1,
            byte? parameter2,
            byte? parameter3,
            int payloadLength,
            string description)
        {
            // Only Set_Data writes, which include the 0xDC switch bits, are rated HardwareSwitch;
            // every other write method, including Set_Range, is rated HardwarePolicy. The method
            // name is compared case-insensitively, so "set_data" gets the same rating.
            var risk = string.Equals(methodName, "Set_Data", StringComparison.OrdinalIgnoreCase)
                ? ThermalInfoWriteRisk.HardwareSwitch
                : ThermalInfoWriteRisk.HardwarePolicy;

            return new ThermalInfoWmiOperation(
                key,
                category,
                ThermalInfoAccess.Write,
                risk,
                methodName,
                parameter1,
                parameter2,
                parameter3,
                payloadLength,
                null,
                description);
        }
    }
}
