/*
 * Gathers battery health for the form from up to four sources and merges them into one anonymous
 * object. The sources are a thermal snapshot from _thermalInfoReader, little-endian words read
 * from EC registers, the WMI BatteryStatus and BatteryFullChargedCapacity classes, and an XML
 * battery report written by powercfg. BuildBatteryHealth queries every source, then picks each
 * field as the first usable value through the SelectFirst helpers, and finally derives health
 * percent, power and energy figures. EC reads run only when CanReadEcRegisters passes, and the
 * refresh step may write an EC register before register 0x46 is read. The powercfg result is
 * cached for ten minutes behind _batteryReportCapacityCacheLock and handed out as copies.
 */
using System;

using System.Linq;

using System.Threading;

using System.Collections.Generic;

using System.Diagnostics;

using System.IO;

using System.Xml.Linq;

using System.Management;

using System.Windows.Forms;

using ElneTix.Core;

using ElneTix.Services;
using static ElneTix.DriverUpdateService;

namespace ElneTix;

public partial class MainForm : Form
{
    /// <summary>
    /// Collects every source first and then resolves each field. Any source can be null or only
    /// partly filled, and the method still returns an object. Its available flag is false when
    /// nothing usable was found or when Windows reports no system battery.
    /// </summary>
    private object BuildBatteryHealth()
    {
        ElneTix.Core.MsiThermalInfoSnapshot snapshot = _thermalInfoReader.GetSnapshot();
        WindowsBatteryStatusFallback winBat = BuildWindowsBatteryStatusFallback();
        BatteryReportCapacityFallback winCap = GetBatteryReportCapacityFallback();
        bool noSystemBattery = IsWindowsNoSystemBattery();
        // When false, every EC-backed value below stays null and the current retry further down is
        // skipped.
        bool ecOk = CanReadEcRegisters();
        // Each EC field is a 16-bit little-endian word starting at the given register.
        // treatZeroAsInvalid turns a zero into null, so zero capacities and voltages count as
        // missing, while cycle count, status and charging current keep a real zero.
        int? designCapacityMah = ecOk ? ReadEcWordLeNullable(0x38, treatZeroAsInvalid: true) : null;
        int? designVoltageMv = ecOk ? ReadEcWordLeNullable(0x3A, treatZeroAsInvalid: true) : null;
        int? msiCycleCount = ecOk ? ReadEcWordLeNullable(0x3C, treatZeroAsInvalid: false) : null;
        int? msiBatteryStatus = ecOk ? ReadEcWordLeNullable(0x3E, treatZeroAsInvalid: false) : null;
        int? msiChargingCurrentMa = ecOk ? ReadEcWordLeNullable(0x40, treatZeroAsInvalid: false) : null;
        int? relativeChargePercent = ecOk ? ReadEcWordLeNullable(0x42, treatZeroAsInvalid: true) : null;
        int? fullChargeCapacityMah = ecOk ? ReadEcWordLeNullable(0x44, treatZeroAsInvalid: true) : null;
        // This may write register 0xC1 as a side effect, and it runs before the 0x46 read so that
        // read happens with the bit set.
        bool batteryCurrentRefreshReady = ecOk && EnsureBatteryCurrentRefreshEnabled();
        int? batteryCurrentRaw = ecOk ? ReadEcWordSignedLeNullable(0x46) : null;
        // Priority is snapshot, then EC, then Windows. SelectFirstNonZero skips zeros but falls
        // back to the first zero it saw, so (0, null, -800) gives -800 and (0, 0, null) gives 0.
        int? currentMa = SelectFirstNonZero(snapshot?.MasterBatteryCurrentMa, batteryCurrentRaw, winBat?.CurrentMa);
        // A missing or zero current gets one more EC read after blocking the calling thread for
        // ScenarioProfileVerifyDelayMs. This happens whenever the refresh bit is set, including
        // when it was already set before this call.
        if (batteryCurrentRefreshReady && (!currentMa.HasValue || currentMa.Value == 0))
        {
            Thread.Sleep(ScenarioProfileVerifyDelayMs);
            batteryCurrentRaw = ReadEcWordSignedLeNullable(0x46);
            currentMa = SelectFirstNonZero(snapshot?.MasterBatteryCurrentMa, batteryCurrentRaw, winBat?.CurrentMa);
        }
        int? remainCapacityMah = ecOk ? ReadEcWordLeNullable(0x48, treatZeroAsInvalid: true) : null;
        int? voltageMv = ecOk ? ReadEcWordLeNullable(0x4A, treatZeroAsInvalid: true) : null;
        double? temperatureC = ecOk ? ReadBatteryTemperatureC(0x4C) : null;
        int? msiChargingVoltageMv = ecOk ? ReadEcWordLeNullable(0x4E, treatZeroAsInvalid: true) : null;
        // For these display fields the snapshot wins over EC, and SelectFirstPositive drops zero
        // and negative readings instead of falling back to them.
        int? chargingVoltageMv = SelectFirstPositive(snapshot?.MasterBatteryChargingVoltageMv, msiChargingVoltageMv);
        int? chargingCurrentMa = SelectFirstPositive(snapshot?.MasterBatteryChargingCurrentMa, msiChargingCurrentMa);
        int? relativeChargeForDisplay = SelectFirstPositive(snapshot?.MasterBatteryRelativeChargePercent, relativeChargePercent);
        int? fullForDisplay = SelectFirstPositive(snapshot?.MasterBatteryFullChargeCapacityMah, fullChargeCapacityMah);
        int? remainForDisplay = SelectFirstPositive(snapshot?.MasterBatteryRemainCapacityMah, remainCapacityMah);
        int? voltageForDisplay = SelectFirstPositive(snapshot?.MasterBatteryVoltageMv, voltageMv, winBat?.VoltageMv);
        // Whenever the snapshot temperature is non-null it replaces the EC value, with no range
        // check.
        temperatureC = snapshot?.MasterBatteryTemperatureC ?? temperatureC;
        // A zero or missing live current can be replaced by the charging current, depending on the
        // status word.
        int? liveCurrentMa = ResolveBatteryLiveCurrent(currentMa, chargingCurrentMa, msiBatteryStatus);
        int? designCapacityWinMwh = winCap?.DesignCapacityMwh;
        // Windows capacities are in mWh while the EC and snapshot values are in mAh, so the two
        // families are kept apart and never mixed in one ratio.
        int? fullChargeWinMwh = SelectFirstPositive(winBat?.FullChargeCapacityMwh, winCap?.FullChargeCapacityMwh);
        int? remainWinMwh = winBat?.RemainingCapacityMwh;
        double? msiHealth = null;
        // Health is full-charge capacity over design capacity. It uses the mAh pair when both
        // values exist and otherwise the Windows mWh pair. For example, 4500 mAh of 5000 gives
        // 90.0, and the result is clamped to 0–100.
        if (designCapacityMah.HasValue && fullForDisplay.HasValue && designCapacityMah.Value > 0)
        {
            msiHealth = ClampPercent(Math.Round(fullForDisplay.Value * 100d / designCapacityMah.Value, 1));
        }
        else if (designCapacityWinMwh.HasValue && fullChargeWinMwh.HasValue && designCapacityWinMwh.Value > 0)
        {
            msiHealth = ClampPercent(Math.Round(fullChargeWinMwh.Value * 100d / designCapacityWinMwh.Value, 1));
        }

