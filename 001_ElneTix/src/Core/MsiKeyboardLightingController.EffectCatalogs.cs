/*
 * Builds the fixed tables that say which lighting effects and which zones a keyboard offers, keyed
 * on a device-type string and USB product ids. BuildEffectCatalog picks one catalog from the
 * device type and, for SteelSeries devices, also from the resolved lighting route. Every catalog
 * entry is built through CreateSteelSeriesEffect, CreateMsiMysticLightEffect or the four-entry
 * generic list, and all of them end in the one CreateEffect initializer. BuildKnownStateFields
 * turns a chosen effect's capability flags into the state fields it uses, and BuildZones builds
 * the matching zone list. These methods are static, and the catalog builders return a new list on
 * every call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using Microsoft.Win32.SafeHandles;

namespace ElneTix.Core
{
    public sealed partial class MsiKeyboardLightingController : IDisposable
    {
        private const int SteelSeriesNativeReportRetryDelayMs = 25;
        /// <summary>
        /// Zone count for MSI Mystic Light devices. BuildZones passes it to BuildNumberedZones, so
        /// those devices get 27 zone entries: "all" plus zone-1 to zone-26.
        /// </summary>
        private const int MsiMysticLightZoneCount = 26;
        /// <summary>
        /// Shared previewBehavior text for every entry made by CreateSteelSeriesEffect. It says the
        /// shown state is the last native HID write request made from this page, not a value read
        /// back from hardware. The driver-required per-key entry overwrites it afterwards.
        /// </summary>
        private const string SteelSeriesNativePreviewMessage = "当前状态来自本页最后一次 SteelSeries KLC 原生 HID 写入请求，未从硬件读回当前灯效。";

        /// <summary>
        /// Win32 WriteFile import. SetLastError = true lets Marshal.GetLastWin32Error report the
        /// cause when it returns false. The count actually written comes back through
        /// lpNumberOfBytesWritten, which can be smaller than the requested size, and an IntPtr.Zero
        /// lpOverlapped makes the write synchronous.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(SafeFileHandle hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, IntPtr lpOverlapped);
        /// <summary>
        /// Returns the effect list for a device, or an empty list for a type that nothing here
        /// recognizes. The checks run in a fixed order and the first match returns, so a type that
        /// matches more than one predicate gets the earlier catalog. Moving a branch changes which
        /// catalog such a device sees.
        /// </summary>
        private static List<LightingEffectDefinition> BuildEffectCatalog(string deviceType, ushort productId)
        {
            // "basic" and "four-zone" share four generic entries built by the 12-argument
            // CreateEffect. requiresGameSense is false for all four, so each gets applyPath "hid".
            // Only breathe and cycle set supportsPalette and supportsSpeed.
            if (deviceType == "basic" || deviceType == "four-zone")
            {
                return new List<LightingEffectDefinition>
                {
                    CreateEffect("off", "关闭", "power", "hid", false, false, false, false, false, false, "关闭背光。", "本页显示为关闭。"),
                    CreateEffect("steady", "常亮", "static", "hid", false, true, false, true, false, false, "写入单色常亮。", "本页使用主色模拟。"),
                    CreateEffect("breathe", "呼吸", "animation", "hid", false, true, true, true, true, false, "写入呼吸效果。", "本页使用主色和速度模拟呼吸。"),
                    CreateEffect("cycle", "色彩循环", "animation", "hid", false, true, true, true, true, false, "写入色彩循环效果。", "本页使用色板模拟循环。")
                };
            }

            // MSI notebook-zone types are checked before the SteelSeries FW-basic test. They get
            // the same Mystic Light catalog as the branch further down.
            if (IsMsiNotebookZoneDeviceType(deviceType))
            {
                return BuildMsiMysticLightEffectCatalog();
            }

            if (IsSteelSeriesFwBasicDeviceType(deviceType))
            {
                return BuildSteelSeriesFwBasicEffectCatalog();
            }

            if (IsMsiMysticLightDeviceType(deviceType))
            {
                return BuildMsiMysticLightEffectCatalog();
            }

            if (IsSteelSeriesDriverRequiredDeviceType(deviceType))
            {
                return BuildSteelSeriesDriverRequiredEffectCatalog();
            }

            // Any controllable SteelSeries type gets the generic catalog unless one of the three
            // specialised branches below fully matches.
            if (IsSteelSeriesControllableDeviceType(deviceType))
            {
                // The route is resolved from the product id alone: auxiliary id 0 and no preview
                // profile. The catalog kind therefore cannot depend on a second device or a
                // profile.
                var route = ResolveSteelSeriesLightingRoute(productId, 0, null);
                // Each specialised catalog needs three things to agree: a native device type, a
                // product in the matching family, and a route whose EffectCatalogKind names the
                // same catalog. If any one of them differs, control falls through to the next
                // test.
                if (IsSteelSeriesNativeDeviceType(deviceType) && IsSteelSeriesGe68KlcProduct(productId) &&
                    route.EffectCatalogKind == SteelSeriesLightingEffectCatalogKind.Ge68Engine)
                {
                    return BuildSteelSeriesGe68EffectCatalog();
                }

                if (IsSteelSeriesNativeDeviceType(deviceType) && IsSteelSeriesRaiderTitan18KlcLayoutProduct(productId) &&
                    route.EffectCatalogKind == SteelSeriesLightingEffectCatalogKind.Raider18Native)
                {
                    return BuildSteelSeriesRaider18EffectCatalog();
                }

                if (IsSteelSeriesNativeDeviceType(deviceType) && IsSteelSeriesPid1167FallbackCatalogProduct(productId) &&
                    route.EffectCatalogKind == SteelSeriesLightingEffectCatalogKind.Pid1167Native)
                {
                    return BuildSteelSeriesPid1167EffectCatalog();
                }

                // Generic SteelSeries catalog. productId is passed along because one of its
                // entries depends on the product.
                return BuildSteelSeriesEffectCatalog(productId);
            }

            // Unknown device types get an empty list, not null, so callers can enumerate the
            // result without a null check.
            return new List<LightingEffectDefinition>();
        }

        /// <summary>
        /// Ten MSI Mystic Light entries. None of them supports brightness, and none is
        /// preview-only.
        /// </summary>
        private static List<LightingEffectDefinition> BuildMsiMysticLightEffectCatalog()
        {
            return new List<LightingEffectDefinition>
            {
                CreateMsiMysticLightEffect("off", "关闭", "power", false, false, false, "写入 MSI Mystic Light 全黑关闭包。"),
                CreateMsiMysticLightEffect("steady", "纯色模式", "static", true, false, false, "写入当前主色；亮度仍由键盘快捷键/固件处理。"),
                CreateMsiMysticLightEffect("rainbow", "彩虹", "static", false, false, false, "按 26 区逐区写入已实机调好的静态彩虹配色。"),
                CreateMsiMysticLightEffect("per-key-static", "逐区静态", "static", true, false, false, "按 26 区自定义映射逐区写入静态颜色。"),
                CreateMsiMysticLightEffect("breathe", "呼吸", "animation", true, true, true, "写入 2-7 色闭环呼吸效果。"),
                CreateMsiMysticLightEffect("cycle", "色彩循环", "animation", true, true, true, "写入 2-7 色常亮循环效果。"),
                CreateMsiMysticLightEffect("wave", "波浪", "animation", false, true, true, "写入 MSI Center 抓包的波浪效果，支持左右方向。"),
                CreateMsiMysticLightEffect("dance", "舞动", "animation", false, false, true, "写入 MSI Center 抓包的舞动动态效果。"),
                CreateMsiMysticLightEffect("wheel", "色轮", "animation", false, true, true, "写入带黑区的色轮灯效，支持顺/逆方向。"),
                CreateMsiMysticLightEffect("bouncy-ball", "弹跳小球", "animation", true, false, false, "写入 MSI Center 抓包的黑底小球效果。"),
            };
        }

        /// <summary>
        /// Seven FW-basic entries. All use applyPath values starting with "fw-basic", and none
        /// carries a palette or is blocked.
        /// </summary>
        private static List<LightingEffectDefinition> BuildSteelSeriesFwBasicEffectCatalog()
        {
            return new List<LightingEffectDefinition>
            {
                CreateSteelSeriesEffect("off", "关闭", "power", "color", "fw-basic-0x50", false, false, false, false, false, "通过 FW Tester 裸态 65-byte WriteFile 0x50 写入全黑。"),
                CreateSteelSeriesEffect("steady", "纯色模式", "static", "context-color", "fw-basic-0x50", true, false, true, false, false, "通过 FW Tester 裸态 65-byte WriteFile 0x0C 选区 + 0x50 写入当前纯色；会同步写入 PID_1122 KLC 与 PID_1151 Matrix。"),
                CreateSteelSeriesEffect("per-key-static", "逐键静态", "static", "hid-per-key", "fw-basic-0x03", true, false, true, false, false, "通过 PID_1122 裸态 65-byte WriteFile 0x03 连续单键包写入逐键静态；不使用会打黑的 0x0C 批量 custom-map。"),
                CreateSteelSeriesEffect("rainbow-flow", "彩虹流光", "animation", "native-animation", "fw-basic-0x03-animation", true, false, true, true, false, "通过 PID_1122 裸态 0x03 单键帧高速刷新彩虹动画；颜色控件用于 PID_1151/1161 灯条+龙盾纯色背景。"),
                CreateSteelSeriesEffect("prism-flow", "棱镜", "animation", "native-animation", "fw-basic-0x03-animation", true, false, true, true, false, "通过 PID_1122 裸态 0x03 单键帧刷新 2651 同款棱镜动画；颜色控件用于 PID_1151/1161 灯条+龙盾纯色背景。"),
                CreateSteelSeriesEffect("disco-mode", "蹦迪模式", "animation", "native-animation", "fw-basic-0x03-animation", true, false, true, true, false, "通过 PID_1122 裸态 0x03 单键帧刷新 2651 同款 Disco 动画；不走官方固件 Disco，颜色控件用于 PID_1151/1161 灯条+龙盾纯色背景。"),
                CreateSteelSeriesEffect("restore-orange", "恢复默认橙色", "reset", "fixed-orange", "fw-basic-0x50", false, false, false, false, false, "一键写回默认橙色纯色，用于无驱动或实验灯效后的保底恢复。")
            };
        }

        /// <summary>
        /// Generic SteelSeries catalog. It opens with off and steady, may add firmware-flow, and
        /// then appends the rest, so entry order depends on the product.
        /// </summary>
        private static List<LightingEffectDefinition> BuildSteelSeriesEffectCatalog(ushort productId)
        {
            var items = new List<LightingEffectDefinition>
            {
                CreateSteelSeriesEffect("off", "关闭", "power", "color", "hid-direct", false, false, false, false, false, "通过 GG 抓包确认的 525-byte direct-write 写入全黑，旧 PID_2062 仍保留 0x50 兼容路径。"),
                CreateSteelSeriesEffect("steady", "纯色模式", "static", "context-color", "hid-direct", true, false, true, false, false, "通过 GG 抓包确认的 525-byte direct-write 写入当前纯色，182L/1824 Raider 同步写 PID_1161 ALC 灯条。")
            };

            // firmware-flow is added only for products that pass
            // IsSteelSeriesFirmwareFlowAllowedProduct. It sits between steady and per-key-static
            // in the list.
            if (IsSteelSeriesFirmwareFlowAllowedProduct(productId))
            {
                items.Add(CreateSteelSeriesEffect("firmware-flow", "固件内置灯效", "animation", "fixed-white", "hid-firmware", false, false, true, false, false, "通过 PID_2062 KLC 0x51/0x0D 启动固件内部多彩动画。"));
            }

            // AddRange appends in array order, so clear-overrides is always the last entry.
            items.AddRange(new[]
            {
                CreateSteelSeriesEffect("per-key-static", "逐键静态", "static", "hid-per-key", "hid-direct", true, false, true, false, false, "先清除 KLC071 覆盖层，再按 customMap 逐个发送 0x03 HID RGB。"),
                CreateSteelSeriesEffect("rainbow-flow", "彩虹流光", "animation", "native-animation", "hid-animation", false, false, true, true, false, "通过 PID_2062 direct_write 连续刷新全键 RGB 帧；用于验证本机逐键动态刷新上限。"),
                CreateSteelSeriesEffect("prism-flow", "棱镜", "animation", "native-animation", "hid-animation", false, false, true, true, false, "回放 GG 棱镜的 PID_2062 0x0C HID 抓包帧轨迹；亮度和速度可调。"),
                CreateSteelSeriesEffect("color-shift", "颜色变换", "animation", "native-animation", "hid-animation", false, false, true, true, false, "使用宽色带在红、橙、青、蓝、紫之间缓慢过渡，比彩虹流动更克制。"),
                CreateSteelSeriesEffect("color-fusion-flow", "色彩融合", "animation", "native-animation", "hid-animation", false, false, true, true, false, "优先回放 GG Prism Color Fusion 的 PID_2062 0x0C HID 抓包帧轨迹，失败时退回程序化近似。"),
                CreateSteelSeriesEffect("freeway-flow", "高速公路", "animation", "native-animation", "hid-animation", false, false, true, true, false, "优先回放 GG Prism Freeway 的 PID_2062 0x0C HID 抓包帧轨迹，失败时退回程序化近似。"),
                CreateSteelSeriesEffect("comet-flow", "彗星", "animation", "native-animation", "hid-animation", false, false, true, true, false, "优先回放 GG Prism Comet 的 PID_2062 0x0C HID 抓包帧轨迹，失败时退回程序化近似。"),
                CreateSteelSeriesEffect("rainbow-split-flow", "彩虹分裂", "animation", "native-animation", "hid-animation", false, false, true, true, false, "回放 GG Rainbow Split 的 PID_2062 0x0C HID 抓包帧轨迹，包含分裂彩虹和黑场间隔；亮度和速度可调。"),
                CreateSteelSeriesEffect("warp-drive-flow", "曲速跃迁", "animation", "native-animation", "hid-animation", false, false, true, true, false, "回放 GG Warp Drive 的 PID_2062 0x0C HID 抓包帧轨迹，包含暗场推进和跃迁流光；亮度和速度可调。"),
                CreateSteelSeriesEffect("chasing-ghosts-flow", "追击幽灵", "animation", "native-animation", "hid-animation", false, false, true, true, false, "回放 GG Chasing Ghosts 的 PID_2062 0x0C HID 抓包帧轨迹；GG 原始方向为左到右，本软件可左右镜像。"),
                CreateSteelSeriesEffect("solar-flow", "太阳", "animation", "native-animation", "hid-animation", false, false, true, true, false, "回放 GG Solar 的 PID_2062 0x0C HID 抓包帧轨迹，包含暖金和蓝紫日冕渐变；亮度和速度可调。"),
                CreateSteelSeriesEffect("drain-flow", "耗尽", "animation", "native-animation", "hid-animation", false, false, true, true, false, "回放 GG Drain 的 PID_2062 0x0C HID 抓包帧轨迹，包含黑场排水段；亮度和速度可调。"),
                CreateSteelSeriesEffect("haze-flow", "烟雾", "animation", "native-animation", "hid-animation", false, false, true, true, false, "优先回放 GG Haze 的 PID_2062 0x0C HID 抓包帧轨迹，柔和铺开的雾面渐变。"),
                CreateSteelSeriesEffect("aqua-flow", "水波", "animation", "native-animation", "hid-animation", false, false, true, true, false, "复刻老 SteelSeries Engine Aqua 模板的水色分层流动，并补齐本机灯条 HID 0x8D-0x91 覆盖。"),
                CreateSteelSeriesEffect("chakra-flow", "脉轮", "animation", "native-animation", "hid-animation", false, false, true, true, false, "复刻已实机确认的 GG Chakra 第一版近似：左下外侧焦点斜向彩虹能量环，灯条横向彩虹流动。"),
                CreateSteelSeriesEffect("disco-mode", "蹦迪模式", "animation", "native-animation", "hid-animation", false, false, true, true, false, "复刻 GG Engine 经典 Disco Mode 模板：径向、scale=30、speed=100、六色位置 0/17/34/51/68/85。"),
                CreateSteelSeriesEffect("clear-overrides", "清除自定义覆盖", "reset", "hid-clear-overrides", "hid-direct", false, false, false, false, false, "Raider18 使用 FW Tester 官方 0x10/0x15/0x0C/0x50/0x52/0x0D 65-byte WriteFile 恢复序列；其他 KLC071 撤销 0x03 单键/区域覆盖并保留底层灯效。")
            });

            return items;
        }

        /// <summary>
        /// GE68 catalog. reactive-key is the only SteelSeries entry in this file that sets
        /// supportsPalette, which it needs for its active and unresponsive colours.
        /// </summary>
        private static List<LightingEffectDefinition> BuildSteelSeriesGe68EffectCatalog()
        {
            return new List<LightingEffectDefinition>
            {
                CreateSteelSeriesEffect("off", "关闭", "power", "color", "hid-direct", false, false, false, false, false, "通过 GE68 Engine/KLC 525-byte 批量写入全黑，灯效会保留在硬件侧。"),
                CreateSteelSeriesEffect("steady", "纯色模式", "static", "context-color", "hid-direct", true, false, true, false, false, "通过 GE68 Engine/KLC 525-byte 批量写入当前纯色，并同步写入 PID_1151 Matrix。"),
                CreateSteelSeriesEffect("per-key-static", "逐键静态", "static", "hid-per-key", "hid-direct", true, false, true, false, false, "通过 GE68 Engine/KLC direct_write 批量写入 customMap；不走 PID_1167 单键刷帧兜底。"),
                CreateSteelSeriesEffect("rainbow-split-flow", "彩虹分裂", "animation", "native-animation", "hid-animation", false, false, true, true, false, "通过 GE68 Engine/KLC Rainbow Split 抓包序列一次性写入；PID_1151 Matrix 同步启动 Engine Rainbow。"),
                CreateSteelSeriesEffect("aurora", "极光", "animation", "native-animation", "hid-animation", false, false, true, true, false, "通过 GE68 Engine/KLC Aurora 抓包序列一次性写入；PID_1151 Matrix 同步启动 Engine Aurora。"),
                CreateSteelSeriesEffect("gold-splash", "金色飞溅", "animation", "native-animation", "hid-animation", false, false, true, true, false, "通过 GE68 Engine/KLC Gold Splash 抓包序列一次性写入；PID_1151 Matrix 同步启动 Engine Gold Splash。"),
                CreateSteelSeriesEffect("disco-mode", "蹦迪模式", "animation", "native-animation", "hid-animation", false, false, true, true, false, "通过 SteelSeries Engine 官方 effect_1 + element_info_block 一次性写入，退出 GG 后仍保持。"),
                CreateSteelSeriesEffect("reactive-key", "响应键", "animation", "native-animation", "hid-animation", true, true, true, true, false, "通过 GE68 Engine/KLC 响应键 effect_1/effect_2 + 0x0E 分配表一次性写入；活动色和未响应色随硬件持久生效。"),
                CreateSteelSeriesEffect("clear-overrides", "清除自定义覆盖", "reset", "hid-clear-overrides", "hid-direct", false, false, false, false, false, "清除 GE68 KLC071 单键覆盖层并恢复硬件当前 Engine 灯效。")
            };
        }

        /// <summary>
        /// Raider 18 catalog. It repeats the generic entries with the same ids and flags, but it
        /// has no firmware-flow and no clear-overrides.
        /// </summary>
        private static List<LightingEffectDefinition> BuildSteelSeriesRaider18EffectCatalog()
        {
            return new List<LightingEffectDefinition>
            {
                CreateSteelSeriesEffect("off", "关闭", "power", "color", "hid-direct", false, false, false, false, false, "通过 GG 抓包确认的 525-byte direct-write 写入全黑。"),
                CreateSteelSeriesEffect("steady", "纯色模式", "static", "context-color", "hid-direct", true, false, true, false, false, "通过 GG 抓包确认的 525-byte direct-write 写入当前纯色，并同步写 PID_1161 ALC 灯条。"),
                CreateSteelSeriesEffect("per-key-static", "逐键静态", "static", "hid-per-key", "hid-direct", true, false, true, false, false, "先清除 KLC071 覆盖层，再按 customMap 逐个发送 0x03 HID RGB。"),
                CreateSteelSeriesEffect("rainbow-flow", "彩虹流光", "animation", "native-animation", "hid-animation", false, false, true, true, false, "通过 PID_2062 direct_write 连续刷新全键 RGB 帧；用于验证本机逐键动态刷新上限。"),
                CreateSteelSeriesEffect("prism-flow", "棱镜", "animation", "native-animation", "hid-animation", false, false, true, true, false, "回放 GG 棱镜的 PID_2062 0x0C HID 抓包帧轨迹；亮度和速度可调。"),
                CreateSteelSeriesEffect("color-shift", "颜色变换", "animation", "native-animation", "hid-animation", false, false, true, true, false, "使用宽色带在红、橙、青、蓝、紫之间缓慢过渡，比彩虹流动更克制。"),
                CreateSteelSeriesEffect("color-fusion-flow", "色彩融合", "animation", "native-animation", "hid-animation", false, false, true, true, false, "优先回放 GG Prism Color Fusion 的 PID_2062 0x0C HID 抓包帧轨迹，失败时退回程序化近似。"),
                CreateSteelSeriesEffect("freeway-flow", "高速公路", "animation", "native-animation", "hid-animation", false, false, true, true, false, "优先回放 GG Prism Freeway 的 PID_2062 0x0C HID 抓包帧轨迹，失败时退回程序化近似。"),
                CreateSteelSeriesEffect("comet-flow", "彗星", "animation", "native-animation", "hid-animation", false, false, true, true, false, "优先回放 GG Prism Comet 的 PID_2062 0x0C HID 抓包帧轨迹，失败时退回程序化近似。"),
                CreateSteelSeriesEffect("rainbow-split-flow", "彩虹分裂", "animation", "native-animation", "hid-animation", false, false, true, true, false, "回放 GG Rainbow Split 的 PID_2062 0x0C HID 抓包帧轨迹，包含分裂彩虹和黑场间隔；亮度和速度可调。"),
                CreateSteelSeriesEffect("warp-drive-flow", "曲速跃迁", "animation", "native-animation", "hid-animation", false, false, true, true, false, "回放 GG Warp Drive 的 PID_2062 0x0C HID 抓包帧轨迹，包含暗场推进和跃迁流光；亮度和速度可调。"),
                CreateSteelSeriesEffect("chasing-ghosts-flow", "追击幽灵", "animation", "native-animation", "hid-animation", false, false, true, true, false, "回放 GG Chasing Ghosts 的 PID_2062 0x0C HID 抓包帧轨迹；GG 原始方向为左到右，本软件可左右镜像。"),
                CreateSteelSeriesEffect("solar-flow", "太阳", "animation", "native-animation", "hid-animation", false, false, true, true, false, "回放 GG Solar 的 PID_2062 0x0C HID 抓包帧轨迹，包含暖金和蓝紫日冕渐变；亮度和速度可调。"),
                CreateSteelSeriesEffect("drain-flow", "耗尽", "animation", "native-animation", "hid-animation", false, false, true, true, false, "回放 GG Drain 的 PID_2062 0x0C HID 抓包帧轨迹，包含黑场排水段；亮度和速度可调。"),
                CreateSteelSeriesEffect("haze-flow", "烟雾", "animation", "native-animation", "hid-animation", false, false, true, true, false, "优先回放 GG Haze 的 PID_2062 0x0C HID 抓包帧轨迹，柔和铺开的雾面渐变。"),
                CreateSteelSeriesEffect("aqua-flow", "水波", "animation", "native-animation", "hid-animation", false, false, true, true, false, "复刻老 SteelSeries Engine Aqua 模板的水色分层流动，并补齐本机灯条 HID 0x8D-0x91 覆盖。"),
                CreateSteelSeriesEffect("chakra-flow", "脉轮", "animation", "native-animation", "hid-animation", false, false, true, true, false, "复刻已实机确认的 GG Chakra 第一版近似：左下外侧焦点斜向彩虹能量环，灯条横向彩虹流动。"),
                CreateSteelSeriesEffect("disco-mode", "蹦迪模式", "animation", "native-animation", "hid-animation", false, false, true, true, false, "复刻 GG Engine 经典 Disco Mode 模板：径向、scale=30、speed=100、六色位置 0/17/34/51/68/85。")
            };
        }

        /// <summary>
        /// Six entries for the PID_1167 fallback route. off, steady and per-key-static are the
        /// static set, and the other three are animations.
        /// </summary>
        private static List<LightingEffectDefinition> BuildSteelSeriesPid1167EffectCatalog()
        {
            return new List<LightingEffectDefinition>
            {
                CreateSteelSeriesEffect("off", "关闭", "power", "color", "hid-direct", false, false, false, false, false, "通过 PID_1167 KLC071 IO report 写入全黑。"),
                CreateSteelSeriesEffect("steady", "纯色模式", "static", "context-color", "hid-direct", true, false, true, false, false, "通过 PID_1167 KLC071 0x50/0x03 路径写入当前纯色。"),
                CreateSteelSeriesEffect("per-key-static", "逐键静态", "static", "hid-per-key", "hid-direct", true, false, true, false, false, "通过 PID_1167 KLC071 0x03 单键 IO report 写入 customMap。"),
                CreateSteelSeriesEffect("rainbow-flow", "彩虹流光", "animation", "native-animation", "hid-animation", false, false, true, true, false, "通过 PID_1167 已验证的快速 0x03 单键帧刷新彩虹动画。"),
                CreateSteelSeriesEffect("prism-flow", "棱镜", "animation", "native-animation", "hid-animation", false, false, true, true, false, "通过 PID_1167 已验证的快速 0x03 单键帧刷新 Prism 近似动画。"),
                CreateSteelSeriesEffect("disco-mode", "蹦迪模式", "animation", "native-animation", "hid-animation", false, false, true, true, false, "通过 PID_1167 已验证的快速 0x03 单键帧刷新 Disco 动画。")
            };
        }

        /// <summary>
        /// Catalog for devices whose native interface is not yet available. steady carries
        /// applyPath "driver-pending", and per-key-static is blocked until the driver is installed.
        /// </summary>
        private static List<LightingEffectDefinition> BuildSteelSeriesDriverRequiredEffectCatalog()
        {
            var perKeyStatic = CreateSteelSeriesEffect("per-key-static", "逐键静态", "static", "hid-per-key", "driver-required", true, false, true, false, false, "逐键静态需要先启用 VID_1038 PID_204E/2058/205A/2062 等 MI_00 usagePage FFC0 usage 0001 KLC 原生灯效接口。");
            // CreateEffect sets applyBlocked from previewOnly, which is false here, so the block
            // must be set after construction. Without it the entry would look applicable.
            perKeyStatic.applyBlocked = true;
            perKeyStatic.requiresSteelSeriesDriver = true;
            // Replaces the shared native preview text with an install-and-restart message for this
            // one entry.
            perKeyStatic.previewBehavior = "需要安装随包 SteelSeries ssdevfactory + ssps2 + msihid 驱动并重启后才能写入逐键静态。";

            // Only two entries: steady stays applicable, and per-key-static shows up but is
            // blocked.
            return new List<LightingEffectDefinition>
            {
                CreateSteelSeriesEffect("steady", "纯色模式", "static", "context-color", "driver-pending", true, false, true, false, false, "安装 SteelSeries KLC 驱动后可通过对应 KLC 主通道写入当前纯色。"),
                perKeyStatic
            };
        }

        /// <summary>
        /// SteelSeries entries take an explicit applyPath and always have requiresGameSense false.
        /// Because none of the calls here pass previewOnly true, applyBlocked stays false unless a
        /// caller changes it later.
        /// </summary>
        private static LightingEffectDefinition CreateSteelSeriesEffect(string id, string label, string category, string apiMode, string applyPath, bool supportsColor, bool supportsPalette, bool supportsBrightness, bool supportsSpeed, bool previewOnly, string hardwareBehavior)
        {
            return CreateEffect(id, label, category, apiMode, applyPath, false, supportsColor, supportsPalette, supportsBrightness, supportsSpeed, previewOnly, hardwareBehavior, SteelSeriesNativePreviewMessage);
        }

        private static LightingEffectDefinition CreateMsiMysticLightEffect(string id, string label, string category, bool supportsColor, bool supportsPalette, bool supportsSpeed, string hardwareBehavior)
        {
            // apiMode is chosen in order: per-key-static gives "hid-per-zone", then supportsColor
            // gives "context-color", then supportsPalette gives "palette-captured", and anything
            // else gives "fixed-captured". For example, wave (no colour, palette) gets
            // "palette-captured", dance gets "fixed-captured", and bouncy-ball (colour) gets
            // "context-color". supportsBrightness and previewOnly are passed as false.
            return CreateEffect(id, label, category, id == "per-key-static" ? "hid-per-zone" : supportsColor ? "context-color" : supportsPalette ? "palette-captured" : "fixed-captured", "mystic-light-feature", false, supportsColor, supportsPalette, false, supportsSpeed, false, hardwareBehavior, "当前显示的是本软件最后一次手动应用的 MSI Mystic Light 请求，不是硬件读回；本页不做选中即写入的实时预览。");
        }

        /// <summary>
        /// 12-argument overload that works out applyPath from the GameSense and preview flags, then
        /// calls the full overload. The argument counts are what separate the two overloads, so
        /// adding or removing a parameter can silently switch which one a call binds to.
        /// </summary>
        private static LightingEffectDefinition CreateEffect(string id, string label, string category, string apiMode, bool requiresGameSense, bool supportsColor, bool supportsPalette, bool supportsBrightness, bool supportsSpeed, bool previewOnly, string hardwareBehavior, string previewBehavior)
        {
            // With requiresGameSense false the path is always "hid", whatever previewOnly is. That
            // holds for every call in this file.
            string applyPath = requiresGameSense ? "gamesense-direct" : "hid";
            // "preview-only" needs both flags. previewOnly set on its own keeps "hid" but still
            // sets applyBlocked later.
            if (requiresGameSense && previewOnly)
            {
                applyPath = "preview-only";
            }

            return CreateEffect(id, label, category, apiMode, applyPath, requiresGameSense, supportsColor, supportsPalette, supportsBrightness, supportsSpeed, previewOnly, hardwareBehavior, previewBehavior);
        }

        /// <summary>
        /// Single place where a LightingEffectDefinition is filled in. applyBlocked copies
        /// previewOnly, and requiresSteelSeriesDriver always starts false, so callers that need
        /// either set differently must change the returned object.
        /// </summary>
        private static LightingEffectDefinition CreateEffect(string id, string label, string category, string apiMode, string applyPath, bool requiresGameSense, bool supportsColor, bool supportsPalette, bool supportsBrightness, bool supportsSpeed, bool previewOnly, string hardwareBehavior, string previewBehavior)
        {
            return new LightingEffectDefinition
            {
                id = id,
                label = label,
                category = category,
                apiMode = apiMode,
                applyPath = applyPath,
                requiresGameSense = requiresGameSense,
                supportsColor = supportsColor,
                supportsPalette = supportsPalette,
                supportsBrightness = supportsBrightness,
                supportsSpeed = supportsSpeed,
                previewOnly = previewOnly,
                applyBlocked = previewOnly,
                requiresSteelSeriesDriver = false,
                hardwareBehavior = hardwareBehavior,
                previewBehavior = previewBehavior
            };
        }

        /// <summary>
        /// Returns the label of the first entry with a matching id. If the id is not in the list,
        /// it returns the id itself so there is always something to display.
        /// </summary>
        private static string FindEffectLabel(List<LightingEffectDefinition> effects, string effectId)
        {
            var effect = effects.FirstOrDefault(item => item.id == effectId);
            return effect == null ? effectId : effect.label;
        }

        /// <summary>
        /// Same lookup as FindEffectLabel, but a missing id gives "unknown" instead of the id.
        /// </summary>
        private static string FindEffectCategory(List<LightingEffectDefinition> effects, string effectId)
        {
            var effect = effects.FirstOrDefault(item => item.id == effectId);
            return effect == null ? "unknown" : effect.category;
        }

        /// <summary>
        /// Lists the state fields that apply to an effect, in a fixed order. A null effect returns
        /// only effect, zone and layer. A GE68 reactive-key gives effect, zone, layer, color,
        /// brightness, speed, palette, idleShowAfter, reactiveMode. An MSI wave gives effect, zone,
        /// layer, speed, palette, direction, idleShowAfter, reactiveMode.
        /// </summary>
        private static List<string> BuildKnownStateFields(LightingEffectDefinition? selectedEffect)
        {
            var fields = new List<string> { "effect", "zone" };

            // 所有灯效现在都有 layer 概念
            fields.Add("layer");

            // A null effect stops here, before idleShowAfter and reactiveMode are added.
            if (selectedEffect == null)
            {
                return fields;
            }

            if (selectedEffect.supportsColor)
            {
                fields.Add("color");
            }

            if (selectedEffect.supportsBrightness)
            {
                fields.Add("brightness");
            }

            if (selectedEffect.supportsSpeed)
            {
                fields.Add("speed");
            }

            if (selectedEffect.supportsPalette)
            {
                fields.Add("palette");
            }

            // reactive-key always gets a palette field. The Contains check stops a second
            // "palette" when supportsPalette already added one, as it does for the GE68 entry.
            if (selectedEffect.id == "reactive-key" && !fields.Contains("palette"))
            {
                fields.Add("palette");
            }

            // The direction test runs the id through NormalizeEffect, while the reactive-key and
            // per-key-static tests just below compare the raw id.
            if (IsDirectionalNativeAnimationEffect(selectedEffect.id))
            {
                fields.Add("direction");
            }

            // Only per-key-static carries a custom key or zone map, and it is the only effect here
            // that adds customMap.
            if (selectedEffect.id == "per-key-static")
            {
                fields.Add("customMap");
            }

            // These two fields are added for every non-null effect, whatever its flags.
            fields.Add("idleShowAfter");
            fields.Add("reactiveMode");

            return fields;
        }

        /// <summary>
        /// True for five normalized ids: rainbow-flow, prism-flow, chasing-ghosts-flow, wave and
        /// wheel. Other animations such as disco-mode or comet-flow get no direction field.
        /// </summary>
        private static bool IsDirectionalNativeAnimationEffect(string effect)
        {
            var normalized = NormalizeEffect(effect);
            return normalized == "rainbow-flow" ||
                normalized == "prism-flow" ||
                normalized == "chasing-ghosts-flow" ||
                normalized == "wave" ||
                normalized == "wheel";
        }

        /// <summary>
        /// Builds the zone list for a device. The first matching branch wins, and a type that
        /// matches none of them gets an empty list.
        /// </summary>
        private static List<LightingZone> BuildZones(string deviceType, LightingPreviewProfile? previewProfile, ushort productId, ushort auxiliaryProductId)
        {
            // Both product ids are passed by reference and may be replaced here. Every later
            // branch uses the resolved pair, not the values the caller passed.
            ResolveSteelSeriesLightingRouteProductIds(ref productId, ref auxiliaryProductId);
            // Fixed-size layouts come first and ignore the product ids. A four-zone device gives
            // "all" plus zone-1 to zone-4.
            if (deviceType == "four-zone")
            {
                return BuildNumberedZones(4);
            }

            if (deviceType == "twenty-four-zone")
            {
                return BuildNumberedZones(24);
            }

            if (deviceType == "twenty-five-zone")
            {
                return BuildNumberedZones(25);
            }

            if (IsMsiMysticLightDeviceType(deviceType))
            {
                return BuildNumberedZones(MsiMysticLightZoneCount);
            }

            // Controllable and driver-required SteelSeries types both use a lightbar zone count
            // worked out from both product ids and the preview profile.
            if (IsSteelSeriesControllableDeviceType(deviceType))
            {
                return BuildSteelSeriesZones(ResolveSteelSeriesLightbarZoneCount(productId, auxiliaryProductId, previewProfile));
            }

            if (IsSteelSeriesDriverRequiredDeviceType(deviceType))
            {
                return BuildSteelSeriesZones(ResolveSteelSeriesLightbarZoneCount(productId, auxiliaryProductId, previewProfile));
            }

            // A FW-basic type gets SteelSeries zones only when its route is not FwBasic. On a true
            // FwBasic route it falls through to the single-zone branch or to an empty list.
            if (IsSteelSeriesFwBasicDeviceType(deviceType) &&
                ResolveSteelSeriesLightingRoute(productId, auxiliaryProductId, previewProfile).RouteKind != SteelSeriesLightingRouteKind.FwBasic)
            {
                return BuildSteelSeriesZones(ResolveSteelSeriesLightbarZoneCount(productId, auxiliaryProductId, previewProfile));
            }

            // The remaining controllable types expose one whole-device "all" zone.
            if (IsControllableDeviceType(deviceType))
            {
                return new List<LightingZone>
                {
                    new LightingZone { id = "all", label = "整机" }
                };
            }

            return new List<LightingZone>();
        }

        /// <summary>
        /// Builds "all" followed by zone-1 to zone-count. A count of 0 or less skips the loop and
        /// leaves only "all". InvariantCulture keeps the ids as plain ASCII digits on every system
        /// locale.
        /// </summary>
        private static List<LightingZone> BuildNumberedZones(int count)
        {
            var zones = new List<LightingZone>
            {
                new LightingZone { id = "all", label = "全区" }
            };

            // Numbering starts at 1 and includes count, so count 24 adds 24 zones after "all", 25
            // entries in total.
            for (var index = 1; index <= count; index++)
            {
                zones.Add(new LightingZone
                {
                    id = "zone-" + index.ToString(CultureInfo.InvariantCulture),
                    label = index.ToString(CultureInfo.InvariantCulture) + " 区"
                });
            }

            return zones;
        }
    }
}
