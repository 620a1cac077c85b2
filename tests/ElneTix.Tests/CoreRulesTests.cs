/*
 * Pins the core rules with fakes and plain inputs. It covers how the EC parser maps fan-curve and
 * monitoring registers and reacts to an unreadable one, and how the thermal catalog rates write
 * risk. It also covers how timer-resolution modes and the keeper switch are parsed, and how the
 * firmware controllers and UefiVariable fail softly without firmware access. FakeEc seeds
 * registers by address, can fail on chosen registers and records writes in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ElneTix.Core;
using Xunit;

namespace ElneTix.Tests
{
    public class EcDataParserTests
    {
        [Fact]
        public void ReadCpuFanCurve_ReadsTheCurveRegistersAndBuildsTheDisplayAxis()
        {
            // The CPU curve read covers 0x69 (start temperature), 0x6A–0x6F (six up thresholds),
            // 0x72–0x78 (seven speeds) and six more registers from 0x7A.
            var ec = new FakeEc();
            ec.Registers[0x69] = 40;
            ec.Set(0x6A, 50, 60, 70, 80, 85, 90);
            ec.Set(0x72, 0, 40, 50, 60, 70, 80, 100);
            ec.Set(0x7A, 5, 5, 5, 5, 5, 5);

            var curve = new EcDataParser(ec).ReadCpuFanCurve();

            Assert.Equal(new byte[] { 50, 60, 70, 80, 85, 90 }, curve.TempThresholdsUp);
            Assert.Equal(new byte[] { 0, 40, 50, 60, 70, 80, 100 }, curve.SpeedPoints);
            // The display axis puts the start temperature before the six thresholds, giving seven
            // temperatures to pair with the seven speeds.
            Assert.Equal(new byte[] { 40, 50, 60, 70, 80, 85, 90 }, curve.DisplayTemps);
        }

        [Fact]
        public void ReadGpuFanCurve_StartTemperatureAboveFirstThreshold_LeavesSlotZeroEmpty()
        {
            var ec = new FakeEc();
            ec.Registers[0x81] = 55;
            ec.Set(0x82, 50, 60, 70, 80, 85, 90);

            // The start temperature of 55 is above the first threshold of 50, so slot 0 shows 0
            // and the thresholds begin at slot 1.
            var curve = new EcDataParser(ec).ReadGpuFanCurve();

            Assert.Equal(0, curve.DisplayTemps[0]);
            Assert.Equal(50, curve.DisplayTemps[1]);
        }

        [Fact]
        public void ReadCpuFanCurve_OneFailingRegister_GivesNoCurve()
        {
            var ec = new FakeEc();
            ec.FailingRegisters.Add(0x7C);

            // One unreadable register, here 0x7C, discards the whole curve instead of returning
            // part of it.
            Assert.Null(new EcDataParser(ec).ReadCpuFanCurve());
        }

        [Fact]
        public void WriteGpuFanCurve_WritesSpeedsThenThresholdsThenOffsets_AndStopsAtTheFirstFailure()
        {
            var ec = new FakeEc();
            var curve = new EcDataParser.FanCurve
            {
                SpeedPoints = new byte[] { 1, 2, 3, 4, 5, 6, 7 },
                TempThresholdsUp = new byte[] { 11, 12, 13, 14, 15, 16 },
                TempOffsetDown = new byte[] { 21, 22, 23, 24, 25, 26 }
            };

            // Speeds are written first, starting at 0x8A, and the last offset lands at 0x97
            // holding 26.
            Assert.True(new EcDataParser(ec).WriteGpuFanCurve(curve));
            Assert.Equal(0x8A, ec.Writes.First().Key);
            Assert.Equal(0x97, ec.Writes.Last().Key);
            Assert.Equal(26, ec.Registers[0x97]);

            var failing = new FakeEc();
            failing.FailingRegisters.Add(0x84);
            Assert.False(new EcDataParser(failing).WriteGpuFanCurve(curve));
            // Thresholds start at 0x82. The seven speed writes plus 0x82, 0x83 and the failing
            // 0x84 make 7 + 3 recorded writes, and no offset is attempted.
            Assert.Equal(7 + 3, failing.Writes.Count);
        }

        [Fact]
        public void GetMonitoringSnapshot_FailedSpeedReadCountsAsZeroPercent()
        {
            var ec = new FakeEc();
            ec.Registers[0x68] = 61;
            ec.Registers[0x71] = 45;
            ec.FailingRegisters.Add(0x89);

            // Temperature at 0x68 and CPU fan percent at 0x71 read normally; the unreadable GPU
            // speed at 0x89 becomes 0 instead of failing the snapshot.
            var snapshot = new EcDataParser(ec).GetMonitoringSnapshot();

            Assert.Equal(61, snapshot.CpuTemp);
            Assert.Equal(45, snapshot.CpuFanSpeedPercent);
            Assert.Equal(0, snapshot.GpuFanSpeedPercent);
        }
    }

    public class ThermalInfoCatalogTests
    {
        [Fact]
        public void Catalog_RatesSetDataWritesAsHardwareSwitch_OtherWritesAsPolicy_AndReadsAsNone()
        {
            var all = ThermalInfoCapabilityCatalog.GetAll();

            // Sixty entries. Reads carry no write risk, Set_Data writes are hardware switches and
            // every other write is a hardware policy. The last check keeps the policy rule from
            // passing on an empty set.
            Assert.Equal(60, all.Count);
            Assert.All(all.Where(item => !item.IsWrite), item => Assert.Equal(ThermalInfoWriteRisk.None, item.WriteRisk));
            Assert.All(all.Where(item => item.IsWrite), item => Assert.Equal(
                item.MethodName == "Set_Data" ? ThermalInfoWriteRisk.HardwareSwitch : ThermalInfoWriteRisk.HardwarePolicy,
                item.WriteRisk));
            Assert.Contains(all, item => item.IsWrite && item.WriteRisk == ThermalInfoWriteRisk.HardwarePolicy);
        }

        [Fact]
        public void Find_IgnoresCase_AndGivesNullForBlankOrUnknownKeys()
        {
            // Lookup ignores case; a blank key and an unknown key both give null instead of
            // throwing.
            Assert.Equal("Get_Range", ThermalInfoCapabilityCatalog.Find("readwattsensorup").MethodName);
            Assert.True(ThermalInfoCapabilityCatalog.Find("ReadWattSensorUp").IsRange);
            Assert.Null(ThermalInfoCapabilityCatalog.Find(" "));
            Assert.Null(ThermalInfoCapabilityCatalog.Find("NoSuchKey"));
        }
    }

    public class TimerResolutionTests
    {
        /// <summary>
        /// Resolutions are in 100 ns units: 10000 is 1 ms, 6000 is 0.6 ms, 5200 is 0.52 ms and 5000
        /// is 0.5 ms. The inputs vary in case, hyphens and surrounding spaces.
        /// </summary>
        [Theory]
        [InlineData("Power-Save", "powersave", 10000u)]
        [InlineData(" 平衡 ", "balanced", 6000u)]
        [InlineData("GAMING", "game", 5200u)]
        [InlineData("ultra", "extreme", 5000u)]
        public void FromMode_MapsAliasesToOneCanonicalPreset(string input, string mode, uint resolution)
        {
            var preset = TimerResolutionPreset.FromMode(input);

            Assert.Equal(mode, preset.Mode);
            Assert.Equal(resolution, preset.Resolution100Ns);
            Assert.False(preset.IsDefault);
        }

        [Fact]
        public void FromMode_UnknownOrNull_IsTheSharedDefault()
        {
            // Assert.Same requires the very Default instance back, not an equal copy.
            Assert.Same(TimerResolutionPreset.Default, TimerResolutionPreset.FromMode(null));
            Assert.Same(TimerResolutionPreset.Default, TimerResolutionPreset.FromMode("turbo"));
        }

        [Fact]
        public void KeeperSwitch_NeedsAPositiveResolutionAfterIt()
        {
            // The keeper runs only when its switch is followed by a positive number. A missing or
            // zero value, or a different switch, keeps it off.
            Assert.True(TimerResolutionKeeperRunner.ShouldRun(new[] { "--timer-resolution-keeper", "5200" }));
            Assert.False(TimerResolutionKeeperRunner.ShouldRun(new[] { "--timer-resolution-keeper" }));
            Assert.False(TimerResolutionKeeperRunner.ShouldRun(new[] { "--timer-resolution-keeper", "0" }));
            Assert.False(TimerResolutionKeeperRunner.ShouldRun(new[] { "--background" }));
        }
    }

    public class FirmwareChannelTests
    {
        [Fact]
        public void DataCommands_WithoutTheMsiAcpiHost_FailWithLastErrorInsteadOfThrowing()
        {
            var controller = new MsiWmiAcpiDataCommandController();

            // Without the MSI_ACPI host, a read gives null and a write gives false, each leaving a
            // message in LastError instead of throwing.
            Assert.Null(controller.GetDataCommand(0x2F));
            Assert.NotEqual(string.Empty, controller.LastError);
            Assert.False(controller.SetDataCommand(0xD1, 1));
        }

        [Fact]
        public void BatteryChargeLimit_WithoutTheMsiAcpiHost_ReadsAsUnknownAndWritesNothing()
        {
            var controller = new MsiWmiAcpiBatteryChargeController();

            Assert.Equal(-1, controller.GetBatteryChargeLimit());
            Assert.False(controller.SetBatteryChargeLimit(80));
            Assert.NotEqual(string.Empty, controller.LastError);
            // A limit written while the limit is off (bit 7 clear) turns it on: stored 80 becomes 0xD0.
            foreach (var type in new[] { typeof(MsiWmiAcpiBatteryChargeController), typeof(EcIoInterface) })
            {
                // Both controller types have their own private builder, and each must produce the
                // same byte.
                Assert.Equal((byte)0xD0, type.GetMethod("BuildBatteryChargeLimitWriteValue", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { 0x50, (byte)80 }));
            }
        }

        [Fact]
        public void UefiVariable_WithoutFirmwareAccess_GivesNullAndKeepsAnErrorCode()
        {
            Assert.Null(UefiVariable.GetVariable("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", 4096u));
            Assert.False(UefiVariable.SetVariable("MsiDCVarData", "{DD96BAAF-145E-4F56-B1CF-193256298E99}", new byte[8]));
            // The code is either the Windows error from the firmware call or 120 when kernel32
            // cannot be loaded, so it is nonzero either way.
            Assert.NotEqual(0, UefiVariable.GetLastError());
        }
    }
}