        double? sampledPowerW = null;
        if (liveCurrentMa.HasValue && voltageForDisplay.HasValue)
        {
            // Power is |current| in mA times voltage in mV divided by 1,000,000, so 1500 mA at
            // 15000 mV gives 22.5 W. The absolute value makes charging and discharging both
            // positive. The Windows rate is used only when either input is missing.
            sampledPowerW = Math.Round(Math.Abs(liveCurrentMa.Value) * voltageForDisplay.Value / 1_000_000d, 2);
        }
        else if (winBat != null && winBat.PowerW.HasValue)
        {
            sampledPowerW = winBat.PowerW;
        }

        double? remainEnergyWh = null;
        // The energy figures prefer Windows mWh divided by 1000. Otherwise they use mAh times mV
        // over 1,000,000, so 4500 mAh at 15000 mV is 67.5 Wh. Remaining and full energy use the
        // present voltage, while design energy uses the design voltage.
        if (remainWinMwh.HasValue)
        {
            remainEnergyWh = Math.Round(remainWinMwh.Value / 1000d, 2);
        }
        else if (remainForDisplay.HasValue && voltageForDisplay.HasValue)
        {
            remainEnergyWh = Math.Round(remainForDisplay.Value * voltageForDisplay.Value / 1_000_000d, 2);
        }
        double? fullEnergyWh = null;
        if (fullChargeWinMwh.HasValue)
        {
            fullEnergyWh = Math.Round(fullChargeWinMwh.Value / 1000d, 2);
        }
        else if (fullForDisplay.HasValue && voltageForDisplay.HasValue)
        {
            fullEnergyWh = Math.Round(fullForDisplay.Value * voltageForDisplay.Value / 1_000_000d, 2);
        }
        double? designEnergyWh = null;
        if (designCapacityWinMwh.HasValue)
        {
            designEnergyWh = Math.Round(designCapacityWinMwh.Value / 1000d, 2);
        }
        else if (designCapacityMah.HasValue && designVoltageMv.HasValue)
        {
            designEnergyWh = Math.Round(designCapacityMah.Value * designVoltageMv.Value / 1_000_000d, 2);
        }

