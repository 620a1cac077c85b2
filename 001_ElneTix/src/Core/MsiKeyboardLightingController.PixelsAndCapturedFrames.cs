/*
 * Computes the RGB colour of single keys or zones, by two routes. Procedural effects turn a key's
 * grid position, an animation phase and a frame counter into a colour through palette blending,
 * HSV conversion and distance-based brightness falloff. Recorded effects read packed three-byte
 * RGB frames from lazily loaded byte arrays, choose a slot by HID code or zone, and blend two
 * neighbouring frames at a speed-dependent rate. For right-to-left prism-flow and
 * chasing-ghosts-flow, the key is swapped for its mirror across its row first. All state is read
 * from static tables and lazy frame data; zone-map normalization and zone sort ordering sit beside
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace ElneTix.Core
{
public sealed partial class MsiKeyboardLightingController : IDisposable
    {
        /// <summary>
        /// Builds a case-insensitive zone-to-colour map. Entries that normalize to "all" are
        /// dropped. If two keys normalize to the same zone, the later one overwrites the earlier
        /// one. A null request gives an empty map.
        /// </summary>
        private static Dictionary<string, string> NormalizeZoneCustomMap(
            LightingApplyRequest? request,
            string deviceType)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (request?.customMap != null)
            {
                foreach (var pair in request.customMap)
                {
                    var zone = NormalizeZone(pair.Key, deviceType);
                    if (zone == "all")
                    {
                        continue;
                    }

                    result[zone] = NormalizeColor(pair.Value);
                }
            }

            // Fallback for a missing or empty custom map, or one whose entries all normalized to
            // "all": use the request's single zone and colour, unless that zone is also "all".
            if (result.Count == 0 && request != null)
            {
                var zone = NormalizeZone(request.zone, deviceType);
                if (zone != "all")
                {
                    result[zone] = NormalizeColor(request.color);
                }
            }

            return result;
        }

        /// <summary>
        /// Sorts zones by the first run of digits in the name, so "zone3" gives 3 and "z12b4" gives
        /// 12. Names without digits, null, or digit runs too large for int (such as "99999999999")
        /// give int.MaxValue and sort last.
        /// </summary>
        private static int ZoneSortIndex(string? zone)
        {
            var match = Regex.Match(zone ?? "", "(\\d+)");
            return match.Success && int.TryParse(
                match.Groups[1].Value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var value)
                ? value
                : int.MaxValue;
        }

        /// <summary>
        /// Procedural colour for one bitmap cell. x is scaled so that 21 maps to 1.0 and y so that
        /// 5 maps to 1.0. distance is measured from the centre point (0.5, 0.5). Paired case labels
        /// are aliases for the same formula. Unknown effect names fall through to a palette
        /// gradient that scrolls with phase.
        /// </summary>
        private static RgbColor BuildGameSenseBitmapPixel(
            string effect,
            List<RgbColor> palette,
            int x,
            int y,
            double phase,
            int frameIndex)
        {
            var nx = x / 21.0;
            var ny = y / 5.0;
            var cx = nx - 0.5;
            var cy = ny - 0.5;
            var distance = Math.Sqrt(cx * cx + cy * cy);

            switch (effect)
            {
                case "bitmap":
                case "rainbow":
                    // Hue advances with horizontal position and with phase, wrapped by
                    // SteelSeriesNativeMaxY, at near-full saturation and full value.
                    return HsvToRgb((nx * 210.0 + phase * SteelSeriesNativeMaxY) % SteelSeriesNativeMaxY, 0.95, 1.0);
                case "partial-bitmap":
                case "gradient":
                    return PaletteColor(palette, nx + phase);
                case "rainbow-wave":
                case "prism":
                    return HsvToRgb((nx * 260.0 + ny * 90.0 + phase * SteelSeriesNativeMaxY) % SteelSeriesNativeMaxY, 0.95, 1.0);
                case "ripple":
                case "reactive":
                    // Ripple: the blend weight is 1 when distance*3.2 - phase*2.2 is a whole
                    // number and falls off linearly from there, drawing rings that move outward as
                    // phase grows. The % keeps the sign of its left side, so negative values still
                    // give a weight in 0..1 through Math.Abs.
                    return MixColor(
                        new RgbColor { R = 0, G = 0, B = 0 },
                        PaletteColor(palette, distance + phase),
                        Math.Max(0.0, 1.0 - Math.Abs((distance * 3.2 - phase * 2.2) % 1.0)));
                case "starlight":
                    return StarlightPixel(palette, x, y, frameIndex);
                case "comet":
                    return CometPixel(palette, nx, ny, phase);
                case "aurora":
                    return PaletteColor(palette, nx * 0.5 + ny * 0.35 + Math.Sin((nx * 4.0 + phase * 2.0) * 3.141592653589793) * 0.18 + phase);
                case "matrix":
                    return MatrixPixel(palette, x, y, frameIndex);
                case "scanner":
                case "visor":
                    return VisorPixel(palette, nx, phase);
                case "fireworks":
                    return FireworksPixel(palette, nx, ny, phase, frameIndex);
                case "disco":
                    // Floor(...*8)/8 quantizes the palette position into eighths, which turns the
                    // smooth diagonal gradient into hard-edged bands.
                    return PaletteColor(DiscoPalette(palette), Math.Floor((nx + ny + phase * 2.5) * 8.0) / 8.0);
                case "chakra":
                    return PaletteColor(ChakraPalette(palette), distance + phase * 0.75);
                case "gold-splash":
                    return GoldSplashPixel(palette, nx, ny, phase);
                case "color-fusion-flow":
                    // Passes the linear cell index x + y*GameSenseBitmapWidth and fixed extra
                    // arguments; the frame counter drives that function instead of phase.
                    return BuildSteelSeriesColorFusionFlowColor(
                        nx,
                        ny,
                        0,
                        x + y * GameSenseBitmapWidth,
                        frameIndex,
                        5);
                default:
                    return PaletteColor(palette, nx + phase);
            }
        }

        /// <summary>
        /// Twinkle pattern. The seed depends on position and on a tick that changes only every
        /// three frames, so each star holds for three frames. The constants are multiplied and
        /// XORed; products may wrap, and the mask clears the sign bit so seed % 1000 stays in
        /// 0..999. Cells whose remainder is above 930 show a full palette colour. All other cells
        /// get a dim 8% blend toward a fixed position-based palette colour.
        /// </summary>
        private static RgbColor StarlightPixel(List<RgbColor> palette, int x, int y, int frameIndex)
        {
            var tick = Math.Max(0, frameIndex / 3);
            var seed = ((x * 73856093) ^ (y * 19349663) ^ (tick * 83492791)) & 0x7fffffff;
            var random = (seed % 1000) / 1000.0;
            return random > 0.93
                ? PaletteColor(palette, random + tick * 0.03)
                : MixColor(new RgbColor { R = 0, G = 0, B = 0 }, PaletteColor(palette, x * 0.03 + y * 0.11), 0.08);
        }

        /// <summary>
        /// Bright head moving left to right as phase goes from 0 to 1. Vertical offset counts only
        /// 0.28 as much as horizontal, so the glow is a wide streak. Brightness reaches zero once
        /// the weighted distance is 1/6 or more. Example: nx 0.5, ny 0.5, head 0.45 gives distance
        /// 0.05 and brightness 0.7.
        /// </summary>
        private static RgbColor CometPixel(List<RgbColor> palette, double nx, double ny, double phase)
        {
            var head = phase % 1.0;
            var distance = Math.Abs(nx - head) + Math.Abs(ny - 0.5) * 0.28;
            var brightness = Math.Max(0.0, 1.0 - distance * 6.0);
            return MixColor(new RgbColor { R = 0, G = 0, B = 0 }, PaletteColor(palette, phase + nx), brightness);
        }

        /// <summary>
        /// Falling-trail pattern with a period of six rows. The lit row moves one step every two
        /// frames. Each column starts 3*x rows apart, so neighbouring columns are staggered.
        /// Example: frameIndex 4 and x 1 give offset 5; row 5 is full brightness, row 0 is 0.45 and
        /// row 1 is 0.18. Only the first palette colour is used, with a fixed colour when the
        /// palette is empty.
        /// </summary>
        private static RgbColor MatrixPixel(List<RgbColor> palette, int x, int y, int frameIndex)
        {
            var offset = (frameIndex / 2 + x * 3) % 6;
            var cell = (y - offset + 6) % 6;
            var brightness = cell == 0 ? 1.0 : cell == 1 ? 0.45 : cell == 2 ? 0.18 : 0.03;
            var primary = palette.Count > 0 ? palette[0] : new RgbColor { R = 0, G = 255, B = SteelSeriesKlc071FeatureEntryMaxCount };
            return MixColor(new RgbColor { R = 0, G = 0, B = 0 }, primary, brightness);
        }

        /// <summary>
        /// A vertical bar whose x position swings back and forth between 0 and 1 on a sine of
        /// phase, completing one round trip per unit of phase. Cells more than 1/7.5 away from it
        /// are dark.
        /// </summary>
        private static RgbColor VisorPixel(List<RgbColor> palette, double nx, double phase)
        {
            var edge = (Math.Sin(phase * Math.PI * 2.0) + 1.0) / 2.0;
            var distance = Math.Abs(nx - edge);
            var brightness = Math.Max(0.0, 1.0 - distance * 7.5);
            return MixColor(new RgbColor { R = 0, G = 0, B = 0 }, PaletteColor(palette, phase), brightness);
        }

        /// <summary>
        /// Expanding ring whose radius grows from 0 toward 0.48 as phase moves through each whole
        /// unit. The burst centre steps through four x positions, changing every 24 frames. It also
        /// steps through three y positions, changing every GgRaider18CapturedAlcFrameLength frames.
        /// ReactiveLineRowRadiusPixels sets how quickly brightness falls off away from the ring.
        /// </summary>
        private static RgbColor FireworksPixel(
            List<RgbColor> palette,
            double nx,
            double ny,
            double phase,
            int frameIndex)
        {
            var centerX = 0.2 + ((frameIndex / 24) % 4) * 0.2;
            var centerY = 0.25 + ((frameIndex / GgRaider18CapturedAlcFrameLength) % 3) * 0.2;
            var distance = Math.Sqrt(Math.Pow(nx - centerX, 2) + Math.Pow(ny - centerY, 2));
            var ring = Math.Abs(distance - ((phase % 1.0) * 0.48));
            var brightness = Math.Max(0.0, 1.0 - ring * ReactiveLineRowRadiusPixels);
            return MixColor(new RgbColor { R = 0, G = 0, B = 0 }, PaletteColor(palette, phase + distance), brightness);
        }

        /// <summary>
        /// Ring spreading from the fixed point (ChakraFlowPulseBase, 0.25) up to radius 0.75,
        /// fading to nothing 0.125 away from the ring. Off the ring the colour stays at a
        /// splash-palette colour chosen by horizontal position instead of going black.
        /// </summary>
        private static RgbColor GoldSplashPixel(List<RgbColor> palette, double nx, double ny, double phase)
        {
            var splash = GoldSplashPalette(palette);
            var distance = Math.Sqrt(Math.Pow(nx - ChakraFlowPulseBase, 2) + Math.Pow(ny - 0.25, 2));
            var ring = Math.Abs(distance - ((phase % 1.0) * 0.75));
            var brightness = Math.Max(0.0, 1.0 - (ring * 8.0));
            return MixColor(PaletteColor(splash, nx * 0.4), PaletteColor(splash, phase + distance), brightness);
        }

        /// <summary>
        /// Fixed five-colour palette whose last entry is the caller's first colour, or a fixed
        /// colour when the caller gave none. A new list is built on each call.
        /// </summary>
        private static List<RgbColor> DiscoPalette(List<RgbColor> fallback)
        {
            return new List<RgbColor>
            {
                new RgbColor { R = 255, G = 38, B = 118 },
                new RgbColor { R = 30, G = ReactiveFadeHoldMs, B = 255 },
                new RgbColor { R = 255, G = 214, B = 40 },
                new RgbColor { R = 135, G = 80, B = 255 },
                fallback.Count > 0 ? fallback[0] : new RgbColor { R = 210, G = 60, B = 30 }
            };
        }

        /// <summary>
        /// Seven-entry palette: six fixed colours, then the caller's first colour, or white when
        /// the caller gave none.
        /// </summary>
        private static List<RgbColor> ChakraPalette(List<RgbColor> fallback)
        {
            return new List<RgbColor>
            {
                new RgbColor { R = 255, G = 0, B = 0 },
                new RgbColor { R = 255, G = 160, B = 0 },
                new RgbColor { R = 255, G = 255, B = 0 },
                new RgbColor { R = 0, G = ReactiveFadeHoldMs, B = 90 },
                new RgbColor { R = 0, G = 170, B = 255 },
                new RgbColor { R = 120, G = SteelSeriesSsps2OpenPayloadLength, B = 255 },
                fallback.Count > 0 ? fallback[0] : new RgbColor { R = 255, G = 255, B = 255 }
            };
        }

        /// <summary>
        /// Here the caller's first colour leads the palette, followed by fixed colours that end in
        /// black, so GoldSplashPixel fades toward darkness along the palette.
        /// </summary>
        private static List<RgbColor> GoldSplashPalette(List<RgbColor> fallback)
        {
            return new List<RgbColor>
            {
                fallback.Count > 0 ? fallback[0] : new RgbColor { R = 255, G = 170, B = 0 },
                new RgbColor { R = 255, G = 202, B = SteelSeriesSsps2OpenPayloadLength },
                new RgbColor { R = 255, G = GameSenseBitmapPixelCount, B = 0 },
                new RgbColor { R = 45, G = 24, B = 8 },
                new RgbColor { R = 0, G = 0, B = 0 }
            };
        }

        /// <summary>
        /// Treats the palette as a loop and blends linearly between neighbouring entries. Only the
        /// fractional part of position counts, so negative positions wrap: -0.25 becomes 0.75.
        /// Example with four colours and position 1.3: scaled 1.2, index 1, next 2, blended 20%
        /// toward entry 2. Position 0.9 blends entry 3 back toward entry 0.
        /// </summary>
        private static RgbColor PaletteColor(List<RgbColor> palette, double position)
        {
            if (palette == null || palette.Count == 0)
            {
                return new RgbColor { R = 210, G = 61, B = 29 };
            }

            if (palette.Count == 1)
            {
                return palette[0];
            }

            var normalized = position - Math.Floor(position);
            var scaled = normalized * palette.Count;
            // The extra modulo guards the case where floating rounding makes scaled equal
            // palette.Count.
            var index = ((int)Math.Floor(scaled)) % palette.Count;
            var next = (index + 1) % palette.Count;
            return MixColor(palette[index], palette[next], scaled - Math.Floor(scaled));
        }

        /// <summary>
        /// Linear interpolation per channel, with amount clamped to 0..1, so out-of-range weights
        /// return a or b unchanged. Example: channel 0 to 200 at 0.5 gives 100.
        /// </summary>
        private static RgbColor MixColor(RgbColor a, RgbColor b, double amount)
        {
            var t = Math.Max(0.0, Math.Min(1.0, amount));
            return new RgbColor
            {
                R = (byte)Clamp((int)Math.Round(a.R + (b.R - a.R) * t), 0, 255),
                G = (byte)Clamp((int)Math.Round(a.G + (b.G - a.G) * t), 0, 255),
                B = (byte)Clamp((int)Math.Round(a.B + (b.B - a.B) * t), 0, 255)
            };
        }

        /// <summary>
        /// Standard sector-based HSV conversion. The double modulo maps negative hues into range,
        /// so -30 becomes SteelSeriesNativeMaxY - 30. Example: hue 90, saturation 0.95, value 1
        /// gives c 0.95, x 0.475 and m 0.05, in the second sector. Channels come out as (0.525,
        /// 1.0, 0.05) before scaling by PrismGradientPositionMax and clamping to bytes.
        /// </summary>
        private static RgbColor HsvToRgb(double hue, double saturation, double value)
        {
            var h = (hue % SteelSeriesNativeMaxY + SteelSeriesNativeMaxY) % SteelSeriesNativeMaxY;
            var v = Math.Max(0.0, Math.Min(1.0, value));
            var s = Math.Max(0.0, Math.Min(1.0, saturation));
            var c = v * s;
            var x = c * (1.0 - Math.Abs((h / 60.0) % 2.0 - 1.0));
            var m = v - c;
            double r1 = 0, g1 = 0, b1 = 0;

            if (h < 60.0) { r1 = c; g1 = x; }
            else if (h < 120.0) { r1 = x; g1 = c; }
            else if (h < 180.0) { g1 = c; b1 = x; }
            else if (h < 240.0) { g1 = x; b1 = c; }
            else if (h < 300.0) { r1 = x; b1 = c; }
            else { r1 = c; b1 = x; }

            return new RgbColor
            {
                R = (byte)Clamp((int)Math.Round((r1 + m) * PrismGradientPositionMax), 0, 255),
                G = (byte)Clamp((int)Math.Round((g1 + m) * PrismGradientPositionMax), 0, 255),
                B = (byte)Clamp((int)Math.Round((b1 + m) * PrismGradientPositionMax), 0, 255)
            };
        }

        /// <summary>
        /// Maps each HID code to its position in GgCapturedFrameHidOrder; if a code appears twice,
        /// its last position wins.
        /// </summary>
        private static Dictionary<byte, int> BuildGgCapturedFrameHidIndex()
        {
            var index = new Dictionary<byte, int>();
            for (var i = 0; i < GgCapturedFrameHidOrder.Length; i += 1)
            {
                index[GgCapturedFrameHidOrder[i]] = i;
            }

            return index;
        }

        /// <summary>
        /// Entry point for the recorded-track lookup of a keyboard key. Its HID code is first
        /// resolved through ResolveSteelSeriesDynamicSampleHidCode. For the two directional effects
        /// running right-to-left, the key's code is replaced by its mirror's code, but only when
        /// that mirror has a slot in the frame index; otherwise the key reads its own slot.
        /// </summary>
        private static bool TryBuildSteelSeriesGgCapturedPresetColor(
            string effect,
            SteelSeriesNativeKey key,
            int frameIndex,
            int speed,
            string direction,
            out RgbColor color)
        {
            var hidCode = ResolveSteelSeriesDynamicSampleHidCode(key);
            if ((effect == "prism-flow" || effect == "chasing-ghosts-flow")
                && NormalizeRainbowFlowDirection(direction) == "right-to-left")
            {
                var mirrorCode = ResolveGgCapturedMirrorHidCode(key);
                if (GgCapturedFrameHidIndexByCode.ContainsKey(mirrorCode))
                {
                    hidCode = mirrorCode;
                }
            }

            return TryBuildSteelSeriesGgCapturedPresetColor(effect, hidCode, frameIndex, speed, out color);
        }

        /// <summary>
        /// Mirrors a key across its row. First pass: among candidates that have a frame slot and
        /// lie within 6 Y units of the key, find the smallest and largest X. The reflected target
        /// is minX + maxX - key.X; for example, minX 0, maxX 200 and key.X 30 give 170. Second
        /// pass: pick the candidate nearest that target, keeping the first one found on ties. The
        /// key's own code is returned when no candidate qualifies.
        /// </summary>
        private static byte ResolveGgCapturedMirrorHidCode(SteelSeriesNativeKey key)
        {
            var keys = ResolveGgCapturedMirrorCandidates(key);
            var minX = int.MaxValue;
            var maxX = int.MinValue;
            var found = false;
            foreach (var candidate in keys)
            {
                if (GgCapturedFrameHidIndexByCode.ContainsKey(candidate.HidCode) && Math.Abs(candidate.Y - key.Y) <= 6)
                {
                    minX = Math.Min(minX, candidate.X);
                    maxX = Math.Max(maxX, candidate.X);
                    found = true;
                }
            }

            if (!found)
            {
                return key.HidCode;
            }

            var targetX = minX + maxX - key.X;
            var best = key.HidCode;
            var bestDistance = int.MaxValue;
            foreach (var candidate in keys)
            {
                if (!GgCapturedFrameHidIndexByCode.ContainsKey(candidate.HidCode) || Math.Abs(candidate.Y - key.Y) > 6)
                {
                    continue;
                }

                var distance = Math.Abs(candidate.X - targetX);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate.HidCode;
                }
            }

            return best;
        }

        /// <summary>
        /// Chooses which key list to mirror within. The Klc071 list is used only when the key's HID
        /// code is found there with identical coordinates; every other key uses the native list.
        /// </summary>
        private static SteelSeriesNativeKey[] ResolveGgCapturedMirrorCandidates(SteelSeriesNativeKey key)
        {
            if (SteelSeriesKlc071KeyByHid.TryGetValue(key.HidCode, out var klcKey) && klcKey.X == key.X && klcKey.Y == key.Y)
            {
                return SteelSeriesKlc071Keys;
            }

            return SteelSeriesNativeKeys;
        }

        /// <summary>
        /// Maps the effect name to one of ten recorded tracks and its frame count; any other name
        /// returns false. Returns false when the HID code has no slot, or when the decoded data is
        /// shorter than frameCount full frames, so every later byte read stays in range. Reading
        /// .Value loads the lazy data on first use.
        /// </summary>
        private static bool TryBuildSteelSeriesGgCapturedPresetColor(
            string effect,
            byte hidCode,
            int frameIndex,
            int speed,
            out RgbColor color)
        {
            color = new RgbColor();
            Lazy<byte[]>? sourceFrames;
            int frameCount;
            if (effect == "prism-flow")
            {
                sourceFrames = GgPrismCapturedFrameData;
                frameCount = GgPrismCapturedFrameCount;
            }
            else if (effect == "color-fusion-flow")
            {
                sourceFrames = GgColorFusionCapturedFrameData;
                frameCount = GgColorFusionCapturedFrameCount;
            }
            else if (effect == "freeway-flow")
            {
                sourceFrames = GgFreewayCapturedFrameData;
                frameCount = GgFreewayCapturedFrameCount;
            }
            else if (effect == "comet-flow")
            {
                sourceFrames = GgCometCapturedFrameData;
                frameCount = GgCometCapturedFrameCount;
            }
            else if (effect == "rainbow-split-flow")
            {
                sourceFrames = GgRainbowSplitCapturedFrameData;
                frameCount = GgRainbowSplitCapturedFrameCount;
            }
            else if (effect == "warp-drive-flow")
            {
                sourceFrames = GgWarpDriveCapturedFrameData;
                frameCount = GgWarpDriveCapturedFrameCount;
            }
            else if (effect == "chasing-ghosts-flow")
            {
                sourceFrames = GgChasingGhostsCapturedFrameData;
                frameCount = GgChasingGhostsCapturedFrameCount;
            }
            else if (effect == "solar-flow")
            {
                sourceFrames = GgSolarCapturedFrameData;
                frameCount = GgSolarCapturedFrameCount;
            }
            else if (effect == "drain-flow")
            {
                sourceFrames = GgDrainCapturedFrameData;
                frameCount = GgDrainCapturedFrameCount;
            }
            else if (effect == "haze-flow")
            {
                sourceFrames = GgHazeCapturedFrameData;
                frameCount = GgHazeCapturedFrameCount;
            }
            else
            {
                return false;
            }

            if (!GgCapturedFrameHidIndexByCode.TryGetValue(hidCode, out var hidIndex))
            {
                return false;
            }

            var frames = sourceFrames.Value;
            if (frames == null || frames.Length < frameCount * GgCapturedPresetRgbFrameLength)
            {
                return false;
            }

            // position is fractional. The colour blends frame floor(position) toward the next
            // frame, and the last frame wraps to frame 0. Example: position 7.25 with 8 frames
            // blends frame 7 toward frame 0 by 0.25.
            var position = ResolveGgCapturedFramePosition(frameIndex, speed, frameCount);
            var frameA = ((int)Math.Floor(position)) % frameCount;
            var frameB = (frameA + 1) % frameCount;
            var amount = position - Math.Floor(position);
            var colorA = ReadGgCapturedFrameColor(frames, frameA, hidIndex);
            var colorB = ReadGgCapturedFrameColor(frames, frameB, hidIndex);
            color = MixColor(colorA, colorB, amount);
            return true;
        }

        /// <summary>
        /// Converts the animation frame counter into a fractional track position. Speed is clamped
        /// to 0..SteelSeriesDriverInstallThrottleMinutes. Speed 0, or an empty track, freezes
        /// playback at frame 0. Negative frame counters count as 0. The counter is multiplied by
        /// SteelSeriesNativeFramePeriodMs and the speed scale, divided by 53, and wrapped modulo
        /// frameCount.
        /// </summary>
        private static double ResolveGgCapturedFramePosition(int frameIndex, int speed, int frameCount)
        {
            if (frameCount <= 0)
            {
                return 0.0;
            }

            speed = Clamp(speed, 0, SteelSeriesDriverInstallThrottleMinutes);
            if (speed <= 0)
            {
                return 0.0;
            }

            var speedScale = ResolveGgCapturedPresetSpeedScale(speed);
            return ((Math.Max(0, frameIndex) * SteelSeriesNativeFramePeriodMs * speedScale) / 53.0) % frameCount;
        }

        /// <summary>
        /// Playback rate multiplier. It rises linearly from 0.48 at speed 1 to 1.0 at speed 5.
        /// Above 5 it follows a smoothstep curve, so the two parts meet at 1.0. Example: speed 7
        /// gives t 0.4, curved 0.352 and a scale of 1.88. Speed 10, if the clamp allows it, gives
        /// 3.5.
        /// </summary>
        private static double ResolveGgCapturedPresetSpeedScale(int speed)
        {
            speed = Clamp(speed, 0, SteelSeriesDriverInstallThrottleMinutes);
            if (speed <= 0)
            {
                return 0.0;
            }

            if (speed <= 5)
            {
                return 0.35 + (speed * 0.13);
            }

            var t = (speed - 5) / 5.0;
            var curved = t * t * (3.0 - 2.0 * t);
            return 1.0 + (curved * 2.5);
        }

        /// <summary>
        /// Frames are laid out back to back, GgCapturedPresetRgbFrameLength bytes each, with three
        /// bytes (R, G, B) per slot. Callers must have checked the array length first.
        /// </summary>
        private static RgbColor ReadGgCapturedFrameColor(byte[] frames, int frameIndex, int hidIndex)
        {
            var offset = frameIndex * GgCapturedPresetRgbFrameLength + hidIndex * 3;
            return new RgbColor { R = frames[offset], G = frames[offset + 1], B = frames[offset + 2] };
        }

        /// <summary>
        /// Base64 text is decoded, gunzipped and returned as one byte array. Malformed base64
        /// throws FormatException, and a bad gzip stream throws InvalidDataException.
        /// </summary>
        private static byte[] DecodeGzipBase64FrameData(string gzipBase64)
        {
            using (var input = new MemoryStream(Convert.FromBase64String(gzipBase64)))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Same index construction as for the keyboard frame order, but over
        /// SteelSeriesRaider18KlcHidOrder; repeated codes keep their last position.
        /// </summary>
        private static Dictionary<byte, int> BuildGgRaider18CapturedKlcHidIndex()
        {
            var index = new Dictionary<byte, int>();
            for (var i = 0; i < SteelSeriesRaider18KlcHidOrder.Length; i += 1)
            {
                index[SteelSeriesRaider18KlcHidOrder[i]] = i;
            }

            return index;
        }

        /// <summary>
        /// Raider18 Klc version of the keyboard lookup. It uses the key's HID code directly,
        /// without dynamic-sample resolution. Mirroring applies only to right-to-left prism-flow
        /// and chasing-ghosts-flow, and only when the mirrored code has a Klc slot.
        /// </summary>
        private static bool TryBuildSteelSeriesRaider18GgCapturedKlcPresetColor(
            string effect,
            SteelSeriesNativeKey key,
            int frameIndex,
            int speed,
            string direction,
            out RgbColor color)
        {
            var hidCode = key.HidCode;
            if ((effect == "prism-flow" || effect == "chasing-ghosts-flow")
                && NormalizeRainbowFlowDirection(direction) == "right-to-left")
            {
                var mirrorCode = ResolveGgRaider18CapturedMirrorHidCode(key);
                if (GgRaider18CapturedKlcHidIndexByCode.ContainsKey(mirrorCode))
                {
                    hidCode = mirrorCode;
                }
            }

            return TryBuildSteelSeriesRaider18GgCapturedKlcPresetColor(
                effect,
                hidCode,
                frameIndex,
                speed,
                out color);
        }

        /// <summary>
        /// Same two-pass reflection as ResolveGgCapturedMirrorHidCode. Candidates come only from
        /// SteelSeriesRaider18KlcKeys and are filtered by the Klc slot index. The 6-unit Y
        /// tolerance is the same.
        /// </summary>
        private static byte ResolveGgRaider18CapturedMirrorHidCode(SteelSeriesNativeKey key)
        {
            var minX = int.MaxValue;
            var maxX = int.MinValue;
            var found = false;
            foreach (var candidate in SteelSeriesRaider18KlcKeys)
            {
                if (GgRaider18CapturedKlcHidIndexByCode.ContainsKey(candidate.HidCode) && Math.Abs(candidate.Y - key.Y) <= 6)
                {
                    minX = Math.Min(minX, candidate.X);
                    maxX = Math.Max(maxX, candidate.X);
                    found = true;
                }
            }

            if (!found)
            {
                return key.HidCode;
            }

            var targetX = minX + maxX - key.X;
            var best = key.HidCode;
            var bestDistance = int.MaxValue;
            foreach (var candidate in SteelSeriesRaider18KlcKeys)
            {
                if (!GgRaider18CapturedKlcHidIndexByCode.ContainsKey(candidate.HidCode) || Math.Abs(candidate.Y - key.Y) > 6)
                {
                    continue;
                }

                var distance = Math.Abs(candidate.X - targetX);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate.HidCode;
                }
            }

            return best;
        }

        /// <summary>
        /// Fails with a default colour when the effect has no Klc track or the HID code has no
        /// slot. Otherwise it hands the read to the shared reader, with the Klc frame length.
        /// </summary>
        private static bool TryBuildSteelSeriesRaider18GgCapturedKlcPresetColor(
            string effect,
            byte hidCode,
            int frameIndex,
            int speed,
            out RgbColor color)
        {
            if (!TryResolveGgRaider18CapturedKlcTrack(effect, out var sourceFrames, out var frameCount))
            {
                color = new RgbColor();
                return false;
            }

            if (!GgRaider18CapturedKlcHidIndexByCode.TryGetValue(hidCode, out var hidIndex))
            {
                color = new RgbColor();
                return false;
            }

            return TryReadGgRaider18CapturedColor(
                sourceFrames,
                frameCount,
                GgRaider18CapturedKlcFrameLength,
                hidIndex,
                frameIndex,
                speed,
                out color);
        }

        /// <summary>
        /// Zone-based version: the HID code is first turned into a report zone id, then into that
        /// zone's position in GgRaider18CapturedAlcZoneOrder. A key whose zone is not listed fails
        /// with a default colour.
        /// </summary>
        private static bool TryBuildSteelSeriesRaider18GgCapturedAlcPresetColor(
            string effect,
            byte hidCode,
            int frameIndex,
            int speed,
            out RgbColor color)
        {
            if (!TryResolveGgRaider18CapturedAlcTrack(effect, out var sourceFrames, out var frameCount))
            {
                color = new RgbColor();
                return false;
            }

            var zoneId = ResolveSteelSeriesAlcReportZoneId(hidCode);
            var zoneIndex = ResolveGgRaider18CapturedAlcZoneIndex(zoneId);
            if (zoneIndex < 0)
            {
                color = new RgbColor();
                return false;
            }

            return TryReadGgRaider18CapturedColor(
                sourceFrames,
                frameCount,
                GgRaider18CapturedAlcFrameLength,
                zoneIndex,
                frameIndex,
                speed,
                out color);
        }

        /// <summary>
        /// Linear search that returns the first matching position, or -1 when the zone id is
        /// absent.
        /// </summary>
        private static int ResolveGgRaider18CapturedAlcZoneIndex(byte zoneId)
        {
            for (var i = 0; i < GgRaider18CapturedAlcZoneOrder.Length; i += 1)
            {
                if (GgRaider18CapturedAlcZoneOrder[i] == zoneId)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Shared reader for both Raider18 track kinds. It rejects a null source, non-positive
        /// frame count or frame length, a negative slot, and data shorter than frameCount *
        /// frameLength bytes. It then computes the position and blends adjacent frames exactly as
        /// the keyboard path does.
        /// </summary>
        private static bool TryReadGgRaider18CapturedColor(
            Lazy<byte[]>? source,
            int frameCount,
            int frameLength,
            int colorIndex,
            int frameIndex,
            int speed,
            out RgbColor color)
        {
            color = new RgbColor();
            if (source == null || frameCount <= 0 || frameLength <= 0 || colorIndex < 0)
            {
                return false;
            }

            var frames = source.Value;
            if (frames == null || frames.Length < frameCount * frameLength)
            {
                return false;
            }

            var position = ResolveGgCapturedFramePosition(frameIndex, speed, frameCount);
            var frameA = ((int)Math.Floor(position)) % frameCount;
            var frameB = (frameA + 1) % frameCount;
            var amount = position - Math.Floor(position);
            var colorA = ReadGgRaider18CapturedFrameColor(frames, frameA, colorIndex, frameLength);
            var colorB = ReadGgRaider18CapturedFrameColor(frames, frameB, colorIndex, frameLength);
            color = MixColor(colorA, colorB, amount);
            return true;
        }

        /// <summary>
        /// Same layout as ReadGgCapturedFrameColor, with the frame stride given by the caller
        /// instead of fixed.
        /// </summary>
        private static RgbColor ReadGgRaider18CapturedFrameColor(byte[] frames, int frameIndex, int colorIndex, int frameLength)
        {
            var offset = frameIndex * frameLength + colorIndex * 3;
            return new RgbColor { R = frames[offset], G = frames[offset + 1], B = frames[offset + 2] };
        }

        /// <summary>
        /// Accepts the same ten effect names as the keyboard track selection. Any other name gives
        /// a null source, zero frames and false, and callers then return a default colour.
        /// </summary>
        private static bool TryResolveGgRaider18CapturedKlcTrack(
            string effect,
            out Lazy<byte[]>? source,
            out int frameCount)
        {
            if (effect == "prism-flow")
            {
                source = GgRaider18PrismCapturedKlcFrameData;
                frameCount = GgRaider18PrismCapturedKlcFrameCount;
                return true;
            }

            if (effect == "color-fusion-flow")
            {
                source = GgRaider18ColorFusionCapturedKlcFrameData;
                frameCount = GgRaider18ColorFusionCapturedKlcFrameCount;
                return true;
            }

            if (effect == "freeway-flow")
            {
                source = GgRaider18FreewayCapturedKlcFrameData;
                frameCount = GgRaider18FreewayCapturedKlcFrameCount;
                return true;
            }

            if (effect == "comet-flow")
            {
                source = GgRaider18CometCapturedKlcFrameData;
                frameCount = GgRaider18CometCapturedKlcFrameCount;
                return true;
            }

            if (effect == "rainbow-split-flow")
            {
                source = GgRaider18RainbowSplitCapturedKlcFrameData;
                frameCount = GgRaider18RainbowSplitCapturedKlcFrameCount;
                return true;
            }

            if (effect == "warp-drive-flow")
            {
                source = GgRaider18WarpDriveCapturedKlcFrameData;
                frameCount = GgRaider18WarpDriveCapturedKlcFrameCount;
                return true;
            }

            if (effect == "chasing-ghosts-flow")
            {
                source = GgRaider18ChasingGhostsCapturedKlcFrameData;
                frameCount = GgRaider18ChasingGhostsCapturedKlcFrameCount;
                return true;
            }

            if (effect == "solar-flow")
            {
                source = GgRaider18SolarCapturedKlcFrameData;
                frameCount = GgRaider18SolarCapturedKlcFrameCount;
                return true;
            }

            if (effect == "drain-flow")
            {
                source = GgRaider18DrainCapturedKlcFrameData;
                frameCount = GgRaider18DrainCapturedKlcFrameCount;
                return true;
            }

            if (effect == "haze-flow")
            {
                source = GgRaider18HazeCapturedKlcFrameData;
                frameCount = GgRaider18HazeCapturedKlcFrameCount;
                return true;
            }

            source = null;
            frameCount = 0;
            return false;
        }

        /// <summary>
        /// Accepts the same ten effect names as the Klc selector but picks the per-zone Alc tracks.
        /// Unknown names give a null source, zero frames and false.
        /// </summary>
        private static bool TryResolveGgRaider18CapturedAlcTrack(
            string effect,
            out Lazy<byte[]>? source,
            out int frameCount)
        {
            if (effect == "prism-flow")
            {
                source = GgRaider18PrismCapturedAlcFrameData;
                frameCount = GgRaider18PrismCapturedAlcFrameCount;
                return true;
            }

            if (effect == "color-fusion-flow")
            {
                source = GgRaider18ColorFusionCapturedAlcFrameData;
                frameCount = GgRaider18ColorFusionCapturedAlcFrameCount;
                return true;
            }

            if (effect == "freeway-flow")
            {
                source = GgRaider18FreewayCapturedAlcFrameData;
                frameCount = GgRaider18FreewayCapturedAlcFrameCount;
                return true;
            }

            if (effect == "comet-flow")
            {
                source = GgRaider18CometCapturedAlcFrameData;
                frameCount = GgRaider18CometCapturedAlcFrameCount;
                return true;
            }

            if (effect == "rainbow-split-flow")
            {
                source = GgRaider18RainbowSplitCapturedAlcFrameData;
                frameCount = GgRaider18RainbowSplitCapturedAlcFrameCount;
                return true;
            }

            if (effect == "warp-drive-flow")
            {
                source = GgRaider18WarpDriveCapturedAlcFrameData;
                frameCount = GgRaider18WarpDriveCapturedAlcFrameCount;
                return true;
            }

            if (effect == "chasing-ghosts-flow")
            {
                source = GgRaider18ChasingGhostsCapturedAlcFrameData;
                frameCount = GgRaider18ChasingGhostsCapturedAlcFrameCount;
                return true;
            }

            if (effect == "solar-flow")
            {
                source = GgRaider18SolarCapturedAlcFrameData;
                frameCount = GgRaider18SolarCapturedAlcFrameCount;
                return true;
            }

            if (effect == "drain-flow")
            {
                source = GgRaider18DrainCapturedAlcFrameData;
                frameCount = GgRaider18DrainCapturedAlcFrameCount;
                return true;
            }

            if (effect == "haze-flow")
            {
                source = GgRaider18HazeCapturedAlcFrameData;
                frameCount = GgRaider18HazeCapturedAlcFrameCount;
                return true;
            }

            source = null;
            frameCount = 0;
            return false;
        }
    }

}
