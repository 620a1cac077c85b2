/*
 * Declares the static lookup tables and shared static state that MainForm's other parts draw on.
 * These are four lock objects, three cache timestamps and two lazily built sensor values, along
 * with model-name lists and an upper-case model-to-fan-count map. It also holds delay schedules,
 * byte and string constants, reusable JSON options, and descriptor arrays for OSD events, legacy
 * OSD commands and shortcuts. Every field is static, so all MainForm instances and threads share
 * one copy. The initializers run once, in textual order, when the type is first initialized; the
 * descriptor arrays call the class's static factory helpers at that moment, while the two Lazy
 * fields postpone their builders until Value is first read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Management;
using System.ServiceProcess;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using LibreHardwareMonitor.Hardware;
namespace ElneTix
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// A bare object carrying no data, suited only to serve as a lock target. Being private, no
        /// code outside this class can take a lock on it; being static, every MainForm instance
        /// shares the same one.
        /// </summary>
        private static readonly object AmdProcessorPlatformCacheLock = new object();

        /// <summary>
        /// Keeping a separate lock object per purpose means holding one does not block code waiting
        /// on another. Any code path that takes two of these locks must take them in the same order
        /// everywhere, or two threads can deadlock.
        /// </summary>
        private static readonly object GpuDeviceCacheLock = new object();

        private static readonly object DisplayGpuConnectionCacheLock = new object();

        private static readonly object GpuModeUefiCacheLock = new object();

        /// <summary>
        /// Holds four entries: three model names that also appear in
        /// MsiCenterBerserkModelWhitelist, plus the bare numeric string "2651", which that
        /// whitelist does not contain. The entries are mixed case, unlike the upper-case keys of
        /// ExtendedSensorFanCountMap.
        /// </summary>
        private static readonly string[] MsiCenterBerserkVerifiedOdvpModels = new string[] { "2651", "Raider 16 Max HX B2WJ", "Raider 16 Max HX B2WI", "Raider 16 Max HX B2WH" };

        /// <summary>
        /// Holds mixed-case model names plus two bare numeric strings, "2632" and "2631". A name
        /// here is not a key of ExtendedSensorFanCountMap as written: "Raider 16 Max HX B2WJ"
        /// appears there only as "RAIDER 16 MAX HX B2WJ", and that map compares ordinally, so
        /// matching across the two tables needs upper-casing first.
        /// </summary>
        private static readonly string[] MsiCenterBerserkModelWhitelist = new string[] { "Cyborg 15 B13WGG", "Cyborg 15 B13WGKG", "Cyborg 15 B2RWGG", "Cyborg 15 B2RWGKG", "Cyborg 17 B13WGG", "Cyborg 17 B13WGKG", "Cyborg 17 B2RWGG", "Cyborg 17 B2RWGKG", "Cyborg A17 AI B2HWGKG", "Cyborg A17 AI+ B3HWGKG", "Cyborg A17 AI+ B3XWGKG", "Cyborg A17 AI B2HWGG", "Cyborg A17 AI+ B3HWGG", "Cyborg A17 AI+ B3XWGG", "Cyborg A15 AI B2HWGKG", "Cyborg A15 AI+ B3HWGKG", "Cyborg A15 AI+ B3XWGKG", "Cyborg A15 AI B2HWGG", "Cyborg A15 AI+ B3HWGG", "Cyborg A15 AI+ B3XWGG", "2632", "2631", "Titan 18 HX A2WJ", "Titan 18 HX A2WI", "Titan 18 HX A2WH", "Titan 18 HX Dragon Edition Draco Epic A2WJ", "Titan 18 HX Dragon Edition Draco Epic A2WI", "Titan 18 HX Dragon Edition Draco Epic A2WH", "Raider 18 Max HX A2WJ", "Raider 18 Max HX A2WI", "Raider 18 Max HX A2WH", "Raider 18 HX A2WJ", "Raider 18 HX A2WI", "Raider 18 HX A2WH", "Raider 16 Max HX B2WJ", "Raider 16 Max HX B2WI", "Raider 16 Max HX B2WH", "Raider 16 HX B2WJ", "Raider 16 HX B2WI", "Raider 16 HX B2WH", "Raider 16 HX B2WG", "Raider 16 HX B2WGX", "Raider 16 HX B2WF", "Raider 16 HX B2WE", "Raider A16 HX B9WJ", "Raider A16 HX B9WI", "Raider A16 HX B9WH", "Raider A16 HX B8WJ", "Raider A16 HX B8WI", "Raider A16 HX B8WH", "Stealth 18 HX A2WJ", "Stealth 18 HX A2WI", "Stealth 18 HX A2WH", "Stealth 16 AI+ B3WJ", "Stealth 16 AI+ B3WI", "Stealth 16 AI+ B3WH", "Stealth 16 AI+ B3WG", "Stealth 16 AI+ B3WGX", "Stealth 16 AI+ B3WF", "Stealth 16 AI+ B3WE", "Crosshair 18 HX A2WG", "Crosshair 18 HX A2WGK", "Crosshair 18 HX A2WGXK", "Crosshair 18 HX A2WF", "Crosshair 18 HX A2WFK", "Crosshair 18 HX A2WE", "Crosshair 18 HX A2WEK", "Crosshair 16 Max HX E2WGK", "Crosshair 16 Max HX E2WGXK", "Crosshair 16 Max HX E2WFK", "Crosshair 16 Max HX E2WEK", "Crosshair 16 HX E14WG", "Crosshair 16 HX E14WGK", "Crosshair 16 HX E14WGX", "Crosshair 16 HX E14WGXK", "Crosshair 16 HX E14WF", "Crosshair 16 HX E14WFK", "Crosshair 16 HX E14WE", "Crosshair 16 HX E14WEK", "Crosshair A16 HX E9WGK", "Crosshair A16 HX E9WGXK", "Crosshair A16 HX E9WFK", "Crosshair A16 HX E9WEK", "Crosshair A16 HX E8WGK", "Crosshair A16 HX E8WGXK", "Crosshair A16 HX E8WFK", "Crosshair A16 HX E8WEK", "Cyborg 16 AI+ B3WG", "Cyborg 16 AI+ B3WGK", "Cyborg 16 AI+ B3WGT", "Cyborg 16 AI+ B3WGX", "Cyborg 16 AI+ B3WGXK", "Cyborg 16 AI+ B3WGXT", "Cyborg 16 AI+ B3WF", "Cyborg 16 AI+ B3WFK", "Cyborg 16 AI+ B3WFT", "Cyborg 16 AI+ B3WE", "Cyborg 16 AI+ B3WEK", "Cyborg 16 AI+ B3WET", "Cyborg 15 Max C2WG", "Cyborg 15 Max C2WGX", "Cyborg 15 Max C2WF", "Cyborg 15 Max C2WE", "Cyborg 15 C2WG", "Cyborg 15 C2WGX", "Cyborg 15 C2WF", "Cyborg 15 C2WE", "Cyborg A15 Max C1WG", "Cyborg A15 Max C1WGX", "Cyborg A15 Max C1WF", "Cyborg A15 Max C1WE", "Cyborg A15 C1WG", "Cyborg A15 C1WGX", "Cyborg A15 C1WF", "Cyborg A15 C1WE", "Cyborg 15 Max C13WG", "Cyborg 15 Max C13WF", "Cyborg 15 Max C13WE", "Cyborg 15 C13WF", "Cyborg 15 C13WE", "Cyborg 15 Max C2WGO", "Cyborg 15 Max C2WFO", "Cyborg 15 Max C2WEO", "Cyborg 15 C2WFO", "Cyborg 15 C2WEO", "Cyborg 15 Max C13WGO", "Cyborg 15 Max C13WFO", "Cyborg 15 Max C13WEO", "Cyborg 15 C13WFO", "Cyborg 15 C13WEO", "Crosshair 16 HX MLG Edition E14WGK", "Crosshair 16 HX MLG Edition E14WFK", "Crosshair 16 HX MLG Edition E14WEK", "Cyborg 15 Toy Story Edition C13WE", "Katana 15 HX C14WGK", "Katana 15 HX C14WGKX", "Katana 15 HX C14WFK", "Katana 15 HX C14WEK" };

        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real timestamp, so DateTime.UtcNow minus
        /// this value spans over two thousand years on first use, longer than any cache lifetime.
        /// The field is static and not readonly, so a write from any thread is seen by every
        /// instance.
        /// </summary>
        private static DateTime _gpuDeviceCacheUtc = DateTime.MinValue;

        /// <summary>
        /// Like the other timestamps, this is a 64-bit DateTime, which the language does not
        /// guarantee to read or write atomically. On a 32-bit process a read racing a write can see
        /// a torn value unless both happen under a lock.
        /// </summary>
        private static DateTime _displayGpuConnectionCacheUtc = DateTime.MinValue;

        private static DateTime _gpuModeUefiCacheUtc = DateTime.MinValue;

        /// <summary>
        /// A Lazy built with only a factory uses LazyThreadSafetyMode.ExecutionAndPublication:
        /// BuildExtendedSensorLayoutInfo runs at most once, on the first read of Value, and
        /// concurrent readers wait for that one result. If the factory throws, Lazy caches the
        /// exception and rethrows it on every later read instead of retrying.
        /// </summary>
        private static readonly Lazy<ExtendedSensorLayoutInfo> ExtendedSensorLayout = new Lazy<ExtendedSensorLayoutInfo>(BuildExtendedSensorLayoutInfo);

        /// <summary>
        /// Because loading is deferred until Value is read, LoadExtendedSensorFanCountMap may
        /// depend on static fields declared further down, such as ExtendedSensorFanCountMap. Those
        /// fields are set by then, unless Value is read during type initialization itself.
        /// </summary>
        private static readonly Lazy<Dictionary<string, int>> ExtendedSensorFanCountLookup = new Lazy<Dictionary<string, int>>(LoadExtendedSensorFanCountMap);

        /// <summary>
        /// Array order is the sequence of the four scenario ids. If an index is advanced as (i + 1)
        /// % Length, it runs 0 to 3 and then wraps from default_silent back to default_balanced.
        /// </summary>
        private static readonly string[] ScenarioProfileCycle = new string[] { "default_balanced", "default_performance", "default_battery", "default_silent" };

        /// <summary>
        /// Two value names kept in one array so they can be handled together; the second is
        /// non-ASCII text and is only preserved through Unicode-aware APIs.
        /// </summary>
        private static readonly string[] AutoStartRegistryValueNames = new string[] { "ElneTix", "粑粑控制台" };

        /// <summary>
        /// Five ascending delays in milliseconds. Used as successive waits they add up to 220 +
        /// 1400 + 3500 + 6500 + 9500 = 21120 ms, about 21 s; used as offsets from one start time,
        /// the last falls at 9.5 s. As with every array here, readonly fixes only the reference, so
        /// an element could still be overwritten.
        /// </summary>
        private static readonly int[] KeyboardBacklightFirmwareResumeDelaysMs = new int[] { 220, 1400, 3500, 6500, 9500 };

        /// <summary>
        /// Each int literal in a byte array initializer is a constant conversion, so the compiler
        /// rejects any entry outside 0–255. Iterating the array yields 211 first, then 243.
        /// </summary>
        private static readonly byte[] KeyboardBacklightRegisters = new byte[] { 211, 243 };

        /// <summary>
        /// Five consecutive byte values, 209 through 213, in ascending order.
        /// </summary>
        private static readonly byte[] MsiWmiVgaPowerLimitCommands = new byte[] { 209, 210, 211, 212, 213 };

        /// <summary>
        /// All nine hints are lower case, so a case-sensitive comparison matches only after the
        /// device name is lower-cased. For example, an ordinal Contains test finds "touch pad" in
        /// "HID-compliant touch pad" only once that name has been lower-cased.
        /// </summary>
        private static readonly string[] DirectTouchpadDeviceNameHints = new string[] { "touchpad", "touch pad", "precision touchpad", "synaptics", "elan", "alps", "asus precision touchpad", "msi precision touchpad", "hid-compliant touch pad" };

        /// <summary>
        /// Holds six markers, two GUID strings and four words, all upper case. A case-sensitive
        /// test against them therefore needs the searched text upper-cased first.
        /// </summary>
        private static readonly string[] MsiHotkeyEventMarkers = new string[] { "B6F3EEF2-3D2F-49DC-9DE3-85BCE18C62F2", "5B3CC38A-40D9-7245-8AE6-1145B751BE3F", "MSI", "WIND", "HOTKEY", "TOUCHPAD" };

        /// <summary>
        /// Seven candidate class names in a fixed order. "MSI_Event" and "MSI_EVENT" differ only in
        /// letter case, so they count as distinct entries under any ordinal comparison.
        /// </summary>
        private static readonly string[] MsiHotkeyEventClassCandidates = new string[] { "WMIEvent", "MSIEvent", "MSI_Event", "MSI_EVENT", "MsiHotkeyEvent", "MSIHotkey_Event", "WMIACPIEvent" };

        /// <summary>
        /// Starts at DateTime.MinValue, so an age computed from it is enormous until the first real
        /// check stores a time.
        /// </summary>
        private static DateTime _diagnosticsFlagCheckedUtc = DateTime.MinValue;

        /// <summary>
        /// The explicit false matches bool's default. This flag and _diagnosticsFlagCheckedUtc are
        /// separate fields, so updating both is not one atomic step. A thread can observe a new
        /// timestamp with the old flag, or the reverse, unless both are read and written under one
        /// lock.
        /// </summary>
        private static bool _diagnosticsFlagEnabled = false;

        /// <summary>
        /// Keys use StringComparer.Ordinal, so lookups are exact and case-sensitive: "Raider 16 HX
        /// B2WE" misses, while "RAIDER 16 HX B2WE" returns 3. Ordinal matching does not collapse
        /// spacing either, which is why "TITAN GT77HX 13VI" and "TITAN GT77 HX 13VI" are separate
        /// keys. Every value shown is 1, 3 or 4. The initializer uses indexer assignment, so a
        /// repeated key would silently overwrite the earlier value rather than throw as Add would.
        /// </summary>
        private static readonly Dictionary<string, int> ExtendedSensorFanCountMap = new Dictionary<string, int>(StringComparer.Ordinal) { ["GT76 TITAN DT 9SG"] = 4, ["GT76 TITAN DT 9SF"] = 4, ["GT76 TITAN 9SG"] = 4, ["GT76 TITAN 9SF"] = 4, ["GT76 TITAN DT 10SGS"] = 4, ["GT76 TITAN DT 10SFS"] = 4, ["GT76 TITAN 10SF"] = 4, ["GT76 TITAN 10SG"] = 4, ["TITAN GT77 12UHS"] = 4, ["TITAN GT77 12UH"] = 4, ["TITAN GT77 12UGS"] = 4, ["TITAN GT77HX 13VI"] = 4, ["TITAN GT77HX 13VH"] = 4, ["TITAN GT77 HX 13VI"] = 4, ["TITAN GT77 HX 13VH"] = 4, ["GS75 STEALTH 9SG"] = 3, ["GS75 STEALTH 9SF"] = 3, ["GS75 STEALTH 9SE"] = 3, ["GS75 STEALTH 9SD"] = 3, ["GS65 STEALTH 9SG"] = 3, ["GS65 STEALTH 9SF"] = 3, ["GS65 STEALTH 9SE"] = 3, ["GS65 STEALTH 9SD"] = 3, ["GS66 STEALTH 10SG"] = 3, ["GS66 STEALTH 10SF"] = 3, ["GS66 STEALTH 10SE"] = 3, ["GS66 STEALTH 10SD"] = 3, ["GS66 STEALTH 10SGS"] = 3, ["GS66 STEALTH 10SFS"] = 3, ["GS66 STEALTH 10SES"] = 3, ["GS66 STEALTH 10SCS"] = 3, ["GS75 STEALTH 10SG"] = 3, ["GS75 STEALTH 10SF"] = 3, ["GS75 STEALTH 10SE"] = 3, ["GS75 STEALTH 10SD"] = 3, ["GS75 STEALTH 10SGS"] = 3, ["GS75 STEALTH 10SFS"] = 3, ["GS75 STEALTH 10SES"] = 3, ["GS75 STEALTH 10SCS"] = 3, ["GS66 STEALTH 10UH"] = 3, ["GS66 STEALTH 10UG"] = 3, ["GS66 STEALTH 10UE"] = 3, ["GS66 STEALTH 10UHZ"] = 3, ["GS66 STEALTH 10UGZ"] = 3, ["GS66 STEALTH 10UEZ"] = 3, ["GS66 STEALTH 11UE"] = 3, ["GS66 STEALTH 11UF"] = 3, ["GS66 STEALTH 11UG"] = 3, ["GS66 STEALTH 11UH"] = 3, ["GS76 STEALTH 11UE"] = 3, ["GS76 STEALTH 11UF"] = 3, ["GS76 STEALTH 11UG"] = 3, ["GS76 STEALTH 11UH"] = 3, ["STEALTH GS66 12UHS"] = 3, ["STEALTH GS66 12UH"] = 3, ["STEALTH GS66 12UGS"] = 3, ["STEALTH GS66 12UG"] = 3, ["STEALTH GS66 12UE"] = 3, ["STEALTH 15STUDIO A13VF"] = 3, ["STEALTH 15STUDIO A13VE"] = 3, ["STEALTH 15STUDIO A13UD"] = 3, ["STEALTH 15STUDIO A12VF"] = 3, ["STEALTH 15STUDIO A12VE"] = 3, ["STEALTH 15STUDIO A12UDX"] = 3, ["STEALTH 15 STUDIO A13VF"] = 3, ["STEALTH 15 STUDIO A13VE"] = 3, ["STEALTH 15 STUDIO A13UD"] = 3, ["STEALTH 15 STUDIO A12VF"] = 3, ["STEALTH 15 STUDIO A12VE"] = 3, ["STEALTH 15 STUDIO A12UDX"] = 3, ["STEALTH 15 A13UCX"] = 3, ["STEALTH 15 A13UDX"] = 3, ["STEALTH 15 A13VE"] = 3, ["STEALTH 15 A13VG"] = 3, ["STEALTH 15 A13VF"] = 3, ["STEALTH 15 A13UCXK"] = 3, ["STEALTH 15 A13UDXK"] = 3, ["STEALTH 15 A13VEK"] = 3, ["STEALTH 15 A13VFK"] = 3, ["STEALTH 15 A13VGK"] = 3, ["STEALTH 15 A12UCX"] = 3, ["STEALTH 15 A12UDX"] = 3, ["STEALTH 15 A12VE"] = 3, ["STEALTH 15 A12VF"] = 3, ["STEALTH 15 A12VG"] = 3, ["GF63 THIN 9SC"] = 1, ["GF63 THIN 9RCX"] = 1, ["GF63 THIN 9RC"] = 1, ["GF63 THIN 10SCSR"] = 1, ["GF63 THIN 10SCS"] = 1, ["GF63 THIN 10SCXR"] = 1, ["GF63 THIN 10SCX"] = 1, ["GF63 THIN 9SCSR"] = 1, ["GF63 THIN 9SCS"] = 1, ["GF63 THIN 9SCXR"] = 1, ["GF63 THIN 9SCX"] = 1, ["GF63 THIN 10UB"] = 1, ["GF63 THIN 10SC"] = 1, ["GF63 THIN 10UC"] = 1, ["GF63 THIN 10UD"] = 1, ["GF63 THIN 11UD"] = 1, ["GF63 THIN 11UC"] = 1, ["GF63 THIN 11SC"] = 1, ["GF63 THIN 11UCX"] = 1, ["THIN GF63 12HW"] = 1, ["THIN GF63 12VF"] = 1, ["THIN GF63 12VE"] = 1, ["THIN GF63 12UDX"] = 1, ["THIN GF63 12UCX"] = 1, ["THIN GF63 12UC"] = 1, ["THIN GF63 13VF"] = 1, ["THIN GF63 13VE"] = 1, ["THIN GF63 13UDX"] = 1, ["THIN GF63 13UCX"] = 1, ["THIN GF63 13UC"] = 1, ["THIN GF63 12VG"] = 1, ["THIN GF63 13VG"] = 1, ["GV15 THIN 11SCV"] = 1, ["P75 CREATOR 9SF"] = 3, ["P75 CREATOR 8SF"] = 3, ["P75 CREATOR 9SE"] = 3, ["P75 CREATOR 8SE"] = 3, ["P75 CREATOR 9SD"] = 3, ["P75 CREATOR 8SD"] = 3, ["P75 CREATOR 9SC"] = 3, ["P75 CREATOR 8SC"] = 3, ["P65 CREATOR 9SF"] = 3, ["P65 CREATOR 9SE"] = 3, ["P65 CREATOR 8SF"] = 3, ["P65 CREATOR 8SE"] = 3, ["P65 CREATOR 9SD"] = 3, ["P65 CREATOR 8SD"] = 3, ["P65 CREATOR 9SC"] = 3, ["P65 CREATOR 8SC"] = 3, ["P65 CREATOR 8RF"] = 3, ["P65 CREATOR 8RE"] = 3, ["P65 CREATOR 8RD"] = 3, ["PS42 MODERN 8MO"] = 1, ["PS42 8M"] = 1, ["CREATOR 17 A10SGS"] = 3, ["CREATOR 17 A10SFS"] = 3, ["CREATOR 17 A10SF"] = 3, ["CREATOR 17 A10SE"] = 3, ["CREATOR 17 A10SD"] = 3, ["CREATOR 17 A10SCS"] = 3, ["CREATOR 17 B11UE"] = 3, ["CREATOR 17 B11UG"] = 3, ["CREATOR 17 B11UH"] = 3, ["CREATOR 15 A10SGS"] = 3, ["CREATOR 15 A10SFS"] = 3, ["CREATOR 15 A10SF"] = 3, ["CREATOR 15 A10SE"] = 3, ["CREATOR 15 A10SD"] = 3, ["CREATOR 15 A10SCS"] = 3, ["CREATOR 15 A10SGST"] = 3, ["CREATOR 15 A10SFST"] = 3, ["CREATOR 15 A10SFT"] = 3, ["CREATOR 15 A10SET"] = 3, ["CREATOR 15 A10SDT"] = 3, ["CREATOR 15 A10SCST"] = 3, ["CREATOR 15 A10UH"] = 3, ["CREATOR 15 A10UHT"] = 3, ["CREATOR 15 A10UG"] = 3, ["CREATOR 15 A10UGT"] = 3, ["CREATOR 15 A10UE"] = 3, ["CREATOR 15 A10UET"] = 3, ["CREATOR 15 A10UHZ"] = 3, ["CREATOR 15 A10UHTZ"] = 3, ["CREATOR 15 A10UGZ"] = 3, ["CREATOR 15 A10UGTZ"] = 3, ["CREATOR 15 A10UEZ"] = 3, ["CREATOR 15 A10UETZ"] = 3, ["CREATOR M14 A12VF"] = 1, ["CREATOR M14 A12VE"] = 1, ["CREATOR M14 A12UDX"] = 1, ["CREATOR M14 A12UCX"] = 1, ["CREATOR M14 A13VF"] = 1, ["CREATOR M14 A13VE"] = 1, ["CREATOR M14 A13UDX"] = 1, ["CREATOR M14 A13UCX"] = 1, ["CREATORPRO X17HX A13VM"] = 4, ["CREATORPRO X17HX A13VK"] = 4, ["CREATORPRO X17 HX A13VM"] = 4, ["CREATORPRO X17 HX A13VK"] = 4, ["CREATOR Z17HXSTUDIO A13VGT"] = 3, ["CREATOR Z17HXSTUDIO A13VFT"] = 3, ["CREATOR Z17HXSTUDIO A13VET"] = 3, ["CREATOR Z17HXSTUDIO A13UDXT"] = 3, ["CREATOR Z17HXSTUDIO A13UCXT"] = 3, ["CREATOR Z17HX STUDIO A13VGT"] = 3, ["CREATOR Z17HX STUDIO A13VFT"] = 3, ["CREATOR Z17HX STUDIO A13VET"] = 3, ["CREATOR Z17HX STUDIO A13UDXT"] = 3, ["CREATOR Z17HX STUDIO A13UCXT"] = 3, ["CREATORPRO Z17HXSTUDIO A13VKT"] = 3, ["CREATORPRO Z17HXSTUDIO A13VJT"] = 3, ["CREATORPRO Z17HXSTUDIO A13VIT"] = 3, ["CREATORPRO Z17HXSTUDIO A13VHT"] = 3, ["CREATORPRO Z17HX STUDIO A13VKT"] = 3, ["CREATORPRO Z17HX STUDIO A13VJT"] = 3, ["CREATORPRO Z17HX STUDIO A13VIT"] = 3, ["CREATORPRO Z17HX STUDIO A13VHT"] = 3, ["WS75 9TL"] = 3, ["WS75 9TK"] = 3, ["WS75 9TJ"] = 3, ["WS65 9TL"] = 3, ["WS65 9TK"] = 3, ["WS65 9TJ"] = 3, ["WS65 9TM"] = 3, ["WS75 10TM"] = 3, ["WS75 10TL"] = 3, ["WS75 10TK"] = 3, ["WS66 10TM"] = 3, ["WS66 10TL"] = 3, ["WS66 10TK"] = 3, ["WS66 10TMT"] = 3, ["WS66 10TLT"] = 3, ["WS66 10TKT"] = 3, ["WF65 10TJ"] = 1, ["WF65 10TI"] = 1, ["WF65 10TH"] = 1, ["WS66 11UM"] = 3, ["WS66 11UK"] = 3, ["WS66 11UMT"] = 3, ["WS66 11UKT"] = 3, ["WS76 11UM"] = 3, ["WS76 11UK"] = 3, ["RAIDER 16 MAX HX B2WJ"] = 3, ["RAIDER 16 MAX HX B2WI"] = 3, ["RAIDER 16 MAX HX B2WH"] = 3, ["RAIDER 16 HX B2WJ"] = 3, ["RAIDER 16 HX B2WI"] = 3, ["RAIDER 16 HX B2WH"] = 3, ["RAIDER 16 HX B2WGX"] = 3, ["RAIDER 16 HX B2WG"] = 3, ["RAIDER 16 HX B2WF"] = 3, ["RAIDER 16 HX B2WE"] = 3 };

        /// <summary>
        /// Sharing one options instance lets System.Text.Json reuse its cached type metadata across
        /// calls. Once used for serialization the instance becomes read-only, and changing a
        /// property afterwards throws InvalidOperationException. WhenWritingNull drops only
        /// null-valued members; an int 0 or a bool false is still written.
        /// </summary>
        private static readonly JsonSerializerOptions MonitorPushJsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Fixed at true once the type initializes; being static readonly, ordinary code cannot
        /// reassign it afterwards.
        /// </summary>
        private static readonly bool MsiCenterOsdObserveOnly = true;

        /// <summary>
        /// Holds 38 descriptors, each with an id, a source, an English label and a Chinese label.
        /// Thirty pass an MsiCenterOsdWmiEventCode and eight pass a plain string, "MicVolume" or
        /// "KeyboardHook", so the factory accepts both forms. Codes are not unique: microphone-on
        /// and microphone-off both carry MicrophoneMute, and webcam-on/off and fnlock-on/off each
        /// share one code, whereas touchpad-on and touchpad-off have distinct codes. A first-match
        /// search by MicrophoneMute therefore lands on microphone-on.
        /// </summary>
        private static readonly MsiCenterOsdEventDescriptor[] MsiCenterOsdEventDescriptors = new MsiCenterOsdEventDescriptor[] { MsiCenterOsdEvent("turn-on-camera-ap", MsiCenterOsdWmiEventCode.TurnOnCameraAP, "Camera AP", "摄像头应用"), MsiCenterOsdEvent("cooler-boost", MsiCenterOsdWmiEventCode.CoolerBoost, "Cooler Boost", "强冷"), MsiCenterOsdEvent("monitor-off-modern-standby", MsiCenterOsdWmiEventCode.MonitorOffModernStandby, "Monitor Off", "关闭屏幕"), MsiCenterOsdEvent("fnkey", MsiCenterOsdWmiEventCode.FnKeyPress, "Fn Key", "Fn 快捷键"), MsiCenterOsdEvent("webcam-lock", MsiCenterOsdWmiEventCode.WebcamLock, "Webcam Lock", "摄像头锁定"), MsiCenterOsdEvent("pd-on", MsiCenterOsdWmiEventCode.PdOn, "PD On", "PD 供电"), MsiCenterOsdEvent("media-player", MsiCenterOsdWmiEventCode.MediaPlayer, "Media Player", "媒体控制"), MsiCenterOsdEvent("microphone-on", MsiCenterOsdWmiEventCode.MicrophoneMute, "Microphone", "麦克风开启"), MsiCenterOsdEvent("microphone-off", MsiCenterOsdWmiEventCode.MicrophoneMute, "Microphone", "麦克风关闭"), MsiCenterOsdEvent("laptop-mode", MsiCenterOsdWmiEventCode.LaptopMode, "Laptop Mode", "笔记本模式"), MsiCenterOsdEvent("shifting-speed", MsiCenterOsdWmiEventCode.ShiftingSpeed, "Shifting Speed", "性能模式"), MsiCenterOsdEvent("slate-mode", MsiCenterOsdWmiEventCode.SlateMode, "Slate Mode", "平板形态"), MsiCenterOsdEvent("online-broadcasting", MsiCenterOsdWmiEventCode.OnlineBroadcasting, "Online Broadcasting", "直播模式"), MsiCenterOsdEvent("graphics-switch", MsiCenterOsdWmiEventCode.GraphicsSwitch, "Graphics Switch", "显卡模式"), MsiCenterOsdEvent("screen-rotate", MsiCenterOsdWmiEventCode.ScreenRotate, "Screen Rotate", "屏幕旋转"), MsiCenterOsdEvent("touchpad-on", MsiCenterOsdWmiEventCode.TouchpadOsdOn, "Touchpad", "触摸板开启"), MsiCenterOsdEvent("touchpad-off", MsiCenterOsdWmiEventCode.TouchpadOsdOff, "Touchpad", "触摸板关闭"), MsiCenterOsdEvent("berserk-mode-on", MsiCenterOsdWmiEventCode.BerserkModeOn, "Berserk Mode", "狂暴模式"), MsiCenterOsdEvent("monitor-off-new", MsiCenterOsdWmiEventCode.MonitorOffNew, "Monitor Off", "关闭屏幕"), MsiCenterOsdEvent("bluetooth", MsiCenterOsdWmiEventCode.Bluetooth, "Bluetooth", "蓝牙"), MsiCenterOsdEvent("webcam-on", MsiCenterOsdWmiEventCode.Webcam, "Webcam", "摄像头开启"), MsiCenterOsdEvent("webcam-off", MsiCenterOsdWmiEventCode.Webcam, "Webcam", "摄像头关闭"), MsiCenterOsdEvent("fnlock-on", MsiCenterOsdWmiEventCode.FnLock, "Fn Lock", "Fn Lock 开启"), MsiCenterOsdEvent("fnlock-off", MsiCenterOsdWmiEventCode.FnLock, "Fn Lock", "Fn Lock 关闭"), MsiCenterOsdEvent("tablet-mode", MsiCenterOsdWmiEventCode.TabletMode, "Tablet Mode", "平板模式"), MsiCenterOsdEvent("wifi", MsiCenterOsdWmiEventCode.Wifi, "Wi-Fi", "无线网络"), MsiCenterOsdEvent("usb-device-abnormal", MsiCenterOsdWmiEventCode.UsbDeviceAbnormal, "USB Device Abnormal", "USB 设备异常"), MsiCenterOsdEvent("user-define", MsiCenterOsdWmiEventCode.UserDefine, "User Define", "自定义快捷键"), MsiCenterOsdEvent("tablet-mode-recover", MsiCenterOsdWmiEventCode.TabletModeRecover, "Tablet Mode Recover", "平板模式恢复"), MsiCenterOsdEvent("user-define-2", MsiCenterOsdWmiEventCode.UserDefine2, "User Define 2", "自定义快捷键 2"), MsiCenterOsdEvent("mic-volume-0", "MicVolume", "Mic Volume", "麦克风音量 0"), MsiCenterOsdEvent("mic-volume-30", "MicVolume", "Mic Volume", "麦克风音量 30"), MsiCenterOsdEvent("mic-volume-60", "MicVolume", "Mic Volume", "麦克风音量 60"), MsiCenterOsdEvent("mic-volume-100", "MicVolume", "Mic Volume", "麦克风音量 100"), MsiCenterOsdEvent("numlock-on", "KeyboardHook", "Num Lock", "数字锁定开启"), MsiCenterOsdEvent("numlock-off", "KeyboardHook", "Num Lock", "数字锁定关闭"), MsiCenterOsdEvent("capslock-on", "KeyboardHook", "Caps Lock", "大写锁定开启"), MsiCenterOsdEvent("capslock-off", "KeyboardHook", "Caps Lock", "大写锁定关闭") };

        /// <summary>
        /// Holds 23 commands whose codes are strings, not numbers, so matching is textual: "21"
        /// matches, but "021" or " 21" does not. Codes ascend in blocks 21–25, 81–85, 111–114,
        /// 211–215 and 223–226; a value in a gap, such as 220, has no entry. This initializer calls
        /// a static factory during type initialization, when static fields declared below it, such
        /// as OfficialShortcutOsdShortcuts, are still null.
        /// </summary>
        private static readonly MsiCenterLegacyOsdCommandDescriptor[] MsiCenterLegacyOsdCommandDescriptors = new MsiCenterLegacyOsdCommandDescriptor[] { MsiCenterLegacyCommand("21", "User Scenario Super Battery"), MsiCenterLegacyCommand("22", "User Scenario Silent"), MsiCenterLegacyCommand("23", "User Scenario Balanced"), MsiCenterLegacyCommand("24", "User Scenario Extreme Performance"), MsiCenterLegacyCommand("25", "Smart Auto"), MsiCenterLegacyCommand("81", "AI Window 1"), MsiCenterLegacyCommand("82", "AI Window 2"), MsiCenterLegacyCommand("83", "AI Window 3"), MsiCenterLegacyCommand("84", "AI Window 4"), MsiCenterLegacyCommand("85", "AI Window 5"), MsiCenterLegacyCommand("111", "AI WindowM 1"), MsiCenterLegacyCommand("112", "AI WindowM 2"), MsiCenterLegacyCommand("113", "AI WindowM 3"), MsiCenterLegacyCommand("114", "AI WindowM 4"), MsiCenterLegacyCommand("211", "Lite OSD 1"), MsiCenterLegacyCommand("212", "Lite OSD 2"), MsiCenterLegacyCommand("213", "Lite OSD 3"), MsiCenterLegacyCommand("214", "Lite OSD 4"), MsiCenterLegacyCommand("215", "Lite OSD 5"), MsiCenterLegacyCommand("223", "Lite OSD Silent"), MsiCenterLegacyCommand("224", "Lite OSD Balanced"), MsiCenterLegacyCommand("225", "Lite OSD Extreme Performance"), MsiCenterLegacyCommand("226", "Lite OSD Smart Auto") };

        /// <summary>
        /// Four delays starting at 0, so the first attempt can run at once. Taken as successive
        /// waits the total is 0 + 60 + 160 + 320 = 540 ms; taken as offsets, the last attempt falls
        /// 320 ms after the first.
        /// </summary>
        private static readonly int[] LockKeyOsdRetryDelaysMs = new int[] { 0, 60, 160, 320 };

        /// <summary>
        /// Holds 23 shortcut descriptors. Each call passes an id, a title and a status text, which
        /// is empty only for fnkey, then a category. Next comes a second key that is null except
        /// for f4-touchpad, f7-user-scenario, f8-keyboard-backlight and fn-up-cooler-boost. The
        /// calls end with the named fallbackLevelHit flag, an int array of one to four values, and
        /// one to four lower-case phrases. win-printscreen and fn-printscreen carry the identical
        /// array {44, 44} and the same category, so only their ids, titles and phrases tell them
        /// apart. As the last initializer, it runs after every other static field here is set.
        /// </summary>
        private static readonly OfficialShortcutOsdDescriptor[] OfficialShortcutOsdShortcuts = new OfficialShortcutOsdDescriptor[] { OfficialShortcut("fnkey", "Fn", "", "fnlock", null, fallbackLevelHit: false, new int[1] { 11 }, "fn key", "fnkey", "fn pressed"), OfficialShortcut("fn-esc", "Fn Lock", "已切换", "fnlock", null, fallbackLevelHit: false, new int[1] { 27 }, "fn lock", "quick fn", "fn launch"), OfficialShortcut("f1-mute", "扬声器静音", "已触发", "volume", null, fallbackLevelHit: true, new int[2] { 112, 173 }, "mute", "speaker"), OfficialShortcut("f2-volume-down", "音量降低", "已触发", "volume", null, fallbackLevelHit: true, new int[2] { 113, 174 }, "volume down"), OfficialShortcut("f3-volume-up", "音量提高", "已触发", "volume", null, fallbackLevelHit: true, new int[2] { 114, 175 }, "volume up"), OfficialShortcut("f4-touchpad", "触摸板", "已切换", "touchpad", "touchpad", fallbackLevelHit: false, new int[4] { 8, 115, 131, 190 }, "touchpad", "touch pad"), OfficialShortcut("f5-microphone", "麦克风", "已切换", "microphone", null, fallbackLevelHit: true, new int[1] { 116 }, "microphone", "mic mute"), OfficialShortcut("f6-bluetooth", "蓝牙设置", "已触发", "bluetooth", null, fallbackLevelHit: false, new int[1] { 117 }, "bluetooth"), OfficialShortcut("f7-user-scenario", "情景模式", "已切换", "status", "scenarioMode", fallbackLevelHit: false, new int[1] { 118 }, "user scenario", "scenario", "shift mode"), OfficialShortcut("f8-keyboard-backlight", "键盘亮度", "已切换", "backlight", "keyboardBacklightFirmware", fallbackLevelHit: false, new int[1] { 119 }, "keyboard backlight", "backlight"), OfficialShortcut("f9-brightness-down", "屏幕亮度降低", "已触发", "brightness", null, fallbackLevelHit: true, new int[1] { 120 }, "brightness down", "lcd brightness down"), OfficialShortcut("f10-brightness-up", "屏幕亮度提高", "已触发", "brightness", null, fallbackLevelHit: true, new int[1] { 121 }, "brightness up", "lcd brightness up"), OfficialShortcut("f11-display-output", "显示输出", "已切换", "display", null, fallbackLevelHit: false, new int[1] { 122 }, "display output", "project", "monitor"), OfficialShortcut("win-printscreen", "屏幕截图", "已保存", "screenshot", null, fallbackLevelHit: true, new int[2] { 44, 44 }, "win+prtscr", "win + prtscr", "screen capture"), OfficialShortcut("fn-printscreen", "截图工具", "已触发", "screenshot", null, fallbackLevelHit: false, new int[2] { 44, 44 }, "snip", "snip & sketch", "snipping"), OfficialShortcut("fn-menu", "上下文菜单", "已触发", "context", null, fallbackLevelHit: true, new int[1] { 93 }, "context menu", "copilot", "menu key"), OfficialShortcut("fn-b-break", "Break", "已触发", "keyboard", null, fallbackLevelHit: false, new int[1] { 66 }, "break"), OfficialShortcut("fn-p-pause", "Pause", "已触发", "media", null, fallbackLevelHit: true, new int[2] { 80, 19 }, "pause"), OfficialShortcut("fn-l-scroll-lock", "Scroll Lock", "已切换", "lock", null, fallbackLevelHit: true, new int[2] { 76, 145 }, "scroll lock"), OfficialShortcut("fn-up-cooler-boost", "风扇模式", "强冷", "fan", "fanMode", fallbackLevelHit: false, new int[1] { 38 }, "cooler boost", "fan boost", "full fan", "full speed"), OfficialShortcut("fn-down-crosshair", "准星", "已切换", "crosshair", null, fallbackLevelHit: false, new int[1] { 40 }, "crosshair", "true color"), OfficialShortcut("fn-left-media", "媒体播放/暂停", "已触发", "media", null, fallbackLevelHit: true, new int[2] { 37, 179 }, "play pause", "play/pause", "media"), OfficialShortcut("fn-right-sleep", "睡眠", "已触发", "sleep", null, fallbackLevelHit: true, new int[2] { 39, 95 }, "sleep") };
    }
}