        // Both calls use the raw status word, and an unread status gives an empty flag array.
        // BuildBatteryChargeStateText also receives the Windows reading.
        string[] statusFlags = BuildBatteryStatusFlags(msiBatteryStatus);
        string chargeState = BuildBatteryChargeStateText(statusFlags, msiBatteryStatus, winBat);
        // True only when Windows says power is online but reports neither charging nor
        // discharging, and no non-zero current or power was resolved.
        bool manualAcMissing =
            winBat is { PowerOnline: true } && winBat.Charging != true && winBat.Discharging != true &&
            (!liveCurrentMa.HasValue || liveCurrentMa.Value == 0) &&
            (!sampledPowerW.HasValue || sampledPowerW.Value == 0d);
        // Any single field counts as data, but a Windows no-system-battery result overrides every
        // reading.
        bool hasBatteryData =
            (designCapacityMah.HasValue || designCapacityWinMwh.HasValue || fullForDisplay.HasValue || remainForDisplay.HasValue || voltageForDisplay.HasValue ||
             (liveCurrentMa.HasValue && liveCurrentMa.Value != 0) || temperatureC.HasValue || fullChargeWinMwh.HasValue || remainWinMwh.HasValue) &&
            !noSystemBattery;

        // The object carries both the chosen values and the raw per-source currents, so the chosen
        // current can be compared against each source. relativeChargePercent is clamped to 0–100
        // here, and the status word is shown as four hex digits, e.g. 0x0040. The message is
        // picked in the order no battery, data found, nothing found.
        return new
        {
            available = hasBatteryData,
            backend = "MSI Get_MasterBattery + EC/Windows fallback",
            designCapacityMah,
            designCapacityWinMwh,
            designVoltageMv,
            msiCycleCount,
            fullChargeCapacityMah = fullForDisplay,
            remainCapacityMah = remainForDisplay,
            fullChargeCapacityWinMwh = fullChargeWinMwh,
            remainCapacityWinMwh = remainWinMwh,
            relativeChargePercent = relativeChargeForDisplay.HasValue ? Math.Min(100, Math.Max(0, relativeChargeForDisplay.Value)) : (int?)null,
            voltageMv = voltageForDisplay,
            currentMa = liveCurrentMa,
            batteryCurrentRawMa = batteryCurrentRaw,
            masterBatteryCurrentMa = snapshot?.MasterBatteryCurrentMa,
            windowsBatteryCurrentMa = winBat?.CurrentMa,
            currentSource = BuildBatteryCurrentSource(liveCurrentMa, batteryCurrentRaw, snapshot?.MasterBatteryCurrentMa, winBat?.CurrentMa),
            chargingCurrentMa,
            temperatureC,
            chargingVoltageMv,
            batteryCurrentRefreshReady,
            winBatSource = winBat?.Source,
            winCapSource = winCap?.Source,
            msiHealth,
            sampledPowerW,
            remainEnergyWh,
            fullEnergyWh,
            designEnergyWh,
            msiBatteryStatusHex = msiBatteryStatus.HasValue ? $"0x{msiBatteryStatus.Value:X4}" : null,
            statusFlags,
            chargeState,
            powerOnline = winBat?.PowerOnline,
            charging = winBat?.Charging,
            discharging = winBat?.Discharging,
            manualAcMissing,
            noSystemBattery = noSystemBattery,
            message = noSystemBattery
                ? "未检测到系统电池。"
                : hasBatteryData
                ? "已读取 MSI/EC 电池健康数据。"
                : "当前 MSI/EC/Windows 均未返回有效电池健康数据。"
        };
    }

