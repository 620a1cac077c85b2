/*
 * Turns command-line switches into an output folder, a watch time, two options and a set of areas,
 * then hands them to HardwareChannelDiagnosticCollector.WriteReport and prints the string it
 * returns. Switches are read before anything else happens, so help can exit early and later checks
 * see every switch. Defaults are filled in inside the try: a blank folder becomes the working
 * directory, and no area switch means AllSafe. The process returns 0 on success or help, and 1 if
 * any step throws.
 */
using System;
using System.IO;
using System.Text;
using ElneTix.Core;

namespace ElneTix.HardwareDiag
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;

            string outputDir = Environment.CurrentDirectory;
            // Default watch window in seconds. --watch replaces it only with a value clamped to
            // 0..120.
            int watchSeconds = 15;
            bool enableHotkeyDebug = false;
            bool includeGpu = false;
            bool includeLegacyAmdTools = false;
            // None means no area switch was seen yet. It becomes AllSafe after parsing.
            HardwareDiagnosticAreas areas = HardwareDiagnosticAreas.None;

            // Unknown switches are skipped without error. Area switches are OR-ed in, so repeats
            // do no harm. A repeated --out or --watch keeps its last value.
            for (int i = 0; i < args.Length; i++)
            {
                // A null entry becomes empty text, which matches no switch and is skipped.
                string arg = args[i] ?? string.Empty;
                // The value is taken with ++i, so it is never read as a switch itself. A trailing
                // --out with no value matches nothing and is ignored.
                if (string.Equals(arg, "--out", StringComparison.OrdinalIgnoreCase) &&
                    i + 1 < args.Length)
                {
                    outputDir = args[++i];
                    continue;
                }

                if (string.Equals(arg, "--watch", StringComparison.OrdinalIgnoreCase) &&
                    i + 1 < args.Length)
                {
                    int parsed;
                    // The value is consumed even if it does not parse. For example, "500" gives
                    // 120, "-5" gives 0, and "abc" leaves 15.
                    if (int.TryParse(args[++i], out parsed))
                        watchSeconds = Math.Max(0, Math.Min(120, parsed));
                    continue;
                }

                if (string.Equals(arg, "--enable-hotkey-debug", StringComparison.OrdinalIgnoreCase))
                {
                    enableHotkeyDebug = true;
                    continue;
                }

                if (string.Equals(arg, "--fn", StringComparison.OrdinalIgnoreCase))
                {
                    areas |= HardwareDiagnosticAreas.FnHotkey;
                    continue;
                }

                if (string.Equals(arg, "--battery", StringComparison.OrdinalIgnoreCase))
                {
                    areas |= HardwareDiagnosticAreas.Battery;
                    continue;
                }

                if (string.Equals(arg, "--sensors", StringComparison.OrdinalIgnoreCase))
                {
                    areas |= HardwareDiagnosticAreas.ExtendedSensors;
                    continue;
                }

                if (string.Equals(arg, "--all-safe", StringComparison.OrdinalIgnoreCase))
                {
                    areas |= HardwareDiagnosticAreas.AllSafe;
                    continue;
                }

                // --gpu also adds ExtendedSensors. So "--gpu" alone gives areas = 4, and because
                // that is not None, the AllSafe default does not apply.
                if (string.Equals(arg, "--gpu", StringComparison.OrdinalIgnoreCase))
                {
                    areas |= HardwareDiagnosticAreas.ExtendedSensors;
                    includeGpu = true;
                    continue;
                }

                if (string.Equals(arg, "--amd-tools-legacy", StringComparison.OrdinalIgnoreCase))
                {
                    areas |= HardwareDiagnosticAreas.ExtendedSensors;
                    includeLegacyAmdTools = true;
                    continue;
                }

                // Help returns before the try block. No folder is created and nothing is
                // collected. Switches after it are never read.
                if (string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase))
                {
                    PrintHelp();
                    return 0;
                }
            }

            try
            {
                // An empty or whitespace --out value falls back to the current directory.
                if (string.IsNullOrWhiteSpace(outputDir))
                    outputDir = Environment.CurrentDirectory;

                if (areas == HardwareDiagnosticAreas.None)
                    areas = HardwareDiagnosticAreas.AllSafe;

                // This makes missing parent folders too and does nothing if the folder exists. A
                // bad path throws into the catch and the process returns 1.
                Directory.CreateDirectory(outputDir);

                Console.WriteLine("Collecting scoped hardware channel diagnostics...");
                // A bit test, so AllSafe (7 & 1 == 1) shows the Fn prompt as well.
                if ((areas & HardwareDiagnosticAreas.FnHotkey) == HardwareDiagnosticAreas.FnHotkey)
                    Console.WriteLine("During the watch window, press Fn and the hotkeys you want to test.");

                var collector = new HardwareChannelDiagnosticCollector();
                string txt = collector.WriteReport(outputDir, areas, watchSeconds,
                    enableHotkeyDebug, includeLegacyAmdTools, includeGpu);

                Console.WriteLine("Hardware channel diagnostic report generated:");
                Console.WriteLine(txt);
                return 0;
            }
            catch (Exception ex)
            {
                // Only the exception message goes to stderr; the stack trace is dropped.
                Console.Error.WriteLine("Hardware channel diagnostic failed: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Prints usage and the area list only. It parses and checks nothing.
        /// </summary>
        private static void PrintHelp()
        {
            Console.WriteLine("HardwareDiag - ElneTix read-only hardware channel diagnostic tool");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("  HardwareDiag.exe");
            Console.WriteLine("  HardwareDiag.exe --out C:\\Temp");
            Console.WriteLine("  HardwareDiag.exe --watch 30");
            Console.WriteLine("  HardwareDiag.exe --fn --watch 30");
            Console.WriteLine("  HardwareDiag.exe --battery");
            Console.WriteLine("  HardwareDiag.exe --sensors");
            Console.WriteLine("  HardwareDiag.exe --all-safe");
            Console.WriteLine("  HardwareDiag.exe --sensors --gpu");
            Console.WriteLine("  HardwareDiag.exe --sensors --amd-tools-legacy");
            Console.WriteLine("  HardwareDiag.exe --enable-hotkey-debug");
            Console.WriteLine();
            Console.WriteLine("Areas covered:");
            Console.WriteLine("  - Fn / hotkey: WMI hotkey events, EC C0/C1, keyboard backlight D3/F3 samples");
            Console.WriteLine("  - battery charge limit: MSI Foundation pipe, MSIWMIACPI2 Data 0xD7, EC 0xD7 read-only");
            Console.WriteLine("  - extended sensors: ThermalInfo-compatible MSIWMIACPI2 and AMD SMU / PMTable through PawnIO RyzenSMU");
            Console.WriteLine("  - PawnIO AMD read-only: EC port/register capability and AMD MSR/RAPL capability");
            Console.WriteLine("  - optional GPU: GPUMON TPP readback when --gpu is passed");
            Console.WriteLine("  - optional legacy AMD tools: include AmdTools64 driver diagnostics when --amd-tools-legacy is passed");
            Console.WriteLine();
            Console.WriteLine("Safety:");
            Console.WriteLine("  By default this tool runs --all-safe and is read-only. --enable-hotkey-debug only sets the EC C1 debug bit used to expose hotkey values.");
            Console.WriteLine("  The hotkey watcher uses a fixed MSI event-class allowlist and does not enumerate every root\\WMI event provider.");
        }
    }
}
