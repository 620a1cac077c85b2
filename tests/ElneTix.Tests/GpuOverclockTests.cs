/*
 * Covers the GPU overclock controller on a host without NVIDIA hardware, where each path checked
 * ends in a failure result or an empty reading. It also covers the clock guard service, which
 * locks clocks while listed apps run. The private VF write plan of the nested NvapiClient is
 * reached by reflection, with its sizes read from the controller's const fields, and fed a
 * synthetic driver buffer; those tests trace how curve points become (raw index, voltage, offset)
 * triples. The guard tests cover the conflict rule, persistence through SettingsService, and a
 * release traced through a scripted nvidia-smi placed first on PATH.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ElneTix.Core;
using ElneTix.Services;
using Xunit;

namespace ElneTix.Tests
{
    public class GpuOverclockControllerTests
    {
        [Fact]
        public void Apply_WithoutParameters_FailsBeforeTouchingTheGpu()
        {
            // Whitespace-only input counts as no parameters and fails with its own message.
            var result = new GpuOverclockController().Apply("  ");

            Assert.False(result.success);
            Assert.Equal("没有收到显卡超频参数。", result.message);
        }

        [Fact]
        public void Apply_MalformedJson_IsAFailureResult()
        {
            // Truncated JSON ends up in a failure result whose message starts with the
            // apply-failed prefix.
            var result = new GpuOverclockController().Apply("{\"coreClockOffset\":");

            Assert.False(result.success);
            Assert.StartsWith("应用显卡超频失败", result.message);
        }

        [Fact]
        public void Apply_OffsetsWithoutAnNvidiaHost_ReportEachFailedBackend()
        {
            // The offsets are valid, so the request reaches the backends; with none available, the
            // result is neither a success nor partial, and its details list the failures.
            var result = new GpuOverclockController().Apply("{\"index\":0,\"settings\":{\"coreClockOffset\":100,\"memoryClockOffset\":200}}");

            Assert.False(result.success);
            Assert.False(result.partial);
            Assert.NotEmpty(result.details);
        }

        [Fact]
        public void Reset_UnparsableJson_StillRunsTheFullResetOnGpuZero()
        {
            // Bad JSON does not stop the reset: it falls back to a full reset of GPU 0, which
            // fails here at loading the NVML library, and that message lands in details.
            var result = new GpuOverclockController().Reset("not json");

            Assert.False(result.success);
            Assert.Contains("未找到 NVIDIA NVML 驱动库。", result.details);
        }

        [Fact]
        public void GetState_WithoutAnNvidiaHost_FallsBackToTheUnavailableSmiState()
        {
            // The fallback state still fills controls, and its compatibility matches the default.
            var state = new GpuOverclockController().GetState();

            Assert.False(state.available);
            Assert.False(state.nvapi.available);
            Assert.NotNull(state.controls);
            Assert.Equal(GpuOverclockCompatibility.Default().lowLevelAccess, state.compatibility.lowLevelAccess);
        }

        [Fact]
        public void GetTelemetry_WithoutAnNvidiaHost_GivesAnEmptyReading()
        {
            // Telemetry for GPU 0 is an object with no readings rather than null.
            var telemetry = new GpuOverclockController().GetTelemetry(0);

            Assert.NotNull(telemetry);
            Assert.Null(telemetry.coreClock);
        }

        [Fact]
        public void BuildReadOnlyDiagnostics_WithoutState_StillBuildsEverySection()
        {
            // Even a null state yields the telemetry and runtime-power sections, and every section
            // has at least one item.
            var sections = GpuOverclockController.BuildReadOnlyDiagnostics(null);

            Assert.Contains(sections, section => section.id == "gpumon-telemetry");
            Assert.Contains(sections, section => section.id == "runtime-power");
            Assert.All(sections, section => Assert.NotEmpty(section.items));
        }
    }

    /// <summary>
    /// The VF write plan is private to the NVAPI client; these tests call it the way the apply
    /// path does, on a display buffer laid out as the driver's tables give it.
    /// </summary>
    public class AfterburnerVfWritePlanTests
    {
        private static readonly Type Controller = typeof(GpuOverclockController);
        private static readonly Type Client = Controller.GetNestedType("NvapiClient", BindingFlags.NonPublic);
        /// <summary>
        /// GetRawConstantValue works here because the record offset and buffer size are const
        /// fields on the controller.
        /// </summary>
        private static readonly int RecordOffset = (int)Controller.GetField("AfterburnerVfCurveRecordOffset", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();

        private static byte[] DisplayBuffer()
        {
            // Each raw point is a 36-byte record starting at RecordOffset, with the base frequency
            // in kHz at +4 and the voltage in µV at +12. Point 40 therefore starts at RecordOffset
            // + 1440, and every other record stays zero.
            var buffer = new byte[(int)Controller.GetField("AfterburnerVfCurveBufferSize", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue()];
            // Raw point 40 at 800 mV and 41 at 806 mV, both with a 1500 MHz base.
            Write(buffer, RecordOffset + 40 * 36 + 4, 1500000);
            Write(buffer, RecordOffset + 40 * 36 + 12, 800000);
            Write(buffer, RecordOffset + 41 * 36 + 4, 1500000);
            Write(buffer, RecordOffset + 41 * 36 + 12, 806000);
            return buffer;
        }

        private static void Write(byte[] buffer, int offset, int value)
        {
            // Four bytes in the machine's byte order.
            BitConverter.GetBytes(value).CopyTo(buffer, offset);
        }

        private static (int rawIndex, int voltageMv, int offsetKHz)[] Plan(string curveJson)
        {
            using (var doc = JsonDocument.Parse(curveJson))
            {
                // Invoked the way the apply path calls it: the parsed curve, the driver buffer,
                // the arguments 300 and 2000, and an empty telemetry reading.
                var method = Client.GetMethod("BuildAfterburnerVfWritePlan", BindingFlags.NonPublic | BindingFlags.Static);
                var plan = (IEnumerable)method.Invoke(null, new object[] { doc.RootElement, DisplayBuffer(), 300, 2000, new GpuTelemetry() });
                // Plan entries have a private type, so each triple is read through its rawIndex,
                // voltageMv and offsetKHz properties.
                return plan.Cast<object>().Select(point => (
                    (int)point.GetType().GetProperty("rawIndex").GetValue(point),
                    (int)point.GetType().GetProperty("voltageMv").GetValue(point),
                    (int)point.GetType().GetProperty("offsetKHz").GetValue(point))).ToArray();
            }
        }

        [Fact]
        public void Plan_TakesChangedPointsOnly_FindsTheirRawIndexByVoltage_AndWritesTheOffsetFromBase()
        {
            // The first point says index 41 but has 800 mV, so the voltage match picks raw point
            // 40, with offset (1650 − 1500) MHz = 150000 kHz; the second point is unchanged and
            // left out.
            var plan = Plan("{\"points\":[" +
                "{\"index\":41,\"voltageMv\":800,\"frequencyMhz\":1650,\"changed\":true}," +
                "{\"index\":41,\"voltageMv\":806,\"frequencyMhz\":1700,\"changed\":false}]}");

            Assert.Equal(new[] { (40, 800, 150000) }, plan);
        }

        [Fact]
        public void Plan_WithoutChangeFlags_KeepsNonZeroOffsets_AndDropsARepeatedRawIndex()
        {
            // Without changed flags, points with a non-zero offsetMhz are taken: -100 MHz gives
            // -100000 kHz for raw 40. The second point also maps to raw 40 and is dropped in
            // favour of the first, and the zero-offset third point is skipped.
            var plan = Plan("{\"points\":[" +
                "{\"index\":40,\"voltageMv\":800,\"frequencyMhz\":1400,\"offsetMhz\":-100}," +
                "{\"index\":40,\"voltageMv\":800,\"frequencyMhz\":1450,\"offsetMhz\":-50}," +
                "{\"index\":41,\"voltageMv\":806,\"frequencyMhz\":1500,\"offsetMhz\":0}]}");

            Assert.Equal(new[] { (40, 800, -100000) }, plan);
        }

        [Fact]
        public void Plan_InLockMode_TakesOnlyTheSelectedLockedPoint()
        {
            // selectedIndex 1 picks the second point in the list, raw 41 at 806 mV, with offset
            // 1700 − 1500 = 200 MHz; the first point is left out despite its changed flag.
            var plan = Plan("{\"lockSelected\":true,\"selectedIndex\":1,\"points\":[" +
                "{\"index\":40,\"voltageMv\":800,\"frequencyMhz\":1600,\"changed\":true,\"locked\":true}," +
                "{\"index\":41,\"voltageMv\":806,\"frequencyMhz\":1700,\"locked\":true}]}");

            Assert.Equal(new[] { (41, 806, 200000) }, plan);
        }

        [Fact]
        public void Plan_ClampsTheOffsetToTheDriverRange()
        {
            // 6000 − 1500 = 4500 MHz would be 4500000 kHz; the plan caps the offset at 3000000
            // kHz.
            var plan = Plan("{\"points\":[{\"index\":40,\"voltageMv\":800,\"frequencyMhz\":6000,\"changed\":true}]}");

            Assert.Equal(3000000, plan.Single().offsetKHz);
        }
    }

    public class GpuClockGuardServiceTests
    {
        [Fact]
        public void ConflictRule_BlocksClockMovingKeys_AndLetsPowerSettingsThrough()
        {
            // Six requests: the first four each carry one clock-moving key, the fifth only power
            // and temperature settings, and the sixth a null dNotifierLevel.
            using (var doc = JsonDocument.Parse("[{\"coreClockOffset\":0},{\"vfCurve\":{}},{\"pStateIndex\":2},{\"memoryClockLock\":5000}," +
                "{\"powerLimit\":80,\"targetTemperature\":75,\"dynamicBoost\":true},{\"dNotifierLevel\":null}]"))
            {
                var requests = doc.RootElement.EnumerateArray().ToArray();

                // A coreClockOffset of 0 still conflicts, so the key counts whatever its value.
                Assert.All(requests.Take(4), request => Assert.True(GpuClockGuardService.HasConflictingGpuOverclockRequest(request)));
                Assert.False(GpuClockGuardService.HasConflictingGpuOverclockRequest(requests[4]));
                Assert.False(GpuClockGuardService.HasConflictingGpuOverclockRequest(requests[5]));
            }
        }

        [Fact]
        public void Config_IsSavedThroughSettings_AndLoadedByTheNextService()
        {
            var settings = new SettingsService();
            // Removes what earlier runs saved, since the store persists across services.
            settings.Delete("gpu-clock-guard");
            using (var guard = new GpuClockGuardService(settings))
            {
                // Enabling fails while no config has been saved, which leaves enabled false for
                // the reload check below.
                Assert.False(guard.SetEnabled(true).success);
                Assert.True(guard.SaveConfig("{\"coreClockMhz\":1500,\"memoryClockMhz\":0,\"apps\":[\"C:\\\\Games\\\\Game.exe\"]}").success);
                Assert.True(guard.AddApp("{\"path\":\"D:\\\\Other\\\\Racer.exe\",\"displayName\":\"Racer\"}", null).success);
                // Removal goes by name: a name that is not listed fails, while Game matches the
                // app saved as C:\Games\Game.exe.
                Assert.False(guard.RemoveApp("Missing").success);
                Assert.True(guard.RemoveApp("Game").success);
            }

            // A second service on the same store sees the saved clock and the one remaining app
            // under its display name.
            using (var reloaded = new GpuClockGuardService(settings))
            {
                var state = reloaded.GetState();
                Assert.Equal(1500, state.coreClockMhz);
                Assert.Equal("Racer", state.apps.Single().name);
                Assert.False(state.enabled);
            }

            settings.Delete("gpu-clock-guard");
        }

        [Fact]
        public void ScanGames_WithoutASystemDirectory_StillReturnsItsResult()
        {
            var settings = new SettingsService();
            settings.Delete("gpu-clock-guard");
            using (var guard = new GpuClockGuardService(settings))
            {
                // Scanning succeeds with an empty list when the directory it searches is absent.
                var result = guard.ScanGames();

                Assert.True(result.success);
                Assert.Empty(result.games);
            }
        }

        /// <summary>
        /// A stand-in nvidia-smi.exe on PATH records its arguments; the guard locks while this
        /// test process (a listed app) runs, the config then moves to another GPU and drops the
        /// memory clock, and the release still resets what was locked.
        /// </summary>
        [Fact]
        public void Release_ResetsTheGpuAndClocksThatWereLocked_NotTheChangedConfig()
        {
            // A unique temp folder per run, so runs do not share a log.
            string bin = Path.Combine(Path.GetTempPath(), "elnetix-smi-" + Guid.NewGuid().ToString("N"));
            string log = Path.Combine(bin, "calls.log");
            string path = Environment.GetEnvironmentVariable("PATH");
            var settings = new SettingsService();
            settings.Delete("gpu-clock-guard");
            Directory.CreateDirectory(bin);
            // A shell script that appends its arguments to the log, one line per call, so this
            // test needs a host with sh and chmod.
            File.WriteAllText(Path.Combine(bin, "nvidia-smi.exe"), "#!/bin/sh\necho \"$*\" >> '" + log + "'\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "nvidia-smi.exe")).WaitForExit();
            // Placed first on PATH so that the guard runs this script; the original PATH is
            // restored in finally.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                using (var guard = new GpuClockGuardService(settings))
                {
                    // The listed app is this test process's own name plus .exe, so the guard finds
                    // it already running.
                    guard.SaveConfig("{\"gpuIndex\":1,\"coreClockMhz\":1500,\"memoryClockMhz\":7000,\"apps\":[\"" + Process.GetCurrentProcess().ProcessName + ".exe\"]}");
                    guard.SetEnabled(true);
                    // Polls every 50 ms for up to 10 s until the guard reports active; if it never
                    // does, the log below lacks the lock calls and the test fails.
                    var watch = Stopwatch.StartNew();
                    while (!guard.GetState().active && watch.ElapsedMilliseconds < 10000)
                    {
                        System.Threading.Thread.Sleep(50);
                    }

                    // Before release, the config moves to GPU 0 and drops the memory clock.
                    guard.SaveConfig("{\"gpuIndex\":0,\"memoryClockMhz\":0}");
                    guard.SetEnabled(false);
                }

                // Two locks on GPU 1, each with the same min and max clock, then both resets still
                // on GPU 1, including the memory reset that the new config no longer asks for.
                Assert.Equal(new[] { "-i 1 -lgc 1500,1500", "-i 1 -lmc 7000,7000", "-i 1 -rgc", "-i 1 -rmc" }, File.ReadAllLines(log));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(bin, true);
                settings.Delete("gpu-clock-guard");
            }
        }
    }
}