    /// <summary>
    /// Queries root\WMI BatteryStatus, converts each instance, and keeps the best one. Instances
    /// are ranked by a non-zero current first, then a power value, then voltage, then remaining
    /// capacity. Full-charge capacity is then added from BatteryFullChargedCapacity. The result is
    /// null when it still has none of the five values, and also on any WMI failure.
    /// </summary>
    private WindowsBatteryStatusFallback BuildWindowsBatteryStatusFallback()
    {
        try
        {
            var scope = new ManagementScope(@"\\.\root\WMI");
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM BatteryStatus"));
            var items = new List<WindowsBatteryStatusFallback>();
            foreach (ManagementObject item in searcher.Get())
            {
                WindowsBatteryStatusFallback readingItem = BuildWindowsBatteryStatusFallback(item);
                if (readingItem is not null)
                {
                    items.Add(readingItem);
                }
            }

            WindowsBatteryStatusFallback reading = items
                .OrderByDescending(static item => item.CurrentMa.HasValue && item.CurrentMa.Value != 0 ? 4 : 0)
                .ThenByDescending(static item => item.PowerW.HasValue ? 2 : 0)
                .ThenByDescending(static item => item.VoltageMv.HasValue ? 1 : 0)
                .ThenByDescending(static item => item.RemainingCapacityMwh.HasValue ? 1 : 0)
                .FirstOrDefault();
            // An empty reading is passed when no instance qualified, so a battery that only
            // reports full-charge capacity still produces a result.
            reading = EnrichWindowsBatteryCapacityFallback(scope, reading ?? new WindowsBatteryStatusFallback());
            return reading.CurrentMa.HasValue || reading.PowerW.HasValue || reading.VoltageMv.HasValue || reading.RemainingCapacityMwh.HasValue || reading.FullChargeCapacityMwh.HasValue
                ? reading
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Converts one instance and normalizes units, because the raw properties may come in different
    /// scales. Power is the first positive of Rate, DischargeRate, ChargeRate and CurrentPower.
    /// </summary>
    private static WindowsBatteryStatusFallback BuildWindowsBatteryStatusFallback(ManagementObject item)
    {
        if (item is not ManagementObject mo)
        {
            return null;
        }

        int? voltageMv = NormalizeBatteryVoltageMv(WmiNullableLong(mo, "Voltage"));
        double? powerW = SelectFirstPositiveDouble(
            NormalizeBatteryPowerW(WmiNullableLong(mo, "Rate")),
            NormalizeBatteryPowerW(WmiNullableLong(mo, "DischargeRate")),
            NormalizeBatteryPowerW(WmiNullableLong(mo, "ChargeRate")),
            NormalizeBatteryPowerW(WmiNullableLong(mo, "CurrentPower")));
        int? currentMa = NormalizeBatteryCurrentMa(WmiNullableLong(mo, "Current"));
        bool charging = WmiNullableBool(mo, "Charging") == true;
        bool discharging = WmiNullableBool(mo, "Discharging") == true;
        bool? powerOnline = WmiNullableBool(mo, "PowerOnline");
        bool? critical = WmiNullableBool(mo, "Critical");
        // Without a usable Current property, current is estimated from power and voltage: 22.5 W
        // at 15000 mV gives 1500 mA.
        if (!currentMa.HasValue && powerW.HasValue && voltageMv.HasValue && voltageMv.Value > 0)
        {
            currentMa = (int)Math.Round(powerW.Value * 1_000_000d / voltageMv.Value);
        }

        int? remainCapacityMwh = NormalizeBatteryCapacityMwh(WmiNullableLong(mo, "RemainingCapacity"));
        // The sign follows the flags: negative while discharging, positive while charging. If both
        // flags are set, the charging rule runs last and wins.
        if (currentMa.HasValue && currentMa.Value != 0)
        {
            if (discharging && currentMa.Value > 0)
            {
                currentMa = -currentMa.Value;
            }
            if (charging && currentMa.Value < 0)
            {
                currentMa = Math.Abs(currentMa.Value);
            }
        }
        // An instance with none of current, power, voltage or remaining capacity is dropped; the
        // flags alone do not make a reading.
        if (!currentMa.HasValue && !powerW.HasValue && !voltageMv.HasValue && !remainCapacityMwh.HasValue)
        {
            return null;
        }

        // Source lists the class name, the power property that gave a value, and a state label
        // taken from discharging, charging or AC in that order.
        return new WindowsBatteryStatusFallback
        {
            CurrentMa = currentMa,
            PowerW = powerW,
            VoltageMv = voltageMv,
            RemainingCapacityMwh = remainCapacityMwh,
            PowerOnline = powerOnline,
            Charging = charging,
            Discharging = discharging,
            Critical = critical,
            Source = JoinNonEmpty(
                " / ",
                "Windows BatteryStatus",
                FirstBatteryPowerProperty(mo),
                discharging ? "Discharging" : charging ? "Charging" : powerOnline == true ? "AC" : string.Empty)
        };
    }

    /// <summary>
    /// Changes and returns the passed reading. The first instance with an in-range capacity sets
    /// FullChargeCapacityMwh and extends Source, and later instances are ignored. Failures are
    /// swallowed so the BatteryStatus data survives.
    /// </summary>
    private static WindowsBatteryStatusFallback EnrichWindowsBatteryCapacityFallback(ManagementScope scope, WindowsBatteryStatusFallback reading)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM BatteryFullChargedCapacity"));
            foreach (ManagementObject item in searcher.Get())
            {
                int? fullChargeMwh = NormalizeBatteryCapacityMwh(WmiNullableLong(item, "FullChargedCapacity"));
                if (!fullChargeMwh.HasValue)
                {
                    continue;
                }

                reading.FullChargeCapacityMwh = fullChargeMwh;
                reading.Source = JoinNonEmpty(" / ", reading.Source, "Windows BatteryFullChargedCapacity");
                break;
            }
        }
        catch
        {
        }

        return reading;
    }

