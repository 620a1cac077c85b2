/*
 * Exercises the keyboard lighting controller's private rules through reflection: Call finds a
 * method by name and argument list and invokes it, Field reads a private field, and Parse turns
 * camelCase JSON into an apply request. Requests handed to the report and frame builders are run
 * through NormalizeRequest first. HidDeviceInfo objects are built by hand, so the frame builders
 * and the resume check run without hardware. The persistence tests share the known-state and
 * host-handoff files on disk, which they delete when done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ElneTix.Core;
using Xunit;
using Controller = ElneTix.Core.MsiKeyboardLightingController;

namespace ElneTix.Tests
{
    /// <summary>
    /// The lighting rules are private to the controller; these tests call them by name, the way
    /// BuildState, Apply and the idle and host paths do.
    /// </summary>
    public class KeyboardLightingTests
    {
        /// <summary>
        /// Covers every visibility, static and instance, so the one helper reaches private statics
        /// and instance methods alike.
        /// </summary>
        private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;

        private static object Call(object target, string name, params object[] args)
        {
            var type = typeof(Controller);
            // An overload fits when the counts match and each argument is null, an instance of the
            // parameter type, or bound to a value-type parameter; Single throws if none or several
            // fit.
            var method = type.GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length
                && m.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i]) || p.ParameterType.IsValueType).All(ok => ok));
            return method.Invoke(target, args);
        }

        private static object Field(object target, string name)
        {
            // Pass null as the target for static fields.
            return typeof(Controller).GetField(name, Any).GetValue(target);
        }

        private static Controller.LightingApplyRequest Parse(string json)
        {
            // CamelCase naming binds JSON keys such as idleShowAfter to the request's properties.
            return JsonSerializer.Deserialize<Controller.LightingApplyRequest>(json, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }

        [Fact]
        public void BuildState_WithoutAnyLightingDevice_IsUnsupportedWithItsMessage()
        {
            using (var controller = new Controller())
            {
                // With no HID device found, the state is built anyway and still carries preview
                // profiles, while Apply and Cancel both fail.
                var state = controller.BuildState();

                Assert.False(state.supported);
                Assert.Equal("none", state.deviceType);
                Assert.Equal("未检测到可控制的 MSI 键盘灯效设备。", state.message);
                Assert.False(state.canSave);
                Assert.NotEmpty(state.previewProfiles);
                Assert.False(controller.Apply("{\"effect\":\"steady\"}").success);
                Assert.False(controller.Cancel().success);
            }
        }

        [Fact]
        public void NormalizeRequest_ClampsAndDefaultsByDeviceType()
        {
            // Mystic Light caps brightness at 10 and speed at 40, lowercases layer and reactive
            // mode, shortens 5 minutes to 5m, and replaces an unreadable color with its default.
            var mystic = (Controller.LightingApplyRequest)Call(null, "NormalizeRequest", Parse("{\"layer\":\"IDLE\",\"brightness\":15,\"speed\":99,\"idleShowAfter\":\"5 minutes\",\"reactiveMode\":\"Ripple\",\"color\":\"bad\"}"), "msi-mystic-light");
            // The native type floors speed at 0 and, with no color given, uses its own default for
            // both the color and a one-entry palette.
            var native = (Controller.LightingApplyRequest)Call(null, "NormalizeRequest", Parse("{\"layer\":\"reactive\",\"speed\":-3}"), "steelseries-native");

            Assert.Equal("idle", mystic.layer);
            Assert.Equal(10, mystic.brightness);
            Assert.Equal(40, mystic.speed);
            Assert.Equal("5m", mystic.idleShowAfter);
            Assert.Equal("ripple", mystic.reactiveMode);
            Assert.Equal("#D23D1D", mystic.color);
            Assert.Equal(0, native.speed);
            Assert.Equal("#00FFFF", native.color);
            Assert.Equal(new[] { "#00FFFF" }, native.palette);
        }

        [Fact]
        public void EffectCatalog_FollowsTheProductRoute()
        {
            // Ids lists the effect ids the catalog offers for a device type and product id.
            IEnumerable<string> Ids(string type, ushort pid) => ((IEnumerable)Call(null, "BuildEffectCatalog", type, pid)).Cast<Controller.LightingEffectDefinition>().Select(e => e.id);

            // Within one device type the product id decides: 0x2062 gets firmware-flow, while
            // 0x204E gets gold-splash instead.
            Assert.Contains("firmware-flow", Ids("steelseries-native", 0x2062));
            Assert.DoesNotContain("firmware-flow", Ids("steelseries-native", 0x204E));
            Assert.Contains("gold-splash", Ids("steelseries-native", 0x204E));
            Assert.Contains("disco-mode", Ids("steelseries-fw-basic", 0x1122));
            Assert.Contains("bouncy-ball", Ids("msi-mystic-light", 0));
            Assert.True((bool)Call(null, "UsesSteelSeriesNativeAnimatedEffect", "prism-flow"));
            Assert.False((bool)Call(null, "UsesSteelSeriesNativeAnimatedEffect", "steady"));
        }

        [Fact]
        public void Reports_CarryTheCommandAndValuesOfEachDeviceType()
        {
            var request = (Controller.LightingApplyRequest)Call(null, "NormalizeRequest", Parse("{\"effect\":\"steady\",\"color\":\"#102030\",\"brightness\":10,\"zone\":\"zone-3\"}"), "twenty-four-zone");

            // Layout traced: 0x02, 0x04, then R, G and B of #102030, then brightness 10, padded to
            // 64 bytes.
            var mystic = (byte[])Call(null, "BuildMsiMysticLightSteadyReport", request);
            Assert.Equal(new byte[] { 0x02, 0x04, 0x10, 0x20, 0x30, 10 }, mystic.Take(6));
            Assert.Equal(64, mystic.Length);

            // zone-3 sets bit 2 (1 << 2 = 4); all sets one bit per zone, 24 bits for
            // twenty-four-zone and 4 for four-zone.
            uint flags = (uint)Call(null, "BuildZoneFlags", "zone-3", "twenty-four-zone");
            Assert.Equal(4u, flags);
            Assert.Equal(0xFFFFFFu, (uint)Call(null, "BuildZoneFlags", "all", "twenty-four-zone"));
            Assert.Equal(0xFu, (uint)Call(null, "BuildZoneFlags", "all", "four-zone"));
            // The select report carries the flags as four bytes, low byte first (4, 0, 0, 0),
            // followed by the zone count 24.
            var select = (byte[])Call(null, "BuildSelectZoneReport", "twenty-four-zone", flags);
            Assert.Equal(new byte[] { 0x02, 0x07, 4, 0, 0, 0, 24 }, select.Take(7));
            // A zone command report is 0x02 followed by the given command byte.
            Assert.Equal(new byte[] { 0x02, 0xA0 }, ((byte[])Call(null, "BuildZoneCommandReport", (byte)0xA0)).Take(2));

            // Built without arguments: 65 bytes with 0x0D at index 1.
            var restart = (byte[])Call(null, "BuildSteelSeriesKlc071RestartActiveReport");
            Assert.Equal(65, restart.Length);
            Assert.Equal(0x0D, restart[1]);
        }

        [Fact]
        public void SteelSeriesFrames_LightTheZoneOnly_AndSplitIntoDirectWriteReports()
        {
            // HidDeviceInfo is private, so it is created and filled by reflection; only the type
            // and product id are set.
            var device = Activator.CreateInstance(typeof(Controller).GetNestedType("HidDeviceInfo", BindingFlags.NonPublic));
            device.GetType().GetProperty("DeviceType").SetValue(device, "steelseries-native");
            device.GetType().GetProperty("ProductId").SetValue(device, (ushort)0x204E);
            var request = (Controller.LightingApplyRequest)Call(null, "NormalizeRequest", Parse("{\"effect\":\"steady\",\"color\":\"#FF0000\",\"brightness\":10,\"zone\":\"arrows\"}"), "steelseries-native");

            // The frame maps each HID code to a color object; a code counts as lit when its red is
            // 255, which brightness 10 leaves at full value for #FF0000.
            var frame = (IDictionary)Call(null, "BuildSteelSeriesFrame", device, request, 0);
            var lit = frame.Keys.Cast<byte>().Where(code => (byte)frame[code].GetType().GetProperty("R").GetValue(frame[code]) == 255).ToList();
            Assert.Equal(new byte[] { 0x4F, 0x50, 0x51, 0x52 }, lit.OrderBy(code => code));
            // The first numbered lightbar segment is the lightbar's first code, not the logo's.
            var lightbar = (Controller.LightingApplyRequest)Call(null, "NormalizeRequest", Parse("{\"effect\":\"steady\",\"color\":\"#FF0000\",\"brightness\":10,\"zone\":\"lightbar-zone-1\"}"), "steelseries-native");
            Assert.Equal(new byte[] { 0x8D }, LitCodes((IDictionary)Call(null, "BuildSteelSeriesFrame", device, lightbar, 0)));

            // The frame is split into 525-byte reports, each with its entry count at byte 2; the
            // counts add up to the frame size, and the first report has 0x0C at byte 1.
            var reports = ((IEnumerable)Call(null, "BuildSteelSeriesDirectWriteReports", frame)).Cast<byte[]>().ToList();
            Assert.All(reports, report => Assert.Equal(525, report.Length));
            Assert.Equal(frame.Count, reports.Sum(report => report[2]));
            Assert.Equal(0x0C, reports[0][1]);
        }

        private static object Device(string deviceType, ushort productId)
        {
            var device = Activator.CreateInstance(typeof(Controller).GetNestedType("HidDeviceInfo", BindingFlags.NonPublic));
            device.GetType().GetProperty("DeviceType").SetValue(device, deviceType);
            device.GetType().GetProperty("ProductId").SetValue(device, productId);
            // The path has the HID device path form, with the product id as four lowercase hex
            // digits.
            device.GetType().GetProperty("Path").SetValue(device, @"\\?\hid#vid_1038&pid_" + productId.ToString("x4"));
            return device;
        }

        private static byte[] LitCodes(IDictionary frame)
        {
            // Lit codes in ascending order, where lit means red is 255.
            return frame.Keys.Cast<byte>().Where(code => (byte)frame[code].GetType().GetProperty("R").GetValue(frame[code]) == 255).OrderBy(code => code).ToArray();
        }

        [Fact]
        public void Klc071Layout_ZonesAndKeysGoThroughTheLayoutsOwnRowCodes()
        {
            // A KLC071 device (fw-basic, 0x1122) gets requests normalized as steelseries-native,
            // and the lit codes below still follow this device's own layout.
            var klc = Device("steelseries-fw-basic", 0x1122);
            Controller.LightingApplyRequest Steady(string zone) => (Controller.LightingApplyRequest)Call(null, "NormalizeRequest", Parse("{\"effect\":\"steady\",\"color\":\"#FF0000\",\"brightness\":10,\"zone\":\"" + zone + "\"}"), "steelseries-native");

            // Up above Down in the A row's last place; Left, Down, Right at the end of the bottom row.
            Assert.Equal(new byte[] { 0x4C, 0x93, 0xB6, 0xB7 }, LitCodes((IDictionary)Call(null, "BuildSteelSeriesFrame", klc, Steady("arrows"), 0)));
            Assert.Equal(new byte[] { 0x85 }, LitCodes((IDictionary)Call(null, "BuildSteelSeriesFrame", klc, Steady("a"), 0)));

            var keys = Field(null, "SteelSeriesKlc071Keys");
            // A virtual key becomes its USB HID code through MapVirtualKeyToHidCode and then goes
            // through the layout table, which may give a different code or null when the key is
            // not on the layout.
            byte? Key(uint virtualKey) => (byte?)Call(null, "ResolveLayoutHidCode", keys, (byte)Call(null, "MapVirtualKeyToHidCode", virtualKey, 0u));
            // J is the KLC071's A-row key 0x8B, not 0x0D (F12) that shares J's USB code.
            Assert.Equal((byte)0x8B, Key(0x4A));
            // Keypad 7 (USB 0x5F) is not on the laptop's rows: nothing lights, though 0x5F is a Q-row code.
            Assert.Null(Key(0x67));
        }

        [Fact]
        public void AnimationLightbarFrame_CoversTheLogoAndFiveSegmentsAsAlcZones()
        {
            var request = (Controller.LightingApplyRequest)Call(null, "NormalizeRequest", Parse("{\"effect\":\"steady\",\"color\":\"#FF0000\",\"brightness\":10}"), "steelseries-native");

            // The animation lightbar frame is keyed by zone numbers 0 to 5 instead of HID codes:
            // six entries, all of them lit.
            var frame = (IDictionary)Call(null, "BuildSteelSeriesLightbarFrame", request, 0);

            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5 }, LitCodes(frame));
            Assert.Equal(6, frame.Count);
        }

        [Fact]
        public void ResumeAfterTakeover_FollowsTheSavedStateAndTheOutsideBrightnessFlag()
        {
            // Seeds the cached preferred device with a current timestamp, so the controller treats
            // a 0x2062 device as present.
            void PretendDevice(Controller controller)
            {
                typeof(Controller).GetField("_cachedPreferredDevice", Any).SetValue(controller, Device("steelseries-native", 0x2062));
                typeof(Controller).GetField("_cachedPreferredDeviceUtc", Any).SetValue(controller, DateTime.UtcNow);
            }

            using (var controller = new Controller())
            {
                PretendDevice(controller);
                // Saving a known state with a device present makes resuming on startup true.
                Call(controller, "PersistKnownLightingState", "steelseries-native", Parse("{\"effect\":\"steady\"}"));
                Assert.True(controller.ShouldResumeLastKnownLightingOnStartup());

                // An outside brightness change turns resuming off.
                controller.MarkExternalBrightnessChanged();
                Assert.False(controller.ShouldResumeLastKnownLightingOnStartup());
            }

            using (var next = new Controller())
            {
                PretendDevice(next);
                // A new controller with the same device still declines, so the mark outlasts the
                // controller that set it.
                Assert.False(next.ShouldResumeLastKnownLightingOnStartup());
            }

            using (var noDevice = new Controller())
            {
                // Without a device there is nothing to resume.
                Assert.False(noDevice.ShouldResumeLastKnownLightingOnStartup());
            }

            // Removes the saved state so that later tests start without one.
            File.Delete((string)Call(null, "GetKnownLightingStatePath"));
        }

        [Fact]
        public void KnownState_IsSavedAndLoadedBackByTheNextController()
        {
            using (var controller = new Controller())
            {
                var request = (Controller.LightingApplyRequest)Call(null, "NormalizeRequest", Parse("{\"effect\":\"steady\",\"color\":\"#123456\"}"), "steelseries-native");
                Call(controller, "PersistKnownLightingState", "steelseries-native", request);
            }

            using (var reloaded = new Controller())
            {
                // The next controller holds the request in _lastRequest right after construction,
                // so the saved state is loaded when the controller is built.
                var last = (Controller.LightingApplyRequest)Field(reloaded, "_lastRequest");
                Assert.Equal("#123456", last.color);
                Assert.Equal("steady", last.effect);
            }
        }

        [Fact]
        public void HostHandoff_GivesTheAnimationOffsetOnlyForAFreshMatchingEffect()
        {
            string path = (string)Call(null, "GetLightingHostHandoffPath");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The handoff uses the key the controller itself builds, so only the effect and the
            // age vary below.
            string key = (string)Call(null, "BuildKnownLightingStateKey");
            var request = Parse("{\"effect\":\"rainbow-flow\"}");

            // Writes a version-1 handoff saying the animation had run for 1000 ms at updatedAt.
            void Write(string effect, DateTime updatedAt) => File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                version = 1, key, effect, deviceType = "steelseries-native", animationElapsedMs = 1000, updatedAtUtc = updatedAt.ToString("o")
            }));

            using (var controller = new Controller())
            {
                // Same effect, written 2 s ago: 1000 ms elapsed plus about 2000 ms since then puts
                // the pending offset near 3000, and the range allows for test timing.
                Write("rainbow-flow", DateTime.UtcNow.AddSeconds(-2));
                Call(controller, "TryApplyLightingHostHandoffOffset", request);
                int offset = (int)Field(controller, "_pendingSteelSeriesNativeAnimationOffsetMs");
                Assert.InRange(offset, 2900, 4000);
            }

            // Two rejected cases, the same effect but 40 s old and a fresh handoff for a different
            // effect; both leave the offset at 0.
            foreach (var stale in new[] { ("rainbow-flow", DateTime.UtcNow.AddSeconds(-40)), ("prism-flow", DateTime.UtcNow) })
            {
                using (var controller = new Controller())
                {
                    Write(stale.Item1, stale.Item2);
                    Call(controller, "TryApplyLightingHostHandoffOffset", request);
                    Assert.Equal(0, (int)Field(controller, "_pendingSteelSeriesNativeAnimationOffsetMs"));
                }
            }

            // Deletes the handoff so that later runs start without one.
            File.Delete(path);
        }
    }
}
