/*
 * Holds one reading of thermal, fan, power and battery values together with whether the reading
 * worked and a status text. Every reading is nullable, so each can be left empty on its own. Clone
 * makes a field-by-field copy, and Unavailable builds a failed snapshot that carries only a status
 * and a time.
 */
using System;

namespace ElneTix.Core
{
    public sealed class MsiThermalInfoSnapshot
    {
        /// <summary>
        /// False in snapshots built by Unavailable, where Status carries the reason and every
        /// reading stays null.
        /// </summary>
        public bool IsAvailable { get; set; }

        /// <summary>
        /// Free text. Unavailable stores whatever status string it is given, including null.
        /// </summary>
        public string Status { get; set; }

        public string ClassName { get; set; }

        public string InstanceName { get; set; }

        /// <summary>
        /// Unavailable fills this from DateTime.Now, so it is local time, not UTC.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Kept apart from FeatureManagerCpuTemperature and AmdSensorCpuTemperature, so one
        /// snapshot can hold several CPU temperature readings side by side.
        /// </summary>
        public int? CpuTemperature { get; set; }

        public int? FeatureManagerCpuTemperature { get; set; }

        public int? AmdSensorCpuTemperature { get; set; }

        public int? GpuTemperature { get; set; }

        public int? MotherboardTemperature { get; set; }

        public int? ThermalState { get; set; }

        public int? CpuFanRpm { get; set; }

        public int? GpuFanRpm { get; set; }

        public int? ThirdFanRpm { get; set; }

        public int? FourthFanRpm { get; set; }

        public int? CpuFanPercent { get; set; }

        public int? GpuFanPercent { get; set; }

        public double? CpuFanPwmDuty { get; set; }

        public double? GpuFanPwmDuty { get; set; }

        public double? CpuPowerWatts { get; set; }

        public int? SystemAverageOneSecondWatts { get; set; }

        public int? SystemMaxWatts { get; set; }

        /// <summary>
        /// Raw value with no unit conversion applied in this class.
        /// </summary>
        public int? CpuGpuPowerLimitRaw { get; set; }

        public int? MasterBatteryChargingCurrentMa { get; set; }

        public int? MasterBatteryRelativeChargePercent { get; set; }

        public int? MasterBatteryFullChargeCapacityMah { get; set; }

        public int? MasterBatteryCurrentMa { get; set; }

        public int? MasterBatteryRemainCapacityMah { get; set; }

        public int? MasterBatteryVoltageMv { get; set; }

        public double? MasterBatteryTemperatureC { get; set; }

        public int? MasterBatteryChargingVoltageMv { get; set; }

        /// <summary>
        /// Copies each property by hand. Any property added to the class must also be added here,
        /// or clones will silently leave it at its default. The copy is fully independent, because
        /// every member is a value type, a nullable value type or an immutable string.
        /// </summary>
        public MsiThermalInfoSnapshot Clone()
        {
            return new MsiThermalInfoSnapshot
            {
                IsAvailable = this.IsAvailable,
                Status = this.Status,
                ClassName = this.ClassName,
                InstanceName = this.InstanceName,
                Timestamp = this.Timestamp,
                CpuTemperature = this.CpuTemperature,
                FeatureManagerCpuTemperature = this.FeatureManagerCpuTemperature,
                AmdSensorCpuTemperature = this.AmdSensorCpuTemperature,
                GpuTemperature = this.GpuTemperature,
                MotherboardTemperature = this.MotherboardTemperature,
                ThermalState = this.ThermalState,
                CpuFanRpm = this.CpuFanRpm,
                GpuFanRpm = this.GpuFanRpm,
                ThirdFanRpm = this.ThirdFanRpm,
                FourthFanRpm = this.FourthFanRpm,
                CpuFanPercent = this.CpuFanPercent,
                GpuFanPercent = this.GpuFanPercent,
                CpuFanPwmDuty = this.CpuFanPwmDuty,
                GpuFanPwmDuty = this.GpuFanPwmDuty,
                CpuPowerWatts = this.CpuPowerWatts,
                SystemAverageOneSecondWatts = this.SystemAverageOneSecondWatts,
                SystemMaxWatts = this.SystemMaxWatts,
                CpuGpuPowerLimitRaw = this.CpuGpuPowerLimitRaw,
                MasterBatteryChargingCurrentMa = this.MasterBatteryChargingCurrentMa,
                MasterBatteryRelativeChargePercent = this.MasterBatteryRelativeChargePercent,
                MasterBatteryFullChargeCapacityMah = this.MasterBatteryFullChargeCapacityMah,
                MasterBatteryCurrentMa = this.MasterBatteryCurrentMa,
                MasterBatteryRemainCapacityMah = this.MasterBatteryRemainCapacityMah,
                MasterBatteryVoltageMv = this.MasterBatteryVoltageMv,
                MasterBatteryTemperatureC = this.MasterBatteryTemperatureC,
                MasterBatteryChargingVoltageMv = this.MasterBatteryChargingVoltageMv
            };
        }

        /// <summary>
        /// All readings stay null and ClassName and InstanceName are not set, so callers must check
        /// IsAvailable before using any value.
        /// </summary>
        public static MsiThermalInfoSnapshot Unavailable(string status)
        {
            return new MsiThermalInfoSnapshot
            {
                IsAvailable = false,
                Status = status,
                Timestamp = DateTime.Now
            };
        }
    }
}