    /// <summary>
    /// Running powercfg is slow, so its result is cached for ten minutes, with DateTime.MinValue
    /// marking a cache never filled. The read runs outside the lock, so the lock is not held while
    /// the process runs. A null result is cached too, so a failed report is not retried until the
    /// ten minutes pass.
    /// </summary>
    private BatteryReportCapacityFallback GetBatteryReportCapacityFallback()
    {
        lock (_batteryReportCapacityCacheLock)
        {
            if (_batteryReportCapacityCacheUtc != DateTime.MinValue &&
                (DateTime.UtcNow - _batteryReportCapacityCacheUtc).TotalMinutes < 10)
            {
                // A copy is returned each time, so callers cannot change the cached instance.
                return CloneBatteryReportCapacityFallback(_batteryReportCapacityCache);
            }
        }

        BatteryReportCapacityFallback value = ReadBatteryReportCapacityFallback();
        lock (_batteryReportCapacityCacheLock)
        {
            _batteryReportCapacityCache = value;
            _batteryReportCapacityCacheUtc = DateTime.UtcNow;
            return CloneBatteryReportCapacityFallback(_batteryReportCapacityCache);
        }
    }

    /// <summary>
    /// Field-by-field copy; null stays null.
    /// </summary>
    private static BatteryReportCapacityFallback CloneBatteryReportCapacityFallback(BatteryReportCapacityFallback value)
    {
        if (value is null)
        {
            return null;
        }

        return new BatteryReportCapacityFallback
        {
            DesignCapacityMwh = value.DesignCapacityMwh,
            FullChargeCapacityMwh = value.FullChargeCapacityMwh,
            CycleCount = value.CycleCount,
            Source = value.Source
        };
    }

