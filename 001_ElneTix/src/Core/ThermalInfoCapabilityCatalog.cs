/*
 * Holds a fixed, in-memory table of named read and write operations, each pairing a string key and
 * category with a method name, up to three byte parameters, a payload length and, for some reads,
 * an output index. BuildOperations builds the table once, when the class is first used, and every
 * later call to GetAll returns that same list. Find looks entries up by key, so callers name an
 * operation instead of repeating its raw parameters. Read and Write fill in the access kind and a
 * write-risk level, so each table row states only what differs between entries.
 */
using System;
using System.Collections.Generic;

namespace ElneTix.Core
{
    /// <summary>
    /// Has no instance state; AllOperations is its only data, and none of the shown members change
    /// it after it is built.
    /// </summary>
    public static class ThermalInfoCapabilityCatalog
    {
        /// <summary>
        /// Set by the static field initializer, so BuildOperations runs once, before the first
        /// member of the class is used. An exception thrown there would surface as a
        /// TypeInitializationException on every later access to the class.
        /// </summary>
        private static readonly IReadOnlyList<ThermalInfoWmiOperation> AllOperations = BuildOperations();

        /// <summary>
        /// Returns the shared list itself rather than a copy, so every caller sees the same entries
        /// in the order BuildOperations declares them.
        /// </summary>
        public static IReadOnlyList<ThermalInfoWmiOperation> GetAll()
        {
            return AllOperations;
        }

