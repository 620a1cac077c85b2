/*
 * Drives the main window's background and information jobs through reflection and its JSON call
 * surface, then checks the JSON they return or the private fields they leave behind. Before a job
 * runs, Field seeds private state such as a fake EC, fan samples or the last OSD state. The OSD is
 * read back from the window's own OSD form. Tests that create report files or a backup folder
 * delete them afterwards, so a run leaves nothing on disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using ElneTix.Core;
using Xunit;

namespace ElneTix.Tests
{
    /// <summary>
    /// Background work (monitor push, fan calibration, hotkeys and OSD, power-source OSD) and the
    /// information, diagnostics and driver jobs, driven as the window drives them.
    /// </summary>
    public class BackgroundAndInformationTests : MainFormTestBase
    {
        /// <summary>
        /// Reads a private MainForm field by name, writing value into it first when one is given.
        /// Passing null therefore only reads and cannot clear a field.
        /// </summary>
        private object Field(string name, object value = null)
        {
            var field = typeof(MainForm).GetField(name, Any);
            if (value != null)
            {
                field.SetValue(_form, value);
            }

            return field.GetValue(_form);
        }

        /// <summary>
        /// Returns the text of the OSD window's first control, or null while no OSD window exists.
        /// </summary>
        private string OsdText()
        {
            var osd = (Form)Field("_osdWindow");
            return osd == null ? null : osd.Controls[0].Text;
        }

        [Fact]
        public void MonitorTick_PushesOneMonitorMessage_LeavingOutWhatNoHostReads()
        {
            // With no EC put into the window, the push reports ecConnected false and a zero fan
            // speed. It leaves the temperature and GPU power keys out entirely instead of sending
            // them empty.
            using (var doc = JsonDocument.Parse(_form.BuildMonitorPushMessage(true)))
            {
                var push = doc.RootElement;
                Assert.Equal("monitor", push.GetProperty("type").GetString());
                Assert.False(push.GetProperty("ecConnected").GetBoolean());
                Assert.Equal(0, push.GetProperty("cpuFanRpm").GetInt32());
                Assert.False(push.TryGetProperty("cpuTemp", out _));
                Assert.False(push.TryGetProperty("gpuPowerWatts", out _));
            }
        }

        [Fact]
        public void MonitorTick_WithoutAPlatformFanPercent_EstimatesItFromTheCalibratedReference()
        {
            // The bytes 0x09, 0xC4 at 0xC8 form 0x09C4 = 2500, the RPM the push must report.
            // Against the 5000 RPM reference, that gives the expected 50 percent.
            var ec = new FakeEc();
            ec.Set(0xC8, 0x09, 0xC4);
            Field("_ec", ec);
            Field("_parser", new EcDataParser(ec));
            Field("_cpuFanRpmRef", 5000.0);

            using (var doc = JsonDocument.Parse(_form.BuildMonitorPushMessage(true)))
            {
                Assert.Equal(2500, doc.RootElement.GetProperty("cpuFanRpm").GetInt32());
                Assert.Equal(50.0, doc.RootElement.GetProperty("cpuFanPercent").GetDouble());
                // A stopped GPU fan's 0% from the EC is plausible and kept.
                Assert.Equal(0.0, doc.RootElement.GetProperty("gpuFanPercent").GetDouble());
            }

            // The window records where each percent came from: the reference estimate for the CPU
            // and the EC's own value for the GPU.
            Assert.Equal("RpmRef", Field("_lastCpuFanPercentSource"));
            Assert.Equal("EC", Field("_lastGpuFanPercentSource"));
        }

        [Fact]
        public void FanCalibration_TakesTheMedianOfTheSamples_OrReportsTheCancel()
        {
            // Starting a calibration fails here, so the test fills the sample list directly.
            Assert.False(Call("startFanCalibration").GetProperty("success").GetBoolean());

            ((List<int>)Field("_fanCalibrationCpuSamples")).AddRange(new[] { 5200, 4800, 5000, 4900, 5100 });
            // Sorted, the samples read 4800, 4900, 5000, 5100, 5200. Their median, 5000, becomes
            // cpuRef, and gpuRef stays null because there are no GPU samples.
            Invoke(typeof(MainForm), _form, "FinishFanCalibration", false);
            var status = Call("getFanCalibrationStatus");
            Assert.Equal("completed", status.GetProperty("status").GetString());
            Assert.Equal(5000, status.GetProperty("cpuRef").GetInt32());
            Assert.Equal(JsonValueKind.Null, status.GetProperty("gpuRef").ValueKind);
            Assert.False(Call("checkFanCalibrationNeeded").GetProperty("needsCalibration").GetBoolean());

            // Finishing with the cancel flag set leaves a status that cancel reports as cancelled.
            Invoke(typeof(MainForm), _form, "FinishFanCalibration", true);
            Assert.Equal("cancelled", Call("cancelFanCalibration").GetProperty("status").GetString());
        }

        [Fact]
        public void Hotkeys_MapKeysAndCodesToTheirActionOrOsd()
        {
            Assert.True((bool)Invoke(typeof(MainForm), null, "IsTouchpadShortcutVirtualKey", Keys.F20));
            Assert.False((bool)Invoke(typeof(MainForm), null, "IsTouchpadShortcutVirtualKey", Keys.F5));

            Invoke(typeof(MainForm), _form, "TryShowOfficialShortcutOsdFromKeyboard", Keys.VolumeMute, true);
            Assert.StartsWith("扬声器静音", OsdText());

            // EC hotkey code 27 and the F9 key both end in the same Fn Lock OSD, so the EC path
            // and the keyboard path agree.
            Invoke(typeof(MainForm), _form, "HandleEcHotkeyCode", 27);
            Assert.StartsWith("Fn Lock", OsdText());

            Invoke(typeof(MainForm), _form, "TryShowOfficialShortcutOsdFromKeyboard", Keys.F9, true);
            Assert.StartsWith("Fn Lock", OsdText());
        }

        [Fact]
        public void PowerSourceOsd_StaysQuietWhileThePowerSourceIsUnknown()
        {
            // Marks the OSD as set up, with AC as the last state shown, so only a real change of
            // power source should show anything.
            Field("_powerSourceOsdInitialized", true);
            Field("_lastPowerSourceOsdState", "ac");

            // Here the power source reads as unknown. No OSD appears and the last state stays ac,
            // so a later known reading is still compared with ac.
            Invoke(typeof(MainForm), _form, "HandlePowerSourceChangedForOsd");

            Assert.Null(OsdText());
            Assert.Equal("ac", Field("_lastPowerSourceOsdState"));
        }

        [Fact]
        public void InformationJobs_BuildTheirRowsFromWhatThisMachineAnswers()
        {
            // Each job answers with its not-detected text: unknown processor, no discrete GPU, and
            // 未检测到 in the first row of the sixth of eight categories.
            Assert.Equal("未知处理器", Call("getCpuName").GetString());
            Assert.Equal("未检测到独显", Call("getGpuNames").GetProperty("discrete").GetString());
            var info = Call("getHardwareInfo");
            Assert.Equal(8, info.GetProperty("categories").GetArrayLength());
            Assert.Equal("未检测到", info.GetProperty("categories")[5].GetProperty("rows")[0].GetProperty("value").GetString());
            Assert.False(Call("getDttTelemetryState").GetProperty("available").GetBoolean());
        }

        [Fact]
        public void DiagnosticsJobs_CollectAndWriteBothReports()
        {
            Assert.Contains("[MSI platform runtime]", Call("collectHardwareDebugDiagnostics").GetProperty("text").GetString());
            var report = Call("generateDiagnosticReport");
            Assert.True(report.GetProperty("success").GetBoolean());
            // Every file the report lists must exist, and each is deleted once checked.
            foreach (var file in report.GetProperty("files").EnumerateArray().Select(item => item.GetString()))
            {
                Assert.True(File.Exists(file));
                File.Delete(file);
            }
        }

        [Fact]
        public void DiagnosticReport_LeavesTheWindowsEcConnected()
        {
            // A fake EC set as the window's EC must still be undisposed after the report, so the
            // report does not close the window's connection.
            var ec = new FakeEc();
            Field("_ec", ec);

            var report = Call("generateDiagnosticReport");

            Assert.True(report.GetProperty("success").GetBoolean());
            Assert.False(ec.Disposed);
            foreach (var file in report.GetProperty("files").EnumerateArray())
            {
                File.Delete(file.GetString());
            }
        }

        [Fact]
        public void DriverJobs_AnswerOffline_AndThePackageCallsRefuse()
        {
            // With no network answer the driver jobs still return support and search URLs, while
            // the package download and install calls given a one-item JSON array refuse.
            Assert.Contains("/support?sub_product=", Call("getDriverUpdateState").GetProperty("supportUrl").GetString());
            Assert.StartsWith("https://www.msi.com/support/download/", Call("getMsiSupportTarget").GetProperty("searchUrl").GetString());
            Assert.False(Call("downloadMsiDriverPackage", "[\"x\"]").GetProperty("success").GetBoolean());
            Assert.False(Call("installMsiDriverPackage", "[\"x\"]").GetProperty("success").GetBoolean());
            var backup = Call("backupDrivers");
            Assert.False(backup.GetProperty("success").GetBoolean());
            // The failed backup still creates its folder. Directory.Delete without recursion
            // throws on a non-empty folder, so this also checks that nothing was written into it.
            Directory.Delete(backup.GetProperty("folder").GetString());
            Assert.False(Call("openWindowsUpdate").GetProperty("success").GetBoolean());
            Assert.False(Call("openDriverBackupFolder", "[\"/no/such/folder\"]").GetBoolean());
        }

        [Fact]
        public void DriverScan_ParsesDownloadLinks_AndWrapsThePageUrlOnce()
        {
            var service = typeof(MainForm).Assembly.GetType("ElneTix.DriverUpdateService");
            string markdown = "[Download](https://download.msi.com/dvr_exe/nb/audio_realtek_6.0.9.1.zip)\n" +
                "Audio Realtek Audio Driver 6.0.9.1 2024-05-02 150.5 MB\n" +
                "[下载](https://example.com/other.zip)\n";
            // Of the two links only the first yields an entry. Its category, date and size come
            // from the line after it, with the space in the size dropped (150.5 MB becomes
            // 150.5MB).
            var entries = ((IEnumerable)Invoke(service, null, "ParseSupportMarkdown", markdown, "https://www.msi.com/Laptop/x/support")).Cast<object>().ToList();

            var entry = Assert.Single(entries);
            Assert.Equal("Audio", entry.GetType().GetProperty("category").GetValue(entry));
            Assert.Equal("2024-05-02", entry.GetType().GetProperty("releaseDate").GetValue(entry));
            Assert.Equal("150.5MB", entry.GetType().GetProperty("size").GetValue(entry));
            // BuildReaderUrl adds the reader prefix once; a URL that already carries it comes back
            // unchanged.
            Assert.Equal("https://r.jina.ai/https://www.msi.com/Laptop/x/support", Invoke(service, null, "BuildReaderUrl", "https://www.msi.com/Laptop/x/support"));
            Assert.Equal("https://r.jina.ai/https://a", Invoke(service, null, "BuildReaderUrl", "https://r.jina.ai/https://a"));

            // Rapid Storage Technology is a driver, not EC firmware: it is matched against the installed drivers, not the BIOS.
            var storage = Invoke(service, null, "ParseSupportMarkdown", "[Download](https://download.msi.com/dvr_exe/nb/intel_rst_19.5.zip)\nIntel Rapid Storage Technology Driver 19.5.0.1037 2024-01-01 10 MB\n", "https://www.msi.com/Laptop/x/support");
            // The compared list can also hold a BIOS row, so the test picks the single non-BIOS
            // entry. With a null first argument, its installed version reads 未检测到.
            var compared = Assert.Single(((IEnumerable)Invoke(service, null, "BuildComparedEntries", null, storage, "https://www.msi.com/Laptop/x/support", false)).Cast<object>(), item => !"BIOS".Equals(item.GetType().GetProperty("category").GetValue(item)));
            Assert.Equal("未检测到", compared.GetType().GetProperty("installedVersion").GetValue(compared));
        }

        [Fact]
        public void ScenarioDiagnostic_WritesItsReportIntoTheGivenFolder()
        {
            // A fresh, unique temp folder name, so the report lands where nothing else lives and
            // the folder can be removed recursively.
            string folder = Path.Combine(Path.GetTempPath(), "scenario-" + Guid.NewGuid().ToString("N"));
            // The collector gets a provider that answers null and a plain data-command controller.
            // It must still write a non-empty file named scenario_diag_ inside the given folder.
            string path = new ScenarioModeDiagnosticCollector(() => null, new MsiWmiAcpiDataCommandController()).WriteReport(folder);

            Assert.StartsWith(folder, path);
            Assert.StartsWith("scenario_diag_", Path.GetFileName(path));
            Assert.True(new FileInfo(path).Length > 0);
            Directory.Delete(folder, true);
        }
    }
}