    /// <summary>
    /// Has powercfg write an XML battery report to a fixed file in the temp folder, waits up to
    /// five seconds, and reads the first Battery element. A timeout, non-zero exit, missing file,
    /// missing Battery element, or neither capacity in range gives null. Exceptions are logged and
    /// also give null.
    /// </summary>
    private static BatteryReportCapacityFallback ReadBatteryReportCapacityFallback()
    {
        try
        {
            string path = Path.Combine(Path.GetTempPath(), "ElneTix_BatteryReport.xml");
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "powercfg.exe",
                Arguments = $"/batteryreport /xml /output \"{path}\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            if (process is null)
            {
                return null;
            }

            // On timeout the process is killed; a failed kill is only logged and the call still
            // returns null.
            if (!process.WaitForExit(5000))
            {
                try { process.Kill(); }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Failed to kill battery report process");
                }
                return null;
            }

            if (process.ExitCode != 0 || !File.Exists(path))
            {
                return null;
            }

            XDocument doc = XDocument.Load(path);
            // Elements are looked up in the report's XML namespace, so names without it would not
            // match.
            XNamespace ns = "http://schemas.microsoft.com/battery/2012";
            XElement battery = doc.Root?.Element(ns + "Batteries")?.Elements(ns + "Battery").FirstOrDefault();
            if (battery is null)
            {
                return null;
            }

            int? designMwh = NormalizeBatteryCapacityMwh(ReadXmlInt(battery.Element(ns + "DesignCapacity")));
            int? fullMwh = NormalizeBatteryCapacityMwh(ReadXmlInt(battery.Element(ns + "FullChargeCapacity")));
            // Cycle count is parsed but not range-checked.
            int? cycle = ReadXmlInt(battery.Element(ns + "CycleCount"));
            // A report with only a cycle count is discarded.
            if (!designMwh.HasValue && !fullMwh.HasValue)
            {
                return null;
            }

            return new BatteryReportCapacityFallback
            {
                DesignCapacityMwh = designMwh,
                FullChargeCapacityMwh = fullMwh,
                CycleCount = cycle,
                Source = "Windows batteryreport"
            };
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to read battery report capacity fallback");
            return null;
        }
    }

    /// <summary>
    /// Parses integers with the invariant culture; a missing element or non-numeric text gives
    /// null.
    /// </summary>
    private static int? ReadXmlInt(XElement element)
    {
        if (element is null)
        {
            return null;
        }

        return int.TryParse(element.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value)
            ? value
            : null;
    }

    /// <summary>
    /// Returns the first non-zero value in order. If every present value is zero it returns the
    /// first zero, and it returns null only when all values are null.
    /// </summary>
    private static int? SelectFirstNonZero(params int?[] values)
    {
        int? fallbackZero = null;
        foreach (int? value in values)
        {
            if (!value.HasValue)
            {
                continue;
            }

            fallbackZero ??= value;
            if (value.Value != 0)
            {
                return value;
            }
        }

        return fallbackZero;
    }

    /// <summary>
    /// Zero and negative values are skipped with no fallback, so (0, -5) gives null.
    /// </summary>
    private static int? SelectFirstPositive(params int?[] values)
    {
        foreach (int? value in values)
        {
            if (value.HasValue && value.Value > 0)
            {
                return value;
            }
        }

        return null;
    }

    private static double? SelectFirstPositiveDouble(params double?[] values)
    {
        foreach (double? value in values)
        {
            if (value.HasValue && value.Value > 0)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// NaN and infinities become 0, and other values are clamped to 0–100, so 112.3 gives 100.
    /// </summary>
    private static double ClampPercent(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0;
        }

        return Math.Max(0, Math.Min(100, value));
    }

    /// <summary>
    /// Labels where the chosen current came from by matching values. It first looks for a source
    /// equal to a non-zero live current, checking EC, then snapshot, then Windows. Failing that it
    /// takes the first non-zero source, then the first present one. When two sources hold the same
    /// value the EC label wins, even though BuildBatteryHealth checks the snapshot first. A live
    /// current taken from charging current matches nothing unless equal by chance.
    /// </summary>
    private static string BuildBatteryCurrentSource(int? liveCurrent, int? ecCurrent, int? msiCurrent, int? windowsCurrent)
    {
        if (liveCurrent.HasValue && liveCurrent.Value != 0)
        {
            if (ecCurrent.HasValue && ecCurrent.Value == liveCurrent.Value)
            {
                return "EC 0x46";
            }

            if (msiCurrent.HasValue && msiCurrent.Value == liveCurrent.Value)
            {
                return "MSI Get_MasterBattery(2)";
            }

            if (windowsCurrent.HasValue && windowsCurrent.Value == liveCurrent.Value)
            {
                return "Windows BatteryStatus";
            }
        }

        if (ecCurrent.HasValue && ecCurrent.Value != 0)
        {
            return "EC 0x46";
        }

        if (msiCurrent.HasValue && msiCurrent.Value != 0)
        {
            return "MSI Get_MasterBattery(2)";
        }

        if (windowsCurrent.HasValue && windowsCurrent.Value != 0)
        {
            return "Windows BatteryStatus";
        }

        if (ecCurrent.HasValue)
        {
            return "EC 0x46";
        }

        if (msiCurrent.HasValue)
        {
            return "MSI Get_MasterBattery(2)";
        }

        if (windowsCurrent.HasValue)
        {
            return "Windows BatteryStatus";
        }

        return null;
    }

    /// <summary>
    /// Accepts 5000–30000 as millivolts and 5–30 as volts, scaled by 1000 so 15 gives 15000.
    /// Anything else, including 31 to 4999, gives null.
    /// </summary>
    private static int? NormalizeBatteryVoltageMv(long? raw)
    {
        if (!raw.HasValue || raw.Value <= 0)
        {
            return null;
        }

        long value = Math.Abs(raw.Value);
        if (value >= 5000 && value <= 30000)
        {
            return (int)value;
        }

        if (value >= 5 && value <= 30)
        {
            return (int)(value * 1000L);
        }

        return null;
    }

    /// <summary>
    /// Magnitudes up to 60000 are taken as mA with the sign kept. Magnitudes up to 60,000,000 are
    /// taken as µA and divided by 1000, so -1,500,000 gives -1500. Zero and larger values give
    /// null.
    /// </summary>
    private static int? NormalizeBatteryCurrentMa(long? raw)
    {
        if (!raw.HasValue || raw.Value == 0)
        {
            return null;
        }

        long value = raw.Value;
        long magnitude = Math.Abs(value);
        if (magnitude <= 60000)
        {
            return (int)value;
        }

        if (magnitude <= 60_000_000)
        {
            return (int)Math.Round(value / 1000d);
        }

        return null;
    }

    /// <summary>
    /// Values from 1 to 499 are read as watts and 500 or more as milliwatts, so 45 gives 45 W and
    /// 25000 gives 25 W. The sign is dropped, and results under 0.2 W or over 500 W give null.
    /// </summary>
    private static double? NormalizeBatteryPowerW(long? raw)
    {
        if (!raw.HasValue || raw.Value == 0)
        {
            return null;
        }

        double value = Math.Abs(raw.Value);
        double watts = value >= 500 ? value / 1000d : value;
        if (watts < 0.2 || watts > 500)
        {
            return null;
        }

        return Math.Round(watts, 2);
    }

    /// <summary>
    /// Only 1000–300000 mWh passes; zero, negative and out-of-range values give null.
    /// </summary>
    private static int? NormalizeBatteryCapacityMwh(long? raw)
    {
        if (!raw.HasValue || raw.Value <= 0)
        {
            return null;
        }

        long value = Math.Abs(raw.Value);
        if (value >= 1000 && value <= 300000)
        {
            return (int)value;
        }

        return null;
    }

    /// <summary>
    /// Checks the same properties in the same order as the power pick, so the returned name is the
    /// property that supplied the power value.
    /// </summary>
    private static string FirstBatteryPowerProperty(ManagementObject item)
    {
        foreach (string name in new[] { "Rate", "DischargeRate", "ChargeRate", "CurrentPower" })
        {
            if (NormalizeBatteryPowerW(WmiNullableLong(item, name)).HasValue)
            {
                return name;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads register 0xC1 and, if bit 0x10 is clear, writes it back with that bit set. It returns
    /// true when the bit was already set or the write reports success. A missing backend or failed
    /// read gives false without writing.
    /// </summary>
    private bool EnsureBatteryCurrentRefreshEnabled()
    {
        int functionControl = _ec?.ReadEc(0xC1) ?? -1;
        if (functionControl < 0)
        {
            return false;
        }

        if ((functionControl & 0x10) != 0)
        {
            return true;
        }

        // OR-ing into the value just read keeps the register's other bits unchanged.
        var masked = (byte)(functionControl | 0x10);
        return _ec.WriteEc(0xC1, masked);
    }

    /// <summary>
    /// Only these two register-level backends count, and only while connected. Other backends such
    /// as MsiWmiInterface leave every EC field null.
    /// </summary>
    private bool CanReadEcRegisters()
    {
        return (_ec is ElneTix.Core.EcIoInterface || _ec is ElneTix.Core.PawnIoEcInterface) && _ec.IsConnected;
    }

    /// <summary>
    /// Any failure is treated as a battery being present, so the other data still decides
    /// availability.
    /// </summary>
    private static bool IsWindowsNoSystemBattery()
    {
        try
        {
            return (SystemInformation.PowerStatus.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) ==
                   BatteryChargeStatus.NoSystemBattery;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps the backend type to a fixed label, with a generic label for any other type.
    /// </summary>
    private string GetEcBackendDisplayName()
    {
        return _ec switch
        {
            ElneTix.Core.MsiWmiInterface => "MSI WMI ACPI",
            ElneTix.Core.PawnIoEcInterface => "EC PawnIO",
            ElneTix.Core.EcIoInterface => "EC WinRing0",
            _ => "EC"
        };
    }

    /// <summary>
    /// A non-zero current is kept, and a missing current takes the charging current as is. A zero
    /// current is replaced by a positive charging current only when bits 0x40 and 0x20 are clear.
    /// For example, current 0 with charging 2000 and status 0x0080 gives 2000, while status 0x0040
    /// keeps 0.
    /// </summary>
    private static int? ResolveBatteryLiveCurrent(int? current, int? chargingCurrent, int? status)
    {
        if (current.HasValue && current.Value != 0)
        {
            return current;
        }

        if (!current.HasValue && chargingCurrent.HasValue)
        {
            return chargingCurrent;
        }

        bool dischargingFlag = status.HasValue && (status.Value & 0x40) != 0;
        bool fullChargedFlag = status.HasValue && (status.Value & 0x20) != 0;
        if (!dischargingFlag && !fullChargedFlag && chargingCurrent.HasValue && chargingCurrent.Value > 0)
        {
            return chargingCurrent;
        }

        return current;
    }

    /// <summary>
    /// Reads the low byte, then the high byte. -1 means no backend or a failed read, and 0xFF in
    /// both bytes counts as no data. Low 0x10 with high 0x0E gives 0x0E10, which is 3600.
    /// </summary>
    private int? ReadEcWordLeNullable(byte lowRegister, bool treatZeroAsInvalid)
    {
        int low = _ec?.ReadEc(lowRegister) ?? -1;
        int high = _ec?.ReadEc((byte)(lowRegister + 1)) ?? -1;
        if (low < 0 || high < 0 || (low == 0xFF && high == 0xFF))
        {
            return null;
        }

        int value = (high << 8) | low;
        if (treatZeroAsInvalid && value == 0)
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Reinterprets the word as two's complement, so 0xFC18 (64536) becomes -1000.
    /// </summary>
    private int? ReadEcWordSignedLeNullable(byte lowRegister)
    {
        int? value = ReadEcWordLeNullable(lowRegister, treatZeroAsInvalid: false);
        if (!value.HasValue)
        {
            return null;
        }

        int signed = value.Value;
        if (signed >= 0x8000)
        {
            signed -= 0x10000;
        }

        return signed;
    }

    /// <summary>
    /// The word is read as tenths of a kelvin, so 3031 gives 303.1 K, about 30 °C. Results outside
    /// -40 to 120 °C give null, and the rest are rounded to one decimal.
    /// </summary>
    private double? ReadBatteryTemperatureC(byte lowRegister)
    {
        int? raw = ReadEcWordLeNullable(lowRegister, treatZeroAsInvalid: true);
        if (!raw.HasValue)
        {
            return null;
        }

        double tempC = raw.Value / 10.0 - 273.15;
        if (tempC < -40 || tempC > 120)
        {
            return null;
        }

        return Math.Round(tempC, 1);
    }

    /// <summary>
    /// Adds one label per set bit, from the highest tested mask down. Bits not listed are ignored,
    /// and a missing status gives an empty array rather than null.
    /// </summary>
    private static string[] BuildBatteryStatusFlags(int? status)
    {
        if (!status.HasValue)
        {
            return Array.Empty<string>();
        }

        var flags = new List<string>();
        AddBatteryStatusFlag(flags, status.Value, 0x8000, "过充警告");
        AddBatteryStatusFlag(flags, status.Value, 0x4000, "终止充电");
        AddBatteryStatusFlag(flags, status.Value, 0x1000, "电池过温");
        AddBatteryStatusFlag(flags, status.Value, 0x0800, "终止放电");
        AddBatteryStatusFlag(flags, status.Value, 0x0200, "剩余容量警告");
        AddBatteryStatusFlag(flags, status.Value, 0x0100, "剩余时间警告");
        AddBatteryStatusFlag(flags, status.Value, 0x0080, "数据已初始化");
        AddBatteryStatusFlag(flags, status.Value, 0x0040, "正在放电");
        AddBatteryStatusFlag(flags, status.Value, 0x0020, "已充满");
        AddBatteryStatusFlag(flags, status.Value, 0x0010, "已完全放空");
        return flags.ToArray();
    }

    /// <summary>
    /// Appends the label when any bit of the mask is set in status.
    /// </summary>
    private static void AddBatteryStatusFlag(List<string> flags, int status, int mask, string label)
    {
        if ((status & mask) != 0)
        {
            flags.Add(label);
        }
    }
}
