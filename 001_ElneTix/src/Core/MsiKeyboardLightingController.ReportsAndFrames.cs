/*
 * Turns lighting requests into HID reports for two keyboard report families and runs the
 * background loops behind animated and reactive key lighting. One family uses 64-byte reports with
 * ID 0x02 and a command byte. The other uses 65-byte IO reports with report ID 0, written through
 * native, official write-file, feature or IOCTL paths. BuildSteelSeriesFrame is the shared
 * renderer: the apply paths send frame 0, the animation thread sends a clock-derived frame every
 * SteelSeriesNativeFramePeriodMs, and the reactive thread redraws a static base with key flashes
 * on top. Generation counters, read under _sync for the animation and _reactiveLightingSync for
 * the reactive layer, tell each background thread when it has been superseded, and the lock in
 * SendSteelSeriesFrame keeps the two threads' writes from interleaving.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace ElneTix.Core
{
    /// <summary>
    /// HID report builders, the SteelSeries write paths, recovery, the native animation engine and
    /// reactive key lighting.
    /// </summary>
    public sealed partial class MsiKeyboardLightingController
    {
        /// <summary>
        /// Byte 0 of every report built by BuildMsiReport.
        /// </summary>
        private const byte MsiReportId = 0x02;
        private const int MsiReportLength = 64;

        // Idle layer state (see StartIdleLighting).
        private Timer _idleLightingTimer;
        private int _idleLightingGeneration;
        private HidDeviceInfo _idleLightingDevice;
        private HidDeviceInfo _idleLightingAuxiliaryDevice;
        private HidDeviceInfo _idleLightingActiveAuxiliaryDevice;
        private HidDeviceInfo _idleSuspendedReactiveDevice;
        private LightingApplyRequest _idleLightingRequest;
        private LightingApplyRequest _idleLightingActiveRequest;
        private LightingApplyRequest _idleSuspendedReactiveRequest;
        private SteelSeriesNativeAnimationPhase _idleLightingActiveAnimationPhase;
        private bool _idleLightingIsIdle;
        private bool _idleLightingApplyInFlight;

        // Reactive layer state.
        private int _reactiveLightingGeneration;
        /// <summary>
        /// Reactive overlays are drawn only on frames for a device whose Path matches this one, and
        /// key presses are mapped through this device's layout; while it is null, key handling does
        /// nothing.
        /// </summary>
        private HidDeviceInfo _reactiveLightingDevice;
        private LightingApplyRequest _reactiveLightingRequest;
        /// <summary>
        /// The static request the reactive thread renders under the flashes; when null the loop
        /// falls back to LightingApplyRequest.Default().
        /// </summary>
        private LightingApplyRequest _reactiveLightingBaseRequest;
        /// <summary>
        /// Set when a render thread starts and reset to null by that thread as it exits, both under
        /// _reactiveLightingSync, so EnsureReactiveRenderThreadLocked knows when to start a fresh
        /// one.
        /// </summary>
        private Thread _reactiveRenderThread;

        // Native animation state.
        private HidDeviceInfo _steelSeriesNativeAnimationAuxiliaryDevice;
        /// <summary>
        /// Incremented by every start and stop; a running animation loop exits once the value it
        /// captured no longer matches.
        /// </summary>
        private int _steelSeriesNativeAnimationGeneration;
        private Thread _steelSeriesNativeAnimationThread;

        /// <summary>
        /// Unlisted effect names fall back to steady (0x01), not off.
        /// </summary>
        private static byte MapBasicEffect(string effect)
        {
            switch (NormalizeEffect(effect))
            {
                case "off": return 0x00;
                case "steady": return 0x01;
                case "breathe": return 0x02;
                case "cycle": return 0x03;
                case "wave": return 0x04;
                case "dance": return 0x05;
                case "wheel": return 0x06;
                case "bouncy-ball": return 0x07;
                case "rainbow": return 0x08;
                default: return 0x01;
            }
        }

        /// <summary>A 64-byte MSI report: ID 0x02, byte 1 the command.</summary>
        private static byte[] BuildMsiReport(byte command, params byte[] payload)
        {
            // Bytes past the payload stay zero, so payload-less commands such as init (0x01) are
            // just the ID plus the command.
            var report = new byte[MsiReportLength];
            report[0] = MsiReportId;
            report[1] = command;
            // The payload is copied from byte 2 and truncated at 62 bytes; e.g. a 70-byte payload
            // loses its last 8 bytes.
            Array.Copy(payload, 0, report, 2, Math.Min(payload.Length, MsiReportLength - 2));
            return report;
        }

        private static byte[] BuildMsiMysticLightInitReport()
        {
            return BuildMsiReport(0x01);
        }

        private static byte[] BuildMsiMysticLightPrepareReport()
        {
            return BuildMsiReport(0x02);
        }

        /// <summary>Effect, speed, brightness, colour count, then up to seven RGB colours.</summary>
        private static byte[] BuildMsiMysticLightEffectReport(LightingApplyRequest request)
        {
            // A null request is treated as the default request instead of failing.
            request = request ?? LightingApplyRequest.Default();
            // At most seven colours fit after the 4 header bytes: 4 + 7 × 3 = 25 payload bytes.
            var palette = NormalizePalette(request.palette, request.color).Take(7).ToList();
            // Header: effect byte, speed (default 20, clamped to 0–255), brightness (default 8,
            // clamped to 0..SteelSeriesDriverInstallThrottleMinutes, forced to 0 for off), then
            // the number of RGB triples that follow.
            var payload = new List<byte>
            {
                MapBasicEffect(request.effect),
                (byte)Clamp(request.speed ?? 20, 0, 255),
                NormalizeEffect(request.effect) == "off" ? (byte)0 : (byte)Clamp(request.brightness ?? 8, 0, SteelSeriesDriverInstallThrottleMinutes),
                (byte)palette.Count
            };
            // Colours are packed R, G, B in palette order; e.g. two colours put a count byte of 2
            // and then six colour bytes.
            payload.AddRange(palette.SelectMany(color => new[] { color.R, color.G, color.B }));
            return BuildMsiReport(0x03, payload.ToArray());
        }

        private static byte[] BuildMsiMysticLightSteadyReport(LightingApplyRequest request)
        {
            request = request ?? LightingApplyRequest.Default();
            // The parse result is not checked; the report carries whatever colour TryParseColor
            // leaves in its out value.
            TryParseColor(NormalizeColor(request.color), out RgbColor color);
            // Command 0x04 payload: R, G, B, then brightness with the same default and clamp as
            // the effect report.
            return BuildMsiReport(0x04, color.R, color.G, color.B, (byte)Clamp(request.brightness ?? 8, 0, SteelSeriesDriverInstallThrottleMinutes));
        }

        private static byte[] BuildMsiMysticLightSelectZoneReport(int zoneIndex)
        {
            // Out-of-range indices are pinned to the nearest valid zone: -1 selects zone 0, and
            // anything past the end selects MsiMysticLightZoneCount - 1.
            return BuildMsiReport(0x05, (byte)Clamp(zoneIndex, 0, MsiMysticLightZoneCount - 1));
        }

        private static byte[] BuildMsiMysticLightSaveReport()
        {
            return BuildMsiReport(0x06);
        }

        /// <summary>Bit N-1 for "zone-N"; every zone of the device for "all" or anything else.</summary>
        private static uint BuildZoneFlags(string zone, string deviceType)
        {
            // four-zone devices are fixed at 4 bits; other types take their count from
            // MsiMysticLightZoneCountForDevice.
            int count = deviceType == "four-zone" ? 4 : MsiMysticLightZoneCountForDevice(deviceType);
            string normalized = NormalizeZone(zone, deviceType);
            // Only a well-formed "zone-N" with N in 1..count selects a single bit. "zone-0",
            // "zone-9" on a four-zone device, or a non-numeric suffix all fall through to the
            // all-zones mask.
            if (normalized.StartsWith("zone-", StringComparison.Ordinal)
                && int.TryParse(normalized.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                && number >= 1 && number <= count)
            {
                // E.g. zone-3 gives 1 << 2 = 0x4.
                return 1u << (number - 1);
            }

            // All-zones mask: count 4 gives (1 << 4) - 1 = 0xF. Counts of 32 or more use
            // uint.MaxValue, because C# masks a uint shift count to 5 bits, so 1u << 32 would be
            // 1.
            return count >= 32 ? uint.MaxValue : (1u << count) - 1;
        }

        private static byte[] BuildSelectZoneReport(string deviceType, uint flags)
        {
            int count = deviceType == "four-zone" ? 4 : MsiMysticLightZoneCountForDevice(deviceType);
            // Command 0x07 payload: the flags little-endian in bytes 2–5, then the zone count in
            // byte 6; e.g. flags 0xF on a four-zone device give 0F 00 00 00 04.
            return BuildMsiReport(0x07, (byte)flags, (byte)(flags >> 8), (byte)(flags >> 16), (byte)(flags >> 24), (byte)count);
        }

        private static byte[] BuildZoneEffectReport(string deviceType, LightingApplyRequest request)
        {
            request = request ?? LightingApplyRequest.Default();
            TryParseColor(NormalizeColor(request.color), out RgbColor color);
            // Command 0x08 payload: effect, device-normalized speed, brightness (0 for off), then
            // R, G, B of the single request colour; no palette is sent on this path.
            return BuildMsiReport(
                0x08,
                MapBasicEffect(request.effect),
                (byte)NormalizeLightingSpeedForState(deviceType, request.speed),
                NormalizeEffect(request.effect) == "off" ? (byte)0 : (byte)Clamp(request.brightness ?? 8, 0, SteelSeriesDriverInstallThrottleMinutes),
                color.R,
                color.G,
                color.B);
        }

        /// <summary>0xA0 saves the queued zone effects to the keyboard, 0xB0 drops them.</summary>
        private static byte[] BuildZoneCommandReport(byte command)
        {
            return BuildMsiReport(command);
        }

        /// <summary>A 65-byte SteelSeries KLC IO report: report ID 0, byte 1 the command.</summary>
        private static byte[] BuildSteelSeriesIoReport(byte command, params byte[] payload)
        {
            // Byte 0 stays zero as the report ID; the payload starts at byte 2 and is cut to
            // SteelSeriesNativeIoReportLength - 2 bytes.
            var report = new byte[SteelSeriesNativeIoReportLength];
            report[1] = command;
            Array.Copy(payload, 0, report, 2, Math.Min(payload.Length, SteelSeriesNativeIoReportLength - 2));
            return report;
        }

        /// <summary>0x0D restarts the active firmware effect, dropping 0x03 overrides.</summary>
        private static byte[] BuildSteelSeriesKlc071RestartActiveReport()
        {
            return BuildSteelSeriesIoReport(0x0D);
        }

        /// <summary>0x52 resets the current firmware mode.</summary>
        private static byte[] BuildSteelSeriesNativeResetCurrentModeReport()
        {
            return BuildSteelSeriesIoReport(0x52);
        }

        /// <summary>Direct-write reports: up to 130 HID code + RGB entries from byte 5.</summary>
        private static List<byte[]> BuildSteelSeriesDirectWriteReports(Dictionary<byte, RgbColor> frame)
        {
            var reports = new List<byte[]>();
            // Entries are numbered in dictionary enumeration order and grouped by index /
            // SteelSeriesKlc071FeatureEntryMaxCount. Each report holds at most that many keys,
            // only the last report can be partly filled, and an empty frame yields no reports.
            foreach (var chunk in frame.Select((entry, index) => new { entry, index }).GroupBy(item => item.index / SteelSeriesKlc071FeatureEntryMaxCount))
            {
                // Feature report with command 0x0C in byte 1; bytes 3 and 4 are left zero.
                var report = new byte[SteelSeriesNativeFeatureReportLength];
                report[1] = 0x0C;
                // Entries start at byte 5 and take 4 bytes each: HID code, R, G, B.
                int offset = 5;
                foreach (var item in chunk)
                {
                    report[offset] = item.entry.Key;
                    report[offset + 1] = item.entry.Value.R;
                    report[offset + 2] = item.entry.Value.G;
                    report[offset + 3] = item.entry.Value.B;
                    offset += 4;
                    // Byte 2 counts the entries written into this report.
                    report[2]++;
                }

                reports.Add(report);
            }

            return reports;
        }

        private static bool UsesSteelSeriesKlc071OutputProtocol(HidDeviceInfo device)
        {
            // These two product IDs, plus those IsSteelSeriesRaiderTitan18KlcLayoutProduct
            // accepts, take frames as 0x03 key IO reports instead of direct-write feature reports.
            return device != null && (device.ProductId == 0x1167 || device.ProductId == 0x1122 || IsSteelSeriesRaiderTitan18KlcLayoutProduct(device.ProductId));
        }

        private static SteelSeriesNativeKey[] ResolveSteelSeriesKeys(HidDeviceInfo device)
        {
            // Layout lookup order: the Raider/Titan 18 KLC layout first, then the KLC071 layout
            // for the other KLC071-protocol products, else the generic native layout, which is
            // also what a null device gets.
            if (device != null && IsSteelSeriesRaiderTitan18KlcLayoutProduct(device.ProductId))
            {
                return SteelSeriesRaider18KlcKeys;
            }

            return UsesSteelSeriesKlc071OutputProtocol(device) ? SteelSeriesKlc071Keys : SteelSeriesNativeKeys;
        }

        private static bool UsesSteelSeriesNativeAnimatedEffect(string effect)
        {
            string normalized = NormalizeEffect(effect);
            // Builds all five effect catalogs on every call and is true only if some catalog lists
            // the normalized id with apiMode "native-animation"; an id listed only under other api
            // modes gives false.
            return new[]
                {
                    BuildSteelSeriesEffectCatalog(0x2062), BuildSteelSeriesGe68EffectCatalog(), BuildSteelSeriesRaider18EffectCatalog(),
                    BuildSteelSeriesPid1167EffectCatalog(), BuildSteelSeriesFwBasicEffectCatalog()
                }
                .SelectMany(catalog => catalog)
                .Any(item => item.id == normalized && item.apiMode == "native-animation");
        }

        private static bool IsSteelSeriesLightbarOnlyZone(string zone)
        {
            // A zone is lightbar-only when it starts with "lightbar" or is a Titan 18 ALC zone;
            // null is not.
            return zone != null && (zone.StartsWith("lightbar", StringComparison.Ordinal) || IsSteelSeriesTitan18AlcZone(zone));
        }

        /// <summary>The keyboard is written unless the request only targets the lightbar.</summary>
        private bool ShouldApplySteelSeriesPrimaryKlcLighting(HidDeviceInfo device, LightingApplyRequest request)
        {
            return device != null && request != null && !IsSteelSeriesLightbarOnlyZone(NormalizeZone(request.zone, device.DeviceType));
        }

        private bool ShouldStartSteelSeriesNativeAnimationAfterApply(HidDeviceInfo device, LightingApplyRequest request)
        {
            // An animation thread is started only when all of these hold: non-null inputs, a
            // controllable device type, an effect the catalogs mark native-animation, and a zone
            // that includes the keyboard rather than only the lightbar.
            return device != null && request != null
                && IsSteelSeriesControllableDeviceType(device.DeviceType)
                && UsesSteelSeriesNativeAnimatedEffect(request.effect)
                && ShouldApplySteelSeriesPrimaryKlcLighting(device, request);
        }

        private bool IsSteelSeriesFirmwareBuiltInEffectDisabled(HidDeviceInfo device, LightingApplyRequest request)
        {
            // Only firmware-flow is ever reported disabled, and then only when the device is
            // unknown or its product is not on the allowed list.
            return request != null && NormalizeEffect(request.effect) == "firmware-flow"
                && (device == null || !IsSteelSeriesFirmwareFlowAllowedProduct(device.ProductId));
        }

        private bool ShouldUseSteelSeriesRaider18OfficialReset(HidDeviceInfo device, LightingApplyRequest request)
        {
            // clear-overrides takes the official reset path on Raider/Titan 18 layout products, on
            // product 0x1122, or whenever IsLikelySteelSeriesRaider18Platform is true, even if the
            // product ID does not match.
            return device != null && request != null && NormalizeEffect(request.effect) == "clear-overrides"
                && (IsSteelSeriesRaiderTitan18KlcLayoutProduct(device.ProductId) || device.ProductId == 0x1122 || IsLikelySteelSeriesRaider18Platform());
        }

        /// <summary>The FW Tester recovery sequence 0x10, 0x15, 0x0C, 0x50, 0x52, 0x0D on the KLC, then 0x52, 0x0D on the lightbar.</summary>
        private bool ApplySteelSeriesRaider18OfficialResetLighting(HidDeviceInfo device, HidDeviceInfo auxiliaryDevice)
        {
            // All stops at the first write that fails, so the later commands in the sequence are
            // skipped.
            bool primary = new byte[] { 0x10, 0x15, 0x0C, 0x50, 0x52, 0x0D }
                .All(command => SendSteelSeriesOfficialWriteFileIoReport(device, BuildSteelSeriesIoReport(command)));
            // The lightbar part runs even when the KLC sequence failed, since it is a separate
            // statement. Its restart (0x0D) is sent only after its reset (0x52) succeeded, and
            // having no lightbar counts as success.
            bool auxiliary = auxiliaryDevice == null
                || (SendSteelSeriesOfficialWriteFileIoReport(auxiliaryDevice, BuildSteelSeriesNativeResetCurrentModeReport())
                    && SendSteelSeriesOfficialWriteFileIoReport(auxiliaryDevice, BuildSteelSeriesKlc071RestartActiveReport()));
            return primary && auxiliary;
        }

        /// <summary>
        /// off and steady write 0x0C (select all) and 0x50 with the colour; per-key and animated
        /// effects write the frame as 0x03 single-key reports. The lightbar gets the solid colour.
        /// </summary>
        private bool ApplySteelSeriesFwBasicLighting(HidDeviceInfo device, HidDeviceInfo auxiliaryDevice, LightingApplyRequest request)
        {
            string effect = NormalizeEffect(request.effect);
            bool primary;
            // restore-orange also takes the solid path; ResolveSolidColor turns it into the fixed
            // orange and off into black, so one pair of writes covers all three effects.
            if (effect == "off" || effect == "steady" || effect == "restore-orange")
            {
                var color = ResolveSolidColor(request);
                // 0x0C with 0xFF selects every key before 0x50 sets their colour; if the select
                // write fails, the colour write is not attempted.
                primary = SendSteelSeriesOfficialWriteFileIoReport(device, BuildSteelSeriesIoReport(0x0C, 0xFF))
                    && SendSteelSeriesOfficialWriteFileIoReport(device, BuildSteelSeriesIoReport(0x50, color.R, color.G, color.B));
            }
            else
            {
                // Other effects send only frame 0 of BuildSteelSeriesFrame.
                primary = SendSteelSeriesFrame(device, BuildSteelSeriesFrame(device, request, 0));
            }

            // The lightbar is written only when the keyboard write succeeded.
            return primary && ApplySteelSeriesAuxiliaryLightingDevice(auxiliaryDevice, request);
        }

        private bool ApplySteelSeriesNativeDevice(HidDeviceInfo device, LightingApplyRequest request)
        {
            string effect = NormalizeEffect(request.effect);
            if (effect == "clear-overrides")
            {
                return SendSteelSeriesNativeIoReport(device, BuildSteelSeriesKlc071RestartActiveReport());
            }

            if (effect == "firmware-flow")
            {
                // firmware-flow sends 0x51 with 0x01 and then restarts the active effect; the
                // restart is skipped if the first write fails.
                return SendSteelSeriesNativeIoReport(device, BuildSteelSeriesIoReport(0x51, 0x01))
                    && SendSteelSeriesNativeIoReport(device, BuildSteelSeriesKlc071RestartActiveReport());
            }

            // Every other effect becomes a static frame 0 on the keyboard.
            return SendSteelSeriesFrame(device, BuildSteelSeriesFrame(device, request, 0));
        }

        /// <summary>The lightbar takes one solid colour (black for off); no lightbar means nothing to do.</summary>
        private bool ApplySteelSeriesAuxiliaryLightingDevice(HidDeviceInfo auxiliaryDevice, LightingApplyRequest request)
        {
            if (auxiliaryDevice == null)
            {
                return true;
            }

            // The lightbar gets the brightness-scaled solid colour even for animated effects, so
            // it shows the request colour rather than the animation.
            var color = ResolveSolidColor(request);
            return SendSteelSeriesOfficialWriteFileIoReport(auxiliaryDevice, BuildSteelSeriesIoReport(0x50, color.R, color.G, color.B));
        }

        private static RgbColor ResolveSolidColor(LightingApplyRequest request)
        {
            // A null request is tolerated: the null-conditional reads pass null to NormalizeEffect
            // and NormalizeColor and fall back to brightness 8.
            string effect = NormalizeEffect(request?.effect);
            if (effect == "off")
            {
                return new RgbColor();
            }

            // restore-orange ignores the request colour and uses the fixed #FF4600.
            string color = effect == "restore-orange" ? "#FF4600" : NormalizeColor(request?.color);
            TryParseColor(color, out RgbColor rgb);
            return ScaleColor(rgb, request?.brightness ?? 8);
        }

        private static RgbColor ScaleColor(RgbColor color, int brightness)
        {
            // scale = clamped brightness / SteelSeriesDriverInstallThrottleMinutes, so a
            // brightness at or above that value leaves the colour unchanged, and 0 or below gives
            // black.
            double scale = Clamp(brightness, 0, SteelSeriesDriverInstallThrottleMinutes) / (double)SteelSeriesDriverInstallThrottleMinutes;
            // Each channel rounds with Math.Round's default round-half-to-even rule; e.g. 255 at
            // scale 0.5 is 127.5, which becomes 128.
            return new RgbColor { R = (byte)Math.Round(color.R * scale), G = (byte)Math.Round(color.G * scale), B = (byte)Math.Round(color.B * scale) };
        }

        /// <summary>
        /// KLC071-protocol devices take the frame as 0x03 key reports over one open handle; other
        /// native devices get their channel initialized once per path, then the direct-write
        /// reports as feature reports, or through the HID output IOCTL where those are refused.
        /// </summary>
        private bool SendSteelSeriesFrame(HidDeviceInfo device, Dictionary<byte, RgbColor> frame)
        {
            // Held for the whole send so the animation thread and the reactive thread never
            // interleave reports or race on _steelSeriesNativeInitializedPath.
            lock (_steelSeriesNativeSendSync)
            {
                if (UsesSteelSeriesKlc071OutputProtocol(device))
                {
                    return SendSteelSeriesKeyIoReports(device, frame);
                }

                // The 0x0C block of SteelSeriesNativeInitBlockSize bytes of 0xFF is sent once per
                // device path. Recovery and soft reset clear the path to force it again, and a
                // failed init leaves the path unset so the next frame retries.
                if (_steelSeriesNativeInitializedPath != device.Path)
                {
                    if (!SendSteelSeriesNativeIoReport(device, BuildSteelSeriesIoReport(0x0C, Enumerable.Repeat((byte)0xFF, SteelSeriesNativeInitBlockSize).ToArray())))
                    {
                        return false;
                    }

                    _steelSeriesNativeInitializedPath = device.Path;
                }

                // Each direct-write report tries the feature path first and the IOCTL output path
                // only if that fails; All returns false at the first report that both paths
                // refuse.
                return BuildSteelSeriesDirectWriteReports(frame).All(report => SendSteelSeriesNativeFeatureReport(device, report) || SendSteelSeriesNativeIoctlOutputReport(device, report));
            }
        }

        /// <summary>0x03 reports of up to SteelSeriesKlc071IoEntryMaxCount code + RGB entries, written over one open handle.</summary>
        private static bool SendSteelSeriesKeyIoReports(HidDeviceInfo device, Dictionary<byte, RgbColor> frame)
        {
            // No device or a blank path fails without opening anything.
            if (device == null || string.IsNullOrWhiteSpace(device.Path))
            {
                return false;
            }

            // One handle serves every chunk and is disposed when the send ends, whether it
            // succeeded or not.
            using (var handle = OpenDevice(device.Path, GENERIC_READ | GENERIC_WRITE))
            {
                // Each 0x03 IO report holds at most SteelSeriesKlc071IoEntryMaxCount entries of 4
                // bytes (code, R, G, B) from byte 2. The first refused chunk stops the rest, and
                // an empty frame sends nothing and returns true.
                return frame
                    .Select((entry, index) => new { entry, index })
                    .GroupBy(item => item.index / SteelSeriesKlc071IoEntryMaxCount)
                    .All(chunk => TrySendSteelSeriesKlc071SingleKeyIoReport(handle, BuildSteelSeriesIoReport(0x03, chunk.SelectMany(item => new[] { item.entry.Key, item.entry.Value.R, item.entry.Value.G, item.entry.Value.B }).ToArray())));
            }
        }

        /// <summary>
        /// The lightbar's ALC report zones (logo 0x8C, segments 0x8D-0x91) at frameIndex: the
        /// captured Raider18 ALC track where there is one, else the pixels the keys' pattern gives
        /// at the lightbar.
        /// </summary>
        private static Dictionary<byte, RgbColor> BuildSteelSeriesLightbarFrame(LightingApplyRequest request, int frameIndex)
        {
            // Renders the request on the generic native layout (null device) and keeps only codes
            // 0x8C–0x91, the logo and lightbar entries that layout has.
            var frame = BuildSteelSeriesFrame(null, request, frameIndex)
                .Where(entry => entry.Key >= 0x8C && entry.Key <= 0x91)
                .ToDictionary(entry => entry.Key, entry => entry.Value);
            // Lightbar speed defaults to 5 and uses the same clamp as the keyboard frame.
            int speed = Clamp(request.speed ?? 5, 0, SteelSeriesDriverInstallThrottleMinutes);
            // Iterates a copy of the keys because the loop assigns into frame, which would
            // otherwise break enumeration.
            foreach (byte code in frame.Keys.ToList())
            {
                // A captured preset colour replaces the procedural one only where the track has
                // this code, and it is scaled here by the request brightness (default 8).
                if (TryBuildSteelSeriesRaider18GgCapturedAlcPresetColor(NormalizeEffect(request.effect), code, frameIndex, speed, out RgbColor color))
                {
                    frame[code] = ScaleColor(color, request.brightness ?? 8);
                }
            }

            // Keys are remapped from HID codes to zone IDs; e.g. 0x8E becomes zone 2.
            return frame.ToDictionary(entry => ResolveSteelSeriesAlcReportZoneId(entry.Key), entry => entry.Value);
        }

        /// <summary>
        /// One colour per key of the device: black for off, the colour on the chosen zone for
        /// steady, the custom map for per-key, else the animation at frameIndex, from the
        /// captured GG track when there is one, otherwise procedurally.
        /// </summary>
        private static Dictionary<byte, RgbColor> BuildSteelSeriesFrame(HidDeviceInfo device, LightingApplyRequest request, int frameIndex)
        {
            var keys = ResolveSteelSeriesKeys(device);
            string effect = NormalizeEffect(request.effect);
            int brightness = request.brightness ?? 8;
            var frame = new Dictionary<byte, RgbColor>();
            // off and steady give every key a value: off paints all keys black, and steady paints
            // keys in the zone with the solid colour and the rest black. The frame starts empty,
            // so ContainsKey never finds an earlier entry.
            if (effect == "off" || effect == "steady")
            {
                var zoneCodes = new HashSet<byte>(ResolveZoneHidCodes(keys, NormalizeZone(request.zone, device?.DeviceType)));
                var color = ResolveSolidColor(request);
                foreach (var key in keys)
                {
                    frame[key.HidCode] = effect == "off" || zoneCodes.Contains(key.HidCode) ? color : frame.ContainsKey(key.HidCode) ? frame[key.HidCode] : new RgbColor();
                }

                return frame;
            }

            if (effect == "per-key-static")
            {
                // Per-key maps start from an all-black frame, so keys the map does not name stay
                // off.
                foreach (var key in keys)
                {
                    frame[key.HidCode] = new RgbColor();
                }

                // Entries are applied in dictionary order, so a key named by two zones ends with
                // the later entry's colour; unknown zones add nothing.
                foreach (var entry in request.customMap ?? new Dictionary<string, string>())
                {
                    TryParseColor(NormalizeColor(entry.Value), out RgbColor color);
                    foreach (byte code in ResolveZoneHidCodes(keys, NormalizeZone(entry.Key, device?.DeviceType)))
                    {
                        frame[code] = ScaleColor(color, brightness);
                    }
                }

                return frame;
            }

            var palette = NormalizePalette(request.palette, request.color);
            // Animation speed defaults to 5 and is clamped to
            // 0..SteelSeriesDriverInstallThrottleMinutes before both the captured-track lookup and
            // the phase.
            int speed = Clamp(request.speed ?? 5, 0, SteelSeriesDriverInstallThrottleMinutes);
            bool mirrored = NormalizeRainbowFlowDirection(request.direction) == "right-to-left";
            // phase grows by one for every 4000 ms of animation time at a speed scale of 1. The
            // scale is floored at 0.05, so a tiny or zero scale still moves, at worst 20 times
            // slower.
            double phase = frameIndex * SteelSeriesNativeFramePeriodMs * Math.Max(0.05, ResolveGgCapturedPresetSpeedScale(speed)) / 4000.0;
            bool raider18 = device != null && IsSteelSeriesRaiderTitan18KlcLayoutProduct(device.ProductId);
            string pattern = MapProceduralPattern(effect);
            foreach (var key in keys)
            {
                RgbColor color;
                // Raider/Titan 18 layouts sample their own captured KLC tracks and other devices
                // use the generic captured tracks; when a lookup declines, the key falls back to
                // the procedural pattern.
                bool captured = raider18
                    ? TryBuildSteelSeriesRaider18GgCapturedKlcPresetColor(effect, key, frameIndex, speed, request.direction, out color)
                    : TryBuildSteelSeriesGgCapturedPresetColor(effect, key, frameIndex, speed, request.direction, out color);
                if (!captured)
                {
                    // Key positions map onto a 22 × 6 grid: X 130–1270 to columns 0–21 and Y
                    // 45–325 to rows 0–5, clamped at the edges. E.g. X 415 gives 285 / 1140 × 21 =
                    // 5.25, so column 5, or 16 when mirrored.
                    int x = (int)Math.Round(Math.Max(0, Math.Min(21, (key.X - 130) / 1140.0 * 21)));
                    int y = (int)Math.Round(Math.Max(0, Math.Min(5, (key.Y - 45) / 280.0 * 5)));
                    // Right-to-left mirrors only the column, not the row.
                    color = BuildGameSenseBitmapPixel(pattern, palette, mirrored ? 21 - x : x, y, phase, frameIndex);
                }

                // Captured and procedural colours both get the request brightness, default 8.
                frame[key.HidCode] = ScaleColor(color, brightness);
            }

            return frame;
        }

        /// <summary>The procedural pattern drawn for an effect with no captured track.</summary>
        private static string MapProceduralPattern(string effect)
        {
            // freeway-flow and comet-flow share the comet pattern; effects without a case pass
            // through, so their own id is used as the pattern name.
            switch (effect)
            {
                case "rainbow-flow": return "rainbow";
                case "prism-flow": return "prism";
                case "color-shift": return "gradient";
                case "chakra-flow": return "chakra";
                case "disco-mode": return "disco";
                case "aqua-flow": return "ripple";
                case "reactive-key": return "reactive";
                case "freeway-flow":
                case "comet-flow": return "comet";
                case "warp-drive-flow": return "visor";
                case "rainbow-split-flow": return "rainbow-wave";
                default: return effect;
            }
        }

        /// <summary>"all" is every key, "zone-N" the Nth key, a named zone its codes in the zone map.</summary>
        private static IEnumerable<byte> ResolveZoneHidCodes(SteelSeriesNativeKey[] keys, string zone)
        {
            // A blank zone or "all" selects every key of the layout.
            if (string.IsNullOrWhiteSpace(zone) || zone == "all")
            {
                return keys.Select(key => key.HidCode);
            }

            // Here "zone-N" picks the Nth key of the layout array, 1-based, not a lighting zone;
            // an out-of-range N selects nothing.
            if (zone.StartsWith("zone-", StringComparison.Ordinal)
                && int.TryParse(zone.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                return number >= 1 && number <= keys.Length ? new[] { keys[number - 1].HidCode } : new byte[0];
            }

            // Named zones list native codes. Each code is translated to this layout with
            // ResolveLayoutHidCode, and codes with no key here are dropped; unknown names give an
            // empty set.
            return SteelSeriesNativeZoneMap.TryGetValue(zone, out byte[] codes)
                ? codes.Select(code => ResolveLayoutHidCode(keys, code)).Where(code => code.HasValue).Select(code => code.Value)
                : new byte[0];
        }

        /// <summary>
        /// The code the captured tracks (native codes) are sampled at for a key: a KLC071 layout
        /// key's identified native code, or 0, no key, when it is not identified.
        /// </summary>
        private static byte ResolveSteelSeriesDynamicSampleHidCode(SteelSeriesNativeKey key)
        {
            // A key not found in the KLC071 table, or not equal to the entry found there, is
            // sampled at its own code.
            if (!SteelSeriesKlc071KeyByHid.TryGetValue(key.HidCode, out var klcKey) || klcKey != key)
            {
                return key.HidCode;
            }

            // KLC071 keys with no known native code map to 0.
            return SteelSeriesNativeCodeByKlc071Code.TryGetValue(key.HidCode, out byte nativeCode) ? nativeCode : (byte)0;
        }

        /// <summary>ALC report zones: logo 0x8C is zone 0, lightbar segments 0x8D-0x91 zones 1-5.</summary>
        private static byte ResolveSteelSeriesAlcReportZoneId(byte hidCode)
        {
            // Codes outside 0x8C–0x91 pass through unchanged; e.g. 0x91 becomes 5.
            return hidCode >= 0x8C && hidCode <= 0x91 ? (byte)(hidCode - 0x8C) : hidCode;
        }

        /// <summary>Two hue bands drifting across the keys at the speed.</summary>
        private static RgbColor BuildSteelSeriesColorFusionFlowColor(double nx, double ny, int layer, int pixelIndex, int frameIndex, int speed)
        {
            // Drift grows linearly with frame and speed, and both hues wrap at
            // SteelSeriesNativeMaxY.
            double drift = frameIndex * speed * 0.9;
            var first = HsvToRgb((nx * 180.0 + drift + layer * 90.0) % SteelSeriesNativeMaxY, 0.9, 1.0);
            // The second band is offset by 180, moves at half the drift, and adds a small
            // per-pixel shift of pixelIndex mod 7.
            var second = HsvToRgb((ny * 120.0 + drift * 0.5 + 180.0 + pixelIndex % 7) % SteelSeriesNativeMaxY, 0.9, 1.0);
            // The blend weight swings between 0 and 1 along nx as a sine that slides with the
            // frame, so the two bands alternate across the row.
            return MixColor(first, second, 0.5 + 0.5 * Math.Sin((nx + frameIndex * 0.02) * Math.PI));
        }

        /// <summary>
        /// Sends a frame every SteelSeriesNativeFramePeriodMs on a background thread until stopped.
        /// A pending hand-off or idle offset starts the animation where it stood.
        /// </summary>
        private void StartSteelSeriesNativeAnimation(HidDeviceInfo device, LightingApplyRequest request, HidDeviceInfo auxiliaryDevice)
        {
            // Stopping first ends and joins any earlier loop outside _sync, so that loop can still
            // take _sync to see that its generation is stale.
            StopSteelSeriesNativeAnimation();
            if (device == null || request == null)
            {
                return;
            }

            int generation;
            lock (_sync)
            {
                // A pending offset in milliseconds becomes Stopwatch ticks and is used once.
                // Moving the start back by it makes the first frameIndex continue the captured
                // phase; e.g. 2000 ms starts at frame 2000 / SteelSeriesNativeFramePeriodMs.
                long offsetTicks = (long)(_pendingSteelSeriesNativeAnimationOffsetMs * (double)Stopwatch.Frequency / 1000.0);
                _pendingSteelSeriesNativeAnimationOffsetMs = 0;
                _steelSeriesNativeAnimationDevice = CloneDevice(device);
                _steelSeriesNativeAnimationAuxiliaryDevice = CloneDevice(auxiliaryDevice);
                _steelSeriesNativeAnimationRequest = request.Clone();
                _steelSeriesNativeAnimationStartTimestamp = Stopwatch.GetTimestamp() - offsetTicks;
                // The new thread captures this generation; any later start or stop increments the
                // field, and the thread exits at its next check.
                generation = ++_steelSeriesNativeAnimationGeneration;
                // A background thread, so it does not keep the process alive.
                _steelSeriesNativeAnimationThread = new Thread(() => RunSteelSeriesNativeAnimation(generation)) { IsBackground = true, Name = "SteelSeries native animation" };
                _steelSeriesNativeAnimationThread.Start();
            }
        }

        private void RunSteelSeriesNativeAnimation(int generation)
        {
            while (true)
            {
                HidDeviceInfo device;
                HidDeviceInfo auxiliaryDevice;
                LightingApplyRequest request;
                long start;
                lock (_sync)
                {
                    // Stop clears the device and bumps the generation, and either check ends the
                    // loop.
                    if (generation != _steelSeriesNativeAnimationGeneration || _steelSeriesNativeAnimationDevice == null)
                    {
                        return;
                    }

                    // Shared state is read into locals under _sync, and the frame is built and
                    // sent without holding it.
                    device = _steelSeriesNativeAnimationDevice;
                    auxiliaryDevice = _steelSeriesNativeAnimationAuxiliaryDevice;
                    request = _steelSeriesNativeAnimationRequest;
                    start = _steelSeriesNativeAnimationStartTimestamp;
                }

                // frameIndex comes from the clock, not a counter, so slow sends skip frames
                // instead of slowing the animation.
                double elapsedMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                int frameIndex = (int)(elapsedMs / SteelSeriesNativeFramePeriodMs);
                var frame = BuildSteelSeriesFrame(device, request, frameIndex);
                DrawReactiveOverlays(device, frame);
                // The lightbar frame is sent only after the keyboard frame was accepted, and it
                // goes out as 0x03 key reports to the auxiliary device.
                if (!SendSteelSeriesFrame(device, frame)
                    || (auxiliaryDevice != null && !SendSteelSeriesKeyIoReports(auxiliaryDevice, BuildSteelSeriesLightbarFrame(request, frameIndex))))
                {
                    lock (_sync)
                    {
                        // Failures are logged at most once per 60 seconds, and the loop keeps
                        // running either way.
                        if ((DateTime.UtcNow - _lastSteelSeriesNativeAnimationErrorLogUtc).TotalSeconds >= 60)
                        {
                            _lastSteelSeriesNativeAnimationErrorLogUtc = DateTime.UtcNow;
                            AppendLightingRuntimeLog("SteelSeries native animation frame was not accepted by " + device.Path);
                        }
                    }
                }

                // Sleeps a full period after the send, so the real interval is the send time plus
                // the period.
                Thread.Sleep(SteelSeriesNativeFramePeriodMs);
            }
        }

        /// <summary>Draws the reactive key flashes over a frame of the device the reactive layer runs on.</summary>
        private void DrawReactiveOverlays(HidDeviceInfo device, Dictionary<byte, RgbColor> frame)
        {
            lock (_reactiveLightingSync)
            {
                // Only the device the reactive layer tracks gets overlays, matched by Path; with
                // no reactive request the frame is sent as rendered.
                if (_reactiveLightingRequest != null && _reactiveLightingDevice != null && _reactiveLightingDevice.Path == device.Path)
                {
                    ApplyReactiveOverlaysLocked(frame, ResolveSteelSeriesKeys(device), NormalizeReactiveMode(_reactiveLightingRequest.reactiveMode), Stopwatch.GetTimestamp());
                }
            }
        }

        private void StopSteelSeriesNativeAnimation()
        {
            Thread thread;
            lock (_sync)
            {
                // Bumping the generation and clearing the device together make the loop exit at
                // its next check, even if it already read the old values.
                _steelSeriesNativeAnimationGeneration++;
                _steelSeriesNativeAnimationDevice = null;
                _steelSeriesNativeAnimationAuxiliaryDevice = null;
                _steelSeriesNativeAnimationRequest = null;
                _steelSeriesNativeAnimationStartTimestamp = 0;
                thread = _steelSeriesNativeAnimationThread;
                _steelSeriesNativeAnimationThread = null;
            }

            // The join is skipped when the animation thread stops itself, where it would only
            // block for the timeout. Otherwise it waits at most four periods, and a thread still
            // busy after that exits at its next check.
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(SteelSeriesNativeFramePeriodMs * 4);
            }
        }

        private SteelSeriesNativeAnimationPhase CaptureSteelSeriesNativeAnimationPhase()
        {
            lock (_sync)
            {
                // No running animation, or a start timestamp never set, gives null.
                if (_steelSeriesNativeAnimationRequest == null || _steelSeriesNativeAnimationStartTimestamp <= 0)
                {
                    return null;
                }

                // Records the normalized effect and how long the animation has run, for
                // PrepareSteelSeriesNativeAnimationPhaseResume.
                return new SteelSeriesNativeAnimationPhase
                {
                    Effect = NormalizeEffect(_steelSeriesNativeAnimationRequest.effect),
                    ElapsedMs = (Stopwatch.GetTimestamp() - _steelSeriesNativeAnimationStartTimestamp) * 1000.0 / Stopwatch.Frequency
                };
            }
        }

        /// <summary>The next start of the same effect continues from the captured phase.</summary>
        private void PrepareSteelSeriesNativeAnimationPhaseResume(HidDeviceInfo device, LightingApplyRequest request, SteelSeriesNativeAnimationPhase phase)
        {
            // A phase from a different effect is dropped, so a new effect starts without the old
            // offset.
            if (device == null || request == null || phase == null || phase.Effect != NormalizeEffect(request.effect))
            {
                return;
            }

            lock (_sync)
            {
                // Clamped to 0..int.MaxValue and truncated to whole milliseconds;
                // StartSteelSeriesNativeAnimation reads it and then clears it.
                _pendingSteelSeriesNativeAnimationOffsetMs = (int)Math.Max(0, Math.Min(int.MaxValue, phase.ElapsedMs));
            }
        }

        /// <summary>
        /// Enumerates again, reopens the ssps2 virtual device when its driver is there, and
        /// restores the last known lighting on what is found.
        /// </summary>
        public LightingOperationResult RecoverSteelSeriesLightingDevices()
        {
            // Both loops stop and the init path is cleared before enumerating, so no background
            // thread writes during recovery and the next frame resends the init block.
            StopReactiveLighting();
            StopSteelSeriesNativeAnimation();
            _steelSeriesNativeInitializedPath = null;
            var devices = EnumerateMatchingDevices().ToList();
            // The virtual device is tried only when enumeration found no preferred device and the
            // ssps2 driver service exists; the recorded last open attempt is reset to
            // DateTime.MinValue first.
            if (FindPreferredDevice(devices) == null && IsSteelSeriesSsps2DriverServicePresent())
            {
                lock (_steelSeriesVirtualDeviceSync)
                {
                    _lastSteelSeriesVirtualDeviceOpenAttemptUtc = DateTime.MinValue;
                }

                TryEnsureSteelSeriesMsiVirtualDevice(devices);
            }

            // Searched again after the virtual device attempt, and only a controllable device type
            // counts.
            var device = FindPreferredDevice(true);
            if (device == null || !IsSteelSeriesControllableDeviceType(device.DeviceType))
            {
                return Fail("没有找到可恢复的 SteelSeries KLC 灯效通道。");
            }

            // A resume failure does not fail recovery: success stays true, the resume message is
            // appended, and the state falls back to BuildState when the resume returned none.
            var resumed = ResumeLastKnownLighting();
            return new LightingOperationResult
            {
                success = true,
                message = "已重新枚举 SteelSeries 灯效设备：" + FormatDeviceName(device) + "。" + (resumed.success ? string.Empty : " " + resumed.message),
                state = resumed.state ?? BuildState()
            };
        }

        /// <summary>Resets the KLC's current mode (0x52), restarts it (0x0D), then applies the last request again.</summary>
        public LightingOperationResult SoftResetSteelSeriesLightingMcu()
        {
            // The device is checked before anything is stopped, so a missing device leaves running
            // layers untouched.
            var device = FindPreferredDevice(true);
            if (device == null || !IsSteelSeriesControllableDeviceType(device.DeviceType))
            {
                return Fail("没有找到 SteelSeries KLC 灯效通道，无法软复位。");
            }

            StopReactiveLighting();
            StopSteelSeriesNativeAnimation();
            _steelSeriesNativeInitializedPath = null;
            // Reset (0x52) then restart (0x0D) on the KLC only; the restart is not sent if the
            // reset fails, and either failure returns before resuming.
            if (!SendSteelSeriesOfficialWriteFileIoReport(device, BuildSteelSeriesNativeResetCurrentModeReport())
                || !SendSteelSeriesOfficialWriteFileIoReport(device, BuildSteelSeriesKlc071RestartActiveReport()))
            {
                return Fail("SteelSeries KLC 软复位报告写入失败。");
            }

            // As in recovery, a failed resume still reports success.
            var resumed = ResumeLastKnownLighting();
            return new LightingOperationResult
            {
                success = true,
                message = "已软复位 SteelSeries KLC 灯效 MCU。",
                state = resumed.state ?? BuildState()
            };
        }

        /// <summary>A key press from the keyboard hook lights its key on the reactive layer.</summary>
        public void HandleReactiveKeyDown(uint virtualKey, uint scanCode)
        {
            // Keys with no HID mapping are ignored.
            byte? nativeCode = MapVirtualKeyToHidCode(virtualKey, scanCode);
            if (nativeCode == null)
            {
                return;
            }

            lock (_reactiveLightingSync)
            {
                // The native code is translated to the reactive device's layout; no device, no
                // such key in the layout, or no reactive request ends handling here.
                byte? hid = _reactiveLightingDevice == null ? null : ResolveLayoutHidCode(ResolveSteelSeriesKeys(_reactiveLightingDevice), nativeCode.Value);
                // _reactiveHeldHidCodes.Add is false for a key already held, so auto-repeat
                // key-downs do not restart the flash.
                if (hid == null || _reactiveLightingRequest == null || !_reactiveHeldHidCodes.Add(hid.Value))
                {
                    return;
                }

                // The flash colour is the request's reactiveColor, with
                // ReactiveFadeDefaultFlashColor passed as NormalizeColor's fallback.
                TryParseColor(NormalizeColor(_reactiveLightingRequest.reactiveColor, ReactiveFadeDefaultFlashColor), out RgbColor flash);
                // A new press replaces any fading overlay on the same key, resetting its start
                // time and release state.
                _reactiveFadeAnimationOverlays[hid.Value] = new ReactiveFadeAnimationOverlay { HidCode = hid.Value, StartTimestamp = Stopwatch.GetTimestamp(), Color = flash };
                // Starts a render thread only if none is alive; the caller already holds
                // _reactiveLightingSync.
                EnsureReactiveRenderThreadLocked();
            }
        }

        /// <summary>Releasing a key starts its fade.</summary>
        public void HandleReactiveKeyUp(uint virtualKey, uint scanCode)
        {
            byte? nativeCode = MapVirtualKeyToHidCode(virtualKey, scanCode);
            if (nativeCode == null)
            {
                return;
            }

            lock (_reactiveLightingSync)
            {
                byte? hid = _reactiveLightingDevice == null ? null : ResolveLayoutHidCode(ResolveSteelSeriesKeys(_reactiveLightingDevice), nativeCode.Value);
                if (hid == null)
                {
                    return;
                }

                // The key leaves the held set even if it has no overlay, so the next press flashes
                // again.
                _reactiveHeldHidCodes.Remove(hid.Value);
                // Only the first release is timed; an overlay already released keeps its original
                // fade start.
                if (_reactiveFadeAnimationOverlays.TryGetValue(hid.Value, out var overlay) && !overlay.Released)
                {
                    overlay.Released = true;
                    overlay.ReleasedTimestamp = Stopwatch.GetTimestamp();
                }
            }
        }

        private void EnsureReactiveRenderThreadLocked()
        {
            // A live thread picks up new overlays by itself on its next frame.
            if (_reactiveRenderThread != null && _reactiveRenderThread.IsAlive)
            {
                return;
            }

            // The thread keeps the generation it started with and exits once
            // _reactiveLightingGeneration changes.
            int generation = _reactiveLightingGeneration;
            _reactiveRenderThread = new Thread(() => RunReactiveLighting(generation)) { IsBackground = true, Name = "Reactive lighting" };
            _reactiveRenderThread.Start();
        }

        /// <summary>
        /// Renders the base request with the key overlays every ReactiveFadeFramePeriodMs until
        /// every overlay has faded, then sends the plain base once more. While a native animation
        /// runs, its loop draws the overlays on its live frames instead.
        /// </summary>
        private void RunReactiveLighting(int generation)
        {
            while (true)
            {
                HidDeviceInfo device;
                Dictionary<byte, RgbColor> frame;
                bool finished;
                bool animationRunning;
                // Animation state is read under _sync and released before _reactiveLightingSync is
                // taken, so this loop never holds both locks at once.
                lock (_sync)
                {
                    animationRunning = _steelSeriesNativeAnimationDevice != null;
                }

                lock (_reactiveLightingSync)
                {
                    // The thread exits while a native animation runs, since that loop draws the
                    // overlays. It also exits when superseded or when the reactive state is
                    // cleared.
                    if (animationRunning || generation != _reactiveLightingGeneration || _reactiveLightingDevice == null || _reactiveLightingRequest == null)
                    {
                        _reactiveRenderThread = null;
                        return;
                    }

                    device = _reactiveLightingDevice;
                    // The base is always rendered at frame 0, giving a static picture under the
                    // flashes.
                    frame = BuildSteelSeriesFrame(device, _reactiveLightingBaseRequest ?? LightingApplyRequest.Default(), 0);
                    ApplyReactiveOverlaysLocked(frame, ResolveSteelSeriesKeys(device), NormalizeReactiveMode(_reactiveLightingRequest.reactiveMode), Stopwatch.GetTimestamp());
                    // ApplyReactiveOverlaysLocked removes fully faded overlays, so an empty set
                    // means this frame is the plain base.
                    finished = _reactiveFadeAnimationOverlays.Count == 0;
                    if (finished)
                    {
                        // Cleared while still holding the lock, so a key press after this point
                        // starts a new thread instead of relying on this one.
                        _reactiveRenderThread = null;
                    }
                }

                // Sent outside the reactive lock; the result is ignored, and the next frame simply
                // tries again.
                SendSteelSeriesFrame(device, frame);
                if (finished)
                {
                    return;
                }

                Thread.Sleep(ReactiveFadeFramePeriodMs);
            }
        }

        /// <summary>
        /// fade lights the key itself, line its whole row, ripple a ring growing from it; each
        /// holds while pressed and fades over ReactiveFadeHoldMs × 4 after release.
        /// </summary>
        private void ApplyReactiveOverlaysLocked(Dictionary<byte, RgbColor> frame, SteelSeriesNativeKey[] keys, string mode, long now)
        {
            // The fade lasts four times ReactiveFadeHoldMs.
            double fadeMs = ReactiveFadeHoldMs * 4.0;
            // Iterates a copy so finished overlays can be removed from the dictionary inside the
            // loop.
            foreach (var overlay in _reactiveFadeAnimationOverlays.Values.ToList())
            {
                double sinceRelease = overlay.Released ? (now - overlay.ReleasedTimestamp) * 1000.0 / Stopwatch.Frequency : 0.0;
                // Strength is 1 while the key is held and falls linearly after release, e.g. 0.5
                // halfway through fadeMs; at 0 or below the overlay is removed.
                double strength = overlay.Released ? 1.0 - sinceRelease / fadeMs : 1.0;
                if (strength <= 0.0)
                {
                    _reactiveFadeAnimationOverlays.Remove(overlay.HidCode);
                    continue;
                }

                // origin is null when the key is not in this layout. Line then lights nothing, and
                // ripple uses distance MaxValue, which gives weight 0.
                var origin = keys.FirstOrDefault(key => key.HidCode == overlay.HidCode);
                double sinceStart = (now - overlay.StartTimestamp) * 1000.0 / Stopwatch.Frequency;
                foreach (var key in keys)
                {
                    double weight;
                    if (mode == "line")
                    {
                        // Line lights every key whose Y is within ReactiveLineRowRadiusPixels × 4
                        // of the pressed key's Y.
                        weight = origin != null && Math.Abs(key.Y - origin.Y) <= ReactiveLineRowRadiusPixels * 4 ? 1.0 : 0.0;
                    }
                    else if (mode == "ripple")
                    {
                        // The ring radius grows 0.6 px per ms since the press, and weight falls
                        // linearly to 0 at 60 px from the ring. E.g. 500 ms after a press the
                        // radius is 300, so a key 330 px away gets 1 - 30 / 60 = 0.5.
                        double radius = sinceStart * 0.6;
                        double distance = origin == null ? double.MaxValue : Math.Sqrt(Math.Pow(key.X - origin.X, 2) + Math.Pow(key.Y - origin.Y, 2));
                        weight = Math.Max(0.0, 1.0 - Math.Abs(distance - radius) / 60.0);
                    }
                    else
                    {
                        // Any other mode, including fade, lights only the pressed key.
                        weight = key.HidCode == overlay.HidCode ? 1.0 : 0.0;
                    }

                    // Keys missing from the frame are skipped, and overlays blend in turn, so a
                    // later overlay mixes over an earlier one's result.
                    if (weight > 0.0 && frame.TryGetValue(key.HidCode, out RgbColor current))
                    {
                        frame[key.HidCode] = MixColor(current, overlay.Color, weight * strength);
                    }
                }
            }
        }

        /// <summary>
        /// Windows virtual-key codes to the native layout's USB HID usage codes, as the zone map
        /// gives them (Home and End share Page Up's and Page Down's).
        /// </summary>
        private static byte? MapVirtualKeyToHidCode(uint virtualKey, uint scanCode)
        {
            // Letters A–Z (0x41–0x5A) map to 0x04–0x1D; e.g. C, 0x43, gives 0x06.
            if (virtualKey >= 0x41 && virtualKey <= 0x5A)
            {
                return (byte)(0x04 + virtualKey - 0x41);
            }

            // Digits 1–9 map to 0x1E–0x26; 0 is handled in the switch because its HID code comes
            // after 9.
            if (virtualKey >= 0x31 && virtualKey <= 0x39)
            {
                return (byte)(0x1E + virtualKey - 0x31);
            }

            // F1–F12 (0x70–0x7B) map to 0x3A–0x45.
            if (virtualKey >= 0x70 && virtualKey <= 0x7B)
            {
                return (byte)(0x3A + virtualKey - 0x70);
            }

            // Numpad 1–9 map to 0x59–0x61; numpad 0 and the decimal key are in the switch.
            if (virtualKey >= 0x61 && virtualKey <= 0x69)
            {
                return (byte)(0x59 + virtualKey - 0x61);
            }

            switch (virtualKey)
            {
                case 0x30: return 0x27;
                // Enter maps to 0x28 only when the scan code is 0x1C; any other scan code gives
                // 0x58.
                case 0x0D: return scanCode == 0x1C ? (byte)0x28 : (byte)0x58;
                case 0x1B: return 0x29;
                case 0x08: return 0x2A;
                case 0x09: return 0x2B;
                case 0x20: return 0x2C;
                case 0xBD: return 0x2D;
                case 0xBB: return 0x2E;
                case 0xDB: return 0x2F;
                case 0xDD: return 0x30;
                case 0xDC: return 0x31;
                case 0xBA: return 0x33;
                case 0xDE: return 0x34;
                case 0xC0: return 0x35;
                case 0xBC: return 0x36;
                case 0xBE: return 0x37;
                case 0xBF: return 0x38;
                case 0x14: return 0x39;
                case 0x2C: return 0x46;
                case 0x91: return 0x47;
                case 0x2D: return 0x49;
                case 0x24: return 0x4B;
                case 0x21: return 0x4B;
                case 0x2E: return 0x4C;
                case 0x23: return 0x4E;
                case 0x22: return 0x4E;
                case 0x27: return 0x4F;
                case 0x25: return 0x50;
                case 0x28: return 0x51;
                case 0x26: return 0x52;
                case 0x90: return 0x53;
                case 0x6F: return 0x54;
                case 0x6A: return 0x55;
                case 0x6D: return 0x56;
                case 0x6B: return 0x57;
                case 0x60: return 0x62;
                case 0x6E: return 0x63;
                case 0x5D: return 0x65;
                case 0xA2: return 0xE0;
                case 0xA0: return 0xE1;
                case 0xA4: return 0xE2;
                case 0x5B: return 0xE3;
                case 0xA3: return 0xE4;
                case 0xA1: return 0xE5;
                case 0xA5: return 0xE6;
                case 0x5C: return 0xE7;
                // Unlisted keys return null, and the reactive handlers ignore them.
                default: return null;
            }
        }
    }
}