        /// <summary>
        /// Returns null for a null, empty or whitespace-only key before any scan, and also when no
        /// entry matches, so callers must check the result before using it.
        /// </summary>
        public static ThermalInfoWmiOperation Find(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            // Linear scan in declaration order that returns the first matching entry; a second
            // entry whose key differed only by letter case could never be found.
            foreach (var operation in AllOperations)
            {
                // Ordinal, case-insensitive comparison: "readfanrpmall" finds the ReadFanRpmAll
                // entry, but the key is not trimmed, so " ReadFanRpmAll" with a leading space
                // returns null.
                if (string.Equals(operation.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return operation;
                }
            }

            return null;
        }

        /// <summary>
        /// Declares the table. Entries are grouped by category, and a read category such as
        /// CpuFanPolicy has a matching write category with a Write prefix, WriteCpuFanPolicy. The
        /// key, not the category, identifies an entry, because one string can be both:
        /// ReadArmThermalCache is a key and also the category of six entries.
        /// </summary>
        private static IReadOnlyList<ThermalInfoWmiOperation> BuildOperations()
        {
            // Byte values after the method name fill parameter1, parameter2 and parameter3 in that
            // order. Read("ReadCpuTjDownRange", ..., "Get_Range", 2, 149, 3, ...) sets all three,
            // while calls with a single byte leave parameter2 and parameter3 null. Range reads
            // give payloadLength 31, but writes with the same parameters give 29, so a write entry
            // cannot be made by copying a read and changing only its method name.
            var operations = new List<ThermalInfoWmiOperation>
            {
                Read("ReadThermalState", "Monitoring", "Get_Thermal", 0, payloadLength: 2, outputIndex: 1, description: "Thermal State"),
                Read("ReadFanRpmAll", "Monitoring", "Get_Fan", 0, payloadLength: 8, description: "CPU/GPU/third/fourth fan RPM"),
                Read("ReadCpuGpuPwmDuty", "Monitoring", "Get_SlaveBattery", 2, payloadLength: 8, description: "CPU/GPU fan PWM duty"),
                Read("ReadMasterBatteryStatus", "Battery", "Get_MasterBattery", 2, payloadLength: 8, description: "Master battery current/relative charge/full capacity/current draw"),
                Read("ReadMasterBatteryRemaining", "Battery", "Get_MasterBattery", 3, payloadLength: 8, description: "Master battery remain capacity/voltage/temperature/charging voltage"),
                Read("ReadSystemAverageWattHigh", "Monitoring", "Get_Data", 99, payloadLength: 1, outputIndex: 1, description: "System average 1 second watt high byte"),
                Read("ReadSystemAverageWattLow", "Monitoring", "Get_Data", 100, payloadLength: 1, outputIndex: 1, description: "System average 1 second watt low byte"),
                Read("ReadSystemMaxWattHigh", "Monitoring", "Get_Data", 101, payloadLength: 1, outputIndex: 1, description: "System max watt high byte"),
                Read("ReadSystemMaxWattLow", "Monitoring", "Get_Data", 102, payloadLength: 1, outputIndex: 1, description: "System max watt low byte"),
                Read("ReadCpuGpuPowerLimit", "Monitoring", "Get_Data", 103, payloadLength: 1, outputIndex: 1, description: "CPU and GPU power limit raw byte"),
                Read("ReadMbTs1Primary", "Monitoring", "Get_Data", 248, payloadLength: 1, outputIndex: 1, description: "MB thermal sensor 1 primary"),
                Read("ReadMbTs2Primary", "Monitoring", "Get_Data", 249, payloadLength: 1, outputIndex: 1, description: "MB thermal sensor 2 primary"),
                Read("ReadMbTs1Fallback", "Monitoring", "Get_Data", 88, payloadLength: 1, outputIndex: 1, description: "MB thermal sensor 1 fallback"),
                Read("ReadMbTs2Fallback", "Monitoring", "Get_Data", 89, payloadLength: 1, outputIndex: 1, description: "MB thermal sensor 2 fallback"),
                Read("ReadFanSwitchByte", "Switches", "Get_Data", 220, payloadLength: 1, outputIndex: 1, description: "FanSpeedFullSwitch and SmartFanDisableSwitch source byte"),
                Read("ReadCpuTemperatureSummary", "CpuFanPolicy", "Get_Temperature", 0, payloadLength: 3, description: "CPU/GPU/MB temperature summary"),
                Read("ReadCpuTemperaturePolicy", "CpuFanPolicy", "Get_Temperature", 1, payloadLength: 8, description: "CPU temperature policy table"),
                Read("ReadCpuThermalPolicy", "CpuFanPolicy", "Get_Thermal", 1, payloadLength: 7, description: "CPU thermal throttle/shutdown policy"),
                Read("ReadCpuFanPolicy", "CpuFanPolicy", "Get_Fan", 1, payloadLength: 8, description: "CPU fan percentage policy"),
                Read("ReadCpuTjDownRange", "CpuFanPolicy", "Get_Range", 2, 149, 3, payloadLength: 31, description: "CPU Tj down range"),
                Read("ReadCpuFanMaxRange", "CpuFanPolicy", "Get_Range", 2, 157, 2, payloadLength: 31, description: "CPU fan max/RPM range"),
                Read("ReadCpuPowerByte", "CpuFanPolicy", "Get_AP", 2, payloadLength: 7, outputIndex: 5, description: "CPU power byte"),
                Write("WriteCpuFanPolicyTemperature", "WriteCpuFanPolicy", "Set_Temperature", 1, payloadLength: 8, description: "CPU Tj up / temperature policy"),
                Write("WriteCpuFanPolicyFan", "WriteCpuFanPolicy", "Set_Fan", 1, payloadLength: 8, description: "CPU fan percentage policy"),
                Write("WriteCpuFanPolicyThermal", "WriteCpuFanPolicy", "Set_Thermal", 1, payloadLength: 7, description: "CPU thermal throttle/shutdown policy"),
                Write("WriteCpuTjDownRange", "WriteCpuFanPolicy", "Set_Range", 2, 149, 3, payloadLength: 29, description: "CPU Tj down range"),
                Write("WriteCpuFanMaxRange", "WriteCpuFanPolicy", "Set_Range", 2, 157, 2, payloadLength: 29, description: "CPU fan max/RPM range"),
                Write("WriteCpuTjUpData", "WriteCpuFanPolicy", "Set_Data", 121, payloadLength: 1, description: "CPU Tj up single data byte"),
                Read("ReadGpuTemperatureSummary", "GpuFanPolicy", "Get_Temperature", 0, payloadLength: 3, description: "GPU temperature summary"),
                Read("ReadGpuTemperaturePolicy", "GpuFanPolicy", "Get_Temperature", 2, payloadLength: 8, description: "GPU temperature policy table"),
                Read("ReadGpuThermalPolicy", "GpuFanPolicy", "Get_Thermal", 2, payloadLength: 7, description: "GPU thermal throttle/shutdown policy"),
                Read("ReadGpuFanPolicy", "GpuFanPolicy", "Get_Fan", 2, payloadLength: 8, description: "GPU fan percentage policy"),
                Read("ReadGpuTjDownRange", "GpuFanPolicy", "Get_Range", 2, 152, 4, payloadLength: 31, description: "GPU Tj down range"),
                Read("ReadGpuPowerRange", "GpuFanPolicy", "Get_Range", 2, 155, 2, payloadLength: 31, description: "GPU power range"),
                Read("ReadGpuFanMaxRange", "GpuFanPolicy", "Get_Range", 2, 159, 2, payloadLength: 31, description: "GPU fan max/RPM range"),
                Write("WriteGpuFanPolicyTemperature", "WriteGpuFanPolicy", "Set_Temperature", 2, payloadLength: 8, description: "GPU Tj up / temperature policy"),
                Write("WriteGpuFanPolicyFan", "WriteGpuFanPolicy", "Set_Fan", 2, payloadLength: 8, description: "GPU fan percentage policy"),
                Write("WriteGpuFanPolicyThermal", "WriteGpuFanPolicy", "Set_Thermal", 2, payloadLength: 7, description: "GPU thermal throttle/shutdown policy"),
                Write("WriteGpuTjDownRange", "WriteGpuFanPolicy", "Set_Range", 2, 152, 3, payloadLength: 29, description: "GPU Tj down range"),
                Write("WriteGpuFanMaxRange", "WriteGpuFanPolicy", "Set_Range", 2, 159, 2, payloadLength: 29, description: "GPU fan max/RPM range"),
                Write("WriteGpuTjUpData", "WriteGpuFanPolicy", "Set_Data", 145, payloadLength: 1, description: "GPU Tj up single data byte"),
                Read("ReadRpmComparePolicy", "RpmComparePolicy", "Get_Range", 2, 33, 5, payloadLength: 31, description: "CPU/GPU RPM compare state"),
                Write("WriteCpuRpmComparePolicy", "WriteRpmComparePolicy", "Set_Range", 2, 33, 1, payloadLength: 29, description: "CPU RPM compare switch"),
                Write("WriteGpuRpmComparePolicy", "WriteRpmComparePolicy", "Set_Range", 2, 37, 1, payloadLength: 29, description: "GPU RPM compare switch"),
                Write("WriteFanSpeedFullSwitch", "FanSpeedFullSwitch", "Set_Data", 220, payloadLength: 1, description: "FAN Speed Full ON bit in 0xDC"),
                Write("WriteSmartFanDisableSwitch", "SmartFanDisableSwitch", "Set_Data", 220, payloadLength: 1, description: "SmartFan Disable bit in 0xDC"),
                Read("ReadWattSensorDown", "WattSensorPolicy", "Get_Range", 2, 131, 6, payloadLength: 31, description: "Watt and Sensor PART1 Watt Down"),
                Read("ReadWattSensorUp", "WattSensorPolicy", "Get_Range", 2, 161, 18, payloadLength: 31, description: "Watt and Sensor PART2 Watt Up"),
                Read("ReadWattSensorSensorDownUp1", "WattSensorPolicy", "Get_Range", 2, 137, 12, payloadLength: 31, description: "Watt and Sensor PART3 Sensor Down and Up1"),
                Read("ReadWattSensorSensorUp2", "WattSensorPolicy", "Get_Range", 2, 25, 6, payloadLength: 31, description: "Watt and Sensor PART4 Sensor Up2"),
                Write("WriteWattSensorDown", "WriteWattSensorPolicy", "Set_Range", 2, 131, 6, payloadLength: 29, description: "Watt and Sensor PART1 Watt Down"),
                Write("WriteWattSensorUp", "WriteWattSensorPolicy", "Set_Range", 2, 161, 18, payloadLength: 29, description: "Watt and Sensor PART2 Watt Up"),
                Write("WriteWattSensorSensorDownUp1", "WriteWattSensorPolicy", "Set_Range", 2, 137, 12, payloadLength: 29, description: "Watt and Sensor PART3 Sensor Down and Up1"),
                Write("WriteWattSensorSensorUp2", "WriteWattSensorPolicy", "Set_Range", 2, 25, 6, payloadLength: 29, description: "Watt and Sensor PART4 Sensor Up2"),
                Read("ReadArmEcRamCache", "ReadArmThermalCache", "Get_EC", 0, payloadLength: 32, description: "ARM batch ECRAM cache at ThermalInfo offset 916"),
                Read("ReadArmBiosCache", "ReadArmThermalCache", "Get_BIOS", 0, payloadLength: 32, description: "ARM batch BIOS cache at ThermalInfo offset 996"),
                Read("ReadArmSlaveBatteryCache", "ReadArmThermalCache", "Get_SlaveBattery", 0, payloadLength: 26, description: "ARM batch SlaveBattery cache at ThermalInfo offset 1076"),
                Read("ReadArmThermalCache", "ReadArmThermalCache", "Get_Thermal", 0, payloadLength: 58, description: "ARM batch Thermal cache at ThermalInfo offset 1156"),
                Read("ReadArmFanCache", "ReadArmThermalCache", "Get_Fan", 0, payloadLength: 8, description: "ARM batch Fan cache at ThermalInfo offset 1236"),
                Read("ReadArmApCache", "ReadArmThermalCache", "Get_AP", 0, payloadLength: 16, description: "ARM batch AP cache at ThermalInfo offset 1316")
            };

            // The List is returned typed as IReadOnlyList, so the shown API offers callers no Add
            // or Remove.
            return operations;
        }

        /// <summary>
        /// Builds a read entry whose access is always Read and whose risk is always None. An
        /// omitted payloadLength becomes 0, while an omitted outputIndex stays null. Only some
        /// entries set outputIndex: the single-byte Get_Data reads use 1, and ReadCpuPowerByte uses
        /// 5 with a payload of 7.
        /// </summary>
        private static ThermalInfoWmiOperation Read(string key, string category, string methodName, byte parameter1, byte? parameter2 = null, byte? parameter3 = null, int? payloadLength = null, int? outputIndex = null, string description = null)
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
                payloadLength ?? 0,
                outputIndex,
                description);
        }

        /// <summary>
        /// Builds a write entry. It takes no outputIndex and always passes null for it, and it
        /// derives the risk from the method name alone.
        /// </summary>
        private static ThermalInfoWmiOperation Write(string key, string category, string methodName, byte parameter1, byte? parameter2 = null, byte? parameter3 = null, int? payloadLength = null, string description = null)
        {
            // Set_Data writes, matched case-insensitively, are rated High and every other write
            // Medium. So WriteCpuTjUpData and WriteFanSpeedFullSwitch become High, and
            // WriteCpuTjDownRange (Set_Range) becomes Medium. WriteFanSpeedFullSwitch and
            // WriteSmartFanDisableSwitch end up with the same method, parameters, length and risk,
            // so only their key, category and description tell them apart.
            var risk = string.Equals(methodName, "Set_Data", StringComparison.OrdinalIgnoreCase)
                ? ThermalInfoWriteRisk.High
                : ThermalInfoWriteRisk.Medium;

            return new ThermalInfoWmiOperation(
                key,
                category,
                ThermalInfoAccess.Write,
                risk,
                methodName,
                parameter1,
                parameter2,
                parameter3,
                payloadLength ?? 0,
                null,
                description);
        }
    }
}
