/*
 * Tests that drive the page's fan, profile, GPU-mode, power, timer, battery and device jobs
 * through MainForm's message entry, and then the pure rules behind them through reflection. Each
 * job test sends a request with Call and reads one field of the reply, so it pins the shape and
 * fallback value the page receives. The rule tests go through Invoke, which picks a MainForm
 * method by name and argument count and calls it on the shared form, or statically. Every test
 * gets a fresh form from the base class, so no state carries over between facts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using ElneTix.Core;
using Xunit;

namespace ElneTix.Tests
{
    /// <summary>
    /// The page's hardware, background and information jobs through MainForm's message entry;
    /// here every hardware host is absent, so each answers with its controller's failure or
    /// unavailable result. Then the rules those jobs rest on, called by name.
    /// </summary>
    public class MainFormJobsTests : MainFormTestBase
    {
        /// <summary>
        /// Binds the base Invoke to MainForm and this test's form. The first method whose name and
        /// parameter count both match is used, so overloads with the same count cannot be told
        /// apart here.
        /// </summary>
        private object Invoke(string name, params object[] args)
        {
            return Invoke(typeof(MainForm), _form, name, args);
        }

        [Fact]
        public void FanJobs_AnswerWithTheirFailureWithoutEcOrThermalInfo()
        {
            Assert.False(Call("getFullBlast").GetProperty("enabled").GetBoolean());
            Assert.False(Call("setFullBlast", "[true,\"ui\"]").GetProperty("success").GetBoolean());
            Assert.Equal("manual", Call("setFanControlModeContext", "[\"Custom\"]").GetProperty("mode").GetString());
            Assert.True(Call("setDashboardMonitorView", "[\"fans\"]").GetBoolean());
            Assert.False(Call("loadFanCurve", "[\"cpu\"]").GetBoolean());
            Assert.False(Call("getFanCurveDefault", "[\"gpu\"]").GetProperty("success").GetBoolean());
            // The one argument is a JSON string that holds the curve. Seven temperatures and seven
            // speeds pass the shape check, so this failure comes from the missing EC, which the
            // message must name.
            var applied = Call("applyFanCurve", "[\"{\\\"fan\\\":\\\"cpu\\\",\\\"temps\\\":[40,50,60,70,75,80,90],\\\"speeds\\\":[0,40,50,60,70,80,100]}\"]");
            Assert.False(applied.GetProperty("success").GetBoolean());
            Assert.Contains("EC", applied.GetProperty("message").GetString());
            // A curve with no temperatures and only two speeds is refused before any hardware is
            // reached, with the fixed prefix of the shape message.
            Assert.StartsWith("风扇曲线需要", Call("applyFanCurve", "[\"{\\\"speeds\\\":[1,2]}\"]").GetProperty("message").GetString());
            // An empty settings object is accepted even with no hardware present.
            Assert.True(Call("applyAdvanced", "[\"{}\"]").GetBoolean());
        }

        [Fact]
        public void ProfileJobs_ListTheSixProfiles_AndRefuseUnknownOrUnwritable()
        {
            // Six profiles, not seven: the berserk profile is left out because this machine's
            // model is not on the allowed list, as the Berserk test below shows.
            Assert.Equal(6, Call("getProfiles").GetArrayLength());
            Assert.Equal(6, Call("getDefaultProfiles").GetArrayLength());
            Assert.Equal("default_ai", Call("getAiScenarioProfile").GetProperty("id").GetString());
            Assert.Equal(0, Call("getCustomProfiles").GetArrayLength());
            Assert.Equal("unavailable", Call("getActiveProfile").GetProperty("shiftSource").GetString());
            Assert.Equal("unavailable", Call("getDefaultValuesProfile").GetProperty("shiftSource").GetString());
            // An id that is not known gets a message that repeats the id as it was sent.
            Assert.Equal("未知的情景模式：turbo", Call("setTempProfileById", "[\"turbo\"]").GetProperty("message").GetString());
            // A known id still fails without hardware, but the reply echoes the profile id so the
            // page can tell which request failed.
            var silent = Call("setTempProfileById", "[\"default_silent\"]");
            Assert.False(silent.GetProperty("success").GetBoolean());
            Assert.Equal("default_silent", silent.GetProperty("profileId").GetString());
        }

        [Fact]
        public void GpuModeAndNbFoundationJobs_ReportTheModeAndRefuseTheSwitch()
        {
            Assert.Equal("on-demand", Call("getPrimeState").GetProperty("state").GetString());
            var select = Call("primeSelect", "[\"dGPU\"]");
            // Mode 1 is the value that GpuModeToPrimeState maps back to "dGPU" in the rules test
            // below.
            Assert.Equal(1, select.GetProperty("mode").GetInt32());
            Assert.False(select.GetProperty("success").GetBoolean());
            Assert.False(Call("getMsiNbFoundationCapabilities").GetProperty("defaultEnabled").GetBoolean());
        }

        [Fact]
        public void PowerAndTimerJobs_AnswerUnknownWithoutThePowerApis()
        {
            Assert.Equal("unknown", Call("getSystemEfficiencyMode").GetProperty("mode").GetString());
            // The short "balance" comes back as "balanced", so the reply carries the normalized
            // mode name.
            Assert.Equal("balanced", Call("setSystemEfficiencyMode", "[\"balance\"]").GetProperty("mode").GetString());
            Assert.Equal("不支持的系统能效模式。", Call("setSystemEfficiencyMode", "[\"turbo\"]").GetProperty("message").GetString());
            Assert.Equal("default", Call("getTimerResolutionState").GetProperty("mode").GetString());
            Assert.False(Call("setTimerResolutionMode", "[\"default\"]").GetProperty("success").GetBoolean());
        }

        [Fact]
        public void BatteryAndDeviceJobs_AnswerWithoutTheirHosts()
        {
            Assert.False(Call("getBatteryHealth").GetProperty("available").GetBoolean());
            Assert.Equal("idle", Call("getBatteryCalibrationState").GetProperty("status").GetString());
            Assert.False(Call("startBatteryCalibration").GetProperty("success").GetBoolean());
            // Cancelling succeeds even when no calibration is running, while start and recover
            // both fail without a battery host.
            Assert.True(Call("cancelBatteryCalibration").GetProperty("success").GetBoolean());
            Assert.False(Call("recoverBatteryCalibration").GetProperty("success").GetBoolean());
            Assert.False(Call("getDeviceSettings").GetProperty("ecConnected").GetBoolean());
            Assert.False(Call("applyDeviceSettings", "[\"{\\\"winFnSwap\\\":true}\"]").GetBoolean());
            Assert.False(Call("setTouchpadEnabled", "[false]").GetBoolean());
        }

        [Fact]
        public void FanCurveRules_ValidateAndNormalizeTheCurve()
        {
            Assert.True((bool)Invoke("IsValidTemperatureCurve", new byte[] { 40, 50, 60, 70, 75, 80, 90 }));
            Assert.False((bool)Invoke("IsValidTemperatureCurve", new byte[] { 40, 60, 50, 70, 75, 80, 90 }));
            Assert.False((bool)Invoke("IsValidTemperatureCurve", new byte[] { 40, 50, 60 }));
            // The expected output pins two steps: 30 is raised to the 40 before it, and 130 is
            // capped at 100.
            Assert.Equal(new byte[] { 40, 40, 60, 100 }, (byte[])Invoke("NormalizeTemperatures", new byte[] { 40, 30, 60, 130 }));
            // The second argument is the speed ceiling: 200 is cut to 150, and 0 and 120 are kept.
            Assert.Equal(new byte[] { 0, 150, 120 }, (byte[])Invoke("NormalizeSpeeds", new byte[] { 0, 200, 120 }, 150));
        }

        [Fact]
        public void ProfileGpuAndEfficiencyRules_MapIdsModesAndGuids()
        {
            // Spaces and the capital letter are dropped, and the default_ prefix is added to the
            // short name.
            Assert.Equal("default_silent", Invoke("NormalizeScenarioProfileId", " Silent "));
            Assert.Null(Invoke("NormalizeScenarioProfileId", "turbo"));
            Assert.True((bool)Invoke("IsScenarioProfileMemoryAllowed", "default_battery"));
            Assert.False((bool)Invoke("IsScenarioProfileMemoryAllowed", "default_fullblast"));
            Assert.Equal("dGPU", Invoke("GpuModeToPrimeState", 1));
            Assert.Equal("iGPU", Invoke("GpuModeToPrimeState", 2));
            Assert.Equal("on-demand", Invoke("GpuModeToPrimeState", 0));
            Assert.Equal("performance", Invoke("SystemEfficiencyGuidToMode", "DED574B5-45A0-4F42-8737-46345C09C238"));
            Assert.Equal("efficiency", Invoke("SystemEfficiencyGuidToMode", "961cc777-2547-4f9d-8174-7d86181b8a7a"));
        }

        [Fact]
        public void Berserk_IsOfferedOnlyOnAllowedModels()
        {
            // The first case matches on the model name alone with an empty second argument. The
            // second matches on the second argument alone, and the third pair matches neither.
            Assert.True((bool)Invoke("IsBerserkModelAllowed", "raider 18 hx a2wj", ""));
            Assert.True((bool)Invoke("IsBerserkModelAllowed", "Unnamed", "MS-2651"));
            Assert.False((bool)Invoke("IsBerserkModelAllowed", "Katana 17 B13VFK", "MS-17L5"));
            // On this test machine the model is not allowed, so the profile is missing from the
            // list and its id is refused as unknown.
            Assert.DoesNotContain(Call("getProfiles").EnumerateArray(), profile => profile.GetProperty("id").GetString() == "default_berserk");
            Assert.Equal("未知的情景模式：default_berserk", Call("setTempProfileById", "[\"default_berserk\"]").GetProperty("message").GetString());
        }

        [Fact]
        public void BatteryFallbackRule_KeepsZeroOnlyWhenNoSourceHasAReading()
        {
            // The array is wrapped so the call passes it as one argument and matches the
            // one-parameter method. 850 wins because null and 0 are skipped and it comes before
            // 900.
            Assert.Equal(850, (int?)Invoke("SelectFirstNonZero", new object[] { new int?[] { null, 0, 850, 900 } }));
            // With only null and 0, the 0 is kept. Null comes back only when every source is null.
            Assert.Equal(0, (int?)Invoke("SelectFirstNonZero", new object[] { new int?[] { null, 0 } }));
            Assert.Null((int?)Invoke("SelectFirstNonZero", new object[] { new int?[] { null, null } }));
        }
    }
}
