/*
 * Drives keyboard lighting on several HID channel kinds: SteelSeries KLC native, SteelSeries FW
 * basic, MSI Mystic Light, basic and zone devices. It finds the preferred device, reports a
 * LightingState, and writes requests for the active, idle and reactive layers. Apply is the
 * central path. It parses and normalizes a JSON request, checks it against the effect catalog and
 * the layer rules, and writes it with the routine for the device type. It then records it in the
 * shared request fields and persists it. ResumeLastKnownLighting feeds a stored request back
 * through Apply, while Save and Cancel send zone command reports or a KLC reset. Request snapshots
 * and the external-brightness flag are shared under _sync.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElneTix.Services;
using MSIWMIACPI2;
using Microsoft.Win32;

namespace ElneTix.Core
{
    public sealed partial class MsiKeyboardLightingController : IDisposable
    {
        /// <summary>
        /// Size limit for lighting-host.log: 512 * 1024 = 524,288 bytes. Once the file is larger,
        /// AppendLightingRuntimeLog overwrites it with a single truncation line before appending.
        /// </summary>
        private const long LightingRuntimeLogMaxBytes = 512 * 1024;

        /// <summary>
        /// Guards _lastRequest, _activeRequest, _idleRequest, _savedRequest and
        /// _externalBrightnessChanged; Apply, BuildState, ResumeLastKnownLighting and Cancel read
        /// or replace them inside this lock, cloning so stored instances are not handed out.
        /// </summary>
        private readonly object _sync = new object();
        private readonly object _steelSeriesNativeSendSync = new object();
        private readonly object _steelSeriesVirtualDeviceSync = new object();
        /// <summary>
        /// Most recent request applied on any layer. One-shot effects never replace it, and Cancel
        /// resets it to _savedRequest.
        /// </summary>
        private LightingApplyRequest _lastRequest = LightingApplyRequest.Default();
        /// <summary>
        /// Updated only when a request whose layer is exactly "active" is written successfully.
        /// </summary>
        private LightingApplyRequest _activeRequest = LightingApplyRequest.Default();
        /// <summary>
        /// Starts as CreateIdleLightingRequest applied to the defaults and is replaced by each
        /// successful idle-layer Apply.
        /// </summary>
        private LightingApplyRequest _idleRequest = CreateIdleLightingRequest(LightingApplyRequest.Default());
        /// <summary>
        /// Copied from _lastRequest when the device accepts Save; Cancel restores _lastRequest from
        /// it.
        /// </summary>
        private LightingApplyRequest _savedRequest = LightingApplyRequest.Default();
        /// <summary>
        /// True after MarkExternalBrightnessChanged, false after each successful Apply, and
        /// reloaded from the state file at startup; while true,
        /// ShouldResumeLastKnownLightingOnStartup returns false.
        /// </summary>
        private bool _externalBrightnessChanged;
        /// <summary>
        /// Set to null by Cancel together with sending the KLC reset report.
        /// </summary>
        private string _steelSeriesNativeInitializedPath;
        /// <summary>
        /// These timestamps start at DateTime.MinValue, earlier than any real UTC time.
        /// </summary>
        private DateTime _lastSteelSeriesNativeAnimationErrorLogUtc = DateTime.MinValue;
        private DateTime _lastSteelSeriesVirtualDeviceOpenAttemptUtc = DateTime.MinValue;
        private readonly object _steelSeriesDriverInstallSync = new object();
        /// <summary>
        /// Outcome of the last driver install, read and written under
        /// _steelSeriesDriverInstallSync.
        /// </summary>
        private bool _lastSteelSeriesDriverInstallSucceeded;
        private bool _lastSteelSeriesDriverRebootRequired;
        private DateTime _lastSteelSeriesDriverInstallAttemptUtc = DateTime.MinValue;
        private readonly object _idleLightingSync = new object();
        private readonly object _reactiveLightingSync = new object();
        /// <summary>
        /// Per-key fade overlays keyed by a byte code, kept beside the set of held codes for
        /// reactive lighting.
        /// </summary>
        private readonly Dictionary<byte, ReactiveFadeAnimationOverlay> _reactiveFadeAnimationOverlays = new Dictionary<byte, ReactiveFadeAnimationOverlay>();
        private readonly HashSet<byte> _reactiveHeldHidCodes = new HashSet<byte>();
        /// <summary>
        /// Camel-case property names, used both to read the known-state file and to serialize the
        /// request that ResumeLastKnownLighting passes to Apply.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        /// <summary>
        /// Key layout table: each entry pairs a HID code with two integer coordinates, and one
        /// entry carries an extra true flag. BuildSteelSeriesRaider18KlcKeys merges it with the
        /// extra keys below.
        /// </summary>
        private static readonly SteelSeriesNativeKey[] SteelSeriesKlc071Keys = new[]
        {
            new SteelSeriesNativeKey(0x01, 130, 45),
            new SteelSeriesNativeKey(0x02, 197, 45),
            new SteelSeriesNativeKey(0x03, 265, 45),
            new SteelSeriesNativeKey(0x04, 333, 45),
            new SteelSeriesNativeKey(0x05, 401, 45),
            new SteelSeriesNativeKey(0x06, 469, 45),
            new SteelSeriesNativeKey(0x07, 536, 45),
            new SteelSeriesNativeKey(0x08, 604, 45),
            new SteelSeriesNativeKey(0x09, 672, 45),
            new SteelSeriesNativeKey(0x0A, 740, 45),
            new SteelSeriesNativeKey(0x0B, 808, 45),
            new SteelSeriesNativeKey(0x0C, 875, 45),
            new SteelSeriesNativeKey(0x0D, 943, 45),
            new SteelSeriesNativeKey(0x0E, 1011, 45),
            new SteelSeriesNativeKey(0x0F, 1101, 101),
            new SteelSeriesNativeKey(0x2C, 130, 101),
            new SteelSeriesNativeKey(0x2D, 202, 101),
            new SteelSeriesNativeKey(0x2E, 266, 101),
            new SteelSeriesNativeKey(0x2F, 333, 101),
            new SteelSeriesNativeKey(0x30, 401, 101),
            new SteelSeriesNativeKey(0x31, 469, 101),
            new SteelSeriesNativeKey(0x32, 536, 101),
            new SteelSeriesNativeKey(0x33, 604, 101),
            new SteelSeriesNativeKey(0x34, 672, 101),
            new SteelSeriesNativeKey(0x35, 740, 101),
            new SteelSeriesNativeKey(0x36, 808, 101),
            new SteelSeriesNativeKey(0x37, 875, 101),
            new SteelSeriesNativeKey(0x38, 949, 101),
            new SteelSeriesNativeKey(0x3F, 1033, 101),
            new SteelSeriesNativeKey(0x58, 130, 157),
            new SteelSeriesNativeKey(0x59, 202, 157),
            new SteelSeriesNativeKey(0x5A, 266, 157),
            new SteelSeriesNativeKey(0x5B, 333, 157),
            new SteelSeriesNativeKey(0x5C, 401, 157),
            new SteelSeriesNativeKey(0x5D, 469, 157),
            new SteelSeriesNativeKey(0x5E, 536, 157),
            new SteelSeriesNativeKey(0x5F, 604, 157),
            new SteelSeriesNativeKey(0x60, 672, 157),
            new SteelSeriesNativeKey(0x61, 740, 157),
            new SteelSeriesNativeKey(0x62, 808, 157),
            new SteelSeriesNativeKey(0x63, 875, 157),
            new SteelSeriesNativeKey(0x64, 936, 157),
            new SteelSeriesNativeKey(0x6A, 1001, 157),
            new SteelSeriesNativeKey(0x84, 130, 213),
            new SteelSeriesNativeKey(0x85, 197, 213),
            new SteelSeriesNativeKey(0x86, 266, 213),
            new SteelSeriesNativeKey(0x87, 333, 213),
            new SteelSeriesNativeKey(0x88, 401, 213),
            new SteelSeriesNativeKey(0x89, 469, 213),
            new SteelSeriesNativeKey(0x8A, 536, 213),
            new SteelSeriesNativeKey(0x8B, 604, 213),
            new SteelSeriesNativeKey(0x8C, 672, 213),
            new SteelSeriesNativeKey(0x8D, 740, 213),
            new SteelSeriesNativeKey(0x8E, 808, 213),
            new SteelSeriesNativeKey(0x8F, 885, 213),
            new SteelSeriesNativeKey(0x90, 966, 213),
            new SteelSeriesNativeKey(0x93, 1037, 213),
            new SteelSeriesNativeKey(0xB0, 130, 268),
            new SteelSeriesNativeKey(0xB1, 323, 268),
            new SteelSeriesNativeKey(0xB2, 537, 268),
            new SteelSeriesNativeKey(0xB3, 808, 268),
            new SteelSeriesNativeKey(0xB4, 885, 268),
            new SteelSeriesNativeKey(0xB5, 930, 268),
            new SteelSeriesNativeKey(0xB6, 971, 268),
            new SteelSeriesNativeKey(0xB7, 1036, 268),
            new SteelSeriesNativeKey(0x10, 1094, 45, true),
            new SteelSeriesNativeKey(0x1B, 1162, 45),
            new SteelSeriesNativeKey(0x26, 1230, 45),
            new SteelSeriesNativeKey(0x11, 1097, 101),
            new SteelSeriesNativeKey(0x12, 1167, 101),
            new SteelSeriesNativeKey(0x13, 1230, 101),
            new SteelSeriesNativeKey(0x3C, 1094, 157),
            new SteelSeriesNativeKey(0x3D, 1162, 157),
            new SteelSeriesNativeKey(0x3E, 1097, 213),
            new SteelSeriesNativeKey(0x4C, 1094, 269),
            new SteelSeriesNativeKey(0x4D, 1230, 269)
        };
        /// <summary>
        /// Additional keys merged after the KLC071 table; if both tables hold the same HID code,
        /// this table's entry wins because the merge keeps the last entry per code.
        /// </summary>
        private static readonly SteelSeriesNativeKey[] SteelSeriesRaider18KlcExtraKeys = new[]
        {
            new SteelSeriesNativeKey(0x1A, 1094, 45),
            new SteelSeriesNativeKey(0x27, 1162, 45),
            new SteelSeriesNativeKey(0x39, 872, 78),
            new SteelSeriesNativeKey(0x95, 936, 78),
            new SteelSeriesNativeKey(0x96, 998, 78),
            new SteelSeriesNativeKey(0x97, 1060, 78),
            new SteelSeriesNativeKey(0x98, 1130, 78),
            new SteelSeriesNativeKey(0x99, 1200, 78),
            new SteelSeriesNativeKey(0x9A, 1265, 78),
            new SteelSeriesNativeKey(0x65, 94, 213),
            new SteelSeriesNativeKey(0x66, 94, 268),
            new SteelSeriesNativeKey(0x67, 94, 317),
            new SteelSeriesNativeKey(0x68, 1007, 157),
            new SteelSeriesNativeKey(0x6B, 1080, 157),
            new SteelSeriesNativeKey(0x6C, 1150, 157),
            new SteelSeriesNativeKey(0x6D, 1222, 157),
            new SteelSeriesNativeKey(0x6E, 1265, 213),
            new SteelSeriesNativeKey(0x6F, 1265, 268),
            new SteelSeriesNativeKey(0x70, 1265, 317),
            new SteelSeriesNativeKey(0x71, 1180, 332),
            new SteelSeriesNativeKey(0x72, 1124, 386),
            new SteelSeriesNativeKey(0x73, 1185, 386),
            new SteelSeriesNativeKey(0x74, 1246, 332)
        };
        /// <summary>
        /// Emission order for the merged Raider18 key list. A code with no matching key entry is
        /// skipped, and each code that matches yields one element at its position.
        /// </summary>
        private static readonly byte[] SteelSeriesRaider18KlcHidOrder = new byte[]
        {
            0x01,0x04,0x07,0x0A,0x0D,0x11,0x15,0x1A,0x1E,0x22,0x26,0x2A,0x2E,0x2F,0x33,0x29,
            0x73,0x7F,0x81,0x8B,0x94,0x99,0x9E,0x10,0x19,0x1D,0x21,0x25,0x28,0x9B,0x35,0x3E,
            0x43,0x45,0x48,0x4C,0x50,0x54,0x58,0x59,0x5E,0x62,0x66,0x6B,0x9C,0x6E,0x97,0x9A,
            0x74,0x1B,0x1F,0x24,0x27,0x2C,0x30,0x32,0x37,0x3B,0x3D,0x40,0x46,0x4E,0x52,0x56,
            0x5C,0x5F,0x64,0x69,0x6F,0x78,0x68,0x60,0x67,0xAE,0xB2,0x53,0x57,0x5B,0x5D,0x61,
            0x63,0x71,0x7A,0xB7,0x90,0xAB,0xA6,0xB6,0xA0,0xA5,0xAF,0xA2,0xAA,0xB0,0xA8,0xB5,
            0xB8,0xBA,0x83,0xB4,0x91,0x8E,0xC1,0xCA,0xC9,0xC7,0xC0,0xC8,0xBE,0xBA,0x8B,0x8D,
            0x8C,0xDB,0x75,0x7D,0x84,0xC4,0xC5,0xC3,0xCB,0xB1,0xAC,0xC6,0xC2,0xA4,0xB9,0xD8,
            0xA3,0xBB,0xB3,0xD6,0x8F,0xBD,0x89,0x93
        };

        /// <summary>
        /// Loads the persisted lighting state at construction, before any Apply or BuildState call
        /// can use the request fields.
        /// </summary>
        public MsiKeyboardLightingController()
        {
            LoadKnownLightingState();
        }

        /// <summary>
        /// Produces the state report in a fixed order of checks. First comes the absent-device
        /// cases (Mystic Light present, SteelSeries driver candidate, nothing found), then an
        /// unsupported type, then an available channel with a message for its kind.
        /// </summary>
        public LightingState BuildState()
        {
            // The device list is materialized once so preferred and auxiliary selection see the
            // same snapshot.
            var devices = EnumerateMatchingDevices().ToList();
            HidDeviceInfo preferredDevice = FindPreferredDevice(devices);
            // Only when nothing usable was found and auto-open is allowed does it try to create
            // the SteelSeries virtual device. On success it enumerates again so the new device can
            // become preferred.
            if (preferredDevice == null
                && ShouldAutoOpenSteelSeriesMsiVirtualDevice()
                && TryEnsureSteelSeriesMsiVirtualDevice(devices))
            {
                devices = EnumerateMatchingDevices().ToList();
                preferredDevice = FindPreferredDevice(devices);
            }
            // The auxiliary device is chosen even when no preferred device exists, so the
            // driver-required state can still name it.
            HidDeviceInfo auxiliaryDevice = SelectSteelSeriesAuxiliaryLightingDevice(devices, preferredDevice);
            LightingApplyRequest lastRequest;
            lock (_sync)
            {
                // Cloned inside the lock so the returned state cannot alias the stored request.
                lastRequest = _lastRequest.Clone();
            }

            if (preferredDevice == null)
            {
                // Checked before the driver-install candidate, so a machine with the Mystic Light
                // interface reports that route instead of asking for the SteelSeries driver.
                if (IsMsiMysticLightKeyboardPresent())
                {
                    return CreateState(
                        false,
                        "msi-mystic-light-candidate",
                        "MSI Mystic Light HID 灯效接口",
                        "检测到 MSI Mystic Light HID 灯效接口（VID_0DB0 PID_1605），这台机器不走 SteelSeries KLC 路线；当前版本等待补 MSI 自有灯控协议。",
                        lastRequest,
                        0,
                        0,
                        null);
                }

                if (IsSteelSeriesLightingDriverInstallCandidate())
                {
                    return CreateState(
                        false,
                        "steelseries-driver-required",
                        "SteelSeries KLC 驱动未启用",
                        "检测到 MSI SteelSeries 键盘硬件，但尚未检测到 VID_1038 PID_204E/2058/205A/2062 等 MI_00 usagePage FFC0 usage 0001 KLC 原生灯效接口。安装随包 SteelSeries 驱动并重启后，可启用高级灯效。",
                        lastRequest,
                        0,
                        auxiliaryDevice == null ? (ushort)0 : auxiliaryDevice.ProductId,
                        auxiliaryDevice == null ? null : FormatDeviceName(auxiliaryDevice));
                }

                return CreateState(
                    false,
                    "none",
                    "未检测到键盘灯光设备",
                    "未检测到可控制的 MSI 键盘灯效设备。",
                    lastRequest,
                    0,
                    0,
                    null);
            }

            // An uncontrollable device still yields a state with its type and product id, but
            // available is false and no idle setup runs.
            if (!IsControllableDeviceType(preferredDevice.DeviceType))
            {
                return CreateState(
                    false,
                    preferredDevice.DeviceType,
                    FormatDeviceName(preferredDevice),
                    BuildUnsupportedDeviceMessage(preferredDevice),
                    lastRequest,
                    preferredDevice.ProductId,
                    auxiliaryDevice == null ? (ushort)0 : auxiliaryDevice.ProductId,
                    auxiliaryDevice == null ? null : FormatDeviceName(auxiliaryDevice));
            }

            // Idle lighting is configured on every successful BuildState, which Apply and the
            // other operations call at their end.
            EnsureIdleLightingConfigured(preferredDevice, auxiliaryDevice);

            string message;
            bool available = true;
            if (IsSteelSeriesNativeDeviceType(preferredDevice.DeviceType))
            {
                message = "已检测到 SteelSeries KLC 原生 HID 灯效通道，将通过 HID IO/Feature report 写入灯效。";
            }
            else if (IsMsiMysticLightDeviceType(preferredDevice.DeviceType))
            {
                message = "已检测到 MSI Mystic Light HID 灯效通道，将通过 64-byte Feature Report 写入效果；亮度由键盘快捷键/固件处理。";
            }
            else if (IsSteelSeriesFwBasicDeviceType(preferredDevice.DeviceType))
            {
                message = "已检测到 SteelSeries FW Tester 裸态基础通道，可在无 GG/无 SteelSeries 高级驱动时写入关闭、纯色、逐键静态、彩虹流光、棱镜和蹦迪模式；颜色控件会作为灯条+龙盾纯色。Engine 高级动态、响应键和 Matrix 实时动画仍需 VID_1038 PID_204E/2058/205A/2062 等 MI_00 usagePage FFC0 usage 0001 KLC 原生灯效接口。";
            }
            else
            {
                message = "已检测到 MSI 键盘灯效设备。";
            }
            return CreateState(
                available,
                preferredDevice.DeviceType,
                FormatDeviceName(preferredDevice),
                message,
                lastRequest,
                preferredDevice.ProductId,
                auxiliaryDevice == null ? (ushort)0 : auxiliaryDevice.ProductId,
                auxiliaryDevice == null ? null : FormatDeviceName(auxiliaryDevice));
        }

        /// <summary>
        /// Validates and writes one lighting request. Failures return early through Fail without
        /// touching stored requests. Success stores the request, refreshes the idle and reactive
        /// layers, clears the external-brightness flag, persists the state and returns a fresh
        /// BuildState.
        /// </summary>
        public LightingOperationResult Apply(string json)
        {
            HidDeviceInfo device = FindPreferredDevice();
            if (device == null)
            {
                return Fail("未检测到可控制的 MSI 键盘灯效设备。");
            }

            if (!IsControllableDeviceType(device.DeviceType))
            {
                return Fail(BuildUnsupportedDeviceMessage(device));
            }

            // Normalization depends on the device type, so the same JSON can become different
            // requests on different channels.
            LightingApplyRequest request = NormalizeRequest(ParseRequest(json), device.DeviceType);
            var supportedEffects = BuildEffectCatalog(device.DeviceType, device.ProductId);
            // The effect must appear in the catalog for this device type and product id; a
            // preview-only entry is refused even though it is listed.
            var requestedEffect = supportedEffects.FirstOrDefault(effect => effect.id == request.effect);
            if (requestedEffect == null)
            {
                return Fail("当前键盘灯效设备不支持该灯效。");
            }
            if (requestedEffect.previewOnly)
            {
                return Fail("“" + requestedEffect.label + "” 当前仅用于本页本地模拟预览，当前通道不能保证写入该原生动态灯效。");
            }
            // FW basic and Mystic Light channels accept only the "active" layer, so idle and
            // reactive requests for them stop here.
            if (IsSteelSeriesFwBasicDeviceType(device.DeviceType) && request.layer != "active")
            {
                return Fail("SteelSeries FW Tester 裸态基础通道仅支持活动层直接写入；Idle/Reactive 与 Engine 高级动态效果需要 VID_1038 PID_204E/2058/205A/2062 等 MI_00 usagePage FFC0 usage 0001 KLC 原生灯效接口。");
            }
            if (IsMsiMysticLightDeviceType(device.DeviceType) && request.layer != "active")
            {
                return Fail("MSI Mystic Light 通道仅支持活动层手动应用，不做实时预览、闲置层或响应层。");
            }
            bool success;
            string message;

            // The idle layer updates _idleRequest and _lastRequest but not _activeRequest, and it
            // bypasses the device-type switch below.
            if (request.layer == "idle")
            {
                if (!IsIdleLightingEffectSupported(request.effect))
                {
                    return Fail("闲置层当前仅支持纯色和固件内置灯效。");
                }

                // Only the SteelSeries native channel gets an auxiliary device for idle lighting;
                // other types pass null.
                HidDeviceInfo idleAuxiliaryDevice = IsSteelSeriesNativeDeviceType(device.DeviceType)
                    ? FindSteelSeriesAuxiliaryLightingDevice(device)
                    : null;
                if (!StartIdleLighting(device, idleAuxiliaryDevice, request))
                {
                    return Fail("闲置层启动失败；请确认键盘灯效通道仍然存在。");
                }

                lock (_sync)
                {
                    _idleRequest = request.Clone();
                    _lastRequest = request.Clone();
                }
                ClearExternalBrightnessChanged();
                PersistKnownLightingState(device.DeviceType, request);

                return new LightingOperationResult
                {
                    success = true,
                    message = "闲置层效果已应用。",
                    state = BuildState()
                };
            }

            if (request.layer == "reactive")
            {
                if (!IsSteelSeriesNativeDeviceType(device.DeviceType))
                {
                    return Fail("Reactive 层当前仅支持 SteelSeries KLC 原生 HID 键盘。");
                }
                // A reactiveMode of "off" skips both the mode check and the firmware-flow block,
                // so it always reaches StartReactiveLighting.
                if (request.reactiveMode != "off"
                    && !IsSupportedReactiveMode(request.reactiveMode))
                {
                    return Fail("当前响应层模式暂不支持。");
                }
                if (request.reactiveMode != "off"
                    && IsReactiveLayerBlockedByFirmwareFlow())
                {
                    // Reactive lighting is stopped before the failure is returned, so a blocked
                    // request still leaves the reactive layer off.
                    StopReactiveLighting();
                    return Fail("固件内置灯效不支持响应层；请先切换到其他活动层灯效。");
                }
                if (!StartReactiveLighting(device, request))
                {
                    return Fail("Reactive 层启动失败；请确认 SteelSeries KLC 原生 HID 通道仍然存在。");
                }

                lock (_sync)
                {
                    _lastRequest = request.Clone();
                }
                ClearExternalBrightnessChanged();
                PersistKnownLightingState(device.DeviceType, request);

                return new LightingOperationResult
                {
                    success = true,
                    message = "响应层效果已应用。",
                    state = BuildState()
                };
            }

            // Evaluated before the write so the post-write branch knows whether to keep this
            // request.
            bool oneShotEffect = IsOneShotLightingEffect(request);
            message = "活动层效果已应用。";
            // Every case stops the native animation before writing, so a running animation cannot
            // overwrite the new effect.
            switch (device.DeviceType)
            {
                case "basic":
                    StopSteelSeriesNativeAnimation();
                    success = ApplyBasicDevice(device, request);
                    break;
                case "steelseries-fw-basic":
                    StopSteelSeriesNativeAnimation();
                    HidDeviceInfo fwAuxiliaryDevice = FindSteelSeriesAuxiliaryLightingDevice(device);
                    success = ApplySteelSeriesFwBasicLighting(device, fwAuxiliaryDevice, request);
                    if (!success)
                    {
                        // This failure returns its own message instead of the generic one at the
                        // end, and no animation is started.
                        return Fail("SteelSeries FW Tester 基础灯效写入失败；请确认 PID_1122 KLC 或 PID_1151/1161 Matrix/ALC 的 MI_00/out=65 通道仍然存在。");
                    }
                    if (ShouldStartSteelSeriesNativeAnimationAfterApply(device, request))
                    {
                        StartSteelSeriesNativeAnimation(device, request, fwAuxiliaryDevice);
                    }
                    break;
                case "steelseries-native":
                    StopSteelSeriesNativeAnimation();
                    HidDeviceInfo nativeAuxiliaryDevice = FindSteelSeriesAuxiliaryLightingDevice(device);
                    // Firmware built-in effects on unverified channels are refused before any
                    // report is written.
                    if (IsSteelSeriesFirmwareBuiltInEffectDisabled(device, request))
                    {
                        return Fail("固件内置灯效暂仅开放已验证的 2651/PID_2062 通道；本机请改用纯色或已验证动态灯效。");
                    }
                    // The Raider18 reset path breaks out right after writing, so it never starts a
                    // native animation or touches the primary KLC path.
                    if (ShouldUseSteelSeriesRaider18OfficialReset(device, request))
                    {
                        success = ApplySteelSeriesRaider18OfficialResetLighting(device, nativeAuxiliaryDevice);
                        if (!success)
                        {
                            return Fail("Raider18 官方灯效恢复写入失败；请确认 PID_1122 KLC 或 PID_1161 ALC 通道仍然存在。");
                        }
                        break;
                    }
                    bool applyPrimaryNativeLighting = ShouldApplySteelSeriesPrimaryKlcLighting(device, request);
                    // When the primary KLC write runs and the effect is animated, an auxiliary
                    // failure is tolerated.
                    bool keepAuxiliaryNativeStaticFallback = applyPrimaryNativeLighting && UsesSteelSeriesNativeAnimatedEffect(request.effect);
                    bool nativeSuccess = true;
                    bool nativeAuxiliarySuccess = true;
                    if (applyPrimaryNativeLighting)
                    {
                        nativeSuccess = ApplySteelSeriesNativeDevice(device, request);
                    }
                    if (!nativeSuccess)
                    {
                        return Fail("SteelSeries KLC 原生 HID 写入失败；请确认 VID_1038 PID_204E/2058/205A/2062 等 MI_00 usagePage FFC0 usage 0001 KLC 原生灯效接口 仍然存在。");
                    }
                    // The auxiliary write always runs, even when the primary KLC write was
                    // skipped.
                    nativeAuxiliarySuccess = ApplySteelSeriesAuxiliaryLightingDevice(nativeAuxiliaryDevice, request);
                    if (!nativeAuxiliarySuccess && !keepAuxiliaryNativeStaticFallback)
                    {
                        return Fail("SteelSeries Matrix/ALC 灯条写入失败；请确认 PID_1161 附属灯条通道仍然存在。");
                    }
                    // && binds tighter than ||. With the primary applied and an animated effect,
                    // true && false || true gives success. With the primary skipped, a failed
                    // auxiliary write has already returned at the check above.
                    success = nativeSuccess && nativeAuxiliarySuccess || keepAuxiliaryNativeStaticFallback;
                    if (ShouldStartSteelSeriesNativeAnimationAfterApply(device, request))
                    {
                        StartSteelSeriesNativeAnimation(device, request, nativeAuxiliaryDevice);
                    }
                    break;
                case "msi-mystic-light":
                    StopSteelSeriesNativeAnimation();
                    success = ApplyMsiMysticLightDevice(device, request);
                    break;
                default:
                    StopSteelSeriesNativeAnimation();
                    // Types not matched by the cases above go to the notebook-zone writer when
                    // recognized, otherwise to the generic zone writer.
                    success = IsMsiNotebookZoneDeviceType(device.DeviceType)
                        ? ApplyMsiNotebookZoneDevice(device, request)
                        : ApplyZoneDevice(device, request);
                    break;
            }
            if (!success)
            {
                return Fail("键盘灯效写入失败，可能被 HID 设备或驱动拒绝。");
            }

            // One-shot effects do not replace the stored requests. State is persisted with a null
            // request, and reactive lighting is stopped.
            if (oneShotEffect)
            {
                StopReactiveLighting();
                ClearExternalBrightnessChanged();
                PersistKnownLightingState(device.DeviceType, null);
                return new LightingOperationResult
                {
                    success = true,
                    message = message,
                    state = BuildState()
                };
            }

            lock (_sync)
            {
                _lastRequest = request.Clone();
                // A layer other than "idle" or "reactive" takes this path, but only "active"
                // updates _activeRequest and refreshes idle lighting.
                if (request.layer == "active")
                {
                    _activeRequest = request.Clone();
                }
            }
            if (request.layer == "active")
            {
                RefreshIdleLightingActiveRequest(device, request);
            }
            // Depending on the new request, the reactive layer is either stopped or given this
            // request as its new base.
            if (ShouldDisableReactiveLightingForActiveRequest(request))
            {
                StopReactiveLighting();
            }
            else
            {
                RefreshReactiveLightingBaseRequest(request);
            }
            ClearExternalBrightnessChanged();
            PersistKnownLightingState(device.DeviceType, request);

            return new LightingOperationResult
            {
                success = true,
                message = message,
                state = BuildState()
            };
        }

        /// <summary>
        /// Picks the request to restore from the last, saved and active snapshots under _sync. It
        /// applies the host handoff offset, then serializes it with JsonOptions and sends it
        /// through Apply, so it passes the same validation and bookkeeping as a user request.
        /// </summary>
        public LightingOperationResult ResumeLastKnownLighting()
        {
            HidDeviceInfo device = FindPreferredDevice();
            if (device == null)
            {
                return Fail("未检测到可控制的 MSI 键盘灯效设备。");
            }

            if (!IsControllableDeviceType(device.DeviceType))
            {
                return Fail(BuildUnsupportedDeviceMessage(device));
            }

            LightingApplyRequest request;
            lock (_sync)
            {
                request = ResolveKnownActiveRequest(_lastRequest, _savedRequest, _activeRequest, device.DeviceType);
            }

            TryApplyLightingHostHandoffOffset(request);
            return Apply(JsonSerializer.Serialize(request, JsonOptions));
        }

        /// <summary>
        /// Declines when the device cannot keep lighting after exit. Otherwise the state file wins
        /// if it is readable, has Version 1 and a key equal to BuildKnownLightingStateKey ignoring
        /// case; in that case its brightness flag is copied into memory. A missing, unreadable or
        /// mismatched file, for example Version 2, falls back to the in-memory flag.
        /// </summary>
        public bool ShouldResumeLastKnownLightingOnStartup()
        {
            if (!KeepLightingOnExitSupportedForCurrentDevice())
            {
                return false;
            }

            try
            {
                string path = GetKnownLightingStatePath();
                if (File.Exists(path))
                {
                    KnownLightingState state = JsonSerializer.Deserialize<KnownLightingState>(
                        File.ReadAllText(path, Encoding.UTF8),
                        JsonOptions);
                    if (state != null
                        && state.Version == 1
                        && string.Equals(state.Key, BuildKnownLightingStateKey(), StringComparison.OrdinalIgnoreCase))
                    {
                        lock (_sync)
                        {
                            _externalBrightnessChanged = state.ExternalBrightnessChanged;
                        }

                        return !state.ExternalBrightnessChanged;
                    }
                }
            }
            catch
            {
            }

            lock (_sync)
            {
                return !_externalBrightnessChanged;
            }
        }

        /// <summary>
        /// Sets the flag under the lock, then persists with a null request under whatever device
        /// type the lookup returns, which is null if the lookup throws.
        /// </summary>
        public void MarkExternalBrightnessChanged()
        {
            lock (_sync)
            {
                _externalBrightnessChanged = true;
            }

            PersistKnownLightingState(ResolvePreferredKnownLightingDeviceType(), null);
        }

        public void ClearExternalBrightnessChanged()
        {
            lock (_sync)
            {
                _externalBrightnessChanged = false;
            }
        }

        /// <summary>
        /// Any exception from device lookup becomes null, so this never throws to
        /// MarkExternalBrightnessChanged.
        /// </summary>
        private string ResolvePreferredKnownLightingDeviceType()
        {
            try
            {
                return FindPreferredDevice()?.DeviceType;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A lookup exception is logged and leaves device null. The dereference below is reached
        /// only after the support check accepts the device, and a blank type is treated as
        /// "steelseries-native".
        /// </summary>
        public bool LastKnownLightingRequiresRuntime()
        {
            HidDeviceInfo device = null;
            try
            {
                device = FindPreferredDevice();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to find preferred lighting device while checking runtime requirement");
            }
            if (!KeepLightingOnExitSupportedForDevice(device))
            {
                return false;
            }

            string deviceType = string.IsNullOrWhiteSpace(device.DeviceType)
                ? "steelseries-native"
                : device.DeviceType;
            LightingApplyRequest request;
            lock (_sync)
            {
                request = ResolveKnownActiveRequest(_lastRequest, _savedRequest, _activeRequest, deviceType);
            }

            return LightingRequestRequiresBackgroundRuntime(request);
        }

        public bool KeepLightingOnExitSupportedForCurrentDevice()
        {
            try
            {
                return KeepLightingOnExitSupportedForDevice(FindPreferredDevice());
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the SteelSeries native type can qualify: MSI keyboard lighting types, FW basic and
        /// every other type return false. A native device also needs a NativeRealtime route that is
        /// either Prism V2 whitelisted or uses realtime frames.
        /// </summary>
        private bool KeepLightingOnExitSupportedForDevice(HidDeviceInfo device)
        {
            string deviceType = device == null ? null : device.DeviceType;
            if (IsMsiKeyboardLightingDeviceType(deviceType))
            {
                return false;
            }
            if (IsSteelSeriesFwBasicDeviceType(deviceType))
            {
                return false;
            }
            if (!IsSteelSeriesNativeDeviceType(deviceType))
            {
                return false;
            }

            var route = ResolveSteelSeriesLightingRouteForCurrentDevice(device);
            if (route.RouteKind != SteelSeriesLightingRouteKind.NativeRealtime)
            {
                return false;
            }

            return route.PrismV2Whitelisted || route.RealtimeFrame;
        }

        /// <summary>
        /// A null request needs nothing. Otherwise a background runtime is needed for an animated
        /// native effect, a reactive mode other than "off", or an idle delay that resolves to more
        /// than zero milliseconds.
        /// </summary>
        private static bool LightingRequestRequiresBackgroundRuntime(LightingApplyRequest request)
        {
            if (request == null)
            {
                return false;
            }

            if (UsesSteelSeriesNativeAnimatedEffect(request.effect))
            {
                return true;
            }
            if (NormalizeReactiveMode(request.reactiveMode) != "off")
            {
                return true;
            }

            return ResolveIdleShowAfterMilliseconds(request.idleShowAfter) > 0;
        }

        /// <summary>
        /// Only zone-style devices can save. SteelSeries types, "basic" and Mystic Light are
        /// refused before any report is sent. On acceptance of the report built from 0xA0,
        /// _lastRequest is copied into _savedRequest and persisted.
        /// </summary>
        public LightingOperationResult Save()
        {
            HidDeviceInfo device = FindPreferredDevice();
            if (device == null)
            {
                return Fail("未检测到可控制的 MSI 键盘灯效设备。");
            }

            if (!IsControllableDeviceType(device.DeviceType))
            {
                return Fail("当前键盘灯效协议暂不支持保存。");
            }

            if (IsSteelSeriesDeviceType(device.DeviceType))
            {
                return Fail(IsSteelSeriesFwBasicDeviceType(device.DeviceType)
                    ? "SteelSeries FW Tester 基础通道不支持保存队列，灯效会在应用时直接写入设备。"
                    : "SteelSeries KLC 原生灯效通道不会写入设备闪存，避免修改固件持久配置。");
            }

            if (device.DeviceType == "basic")
            {
                return Fail("当前基础灯效接口不支持保存队列，灯效会在应用时直接写入设备。");
            }
            if (IsMsiMysticLightDeviceType(device.DeviceType))
            {
                return Fail("MSI Mystic Light 通道不支持保存队列，灯效会在应用时直接写入设备。");
            }

            bool success = SendReport(device, BuildZoneCommandReport(0xA0));
            if (success)
            {
                lock (_sync)
                {
                    _savedRequest = _lastRequest.Clone();
                }
                PersistKnownLightingState(device.DeviceType, _lastRequest);
            }

            return new LightingOperationResult
            {
                success = success,
                message = success ? "灯效已保存到键盘。" : "保存灯效失败，HID 设备未接受保存命令。",
                state = BuildState()
            };
        }

        /// <summary>
        /// Reverts to the saved request. SteelSeries native devices use a reset report, zone
        /// devices use the command report built from 0xB0, and FW basic, "basic" and Mystic Light
        /// are refused.
        /// </summary>
        public LightingOperationResult Cancel()
        {
            HidDeviceInfo device = FindPreferredDevice();
            if (device == null)
            {
                return Fail("未检测到可控制的 MSI 键盘灯效设备。");
            }

            if (!IsControllableDeviceType(device.DeviceType))
            {
                return Fail("当前键盘灯效协议暂不支持取消。");
            }

            if (IsSteelSeriesFwBasicDeviceType(device.DeviceType))
            {
                return Fail("SteelSeries FW Tester 基础通道不支持取消队列，灯效会在应用时直接写入设备。");
            }

            if (IsSteelSeriesNativeDeviceType(device.DeviceType))
            {
                // Reactive lighting and animation are stopped first so they do not write over the
                // reset.
                StopReactiveLighting();
                StopSteelSeriesNativeAnimation();
                _steelSeriesNativeInitializedPath = null;
                // The KLC071 output protocol gets the restart-active report; other native devices
                // get the reset-current-mode report.
                if (!SendSteelSeriesNativeIoReport(device, UsesSteelSeriesKlc071OutputProtocol(device)
                    ? BuildSteelSeriesKlc071RestartActiveReport()
                    : BuildSteelSeriesNativeResetCurrentModeReport()))
                {
                    return Fail("SteelSeries KLC 灯效复位报告写入失败。");
                }
                lock (_sync)
                {
                    _lastRequest = _savedRequest.Clone();
                    // _activeRequest is recomputed from the restored last request, the saved
                    // request and the previous active request.
                    _activeRequest = ResolveKnownActiveRequest(_lastRequest, _savedRequest, _activeRequest, device.DeviceType);
                }
                RefreshIdleLightingActiveRequest(device, _activeRequest);
                PersistKnownLightingState(device.DeviceType, _lastRequest);

                return new LightingOperationResult
                {
                    success = true,
                    message = "已向 SteelSeries KLC 发送灯效复位报告。",
                    state = BuildState()
                };
            }

            if (device.DeviceType == "basic")
            {
                return Fail("当前基础灯效接口不支持取消队列，灯效会在应用时直接写入设备。");
            }
            if (IsMsiMysticLightDeviceType(device.DeviceType))
            {
                return Fail("MSI Mystic Light 通道不支持取消队列，灯效会在应用时直接写入设备。");
            }

            bool success = SendReport(device, BuildZoneCommandReport(0xB0));
            if (success)
            {
                lock (_sync)
                {
                    _lastRequest = _savedRequest.Clone();
                    _activeRequest = ResolveKnownActiveRequest(_lastRequest, _savedRequest, _activeRequest, device.DeviceType);
                }
                RefreshIdleLightingActiveRequest(device, _activeRequest);
                PersistKnownLightingState(device.DeviceType, _lastRequest);
            }

            return new LightingOperationResult
            {
                success = success,
                message = success ? "已取消未保存灯效。" : "取消未保存灯效失败，HID 设备未接受取消命令。",
                state = BuildState()
            };
        }

        /// <summary>
        /// Runs the driver stack setup, then decides among three outcomes. The native device may be
        /// ready now, the install may wait for a reboot, or it may have failed. It then patches the
        /// freshly built state to match.
        /// </summary>
        public LightingOperationResult InstallSteelSeriesLightingDriver()
        {
            string statusMessage;
            bool commandSucceeded = TryEnsureSteelSeriesNativeDriverStack(out statusMessage);
            if (commandSucceeded)
            {
                // After a successful command the preferred-device lookup is forced to refresh so
                // the new interface can be found.
                FindPreferredDevice(true);
            }
            bool nativeDeviceReady = HasSteelSeriesMsiKeyNativeDevice(EnumerateMatchingDevices());
            // A successful command with no native device yet means a reboot is pending. Example:
            // command succeeds, device absent, so rebootPendingAfterCommand is true, success is
            // true and the message asks for a restart.
            bool rebootPendingAfterCommand = commandSucceeded && !nativeDeviceReady;
            lock (_steelSeriesDriverInstallSync)
            {
                // Recorded before BuildState runs, then merged with the reboot flag that the state
                // reports and stored again.
                _lastSteelSeriesDriverRebootRequired = rebootPendingAfterCommand;
            }
            LightingState driverState = BuildState();
            bool rebootPending = rebootPendingAfterCommand || (driverState != null && driverState.steelSeriesDriverRebootRequired);
            // Counts as completed if the device is ready, the command succeeded or a reboot is
            // pending; a completed install is remembered and never reset here.
            bool installCompleted = nativeDeviceReady || commandSucceeded || rebootPending;
            lock (_steelSeriesDriverInstallSync)
            {
                _lastSteelSeriesDriverRebootRequired = rebootPending;
                if (installCompleted)
                {
                    _lastSteelSeriesDriverInstallSucceeded = true;
                }
            }
            if (driverState != null)
            {
                driverState.steelSeriesDriverStatus = statusMessage;
                driverState.steelSeriesDriverInstalled = installCompleted || driverState.steelSeriesDriverInstalled;
                driverState.steelSeriesDriverRebootRequired = rebootPending || driverState.steelSeriesDriverRebootRequired;
                // Consent and installability are withdrawn once a reboot is pending or the native
                // device is ready.
                driverState.steelSeriesDriverConsentRequired = driverState.steelSeriesDriverConsentRequired
                    && !rebootPending
                    && !nativeDeviceReady;
                driverState.steelSeriesDriverInstallable = driverState.steelSeriesDriverInstallable
                    && !rebootPending
                    && !nativeDeviceReady;
            }

            // Message precedence: device ready, then reboot pending, then the command's own
            // status, then a generic failure text.
            string message = nativeDeviceReady
                ? "SteelSeries 原生 KLC 驱动通道已启用。"
                : rebootPending
                    ? "SteelSeries 原生 KLC 驱动已提交安装，需要重启后生效。"
                    : string.IsNullOrWhiteSpace(statusMessage)
                        ? "SteelSeries 原生 KLC 驱动安装失败。"
                        : statusMessage;
            return new LightingOperationResult
            {
                success = installCompleted,
                message = message,
                steelSeriesDriverRebootRequired = rebootPending,
                state = driverState
            };
        }

        /// <summary>
        /// Appends a timestamped entry to lighting-host.log under LocalApplicationData\ElneTix,
        /// adding the exception type, message and stack trace when given. Every I/O error is
        /// swallowed, so logging never throws to the caller.
        /// </summary>
        internal static void AppendLightingRuntimeLog(string message, Exception exception = null)
        {
            try
            {
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ElneTix");
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, "lighting-host.log");
                // Past the size limit, the whole file is replaced by one truncation line and the
                // new entry is appended after it.
                if (File.Exists(path) && new FileInfo(path).Length > LightingRuntimeLogMaxBytes)
                {
                    File.WriteAllText(
                        path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [info] previous lighting host log truncated.\r\n",
                        Encoding.UTF8);
                }

                var builder = new StringBuilder();
                builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                builder.Append(" ");
                // A null message is logged as a generic event line instead of an empty entry.
                builder.AppendLine(message ?? "Lighting runtime event.");
                if (exception != null)
                {
                    builder.AppendLine(exception.GetType().FullName + ": " + exception.Message);
                    if (!string.IsNullOrWhiteSpace(exception.StackTrace))
                    {
                        builder.AppendLine(exception.StackTrace);
                    }
                }
                File.AppendAllText(path, builder.ToString(), Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Merges the two key tables by HID code, keeping the later entry on a duplicate, and emits
        /// them in SteelSeriesRaider18KlcHidOrder order, skipping codes with no key.
        /// </summary>
        private static SteelSeriesNativeKey[] BuildSteelSeriesRaider18KlcKeys()
        {
            var keyByHid = SteelSeriesKlc071Keys
                .Concat(SteelSeriesRaider18KlcExtraKeys)
                .GroupBy(key => key.HidCode)
                .ToDictionary(group => group.Key, group => group.Last());
            return SteelSeriesRaider18KlcHidOrder
                .Where(hid => keyByHid.ContainsKey(hid))
                .Select(hid => keyByHid[hid])
                .ToArray();
        }

        /// <summary>
        /// Lays out zoneCount keys in one row at y 360, spaced evenly from x 130 to 751. zoneCount
        /// is clamped to at least 1. Example: 3 zones give denominator 2 and x values 130, 130 +
        /// Math.Round(310.5) = 440 (rounding to even), and 751. A single zone sits at 130.
        /// </summary>
        private static SteelSeriesNativeKey[] BuildSteelSeriesMatrixKeys(int zoneCount)
        {
            zoneCount = Math.Max(1, zoneCount);
            double denominator = Math.Max(1, zoneCount - 1);
            return Enumerable.Range(0, zoneCount)
                .Select(index => new SteelSeriesNativeKey(
                    (byte)index,
                    130 + (int)Math.Round(621 * index / denominator),
                    360))
                .ToArray();
        }
    }
}
