/*
 * Turns a device-type string into the descriptive text shown for a keyboard: feature lists,
 * control API names, state-source labels and state-preview notes. It also parses and canonicalizes
 * lighting apply requests, and picks SteelSeries layout and lightbar data from a route lookup with
 * product-id fallbacks. Requests flow from ParseRequest (JSON to object) into NormalizeRequest,
 * which rewrites every field to a canonical token, range or hex color. NormalizePersistentRequest
 * then drops one-shot effects before a request is kept as state. Each device-type branch chain
 * tests its predicates in a fixed order, and the first match wins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace ElneTix.Core
{
    public sealed partial class MsiKeyboardLightingController : IDisposable
    {
        /// <summary>
        /// Named zones that NormalizeZone accepts as they stand for SteelSeries controllable device
        /// types, after alias rewriting.
        /// </summary>
        private static readonly HashSet<string> GameSenseKeyboardZoneSet;

        /// <summary>
        /// Per-key zone names; NormalizeZone treats a match here like a match in
        /// GameSenseKeyboardZoneSet.
        /// </summary>
        private static readonly HashSet<string> GameSensePerKeyZoneSet;

        /// <summary>
        /// NormalizeZone reads only the keys of this map, and only for native device types; the
        /// byte-array values are not used in this file.
        /// </summary>
        private static readonly Dictionary<string, byte[]> SteelSeriesNativeZoneMap;

        /// <summary>
        /// Returns the feature lines for the first device-type predicate that matches, in this
        /// order: native, FW basic, Mystic Light, general SteelSeries, controllable. A device type
        /// that satisfies an earlier predicate never reaches a later list. When a profile is given,
        /// the matched machine label is appended to most lists. An unrecognized type gets an empty
        /// list.
        /// </summary>
        private static List<string> BuildSupportedFeatures(string deviceType, LightingPreviewProfile previewProfile)
        {
            // The interpolated string is never empty, so the later IsNullOrWhiteSpace checks only
            // filter out the null produced when no profile is given.
            var preview = previewProfile == null ? null : $"匹配机型：{previewProfile.label}";
            if (IsSteelSeriesNativeDeviceType(deviceType))
            {
                var features = new List<string>
                {
                    "SteelSeries MSI KLC 原生 HID 写入",
                    "fw-tester 兼容 IO report 0x50 全区常亮/关闭",
                    "全局颜色切换与亮度缩放",
                    "无需 SteelSeries GG/GameSense",
                    "固件内置灯效 0x51 主色种子",
                    "本页最后请求状态缓存"
                };
                if (!string.IsNullOrWhiteSpace(preview))
                {
                    features.Add(preview);
                }
                return features;
            }

            if (IsSteelSeriesFwBasicDeviceType(deviceType))
            {
                var features = new List<string>
                {
                    "FW Tester 65-byte HID WriteFile 裸态基础通道",
                    "PID_1122 KLC 裸态关闭/纯色/逐键/彩虹/棱镜/蹦迪",
                    "PID_1151/1161 Matrix/ALC 灯条+龙盾纯色背景",
                    "无需 SteelSeries GG/GameSense",
                    "Engine 高级动态/响应键/Matrix 实时动画需受支持的 KLC 主通道",
                    "本页最后请求状态缓存"
                };
                if (!string.IsNullOrWhiteSpace(preview))
                {
                    features.Add(preview);
                }
                return features;
            }

            if (IsMsiMysticLightDeviceType(deviceType))
            {
                var features = new List<string>
                {
                    "MSI Mystic Light 64-byte HID Feature Report",
                    "关闭/纯色/26区逐区静态/彩虹/呼吸/色彩循环/波浪/Dance/Wheel/Bouncy Ball",
                    "无需 SteelSeries GG/GameSense",
                    "亮度由键盘快捷键/固件处理",
                    "本页最后请求状态缓存"
                };
                if (!string.IsNullOrWhiteSpace(preview))
                {
                    features.Add(preview);
                }
                return features;
            }

            if (IsSteelSeriesDeviceType(deviceType))
            {
                // The driver-consent list is returned early and never gets the preview line,
                // unlike every other non-empty list here.
                if (IsSteelSeriesDriverRequiredDeviceType(deviceType))
                {
                    return new List<string>
                    {
                        "SteelSeries 驱动安装需用户授权",
                        "随包 ssdevfactory + ssps2 + msihid 驱动",
                        "重启后启用受支持的 KLC 原生通道",
                        "未启用前隐藏高级动态灯效"
                    };
                }

                var features = new List<string>
                {
                    "SteelSeries HID 诊断",
                    "VID_1038 PID_204E/2058/205A/2062 等 MI_00 usagePage FFC0 usage 0001 KLC 原生灯效接口 主灯效接口要求",
                    "非主 caps collection 不直接写入"
                };
                if (!string.IsNullOrWhiteSpace(preview))
                {
                    features.Add(preview);
                }
                return features;
            }

            if (IsControllableDeviceType(deviceType))
            {
                var features = new List<string>
                {
                    "MSI HID 灯效写入",
                    "本页最后请求状态缓存"
                };
                if (!string.IsNullOrWhiteSpace(preview))
                {
                    features.Add(preview);
                }
                return features;
            }

            // No predicate matched, so there are no features to advertise.
            return new List<string>();
        }

        /// <summary>
        /// Uses the route's layout kind when it is non-blank. Otherwise it falls back to a
        /// product-id table, then to the profile's layoutKind, then to "generic". Example: a blank
        /// route layout with productId 0x205A returns "raider18-klc-alc".
        /// </summary>
        private static string ResolveSteelSeriesLightingLayoutKind(
            ushort productId,
            ushort auxiliaryProductId,
            LightingPreviewProfile previewProfile)
        {
            var route = ResolveSteelSeriesLightingRoute(productId, auxiliaryProductId, previewProfile);
            if (!string.IsNullOrWhiteSpace(route.LayoutKind))
            {
                return route.LayoutKind;
            }

            // The tests run top to bottom, so productId 0x204E paired with auxiliary 0x1161
            // resolves to the matrix layout, not the ALC one.
            if (productId == 0x204E || IsSteelSeriesGe68MatrixProduct(auxiliaryProductId))
            {
                return "ge68-klc-matrix";
            }
            if (productId == 0x205A || auxiliaryProductId == 0x1161)
            {
                return "raider18-klc-alc";
            }
            if (productId == 0x2062 || productId == 0x1167)
            {
                return "klc-unified";
            }

            return previewProfile != null && !string.IsNullOrWhiteSpace(previewProfile.layoutKind)
                ? previewProfile.layoutKind
                : "generic";
        }

        /// <summary>
        /// A route count of zero or more wins, so 0 from the route is a real answer and only a
        /// negative value falls through to the product-id table. With no match, a profile that has
        /// a front lightbar gets at least 1 zone (zones 0 gives 1, zones 4 gives 4). Anything else
        /// gets 0.
        /// </summary>
        private static int ResolveSteelSeriesLightbarZoneCount(
            ushort productId,
            ushort auxiliaryProductId,
            LightingPreviewProfile previewProfile)
        {
            var route = ResolveSteelSeriesLightingRoute(productId, auxiliaryProductId, previewProfile);
            if (route.LightbarZoneCount >= 0)
            {
                return route.LightbarZoneCount;
            }

            if (productId == 0x204E || IsSteelSeriesGe68MatrixProduct(auxiliaryProductId)) return 5;
            if (productId == 0x205A || auxiliaryProductId == 0x1161) return 3;
            if (productId == 0x2062 || productId == 0x1167) return 5;
            // The null-conditional comparison makes a null profile count as "no lightbar" and
            // return 0.
            return previewProfile?.hasFrontLightbar == true ? Math.Max(1, previewProfile.zones) : 0;
        }

        /// <summary>
        /// This order differs from BuildSupportedFeatures. Driver-required is tested before
        /// controllable, and controllable before general SteelSeries, so the earliest predicate a
        /// type satisfies decides the name.
        /// </summary>
        private static string BuildControlApiName(string deviceType)
        {
            if (IsSteelSeriesNativeDeviceType(deviceType))
            {
                return "SteelSeries MSI KLC HID reports";
            }
            if (IsSteelSeriesFwBasicDeviceType(deviceType))
            {
                return "SteelSeries FW Tester 65-byte HID WriteFile";
            }
            if (IsMsiMysticLightDeviceType(deviceType))
            {
                return "MSI Mystic Light HID feature reports";
            }
            if (IsSteelSeriesDriverRequiredDeviceType(deviceType))
            {
                return "SteelSeries driver consent required";
            }
            if (IsControllableDeviceType(deviceType))
            {
                return "MSI HID feature/output reports";
            }
            if (IsSteelSeriesDeviceType(deviceType))
            {
                return "SteelSeries diagnostic only";
            }
            return "none";
        }

        /// <summary>
        /// There is no separate driver-required branch here. Such a type gets the SteelSeries
        /// diagnostic label only if IsSteelSeriesDeviceType also accepts it; otherwise it gets the
        /// generic label.
        /// </summary>
        private static string BuildStateSourceName(string deviceType)
        {
            if (IsSteelSeriesNativeDeviceType(deviceType))
            {
                return "zalrinor-known-state-steelseries-native";
            }
            if (IsSteelSeriesFwBasicDeviceType(deviceType))
            {
                return "zalrinor-known-state-steelseries-fw-basic";
            }
            if (IsMsiMysticLightDeviceType(deviceType))
            {
                return "zalrinor-known-state-msi-mystic-light";
            }
            if (IsSteelSeriesDeviceType(deviceType))
            {
                return "zalrinor-diagnostic-steelseries";
            }
            return "zalrinor-known-state";
        }

        /// <summary>
        /// Every message says the shown state is the last state this software wrote, not a hardware
        /// read-back; the branches differ only in channel-specific detail.
        /// </summary>
        private static string BuildStatePreviewMessage(string deviceType)
        {
            if (IsSteelSeriesNativeDeviceType(deviceType))
            {
                return "当前显示的是本软件最后一次成功写入的已知状态，不是从硬件读回；Fn 快捷键、重启或其他软件可能造成偏差。";
            }
            if (IsSteelSeriesFwBasicDeviceType(deviceType))
            {
                return "当前显示的是本软件最后一次通过 FW Tester 裸态基础通道写入的已知状态，不是从硬件读回；支持关闭、纯色、逐键静态、彩虹流光、棱镜和蹦迪模式，灯条+龙盾为纯色背景。";
            }
            if (IsMsiMysticLightDeviceType(deviceType))
            {
                return "当前显示的是本软件最后一次通过 MSI Mystic Light HID 写入的已知状态，不是从硬件读回；亮度由快捷键/固件控制。";
            }
            if (IsSteelSeriesDeviceType(deviceType))
            {
                return "当前只检测到 SteelSeries 诊断或候选接口，未进入可写入 KLC 主通道；这里不是硬件读回的真实灯效。";
            }
            return "当前显示的是本软件最后一次成功提交的已知状态，未从硬件读回当前灯效。";
        }

        /// <summary>
        /// Blank input, a JSON literal null and any deserialization exception all yield
        /// LightingApplyRequest.Default(). Callers therefore always get an object, but cannot tell
        /// malformed input from an empty request.
        /// </summary>
        private static LightingApplyRequest ParseRequest(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return LightingApplyRequest.Default();
            }

            try
            {
                return JsonSerializer.Deserialize<LightingApplyRequest>(json, JsonOptions) ?? LightingApplyRequest.Default();
            }
            catch
            {
                return LightingApplyRequest.Default();
            }
        }

        /// <summary>
        /// Mutates and returns the same instance, or a fresh default when given null. The order is
        /// required: layer is normalized first because the color defaults depend on it, and color
        /// comes before reactiveColor and palette because both fall back to it. Example: layer
        /// "react" becomes "reactive", a missing color takes ReactiveFadeDefaultFlashColor, and a
        /// missing reactiveColor then copies that normalized color.
        /// </summary>
        private static LightingApplyRequest NormalizeRequest(LightingApplyRequest request, string deviceType)
        {
            request = request ?? LightingApplyRequest.Default();
            request.layer = NormalizeLayer(request.layer);
            request.effect = NormalizeEffect(request.effect);
            // The zone is validated against the device type, so the same input can survive on one
            // device and collapse to "all" on another.
            request.zone = NormalizeZone(request.zone, deviceType);
            request.color = NormalizeColor(request.color, request.layer == "reactive" ? ReactiveFadeDefaultFlashColor : "#D23D1D");
            // A missing brightness defaults to 8 before being limited to 0–10 through Clamp.
            request.brightness = Clamp(request.brightness ?? 8, 0, 10);
            request.speed = NormalizeLightingSpeedForState(deviceType, request.speed);
            request.direction = NormalizeRainbowFlowDirection(request.direction);
            request.idleShowAfter = NormalizeIdleShowAfter(request.idleShowAfter);
            request.reactiveMode = NormalizeReactiveMode(request.reactiveMode);
            request.reactiveColor = NormalizeColor(request.reactiveColor, request.layer == "reactive" ? request.color : ReactiveFadeDefaultFlashColor);
            // The palette is parsed to RGB, capped and given the color as fallback, then written
            // back as uppercase "#RRGGBB" strings. It therefore always holds at least one entry.
            request.palette = NormalizePalette(request.palette, request.color)
                .Select(ColorToHex)
                .ToArray();
            return request;
        }

        /// <summary>
        /// Prepares a request to be kept as state. A one-shot effect is replaced by a default
        /// request that carries over every other normalized field, so the kept effect is whatever
        /// Default() sets. Example: "klc-default" on the active layer is replaced, while the same
        /// effect on the idle layer is kept unchanged.
        /// </summary>
        private static LightingApplyRequest NormalizePersistentRequest(LightingApplyRequest request, string deviceType)
        {
            var normalized = NormalizeRequest(request, deviceType);
            if (!IsOneShotLightingEffect(normalized))
            {
                return normalized;
            }

            var stickyRequest = LightingApplyRequest.Default();
            stickyRequest.layer = normalized.layer;
            stickyRequest.zone = normalized.zone;
            stickyRequest.color = normalized.color;
            stickyRequest.brightness = normalized.brightness;
            stickyRequest.speed = normalized.speed;
            stickyRequest.direction = normalized.direction;
            stickyRequest.idleShowAfter = normalized.idleShowAfter;
            stickyRequest.reactiveMode = normalized.reactiveMode;
            stickyRequest.reactiveColor = normalized.reactiveColor;
            // ToArray gives the stored request its own palette array instead of sharing the
            // incoming one.
            stickyRequest.palette = normalized.palette == null
                ? null
                : normalized.palette.ToArray();
            // The rebuilt request is normalized again so that any field Default() sets is
            // canonical too.
            return NormalizeRequest(stickyRequest, deviceType);
        }

        /// <summary>
        /// A null request is treated as persistent (not one-shot).
        /// </summary>
        private static bool IsOneShotLightingEffect(LightingApplyRequest request)
        {
            if (request == null)
            {
                return false;
            }

            return IsOneShotLightingEffect(request.effect, request.layer);
        }

        /// <summary>
        /// Both inputs are normalized first, so raw aliases such as "clear_custom" or "firmware"
        /// with layer "ACTIVE" are recognized. Firmware flow is one-shot only on the active layer.
        /// </summary>
        private static bool IsOneShotLightingEffect(string effect, string layer)
        {
            var normalizedEffect = NormalizeEffect(effect);
            if (normalizedEffect == "clear-overrides")
            {
                return true;
            }

            return normalizedEffect == "firmware-flow" && NormalizeLayer(layer) == "active";
        }

        /// <summary>
        /// Lowercases the input and turns underscores and spaces into hyphens before matching, so
        /// "Key Reactive" becomes "key-reactive" and maps to "reactive". Null, empty or unknown
        /// input yields "active".
        /// </summary>
        private static string NormalizeLayer(string layer)
        {
            var value = (layer ?? "")
                .Trim()
                .ToLowerInvariant()
                .Replace('_', '-')
                .Replace(' ', '-');
            if (value == "idle" || value == "sleep" || value == "inactive")
            {
                return "idle";
            }
            if (value == "react" || value == "reactive" || value == "keypress" || value == "key-reactive")
            {
                return "reactive";
            }
            return "active";
        }

        /// <summary>
        /// The range depends on the device. Mystic Light and notebook zone types default to 20 and
        /// are limited to 5–40; all others default to 5 and are limited to 0–10. Example: 50 on
        /// Mystic Light gives 40, and null elsewhere gives 5.
        /// </summary>
        private static int NormalizeLightingSpeedForState(string deviceType, int? speed)
        {
            if (IsMsiMysticLightDeviceType(deviceType) || IsMsiNotebookZoneDeviceType(deviceType))
            {
                return Clamp(speed ?? 20, 5, 40);
            }

            return Clamp(speed ?? 5, 0, 10);
        }

        /// <summary>
        /// Only the listed spellings of five fixed delays are kept; anything else, such as "2m" or
        /// null, becomes "never".
        /// </summary>
        private static string NormalizeIdleShowAfter(string value)
        {
            switch ((value ?? "").Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-'))
            {
                case "30s":
                case "30-sec":
                case "30-seconds":
                    return "30s";
                case "1m":
                case "1-min":
                case "1-minute":
                    return "1m";
                case "5m":
                case "5-min":
                case "5-minutes":
                    return "5m";
                case "10m":
                case "10-min":
                case "10-minutes":
                    return "10m";
                case "30m":
                case "30-min":
                case "30-minutes":
                    return "30m";
                default:
                    return "never";
            }
        }

        /// <summary>
        /// Only "line", "ripple" and "fade" survive; any other value, including null, disables the
        /// reactive mode as "off".
        /// </summary>
        private static string NormalizeReactiveMode(string value)
        {
            var mode = (value ?? "").Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-');
            return mode == "line" || mode == "ripple" || mode == "fade" ? mode : "off";
        }

        /// <summary>
        /// Maps spellings onto eight canonical directions. A bare "right" means moving toward the
        /// right (left-to-right), and "left" means right-to-left. "Counter Clockwise" becomes
        /// "counter-clockwise". Null or unknown input yields "left-to-right".
        /// </summary>
        private static string NormalizeRainbowFlowDirection(string direction)
        {
            switch ((direction ?? "")
                .Trim()
                .ToLowerInvariant()
                .Replace('_', '-')
                .Replace(' ', '-'))
            {
                case "clockwise":
                case "cw":
                    return "clockwise";
                case "counter-clockwise":
                case "counterclockwise":
                case "ccw":
                case "anti-clockwise":
                case "anticlockwise":
                    return "counter-clockwise";
                case "ltr":
                case "left-to-right":
                case "right":
                case "left-right":
                    return "left-to-right";
                case "rtl":
                case "right-to-left":
                case "right-left":
                case "left":
                    return "right-to-left";
                case "ttb":
                case "top-to-bottom":
                case "top-bottom":
                case "down":
                    return "top-to-bottom";
                case "up":
                case "btt":
                case "bottom-to-top":
                case "bottom-top":
                    return "bottom-to-top";
                case "out":
                case "center-to-edge":
                case "center-out":
                case "center":
                case "outward":
                    return "center-out";
                case "in":
                case "edge-to-center":
                case "edge":
                case "inward":
                case "edge-in":
                    return "edge-in";
                default:
                    return "left-to-right";
            }
        }

        /// <summary>
        /// Only trims and lowercases, with no underscore-to-hyphen step, which is why underscore
        /// aliases are listed explicitly. Each exact match returns the canonical id; unmatched
        /// input, including null, falls through to "steady".
        /// </summary>
        private static string NormalizeEffect(string effect)
        {
            var value = (effect ?? "").Trim().ToLowerInvariant();
            // The numeric codes "0" to "7" in this chain map in turn to off, steady, breathe,
            // cycle, wave, dance, wheel and bouncy-ball.
            if (value == "off" || value == "disable" || value == "disabled" || value == "0")
            {
                return "off";
            }
            if (value == "static" || value == "steady" || value == "still" || value == "1")
            {
                return "steady";
            }
            if (value == "firmware" || value == "firmware-flow" || value == "firmware_flow" || value == "default-animation" || value == "klc-default")
            {
                return "firmware-flow";
            }
            if (value == "clear-overrides" || value == "clear_overrides" || value == "clear-custom" || value == "reset-custom-overrides")
            {
                return "clear-overrides";
            }
            if (value == "restore-orange" || value == "restore_orange" || value == "default-orange" || value == "default_orange" || value == "msi-orange")
            {
                return "restore-orange";
            }
            if (value == "per-key-static" || value == "per_key_static" || value == "custom-map" || value == "custom_map")
            {
                return "per-key-static";
            }
            if (value == "rainbow-flow" || value == "rainbow_flow" || value == "native-rainbow-flow" || value == "native_rainbow_flow")
            {
                return "rainbow-flow";
            }
            if (value == "prism-flow" || value == "prism_flow" || value == "gg-prism" || value == "gg_prism" || value == "prism-stream" || value == "prism_stream")
            {
                return "prism-flow";
            }
            if (value == "color-shift" || value == "color_shift" || value == "colorshift" || value == "shift")
            {
                return "color-shift";
            }
            if (value == "color-fusion-flow" || value == "color_fusion_flow" || value == "color-fusion" || value == "color_fusion" || value == "colorfusion" || value == "fusion-flow" || value == "fusion_flow")
            {
                return "color-fusion-flow";
            }
            if (value == "freeway-flow" || value == "freeway_flow" || value == "prism-freeway" || value == "prism_freeway" || value == "freeway" || value == "highway")
            {
                return "freeway-flow";
            }
            if (value == "comet-flow" || value == "comet_flow" || value == "prism-comet" || value == "prism_comet" || value == "gg-comet" || value == "gg_comet")
            {
                return "comet-flow";
            }
            if (value == "rainbow-split-flow" || value == "rainbow_split_flow" || value == "rainbow-split" || value == "rainbow_split" || value == "gg-rainbow-split" || value == "gg_rainbow_split")
            {
                return "rainbow-split-flow";
            }
            if (value == "warp-drive-flow" || value == "warp_drive_flow" || value == "warp-drive" || value == "warp_drive" || value == "gg-warp-drive" || value == "gg_warp_drive")
            {
                return "warp-drive-flow";
            }
            if (value == "chasing-ghosts-flow" || value == "chasing_ghosts_flow" || value == "chasing-ghosts" || value == "chasing_ghosts" || value == "gg-chasing-ghosts" || value == "gg_chasing_ghosts")
            {
                return "chasing-ghosts-flow";
            }
            if (value == "solar-flow" || value == "solar_flow" || value == "solar" || value == "gg-solar" || value == "gg_solar")
            {
                return "solar-flow";
            }
            if (value == "drain-flow" || value == "drain_flow" || value == "drain" || value == "gg-drain" || value == "gg_drain")
            {
                return "drain-flow";
            }
            if (value == "haze-flow" || value == "haze_flow" || value == "haze" || value == "gg-haze" || value == "gg_haze" || value == "mist-flow" || value == "mist_flow")
            {
                return "haze-flow";
            }
            if (value == "aqua-flow" || value == "aqua_flow" || value == "aqua" || value == "engine-aqua" || value == "engine_aqua")
            {
                return "aqua-flow";
            }
            if (value == "chakra-flow" || value == "chakra_flow" || value == "chakra" || value == "gg-chakra" || value == "gg_chakra")
            {
                return "chakra-flow";
            }
            // Several starfield and sparkle aliases share "disco-mode", which is a different id
            // from the plain "disco" returned further down.
            if (value == "disco-mode" || value == "disco_mode" || value == "engine-disco" || value == "engine_disco" || value == "starfield-flow" || value == "starfield_flow" || value == "starlight-flow" || value == "starlight_flow" || value == "sparkle-flow" || value == "sparkle_flow")
            {
                return "disco-mode";
            }
            if (value == "reactive-key" || value == "reactive_key" || value == "engine-reactive" || value == "engine_reactive" || value == "engine-reactive-key" || value == "engine_reactive_key")
            {
                return "reactive-key";
            }
            // "reactive-key" above and "reactive" below are distinct canonical effects; "react"
            // maps only to the latter.
            if (value == "breath" ||
                value == "breathe" ||
                value == "breathing" ||
                value == "2")
            {
                return "breathe";
            }
            if (value == "colorcycle" ||
                value == "color-cycle" ||
                value == "color_cycle" ||
                value == "cycle" ||
                value == "3")
            {
                return "cycle";
            }
            if (value == "wave" || value == "4")
            {
                return "wave";
            }
            if (value == "dance" || value == "mystic-dance" || value == "mystic_dance" || value == "5")
            {
                return "dance";
            }
            if (value == "wheel" || value == "mystic-wheel" || value == "mystic_wheel" || value == "6")
            {
                return "wheel";
            }
            if (value == "bouncy-ball" || value == "bouncy_ball" || value == "bouncyball" || value == "bounce" || value == "ball" || value == "7")
            {
                return "bouncy-ball";
            }
            if (value == "flash" || value == "blink" || value == "flashing")
            {
                return "flash";
            }
            if (value == "percent" || value == "progress" || value == "progress-bar")
            {
                return "percent";
            }
            if (value == "count" || value == "counter")
            {
                return "count";
            }
            if (value == "bitmap" || value == "full-keyboard" || value == "per-key")
            {
                return "bitmap";
            }
            if (value == "partial-bitmap" || value == "partial_bitmap")
            {
                return "partial-bitmap";
            }
            if (value == "rainbow-wave" || value == "rainbow_wave" || value == "rainbowwave")
            {
                return "rainbow-wave";
            }
            if (value == "rainbow")
            {
                return "rainbow";
            }
            if (value == "reactive" || value == "react")
            {
                return "reactive";
            }
            if (value == "ripple" || value == "ripple-effect")
            {
                return "ripple";
            }
            if (value == "starlight" || value == "star" || value == "stars")
            {
                return "starlight";
            }
            if (value == "prism" || value == "prism-sync" || value == "prismsync")
            {
                return "prism";
            }
            if (value == "aurora")
            {
                return "aurora";
            }
            if (value == "disco")
            {
                return "disco";
            }
            if (value == "gold-splash" || value == "gold_splash" || value == "goldsplash")
            {
                return "gold-splash";
            }
            if (value == "gradient" || value == "dual-color" || value == "dual_color")
            {
                return "gradient";
            }
            // Scanner aliases are returned as "visor", which has no spelling of its own in this
            // chain.
            if (value == "scanner" || value == "scan")
            {
                return "visor";
            }
            if (value == "heartbeat" || value == "heart-beat")
            {
                return "heartbeat";
            }
            if (value == "custom" || value == "custom-gamesense" || value == "custom_gg")
            {
                return "custom";
            }
            // Unknown effects become steady rather than being rejected.
            return "steady";
        }

        /// <summary>
        /// Resolves a zone in this order: "all" aliases, Mystic variant names, SteelSeries named
        /// zones after alias rewriting, then numbered zones. Anything that fails every test becomes
        /// "all". Named zones are accepted only for Mystic/notebook variants and SteelSeries
        /// controllable types; other device types only get numbered zones.
        /// </summary>
        private static string NormalizeZone(string zone, string deviceType)
        {
            // A null zone defaults to "all". This check runs before hyphen normalization, so only
            // exact "all" or "keyboard" match here.
            var value = (zone ?? "all").Trim().ToLowerInvariant();
            if (value == "all" || value == "keyboard")
            {
                return "all";
            }

            value = value.Replace('_', '-').Replace(' ', '-');
            if ((IsMsiMysticLightDeviceType(deviceType) || IsMsiNotebookZoneDeviceType(deviceType)) &&
                IsMsiMysticVariantZone(value))
            {
                return value;
            }
            if (IsSteelSeriesControllableDeviceType(deviceType))
            {
                // Aliases are rewritten before the set lookups, so "esc" is checked as "escape"
                // and "numpad-1" as "keypad-1".
                value = NormalizeGameSenseZoneAlias(value);
                if (IsSteelSeriesTitan18AlcZone(value))
                {
                    return value;
                }
                // Keys of the native zone map count only for native device types; other
                // SteelSeries types must match the GameSense sets.
                if (IsSteelSeriesNativeDeviceType(deviceType) && SteelSeriesNativeZoneMap.ContainsKey(value))
                {
                    return value;
                }
                if (GameSensePerKeyZoneSet.Contains(value) || GameSenseKeyboardZoneSet.Contains(value))
                {
                    return value;
                }
                // These whole-keyboard spellings collapse to "all" for SteelSeries types.
                if (value == "rgb" || value == "all-key" || value == "all-keys")
                {
                    return "all";
                }
            }

            // Accepts forms such as "zone-3", "zone3", "z-3", "z3", "-3" and "3", capturing only
            // the digits.
            var match = Regex.Match(value, @"^(?:zone|z)?-?(\d+)$");
            if (!match.Success)
            {
                match = Regex.Match(value, @"^(\d+)$");
            }
            if (!match.Success)
            {
                return "all";
            }

            // The upper bound depends on the device type; any type not listed allows only zone 1.
            // Example: "z-25" on "twenty-four-zone" exceeds 24 and becomes "all", while it is
            // valid on "twenty-five-zone".
            var maxZone = deviceType == "twenty-five-zone"
                ? 25
                : deviceType == "twenty-four-zone"
                    ? 24
                    : deviceType == "four-zone"
                        ? 4
                        : IsMsiMysticLightDeviceType(deviceType)
                            ? MsiMysticLightZoneCount
                            : IsSteelSeriesNativeDeviceType(deviceType)
                                ? SteelSeriesNativeKeys.Length
                                : IsSteelSeriesControllableDeviceType(deviceType)
                                    ? GameSenseNumberedZones.Length
                                    : 1;
            int number;
            // Digit strings too large for int fail TryParse and collapse to "all" instead of
            // throwing.
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return "all";
            }
            if (number < 1 || number > maxZone)
            {
                return "all";
            }

            // Leading zeros are dropped by the round trip through int, so "zone-007" becomes
            // "zone-7".
            return $"zone-{number.ToString(CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// These Mystic variant names pass through unchanged, but only for Mystic Light and
        /// notebook zone device types.
        /// </summary>
        private static bool IsMsiMysticVariantZone(string value)
        {
            return value == "wheel-full" ||
                   value == "wheel-bright" ||
                   value == "wheel-bright-zone" ||
                   value == "bouncy-random" ||
                   value == "bouncy-single" ||
                   value == "bouncy-color";
        }

        /// <summary>
        /// Receives input that is already lowercased and hyphenated. A "numpad-" prefix is
        /// rewritten to "keypad-" before the switch, so "numpad-numlock" becomes "keypad-numlock"
        /// and then "keypad-num-lock". Here bare "left", "right", "up" and "down" mean arrow keys,
        /// not directions. Unlisted names return unchanged for the caller's set checks.
        /// </summary>
        private static string NormalizeGameSenseZoneAlias(string value)
        {
            // Blank input maps to "all" here. NormalizeZone then finds "all" in neither its sets
            // nor its numeric pattern, so the result is still "all".
            if (string.IsNullOrWhiteSpace(value))
            {
                return "all";
            }
            if (value.StartsWith("numpad-", StringComparison.Ordinal))
            {
                value = $"keypad-{value.Substring("numpad-".Length)}";
            }

            switch (value)
            {
                case "fn":
                case "function":
                case "function-row":
                    return "function-keys";
                case "main-row":
                case "main":
                case "center":
                    return "main-keyboard";
                case "numpad":
                case "num":
                    return "keypad";
                case "nav":
                case "navigation":
                    return "nav-cluster";
                case "arrow":
                case "direction":
                    return "arrows";
                case "m-keys":
                case "macro":
                case "macro-row":
                    return "macro-keys";
                case "steelseries-key":
                    return "ss-key";
                case "esc":
                    return "escape";
                case "enter":
                    return "return";
                case "space":
                    return "spacebar";
                case "capslock":
                case "caps-lock":
                    return "caps";
                case "minus":
                    return "dash";
                case "equals":
                    return "equal";
                case "left-bracket":
                    return "l-bracket";
                case "right-bracket":
                    return "r-bracket";
                case "grave":
                case "tilde":
                    return "backquote";
                case "print-screen":
                case "prtsc":
                    return "printscreen";
                case "scroll-lock":
                    return "scrolllock";
                case "pgup":
                case "page-up":
                    return "pageup";
                case "pgdn":
                case "page-down":
                    return "pagedown";
                case "del":
                    return "delete";
                case "left":
                case "left-arrow":
                case "arrow-left":
                    return "leftarrow";
                case "right":
                case "right-arrow":
                case "arrow-right":
                    return "rightarrow";
                case "up":
                case "up-arrow":
                case "arrow-up":
                    return "uparrow";
                case "down":
                case "down-arrow":
                case "arrow-down":
                    return "downarrow";
                case "keypad-num":
                case "keypad-numlock":
                    return "keypad-num-lock";
                case "keypad-multiply":
                case "keypad-star":
                    return "keypad-times";
                case "keypad-decimal":
                    return "keypad-period";
                case "left-control":
                case "left-ctrl":
                    return "l-ctrl";
                case "right-ctrl":
                case "right-control":
                    return "r-ctrl";
                case "left-shift":
                    return "l-shift";
                case "right-shift":
                    return "r-shift";
                case "left-alt":
                    return "l-alt";
                case "right-alt":
                    return "r-alt";
                case "left-win":
                case "left-windows":
                    return "l-win";
                case "right-win":
                case "right-windows":
                    return "r-win";
                case "app-menu":
                case "menu":
                    return "win-menu";
                default:
                    return value;
            }
        }

        /// <summary>
        /// Uses the fixed "#D23D1D" as the fallback color.
        /// </summary>
        private static string NormalizeColor(string color)
        {
            return NormalizeColor(color, "#D23D1D");
        }

        /// <summary>
        /// Accepts "#RRGGBB" or bare "RRGGBB", trimmed and uppercased. Otherwise the fallback is
        /// normalized the same way, and if that also fails the fixed "#D23D1D" is used. Example: "
        /// d23d1d " gives "#D23D1D", while "#FFF" falls back.
        /// </summary>
        private static string NormalizeColor(string color, string fallbackColor)
        {
            var value = (color ?? "").Trim();
            if (Regex.IsMatch(value, @"^#[0-9a-fA-F]{6}$"))
            {
                return value.ToUpperInvariant();
            }
            if (Regex.IsMatch(value, @"^[0-9a-fA-F]{6}$"))
            {
                return $"#{value}".ToUpperInvariant();
            }
            var fallback = (fallbackColor ?? "").Trim();
            if (Regex.IsMatch(fallback, @"^#[0-9a-fA-F]{6}$"))
            {
                return fallback.ToUpperInvariant();
            }
            if (Regex.IsMatch(fallback, @"^[0-9a-fA-F]{6}$"))
            {
                return $"#{fallback}".ToUpperInvariant();
            }
            return "#D23D1D";
        }

        /// <summary>
        /// Builds at most GgRaider18CapturedAlcFrameLength colors. TryParseColor passes every entry
        /// through NormalizeColor, so an unreadable entry is kept as "#D23D1D" rather than dropped.
        /// The fallback branch therefore runs only for a null or empty palette.
        /// </summary>
        private static List<RgbColor> NormalizePalette(IEnumerable<string> palette, string fallbackColor)
        {
            var colors = new List<RgbColor>();
            if (palette != null)
            {
                foreach (var item in palette)
                {
                    RgbColor parsed;
                    if (TryParseColor(item, out parsed))
                    {
                        colors.Add(parsed);
                    }
                    // The cap check comes after the add, so the loop stops as soon as the limit is
                    // reached.
                    if (colors.Count >= GgRaider18CapturedAlcFrameLength)
                    {
                        break;
                    }
                }
            }
            if (colors.Count == 0)
            {
                RgbColor fallback;
                if (!TryParseColor(fallbackColor, out fallback))
                {
                    TryParseColor("#D23D1D", out fallback);
                }
                colors.Add(fallback);
            }
            return colors;
        }

        /// <summary>
        /// NormalizeColor always yields six hex digits, so the parse succeeds even for bad input,
        /// which becomes "#D23D1D". Example: "#1E90FF" parses as 0x1E90FF, giving R 30, G 144 and B
        /// 255.
        /// </summary>
        private static bool TryParseColor(string color, out RgbColor rgb)
        {
            rgb = new RgbColor();
            int value;
            if (!int.TryParse(
                NormalizeColor(color).TrimStart('#'),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out value))
            {
                return false;
            }
            rgb = new RgbColor
            {
                R = (byte)((value >> 16) & 0xFF),
                G = (byte)((value >> 8) & 0xFF),
                B = (byte)(value & 0xFF)
            };
            return true;
        }

        /// <summary>
        /// Writes each channel as two uppercase hex digits, so a round trip through TryParseColor
        /// gives the same "#RRGGBB" string.
        /// </summary>
        private static string ColorToHex(RgbColor color)
        {
            return "#" + color.R.ToString("X2", CultureInfo.InvariantCulture)
                       + color.G.ToString("X2", CultureInfo.InvariantCulture)
                       + color.B.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns only the effect ids, in the catalog's own order.
        /// </summary>
        private static List<string> BuildEffects(string deviceType)
        {
            return BuildEffectCatalog(deviceType).Select(effect => effect.id).ToList();
        }

        /// <summary>
        /// Product id 0 is used when no specific product is known.
        /// </summary>
        private static List<LightingEffectDefinition> BuildEffectCatalog(string deviceType)
        {
            return BuildEffectCatalog(deviceType, (ushort)0);
        }

    }
}
