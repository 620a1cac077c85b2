/*
 * Builds the zone catalogue and zone-to-key-code table for SteelSeries keyboards, and sends
 * lighting requests to basic, MSI Mystic Light, MSI notebook and generic zone HID devices as
 * sequences of output reports. Zone ids are the common currency: BuildSteelSeriesZones lists the
 * ids a UI can pick, and BuildSteelSeriesNativeZoneMap turns many of those same ids into the byte
 * codes a device addresses. Each Apply method picks a path from the normalized effect. A
 * "per-key-static" or "rainbow" request becomes one steady-colour report pair per zone, and any
 * other effect becomes a short fixed sequence of reports. The sequences chain SendReport calls
 * with &&, so the first failed send stops the rest and the method returns false. The rainbow path
 * builds per-zone colours through SampleMsiMysticLightStaticRainbowColor and HsvToRgbColor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace ElneTix.Core
{
    public sealed partial class MsiKeyboardLightingController : IDisposable
    {
        private const int SteelSeriesNativeIoReportLength = 65;
        private const int SteelSeriesKlc071IoEntryMaxCount = 14;
        private const int SteelSeriesNativeInitBlockSize = 42;
        private const int SteelSeriesSsps2OpenPayloadLength = 70;
        private const int GameSenseBitmapWidth = 22;
        private const int GgCapturedPresetFramePeriodMs = 53;
        private const int GgCometCapturedFrameCount = 63;
        private const int GgRaider18CapturedAlcFrameLength = 12;
        private const int GgTitan18CapturedAlcFrameLength = 18;
        private const int ReactiveFadeFramePeriodMs = 35;
        /// <summary>
        /// Holds 10; ApplyBasicDevice also uses it as the upper bound for the brightness byte.
        /// </summary>
        private const int SteelSeriesDriverInstallThrottleMinutes = 10;
        private const int SteelSeriesTitan18AlcDragonBlueOffset = 28;
        private const int ColorShiftSpatialWavelength = 96;
        /// <summary>
        /// Holds 360; HsvToRgbColor also uses it as the full hue circle when wrapping hues into 0
        /// up to 360.
        /// </summary>
        private const double SteelSeriesNativeMaxY = 360.0;
        /// <summary>
        /// Holds 255; HsvToRgbColor also uses it to scale 0..1 colour channels to bytes.
        /// </summary>
        private const double PrismGradientPositionMax = 255.0;
        /// <summary>
        /// Per-key ids that BuildSteelSeriesZones appends as selectable zones, skipping any id
        /// already in its fixed list.
        /// </summary>
        private static readonly string[] GameSensePerKeyIndividualZones;
        /// <summary>
        /// Only its length is read here: the larger of this length and SteelSeriesNativeKeys.Length
        /// sets how many "zone-N" entries BuildSteelSeriesZones emits.
        /// </summary>
        private static readonly string[] GameSenseNumberedZones;
        /// <summary>
        /// Supplies the HidCode values gathered into the "all" entry of the native zone map, and
        /// its length feeds the numbered-zone count.
        /// </summary>
        private static readonly SteelSeriesNativeKey[] SteelSeriesNativeKeys;
        /// <summary>
        /// Returns the fixed group zones first, then lightbar zones that depend on
        /// lightbarZoneCount, then per-key zones, then numbered "zone-1".."zone-N" zones. A count
        /// of zero or less adds no lightbar entries at all.
        /// </summary>
        private static List<LightingZone> BuildSteelSeriesZones(int lightbarZoneCount)
        {
            var zones = new List<LightingZone>
            {
                new LightingZone { id = "all", label = "全区" },
                new LightingZone { id = "logo", label = "Logo" },
                new LightingZone { id = "function-keys", label = "功能键区" },
                new LightingZone { id = "main-keyboard", label = "主键区" },
                new LightingZone { id = "number-keys", label = "数字键区" },
                new LightingZone { id = "keypad", label = "小键盘" },
                new LightingZone { id = "nav-cluster", label = "导航区" },
                new LightingZone { id = "arrows", label = "方向键区" },
                new LightingZone { id = "q-row", label = "Q 行" },
                new LightingZone { id = "a-row", label = "A 行" },
                new LightingZone { id = "z-row", label = "Z 行" },
                new LightingZone { id = "keypad-nums", label = "数字小键盘 1-9" }
            };
            // Snapshot of the twelve fixed ids, taken before lightbar ids are added. It only
            // removes duplicates among the per-key and numbered zones added later, so an id
            // repeated in GameSensePerKeyIndividualZones appears once.
            var knownIds = new HashSet<string>(zones.Select(item => item.id), StringComparer.Ordinal);
            // Three- and four-segment bars get "Matrix" labels and only the lightbar-zone-N ids.
            // Every other positive count also gets the named left/center/right ids.
            if (lightbarZoneCount == 3)
            {
                zones.Add(new LightingZone { id = "lightbar", label = "灯条全部" });
                zones.Add(new LightingZone { id = "lightbar-zone-1", label = "Matrix 灯条左段" });
                zones.Add(new LightingZone { id = "lightbar-zone-2", label = "Matrix 灯条中段" });
                zones.Add(new LightingZone { id = "lightbar-zone-3", label = "Matrix 灯条右段" });
            }
            else if (lightbarZoneCount == 4)
            {
                zones.Add(new LightingZone { id = "lightbar", label = "灯条全部" });
                for (int index = 1; index <= 4; index += 1)
                {
                    zones.Add(new LightingZone { id = "lightbar-zone-" + index.ToString(CultureInfo.InvariantCulture), label = "Matrix 灯条第 " + index.ToString(CultureInfo.InvariantCulture) + " 段" });
                }
            }
            else if (lightbarZoneCount > 0)
            {
                zones.Add(new LightingZone { id = "lightbar", label = "灯条全部" });
                for (int index = 1; index <= lightbarZoneCount; index += 1)
                {
                    zones.Add(new LightingZone { id = "lightbar-zone-" + index.ToString(CultureInfo.InvariantCulture), label = "灯条第 " + index.ToString(CultureInfo.InvariantCulture) + " 段" });
                }
                zones.Add(new LightingZone { id = "lightbar-left", label = "灯条第 1 段" });
                if (lightbarZoneCount >= 2)
                {
                    zones.Add(new LightingZone { id = "lightbar-left-center", label = "灯条第 2 段" });
                }
                if (lightbarZoneCount >= 3)
                {
                    zones.Add(new LightingZone { id = "lightbar-center", label = "灯条第 3 段" });
                }
                if (lightbarZoneCount >= 4)
                {
                    zones.Add(new LightingZone { id = "lightbar-right-center", label = "灯条第 4 段" });
                }
                if (lightbarZoneCount >= 5)
                {
                    zones.Add(new LightingZone { id = "lightbar-right", label = "灯条第 5 段" });
                }
            }
            foreach (string id in GameSensePerKeyIndividualZones)
            {
                // HashSet.Add returns false for an id already present, so a per-key id that
                // matches a fixed group id is not listed twice.
                if (knownIds.Add(id))
                {
                    zones.Add(new LightingZone { id = id, label = FormatGameSenseZoneLabel(id) });
                }
            }
            // Uses the longer of the two tables, so every native key has a numbered slot even when
            // the numbered-zone table is shorter.
            int zoneCount = Math.Max(GameSenseNumberedZones.Length, SteelSeriesNativeKeys.Length);
            for (int index = 1; index <= zoneCount; index += 1)
            {
                string id = "zone-" + index.ToString(CultureInfo.InvariantCulture);
                // Labels use the invariant culture, so zone 12 is always "12 Zone" whatever the UI
                // culture.
                if (knownIds.Add(id))
                {
                    zones.Add(new LightingZone { id = id, label = index.ToString(CultureInfo.InvariantCulture) + " Zone" });
                }
            }
            return zones;
        }

        /// <summary>
        /// Maps zone ids, matched case-insensitively, to the key codes a SteelSeries device
        /// addresses. Single keys map to one code and group zones list every member code. A fresh
        /// dictionary and fresh arrays are built on each call, so callers do not share mutable
        /// arrays across calls.
        /// </summary>
        private static Dictionary<string, byte[]> BuildSteelSeriesNativeZoneMap()
        {
            // Standard keys follow the USB HID keyboard usage numbering (a is 0x04, Enter is 0x28,
            // F1 is 0x3A). The row groups list codes left to right; q-row runs 0x14 (Q), 0x1A (W),
            // 0x08 (E) and so on to 0x13 (P). Several aliases such as scrolllock and scroll-lock,
            // or fn-key, ss-key and steelseries-key, share a code.
            var map = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "logo", new byte[] { 0x8C } },
                { "macro-keys", new byte[] { 141, 142, 143, 144, 145 } },
                { "all-macro-keys", new byte[] { 141, 142, 143, 144, 145 } },
                { "lightbar", new byte[] { 141, 142, 143, 144, 145 } },
                { "lightbar-left", new byte[] { 141 } },
                { "lightbar-left-center", new byte[] { 142 } },
                { "lightbar-center", new byte[] { 143 } },
                { "lightbar-right-center", new byte[] { 144 } },
                { "lightbar-right", new byte[] { 145 } },
                { "lightbar-zone-1", new byte[] { 0x8D } },
                { "lightbar-zone-2", new byte[] { 0x8E } },
                { "lightbar-zone-3", new byte[] { 0x8F } },
                { "lightbar-zone-4", new byte[] { 0x90 } },
                { "a", new byte[] { 0x04 } },
                { "b", new byte[] { 0x05 } },
                { "c", new byte[] { 0x06 } },
                { "d", new byte[] { 0x07 } },
                { "e", new byte[] { 0x08 } },
                { "f", new byte[] { 0x09 } },
                { "g", new byte[] { 0x0A } },
                { "h", new byte[] { 0x0B } },
                { "i", new byte[] { 0x0C } },
                { "j", new byte[] { 0x0D } },
                { "k", new byte[] { 0x0E } },
                { "l", new byte[] { 0x0F } },
                { "m", new byte[] { 0x10 } },
                { "n", new byte[] { 0x11 } },
                { "o", new byte[] { 0x12 } },
                { "p", new byte[] { 0x13 } },
                { "q", new byte[] { 0x14 } },
                { "r", new byte[] { 0x15 } },
                { "s", new byte[] { 0x16 } },
                { "t", new byte[] { 0x17 } },
                { "u", new byte[] { 0x18 } },
                { "v", new byte[] { 0x19 } },
                { "w", new byte[] { 26 } },
                { "x", new byte[] { 0x1B } },
                { "y", new byte[] { 0x1C } },
                { "z", new byte[] { 29 } },
                { "keyboard-1", new byte[] { 0x1E } },
                { "keyboard-2", new byte[] { 0x1F } },
                { "keyboard-3", new byte[] { 0x20 } },
                { "keyboard-4", new byte[] { 0x21 } },
                { "keyboard-5", new byte[] { 0x22 } },
                { "keyboard-6", new byte[] { 0x23 } },
                { "keyboard-7", new byte[] { 0x24 } },
                { "keyboard-8", new byte[] { 0x25 } },
                { "keyboard-9", new byte[] { 0x26 } },
                { "keyboard-0", new byte[] { 0x27 } },
                { "return", new byte[] { 0x28 } },
                { "escape", new byte[] { 0x29 } },
                { "backspace", new byte[] { 0x2A } },
                { "tab", new byte[] { 0x2B } },
                { "spacebar", new byte[] { 0x2C } },
                { "dash", new byte[] { 0x2D } },
                { "equal", new byte[] { 0x2E } },
                { "l-bracket", new byte[] { 0x2F } },
                { "r-bracket", new byte[] { 0x30 } },
                { "backslash", new byte[] { 0x31 } },
                { "semicolon", new byte[] { 0x33 } },
                { "quote", new byte[] { 0x34 } },
                { "backquote", new byte[] { 0x35 } },
                { "comma", new byte[] { 0x36 } },
                { "period", new byte[] { 0x37 } },
                { "slash", new byte[] { 0x38 } },
                { "caps", new byte[] { 0x39 } },
                { "f1", new byte[] { 0x3A } },
                { "f2", new byte[] { 0x3B } },
                { "f3", new byte[] { 0x3C } },
                { "f4", new byte[] { 0x3D } },
                { "f5", new byte[] { 0x3E } },
                { "f6", new byte[] { 0x3F } },
                { "f7", new byte[] { 0x40 } },
                { "f8", new byte[] { 0x41 } },
                { "f9", new byte[] { 0x42 } },
                { "f10", new byte[] { 0x43 } },
                { "f11", new byte[] { 0x44 } },
                { "f12", new byte[] { 0x45 } },
                { "printscreen", new byte[] { 0x46 } },
                { "scrolllock", new byte[] { 0x47 } },
                { "scroll-lock", new byte[] { 0x47 } },
                { "pageup", new byte[] { 0x4B } },
                { "page-up", new byte[] { 0x4B } },
                { "home", new byte[] { 0x4B } },
                { "pagedown", new byte[] { 0x4E } },
                { "page-down", new byte[] { 0x4E } },
                { "end", new byte[] { 0x4E } },
                { "insert", new byte[] { 0x49 } },
                { "delete", new byte[] { 0x4C } },
                { "rightarrow", new byte[] { 0x4F } },
                { "leftarrow", new byte[] { 0x50 } },
                { "downarrow", new byte[] { 0x51 } },
                { "uparrow", new byte[] { 0x52 } },
                { "keypad-num-lock", new byte[] { 0x53 } },
                { "keypad-divide", new byte[] { 0x54 } },
                { "keypad-times", new byte[] { 0x55 } },
                { "keypad-minus", new byte[] { 0x56 } },
                { "keypad-plus", new byte[] { 0x57 } },
                { "keypad-enter", new byte[] { 0x58 } },
                { "keypad-1", new byte[] { 0x59 } },
                { "keypad-2", new byte[] { 0x5A } },
                { "keypad-3", new byte[] { 0x5B } },
                { "keypad-4", new byte[] { 0x5C } },
                { "keypad-5", new byte[] { 0x5D } },
                { "keypad-6", new byte[] { 0x5E } },
                { "keypad-7", new byte[] { 0x5F } },
                { "keypad-8", new byte[] { 0x60 } },
                { "keypad-9", new byte[] { 0x61 } },
                { "keypad-0", new byte[] { 0x62 } },
                { "keypad-period", new byte[] { 0x63 } },
                { "alt-backslash", new byte[] { 0x64 } },
                { "win-menu", new byte[] { 0x65, 0xE4 } },
                { "power", new byte[] { 0x66 } },
                { "l-ctrl", new byte[] { 0xE0 } },
                { "l-shift", new byte[] { 0xE1 } },
                { "l-alt", new byte[] { 0xE2 } },
                { "l-win", new byte[] { 0xE3 } },
                { "r-ctrl", new byte[] { 0xE4 } },
                { "r-shift", new byte[] { 0xE5 } },
                { "r-alt", new byte[] { 0xE6 } },
                { "fn-key", new byte[] { 0xF0 } },
                { "ss-key", new byte[] { 0xF0 } },
                { "steelseries-key", new byte[] { 0xF0 } },
                { "function-keys", new byte[] { 0x3A, 0x3B, 0x3C, 0x3D, 0x3E, 0x3F, 0x40, 0x41, 0x42, 0x43, 0x44, 0x45 } },
                { "number-keys", new byte[] { 0x1E, 0x1F, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27 } },
                { "q-row", new byte[] { 0x14, 0x1A, 0x08, 0x15, 0x17, 0x1C, 0x18, 0x0C, 0x12, 0x13 } },
                { "a-row", new byte[] { 0x04, 0x16, 0x07, 0x09, 0x0A, 0x0B, 0x0D, 0x0E, 0x0F, 0x33 } },
                { "z-row", new byte[] { 0x1D, 0x1B, 0x06, 0x19, 0x05, 0x11, 0x10, 0x36, 0x37, 0x38 } },
                { "main-keyboard", new byte[] { 0x35, 0x1E, 0x1F, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x2D, 0x2E, 0x2A, 0x2B, 0x14, 0x1A, 0x08, 0x15, 0x17, 0x1C, 0x18, 0x0C, 0x12, 0x13, 0x2F, 0x30, 0x31, 0x39, 0x04, 0x16, 0x07, 0x09, 0x0A, 0x0B, 0x0D, 0x0E, 0x0F, 0x33, 0x34, 0x28, 0xE1, 0x1D, 0x1B, 0x06, 0x19, 0x05, 0x11, 0x10, 0x36, 0x37, 0x38, 0xE5, 0xE0, 0xE3, 0xE2, 0xE6, 0xF0, 0x65, 0xE4 } },
                { "nav-cluster", new byte[] { 0x46, 0x49, 0x4C } },
                { "arrows", new byte[] { 0x4F, 0x50, 0x51, 0x52 } },
                { "keypad", new byte[] { 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5A, 0x5B, 0x5C, 0x5D, 0x5E, 0x5F, 0x60, 0x61, 0x62, 0x63 } },
                { "keypad-nums", new byte[] { 0x59, 0x5A, 0x5B, 0x5C, 0x5D, 0x5E, 0x5F, 0x60, 0x61 } }
            };
            // "all" is derived rather than listed, so it always covers exactly the keys in
            // SteelSeriesNativeKeys, in that table's order.
            map["all"] = SteelSeriesNativeKeys.Select(key => key.HidCode).ToArray();
            return map;
        }
        /// <summary>
        /// Turns a zone id into a display label. Explicit cases cover punctuation, navigation,
        /// modifiers and the keypad keys whose names would read badly when only upper-cased;
        /// everything else goes through the pattern rules in the default branch.
        /// </summary>
        private static string FormatGameSenseZoneLabel(string id)
        {
            switch (id)
            {
                case "return":
                    return "Enter";
                case "escape":
                    return "Esc";
                case "spacebar":
                    return "Space";
                case "caps":
                    return "Caps Lock";
                case "dash":
                    return "-";
                case "equal":
                    return "=";
                case "l-bracket":
                    return "[";
                case "r-bracket":
                    return "]";
                case "backslash":
                    return "\\";
                case "pound":
                    return "#";
                case "semicolon":
                    return ";";
                case "quote":
                    return "'";
                case "backquote":
                    return "`";
                case "comma":
                    return ",";
                case "period":
                    return ".";
                case "slash":
                    return "/";
                case "printscreen":
                    return "Print Screen";
                case "scrolllock":
                    return "Scroll Lock";
                case "pageup":
                    return "Page Up";
                case "pagedown":
                    return "Page Down";
                case "rightarrow":
                    return "Right Arrow";
                case "leftarrow":
                    return "Left Arrow";
                case "downarrow":
                    return "Down Arrow";
                case "uparrow":
                    return "Up Arrow";
                case "keypad-num-lock":
                    return "Keypad Num Lock";
                case "keypad-divide":
                    return "Keypad /";
                case "keypad-times":
                    return "Keypad *";
                case "keypad-minus":
                    return "Keypad -";
                case "keypad-plus":
                    return "Keypad +";
                case "keypad-enter":
                    return "Keypad Enter";
                case "keypad-period":
                    return "Keypad .";
                case "l-ctrl":
                    return "Left Ctrl";
                case "l-shift":
                    return "Left Shift";
                case "l-alt":
                    return "Left Alt";
                case "l-win":
                    return "Left Win";
                case "r-ctrl":
                    return "Right Ctrl";
                case "r-shift":
                    return "Right Shift";
                case "r-alt":
                    return "Right Alt";
                case "r-win":
                    return "Right Win";
                case "ss-key":
                    return "SteelSeries Key";
                case "win-menu":
                    return "Menu";
                default:
                    // Single lowercase letters become capitals ("q" gives "Q"), "keyboard-7" gives
                    // "7", and "keypad-5" gives "Keypad 5". Any other id is upper-cased, so "f11"
                    // gives "F11" and "lightbar" gives "LIGHTBAR".
                    if (id.Length == 1 && id[0] >= 'a' && id[0] <= 'z')
                    {
                        return id.ToUpperInvariant();
                    }
                    if (id.StartsWith("keyboard-", StringComparison.Ordinal))
                    {
                        return id.Substring("keyboard-".Length);
                    }
                    // Named keypad ids such as keypad-enter are matched by earlier cases, so this
                    // rule only sees the remaining suffixes, like digits.
                    if (id.StartsWith("keypad-", StringComparison.Ordinal))
                    {
                        return "Keypad " + id.Substring("keypad-".Length).ToUpperInvariant();
                    }
                    return id.ToUpperInvariant();
            }
        }
        /// <summary>
        /// Packs the whole request into a single 64-byte report: report id 0x02, effect in byte 2,
        /// speed in byte 3, brightness in byte 4, colour count in byte 5, and RGB triples from byte
        /// 6. Byte 1 stays zero.
        /// </summary>
        private static bool ApplyBasicDevice(HidDeviceInfo device, LightingApplyRequest request)
        {
            // Keeps at most seven colours, which fill bytes 6 through 26.
            var palette = NormalizePalette(request.palette, request.color).Take(7).ToList();
            var report = new byte[64];
            report[0] = 0x02;
            report[2] = MapBasicEffect(request.effect);
            // Speed defaults to 2 and shifts down by one into 0..2, so request speeds 1, 2 and 3
            // give 0, 1 and 2, and anything above 3 still gives 2.
            report[3] = (byte)Clamp((request.speed ?? 2) - 1, 0, 2);
            // The raw effect string is compared with "off", not a normalized one. Otherwise
            // brightness defaults to 8 and is clamped to 0 through 10.
            report[4] = request.effect == "off" ? (byte)0 : (byte)Clamp(request.brightness ?? 8, 0, SteelSeriesDriverInstallThrottleMinutes);
            // Never reports zero colours; with an empty palette the count byte is 1 and the colour
            // bytes stay zero.
            report[5] = (byte)Math.Max(1, palette.Count);
            for (var index = 0; index < palette.Count; index += 1)
            {
                // Colour i starts at 6 + 3i; the seventh colour (i = 6) occupies bytes 24, 25 and
                // 26.
                var offset = 6 + (index * 3);
                if (offset + 2 >= report.Length)
                {
                    break;
                }
                report[offset] = palette[index].R;
                report[offset + 1] = palette[index].G;
                report[offset + 2] = palette[index].B;
            }
            return SendReport(device, report);
        }

        /// <summary>
        /// Mystic Light keyboards: per-key-static and rainbow become per-zone steady colours, and
        /// any other effect is sent as init, prepare, effect and save reports.
        /// </summary>
        private static bool ApplyMsiMysticLightDevice(HidDeviceInfo device, LightingApplyRequest request)
        {
            var effect = NormalizeEffect(request == null ? null : request.effect);
            if (effect == "per-key-static")
            {
                return ApplyMsiMysticLightPerZoneStatic(device, request, null);
            }
            if (effect == "rainbow")
            {
                // Rainbow is not a device animation here. It is a fixed gradient across the zones,
                // built for the default Mystic Light zone count.
                return ApplyMsiMysticLightPerZoneStatic(device, request, BuildMsiMysticLightStaticRainbowMap("msi-mystic-light"));
            }
            // The init report's result is not part of the return value; only the prepare, effect
            // and save chain decides success.
            SendReport(device, BuildMsiMysticLightInitReport());
            return SendReport(device, BuildMsiMysticLightPrepareReport())
                && SendReport(device, BuildMsiMysticLightEffectReport(request))
                && SendReport(device, BuildMsiMysticLightSaveReport());
        }

        /// <summary>
        /// Notebook variant of the Mystic Light path. It sends no init or prepare report; instead
        /// it selects every zone through the zone-flag report and then sends the effect and save
        /// reports.
        /// </summary>
        private static bool ApplyMsiNotebookZoneDevice(HidDeviceInfo device, LightingApplyRequest request)
        {
            var effect = NormalizeEffect(request == null ? null : request.effect);
            if (effect == "per-key-static")
            {
                return ApplyMsiNotebookZonePerZoneStatic(device, request, null);
            }
            if (effect == "rainbow")
            {
                // The rainbow map is sized from the device type, so 24- and 25-zone notebooks get
                // a gradient across all their zones.
                return ApplyMsiNotebookZonePerZoneStatic(device, request, BuildMsiMysticLightStaticRainbowMap(device.DeviceType));
            }
            return SendReport(device, BuildSelectZoneReport(device.DeviceType, BuildZoneFlags("all", device.DeviceType)))
                && SendReport(device, BuildMsiMysticLightEffectReport(request))
                && SendReport(device, BuildMsiMysticLightSaveReport());
        }

        /// <summary>
        /// Writes one steady colour per zone, in ascending zone index, then one save report. With a
        /// null fixedMap the colours come from the request; an empty map returns false before any
        /// report is sent.
        /// </summary>
        private static bool ApplyMsiMysticLightPerZoneStatic(HidDeviceInfo device, LightingApplyRequest request, Dictionary<string, string> fixedMap)
        {
            var zoneMap = fixedMap ?? NormalizeMsiMysticLightCustomMap(request);
            if (zoneMap.Count == 0)
            {
                return false;
            }
            SendReport(device, BuildMsiMysticLightInitReport());
            // Ordering by index sends zone-1 before zone-2 and so on. Keys that do not parse to an
            // index get -1, so they sort first and are then skipped by the range check below.
            foreach (var item in zoneMap.OrderBy(item => MsiMysticLightZoneToIndex(item.Key)))
            {
                var index = MsiMysticLightZoneToIndex(item.Key);
                // The range is the default Mystic Light zone count, not a per-device count.
                if (index < 0 || index >= MsiMysticLightZoneCount)
                {
                    continue;
                }
                // Each zone gets its own clone with a steady effect, its "zone-N" id, and a
                // one-colour palette, so the other request settings are kept per zone. A null
                // request falls back to LightingApplyRequest.Default().
                var zoneRequest = (request ?? LightingApplyRequest.Default()).Clone();
                zoneRequest.effect = "steady";
                zoneRequest.zone = "zone-" + (index + 1).ToString(CultureInfo.InvariantCulture);
                zoneRequest.color = NormalizeColor(item.Value);
                zoneRequest.palette = new[] { zoneRequest.color };
                // A failed select or colour report stops the loop and returns false, so the save
                // report is not sent.
                if (!SendReport(device, BuildMsiMysticLightSelectZoneReport(index))
                    || !SendReport(device, BuildMsiMysticLightSteadyReport(zoneRequest)))
                {
                    return false;
                }
            }
            return SendReport(device, BuildMsiMysticLightSaveReport());
        }

        /// <summary>
        /// Same per-zone steady flow as the Mystic Light variant, but zones are addressed by zone
        /// flags for the device type and ordered by ZoneSortIndex. No init report is sent first.
        /// </summary>
        private static bool ApplyMsiNotebookZonePerZoneStatic(HidDeviceInfo device, LightingApplyRequest request, Dictionary<string, string> fixedMap)
        {
            var zoneMap = fixedMap ?? NormalizeMsiNotebookZoneCustomMap(request, device.DeviceType);
            if (zoneMap.Count == 0)
            {
                return false;
            }
            foreach (var item in zoneMap.OrderBy(item => ZoneSortIndex(item.Key)))
            {
                var zoneRequest = (request ?? LightingApplyRequest.Default()).Clone();
                zoneRequest.effect = "steady";
                zoneRequest.zone = item.Key;
                zoneRequest.color = NormalizeColor(item.Value);
                zoneRequest.palette = new[] { zoneRequest.color };
                var flags = BuildZoneFlags(item.Key, device.DeviceType);
                if (!SendReport(device, BuildSelectZoneReport(device.DeviceType, flags))
                    || !SendReport(device, BuildMsiMysticLightSteadyReport(zoneRequest)))
                {
                    return false;
                }
            }
            return SendReport(device, BuildMsiMysticLightSaveReport());
        }

        /// <summary>
        /// Builds the zone-to-colour map by fallback. First it uses the custom map entries; if none
        /// remain, the request's single zone and colour; if that zone is "all", zone-1 with the
        /// request colour. A null request returns an empty map, which makes the per-zone apply
        /// return false.
        /// </summary>
        private static Dictionary<string, string> NormalizeMsiMysticLightCustomMap(LightingApplyRequest request)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (request != null && request.customMap != null)
            {
                foreach (var item in request.customMap)
                {
                    // Keys are normalized before insertion, so two raw keys that normalize to the
                    // same zone keep the colour of the later one.
                    var zone = NormalizeZone(item.Key, "msi-mystic-light");
                    // "all" is dropped because the per-zone path writes individual zones only.
                    if (zone == "all")
                    {
                        continue;
                    }
                    result[zone] = NormalizeColor(item.Value);
                }
            }
            if (result.Count == 0 && request != null)
            {
                var zone = NormalizeZone(request.zone, "msi-mystic-light");
                if (zone != "all")
                {
                    result[zone] = NormalizeColor(request.color);
                }
            }
            if (result.Count == 0 && request != null)
            {
                result["zone-1"] = NormalizeColor(request.color);
            }
            return result;
        }

        /// <summary>
        /// Identical fallback chain to NormalizeMsiMysticLightCustomMap, except zone names are
        /// normalized for the given device type.
        /// </summary>
        private static Dictionary<string, string> NormalizeMsiNotebookZoneCustomMap(LightingApplyRequest request, string deviceType)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (request != null && request.customMap != null)
            {
                foreach (var item in request.customMap)
                {
                    var zone = NormalizeZone(item.Key, deviceType);
                    if (zone == "all")
                    {
                        continue;
                    }
                    result[zone] = NormalizeColor(item.Value);
                }
            }
            if (result.Count == 0 && request != null)
            {
                var zone = NormalizeZone(request.zone, deviceType);
                if (zone != "all")
                {
                    result[zone] = NormalizeColor(request.color);
                }
            }
            if (result.Count == 0 && request != null)
            {
                result["zone-1"] = NormalizeColor(request.color);
            }
            return result;
        }

        /// <summary>
        /// Converts "zone-N" to the zero-based index N - 1, so "zone-3" gives 2. A name that does
        /// not match, or whose digits overflow int, gives -1. "zone-0" also gives -1, which the
        /// callers' range check rejects.
        /// </summary>
        private static int MsiMysticLightZoneToIndex(string zone)
        {
            var match = Regex.Match(NormalizeZone(zone, "msi-mystic-light"), "^zone-(\\d+)$", RegexOptions.IgnoreCase);
            int displayIndex;
            if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out displayIndex))
            {
                return -1;
            }
            return displayIndex - 1;
        }

        /// <summary>
        /// Zone count by device type: 24 and 25 for the two named types, and the default Mystic
        /// Light count for any other type, including null.
        /// </summary>
        private static int MsiMysticLightZoneCountForDevice(string deviceType)
        {
            if (deviceType == "twenty-four-zone")
            {
                return 24;
            }
            if (deviceType == "twenty-five-zone")
            {
                return 25;
            }
            return MsiMysticLightZoneCount;
        }

        /// <summary>
        /// The first row of the gradient spans 11 zones on 24-zone devices and 12 on every other
        /// device.
        /// </summary>
        private static int MsiMysticLightTopRowZoneCountForDevice(string deviceType)
        {
            return MsiMysticLightZoneCountForDevice(deviceType) == 24 ? 11 : 12;
        }

        /// <summary>
        /// Colours each zone with its own gradient position. The top-row zones go from t = 0 to t =
        /// 1, then the remaining zones restart from t = 0 and go to t = 1 again, so both rows run
        /// through the whole hue sweep.
        /// </summary>
        private static Dictionary<string, string> BuildMsiMysticLightStaticRainbowMap(string deviceType = "msi-mystic-light")
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var zoneCount = MsiMysticLightZoneCountForDevice(deviceType);
            var topRowZoneCount = MsiMysticLightTopRowZoneCountForDevice(deviceType);
            // Math.Max keeps the divisor positive when the top row covers every zone.
            var tailZoneCount = Math.Max(1, zoneCount - topRowZoneCount);
            for (var zoneIndex = 0; zoneIndex < zoneCount; zoneIndex += 1)
            {
                // For a 24-zone device (11 top, 13 tail), zone index 5 gets t = 5 / 10 = 0.5, and
                // index 17 gets t = (17 - 11) / 12 = 0.5.
                var t = zoneIndex < topRowZoneCount
                    ? zoneIndex / Math.Max(1.0, topRowZoneCount - 1.0)
                    : (zoneIndex - topRowZoneCount) / Math.Max(1.0, tailZoneCount - 1.0);
                result["zone-" + (zoneIndex + 1).ToString(CultureInfo.InvariantCulture)] = ColorToHex(SampleMsiMysticLightStaticRainbowColor(t));
            }
            return result;
        }

        /// <summary>
        /// Maps t in 0..1 to a fully saturated, full-value colour whose hue rises slowly over the
        /// first 12 percent and then quickly over the rest.
        /// </summary>
        private static RgbColor SampleMsiMysticLightStaticRainbowColor(double t)
        {
            t = Math.Max(0.0, Math.Min(1.0, t));
            // t below 0.12 covers hues 0 to 10 and the rest covers 10 to 360. For example, t = 0.5
            // gives 10 + 0.38 / 0.88 * 350, about 161.1. t = 1 gives 360, which HsvToRgbColor
            // wraps to 0, so both ends of a row are red.
            var hue = t < 0.12 ? (t / 0.12 * 10.0) : 10.0 + ((t - 0.12) / 0.88 * 350.0);
            return HsvToRgbColor(hue, 1.0, 1.0);
        }

        /// <summary>
        /// Standard HSV-to-RGB conversion with hue in degrees and saturation and value in 0..1. The
        /// hue is wrapped first, so negative hues and hues of 360 or more are accepted.
        /// </summary>
        private static RgbColor HsvToRgbColor(double hue, double saturation, double value)
        {
            // The double modulo keeps negative hues in range: -30 becomes 330, and 360 becomes 0.
            var h = ((hue % SteelSeriesNativeMaxY) + SteelSeriesNativeMaxY) % SteelSeriesNativeMaxY;
            var chroma = value * saturation;
            // x is the secondary channel for the 60-degree sector. For hue 161.1, h / 60 = 2.685,
            // which mod 2 is 0.685; |0.685 - 1| = 0.315, so x = 0.685.
            var x = chroma * (1 - Math.Abs(((h / 60.0) % 2) - 1));
            var m = value - chroma;
            double r;
            double g;
            double b;
            if (h < 60)
            {
                r = chroma;
                g = x;
                b = 0;
            }
            else if (h < 120)
            {
                r = x;
                g = chroma;
                b = 0;
            }
            else if (h < 180)
            {
                r = 0;
                g = chroma;
                b = x;
            }
            else if (h < 240)
            {
                r = 0;
                g = x;
                b = chroma;
            }
            else if (h < 300)
            {
                r = x;
                g = 0;
                b = chroma;
            }
            else
            {
                r = chroma;
                g = 0;
                b = x;
            }
            // Adds m back, scales to bytes and rounds. Hue 161.1 at full saturation and value
            // gives (0, 255, 175), because 0.685 * 255 is about 174.7.
            return new RgbColor
            {
                R = (byte)Clamp((int)Math.Round((r + m) * PrismGradientPositionMax), 0, 255),
                G = (byte)Clamp((int)Math.Round((g + m) * PrismGradientPositionMax), 0, 255),
                B = (byte)Clamp((int)Math.Round((b + m) * PrismGradientPositionMax), 0, 255)
            };
        }

        /// <summary>
        /// Generic zone devices. per-key-static goes through the per-zone custom map; any other
        /// effect sends one select-zone report for the requested zone and then one effect report.
        /// No save report is sent on this path.
        /// </summary>
        private static bool ApplyZoneDevice(HidDeviceInfo device, LightingApplyRequest request)
        {
            if (NormalizeEffect(request == null ? null : request.effect) == "per-key-static")
            {
                return ApplyZoneCustomMap(device, request);
            }
            var flags = BuildZoneFlags(request.zone, device.DeviceType);
            var select = BuildSelectZoneReport(device.DeviceType, flags);
            var state = BuildZoneEffectReport(device.DeviceType, request);
            return SendReport(device, select) && SendReport(device, state);
        }

        /// <summary>
        /// Sends a select and steady-effect pair for each zone in ascending ZoneSortIndex order. It
        /// returns false if any send fails or if the normalized map is empty, because sent becomes
        /// true only after at least one zone has gone through.
        /// </summary>
        private static bool ApplyZoneCustomMap(HidDeviceInfo device, LightingApplyRequest request)
        {
            var sent = false;
            foreach (var item in NormalizeZoneCustomMap(request, device.DeviceType).OrderBy(item => ZoneSortIndex(item.Key)))
            {
                var zoneRequest = (request ?? LightingApplyRequest.Default()).Clone();
                zoneRequest.effect = "steady";
                zoneRequest.zone = item.Key;
                zoneRequest.color = NormalizeColor(item.Value);
                zoneRequest.palette = new[] { zoneRequest.color };
                var flags = BuildZoneFlags(item.Key, device.DeviceType);
                if (!SendReport(device, BuildSelectZoneReport(device.DeviceType, flags))
                    || !SendReport(device, BuildZoneEffectReport(device.DeviceType, zoneRequest)))
                {
                    return false;
                }
                sent = true;
            }
            return sent;
        }
    }
}
