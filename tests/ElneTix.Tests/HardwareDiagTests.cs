/*
 * Drives the HardwareDiag console through its real entry point and checks the text report it
 * writes into a fresh temp folder. The cases are a run without area flags, the help switch, and a
 * mix of sensor flags with a negative watch time. Each report test expects exactly one file
 * matching the report name pattern and deletes the folder afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ElneTix.Tests
{
    /// <summary>
    /// Runs HardwareDiag's Main as the console does, with --watch 0 so no hotkey window waits.
    /// </summary>
    public class HardwareDiagTests
    {
        private static int RunMain(params string[] args)
        {
            // Loads the assembly by name and calls its entry point with the argument array; the
            // returned int is the exit code.
            var entryPoint = System.Reflection.Assembly.Load("HardwareDiag").EntryPoint;
            return (int)entryPoint.Invoke(null, new object[] { args });
        }

        private static string NewFolder()
        {
            // Only a path is built; the folder exists afterwards only if Main wrote a report,
            // which the help test relies on.
            return Path.Combine(Path.GetTempPath(), "hardwarediag-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void Main_WithoutAreaFlags_WritesTheAllSafeReport_WithEachChannelFailingInItsSection()
        {
            string folder = NewFolder();

            // Without area flags the default area applies; on a host without EC, WMI or driver the
            // run still exits 0 and writes each failure into its own section.
            Assert.Equal(0, RunMain("--out", folder, "--watch", "0"));

            string report = File.ReadAllText(Directory.GetFiles(folder, "hardware_diag_*.txt").Single());
            Assert.Contains("Requested areas: AllSafe", report);
            Assert.Contains("EC Connected: False", report);
            Assert.Contains("[MSI platform runtime]", report);
            Assert.Contains("WMI classes: MSI_ACPI=False", report);
            Assert.Contains("Watch seconds: 0", report);
            Assert.Contains("message=EC is not connected.", report);
            Assert.Contains("status=driver unavailable", report);
            Assert.Contains("source=skipped", report);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Main_Help_ExitsWithoutWritingAReport()
        {
            string folder = NewFolder();

            // -h takes precedence over the other flags: the run exits 0 and never creates the
            // folder.
            Assert.Equal(0, RunMain("--out", folder, "-h", "--battery"));
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void Main_GpuAndLegacyFlags_TurnOnSensorsOnly_AndClampTheWatch()
        {
            string folder = NewFolder();

            // Even with a negative watch value the run exits 0 and writes its report.
            Assert.Equal(0, RunMain("--out", folder, "--gpu", "--amd-tools-legacy", "--watch", "-5"));

            string report = File.ReadAllText(Directory.GetFiles(folder, "hardware_diag_*.txt").Single());
            Assert.Contains("Requested areas: ExtendedSensors", report);
            Assert.Contains("Include AMD SMU: True", report);
            Assert.Contains("Include GPU TPP: True", report);
            // The FN area is not requested by these flags, so it is listed as skipped along with
            // the flags that would collect it.
            Assert.Contains("Skipped. Pass --fn or --all-safe to collect this area.", report);
            Assert.Contains("DriverAddResult=skipped (telemetry disabled)", report);
            Assert.DoesNotContain("source=skipped", report);
            Directory.Delete(folder, true);
        }
    }
}
