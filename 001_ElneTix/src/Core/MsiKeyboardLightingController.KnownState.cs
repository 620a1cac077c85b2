/*
 * Builds the lighting state snapshot returned to callers, works out whether a keyboard driver
 * install is possible, and saves and restores lighting requests and animation timing as JSON files
 * in a per-user folder. CreateState checks the current request against the effect catalog, works
 * out the idle layer, and fills LightingState with capability, driver and diagnostic data.
 * LoadKnownLightingState and PersistKnownLightingState round-trip a version 1 snapshot keyed by
 * manufacturer and model. They derive the active and idle layers through ResolveKnownActiveRequest
 * and ResolveKnownIdleRequest, and read or write the shared request fields under _sync.
 * PrepareLightingHostHandoff records how far a running native animation has got, and
 * TryApplyLightingHostHandoffOffset turns that record into a pending offset so a later host can
 * resume the animation phase.
 */
using System;
using ElneTix.Services;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace ElneTix.Core
{
    public sealed partial class MsiKeyboardLightingController : IDisposable
    {
        /// <summary>
        /// Name of a file in the local state directory. When it exists and holds a blank or truthy
        /// value, IsSteelSeriesFnF8PoisonRecoveryOverrideEnabled returns true.
        /// </summary>
        private const string SteelSeriesFnF8PoisonRecoveryOverrideFileName = "steelseries-fn-f8-poison-recovery.enabled";
        /// <summary>
        /// Default passed to NormalizeColor for reactiveColor, both when building state and when
        /// copying layer metadata between requests.
        /// </summary>
        private const string ReactiveFadeDefaultFlashColor = "#00FFFF";
        /// <summary>
        /// Device running the current native animation. When it is null, CaptureLightingHostHandoff
        /// reports the device type as "steelseries-native".
        /// </summary>
        private HidDeviceInfo _steelSeriesNativeAnimationDevice;
        /// <summary>
        /// Request whose native animation is running. A null value means there is nothing to hand
        /// off, and CaptureLightingHostHandoff returns null.
        /// </summary>
        private LightingApplyRequest _steelSeriesNativeAnimationRequest;
        /// <summary>
        /// Stopwatch tick count at which the native animation started. A value of zero or less
        /// counts as not started, and the handoff elapsed time is measured from it.
        /// </summary>
        private long _steelSeriesNativeAnimationStartTimestamp;
        /// <summary>
        /// Animation offset in milliseconds taken from the handoff file.
        /// TryApplyLightingHostHandoffOffset writes it under _sync.
        /// </summary>
        private int _pendingSteelSeriesNativeAnimationOffsetMs;
        /// <summary>
        /// Status text from the last driver install attempt, read under
        /// _steelSeriesDriverInstallSync. When a reboot is pending and this text is not blank, it
        /// replaces the built-in reboot message.
        /// </summary>
        private string _lastSteelSeriesDriverInstallStatus;
        /// <summary>
        /// ACPI hardware id whose device instance must exist before the machine can be an install
        /// candidate.
        /// </summary>
        private const string SteelSeriesMsiAcpiKeyboardHardwareId = "ACPI\\MSI0007";
        /// <summary>
        /// Driver file names that must all exist in the driver directory.
        /// AreSteelSeriesNativeDriverFilesPresent reports the first one that is missing, in array
        /// order.
        /// </summary>
        private static readonly string[] RequiredSteelSeriesNativeDriverFiles;

        /// <summary>
        /// Normalizes the request, resolves the platform profile and product-id route, picks
        /// effective current and idle effects from the catalog, and packs everything into one
        /// LightingState. Color, brightness and speed are null when the chosen effect does not
        /// support them. Direction is set only for directional native animation effects.
        /// hardwareReadbackSupported is always false. canSave and canCancel share their exclusions,
        /// except that canSave also excludes the device types matched by
        /// IsSteelSeriesControllableDeviceType.
        /// </summary>
        private LightingState CreateState(bool supported, string deviceType, string deviceName, string message, LightingApplyRequest current, ushort productId = 0, ushort auxiliaryProductId = 0, string auxiliaryDeviceName = null)
        {
            // The request is normalized for this device type before any catalog lookup, so effect
            // ids are compared in their normalized form.
            current = NormalizeRequest(current, deviceType);
            var manufacturer = MsiLightingProfileCatalog.GetSystemManufacturer();
            var model = MsiLightingProfileCatalog.GetSystemModel();
            var previewProfile = MsiLightingProfileCatalog.Resolve(manufacturer, model, deviceType);
            var normalizedKeyboardProductId = productId;
            var normalizedAuxiliaryProductId = auxiliaryProductId;
            // The keyboard and auxiliary ids are passed by reference and may be rewritten. Route,
            // layout kind, lightbar zones and zones use the rewritten pair. The state reports the
            // rewritten keyboard id, while auxiliaryProductId, hasSeparateLightbarDevice and the
            // effect catalog use the values passed in.
            ResolveSteelSeriesLightingRouteProductIds(ref normalizedKeyboardProductId, ref normalizedAuxiliaryProductId);
            var steelSeriesRoute = ResolveSteelSeriesLightingRoute(normalizedKeyboardProductId, normalizedAuxiliaryProductId, previewProfile);
            var lightingLayoutKind = ResolveSteelSeriesLightingLayoutKind(normalizedKeyboardProductId, normalizedAuxiliaryProductId, previewProfile);
            var lightbarZoneCount = ResolveSteelSeriesLightbarZoneCount(normalizedKeyboardProductId, normalizedAuxiliaryProductId, previewProfile);
            var effectCatalog = BuildEffectCatalog(deviceType, productId);
            var effects = effectCatalog.Select(effect => effect.id).ToList();
            // An effect that is not in the catalog falls back to the first catalog id, or to
            // "steady" when the catalog is empty. For example, with a catalog of [off, steady] and
            // an effect of "wave", the effect becomes "off".
            if (!effects.Contains(current.effect))
            {
                current.effect = effects.FirstOrDefault() ?? "steady";
            }

            // After the fallback above, this lookup finds nothing only when the catalog is empty.
            // A placeholder effect is then built so the support flags read below still have
            // values.
            var currentEffect = effectCatalog.FirstOrDefault(effect => effect.id == current.effect) ?? CreateEffect(current.effect, current.effect, "unknown", "unknown", "unknown", false, true, true, true, true, false, "", "");
            var knownStateFields = BuildKnownStateFields(currentEffect);
            var diagnostics = BuildDiagnostics();
            var steelSeriesDriver = BuildSteelSeriesDriverState(deviceType);
            var previewSimulated = IsSteelSeriesDeviceType(deviceType) || IsMsiMysticLightDeviceType(deviceType);
            // An effect without palette support gets an empty list rather than null.
            var palette = currentEffect.supportsPalette
                ? NormalizePalette(current.palette, current.color).Select(ColorToHex).ToList()
                : new List<string>();

            LightingApplyRequest idleRequest;
            // _idleRequest is read under the shared lock. When no idle request is stored, one is
            // derived from the current request.
            lock (_sync)
            {
                idleRequest = NormalizeRequest((_idleRequest ?? CreateIdleLightingRequest(current)).Clone(), deviceType);
            }
            // Stored and derived idle requests both pass through CreateIdleLightingRequest once
            // more after normalization, so both take the same idle conversion.
            idleRequest = CreateIdleLightingRequest(idleRequest);
            // Placeholder idle effect, with category "idle", used when the idle effect id is not
            // in the catalog.
            var idleEffect = effectCatalog.FirstOrDefault(effect => effect.id == idleRequest.effect)
                ?? CreateEffect(idleRequest.effect, idleRequest.effect, "idle", "unknown", "unknown", false, true, false, true, false, false, "", "");
            var idlePalette = idleEffect.supportsPalette
                ? NormalizePalette(idleRequest.palette, idleRequest.color).Select(ColorToHex).ToList()
                : new List<string>();

            // Brightness defaults to 8 when the request has none, before the clamp. The preview is
            // marked simulated for the device types that also get a simulated preview in
            // BuildCapability.
            var state = new LightingState
            {
                supported = supported,
                deviceType = deviceType,
                deviceName = deviceName,
                productId = productId,
                keyboardProductId = normalizedKeyboardProductId,
                auxiliaryProductId = auxiliaryProductId,
                auxiliaryDeviceName = auxiliaryDeviceName,
                lightingLayoutKind = lightingLayoutKind,
                hasSeparateLightbarDevice = auxiliaryProductId != 0,
                lightbarZoneCount = lightbarZoneCount,
                hideSoftwareReactiveLayer = steelSeriesRoute.HideSoftwareReactiveLayer,
                message = message,
                currentEffect = current.effect,
                currentEffectLabel = FindEffectLabel(effectCatalog, current.effect),
                currentEffectCategory = FindEffectCategory(effectCatalog, current.effect),
                currentLayer = current.layer,
                idleShowAfter = current.idleShowAfter,
                idleEffect = idleRequest.effect,
                idleZone = NormalizeZone(idleRequest.zone, deviceType),
                idleColor = idleEffect.supportsColor ? NormalizeColor(idleRequest.color) : null,
                idleBrightness = idleEffect.supportsBrightness ? Clamp(idleRequest.brightness ?? 8, 0, SteelSeriesDriverInstallThrottleMinutes) : (int?)null,
                idleSpeed = idleEffect.supportsSpeed ? NormalizeLightingSpeedForState(deviceType, idleRequest.speed) : (int?)null,
                idleDirection = IsDirectionalNativeAnimationEffect(idleRequest.effect) ? NormalizeRainbowFlowDirection(idleRequest.direction) : null,
                idlePalette = idlePalette,
                reactiveMode = current.reactiveMode,
                reactiveColor = NormalizeColor(current.reactiveColor, ReactiveFadeDefaultFlashColor),
                zone = NormalizeZone(current.zone, deviceType),
                color = currentEffect.supportsColor ? NormalizeColor(current.color) : null,
                brightness = currentEffect.supportsBrightness ? Clamp(current.brightness ?? 8, 0, SteelSeriesDriverInstallThrottleMinutes) : (int?)null,
                speed = currentEffect.supportsSpeed ? NormalizeLightingSpeedForState(deviceType, current.speed) : (int?)null,
                direction = IsDirectionalNativeAnimationEffect(current.effect) ? NormalizeRainbowFlowDirection(current.direction) : null,
                palette = palette,
                knownStateFields = knownStateFields,
                canSave = supported && deviceType != "basic" && !IsMsiMysticLightDeviceType(deviceType) && !IsSteelSeriesDeviceType(deviceType) && !IsSteelSeriesControllableDeviceType(deviceType),
                canCancel = supported && deviceType != "basic" && !IsMsiMysticLightDeviceType(deviceType) && !IsSteelSeriesDeviceType(deviceType),
                hardwareReadbackSupported = false,
                previewSimulated = previewSimulated,
                previewMessage = BuildStatePreviewMessage(deviceType),
                stateSource = BuildStateSourceName(deviceType),
                controlApi = BuildControlApiName(deviceType),
                systemManufacturer = manufacturer,
                systemModel = model,
                steelSeriesDriverConsentRequired = steelSeriesDriver.ConsentRequired,
                steelSeriesDriverInstallable = steelSeriesDriver.Installable,
                steelSeriesDriverInstalled = steelSeriesDriver.Installed,
                steelSeriesDriverRebootRequired = steelSeriesDriver.RebootRequired,
                steelSeriesDriverStatus = steelSeriesDriver.Status,
                previewProfile = previewProfile,
                previewProfiles = MsiLightingProfileCatalog.AllProfiles(),
                capability = BuildCapability(deviceType, supported),
                supportedFeatures = BuildSupportedFeatures(deviceType, previewProfile),
                effects = effects,
                effectCatalog = effectCatalog,
                zones = BuildZones(deviceType, previewProfile, normalizedKeyboardProductId, normalizedAuxiliaryProductId),
                diagnosticSummary = BuildDiagnosticSummary(diagnostics),
                diagnostics = diagnostics
            };
            return state;
        }

        /// <summary>
        /// A failure result still carries a freshly built state, so the caller sees the current
        /// lighting state alongside the error message.
        /// </summary>
        private LightingOperationResult Fail(string message)
        {
            return new LightingOperationResult
            {
                success = false,
                message = message,
                state = BuildState()
            };
        }

        /// <summary>
        /// Combines device presence checks, bundled file checks and the last recorded install
        /// outcome into consent, installable, installed, reboot and status flags for the UI.
        /// </summary>
        private SteelSeriesDriverState BuildSteelSeriesDriverState(string deviceType)
        {
            // Device types that are neither the matching vendor type nor an install candidate get
            // a default, empty driver state.
            if (!ShouldExposeSteelSeriesDriverState(deviceType))
            {
                return new SteelSeriesDriverState();
            }

            var candidate = IsSteelSeriesLightingDriverInstallCandidate();
            var matchingDevices = EnumerateMatchingDevices();
            var nativeChannelPresent = HasSteelSeriesMsiKeyNativeDevice(matchingDevices);
            var nativeFilesPresent = AreSteelSeriesNativeDriverFilesPresent(out var missingFile);
            var driverFactoryPresent = IsSteelSeriesDeviceFactoryPresent();
            var ssps2ServicePresent = IsSteelSeriesSsps2DriverServicePresent();
            var ssps2InterfacePresent = IsSteelSeriesSsps2InterfacePresent();
            // The driver stack counts as present only when both the device factory and the ssps2
            // service exist. The interface check is kept apart because it decides whether a reboot
            // is pending.
            var ssps2StackPresent = driverFactoryPresent && ssps2ServicePresent;
            string lastStatus;
            bool lastSucceeded;
            bool lastRebootRequired;
            // The last install outcome is captured under the install lock so the three values come
            // from the same attempt.
            lock (_steelSeriesDriverInstallSync)
            {
                lastStatus = _lastSteelSeriesDriverInstallStatus;
                lastSucceeded = _lastSteelSeriesDriverInstallSucceeded;
                lastRebootRequired = _lastSteelSeriesDriverRebootRequired;
            }

            // A reboot is pending only while the native channel is missing, and either the last
            // install said so or the stack is present without its interface. For example, factory
            // and service present, interface absent and no native channel gives rebootRequired
            // true and installable false.
            var rebootRequired = !nativeChannelPresent && (lastRebootRequired || (ssps2StackPresent && !ssps2InterfacePresent));
            // Any one of native channel, driver stack or a successful last install is enough to
            // report the driver as installed.
            var installed = nativeChannelPresent || ssps2StackPresent || lastSucceeded;
            // An install is offered only on a candidate machine with all bundled files, no native
            // channel, no pending reboot and no existing stack. Consent is required exactly when
            // an install is offered.
            var installable = candidate && nativeFilesPresent && !nativeChannelPresent && !rebootRequired && !ssps2StackPresent;
            var consentRequired = installable;

            // The first matching branch sets the status, in this order. A machine that is not a
            // candidate gets a null status, even when a native channel is present.
            string status;
            if (!candidate)
            {
                status = null;
            }
            else if (!nativeFilesPresent)
            {
                status = "发布包缺少 SteelSeries 原生 KLC 驱动文件：" + missingFile;
            }
            else if (nativeChannelPresent)
            {
                status = "已检测到 VID_1038 PID_204E/2058/205A/2062 等 MI_00 usagePage FFC0 usage 0001 KLC 原生灯效接口，SteelSeries 原生 KLC 通道可用。";
            }
            else if (rebootRequired)
            {
                status = string.IsNullOrWhiteSpace(lastStatus)
                    ? "SteelSeries 原生 KLC 驱动已安装或已提交绑定，但 ssps2/msihid 仍未完全运行，需要重启后启用受支持的 KLC 主通道。"
                    : lastStatus;
            }
            else if (ssps2StackPresent)
            {
                status = "已检测到 SteelSeries ssdevfactory + ssps2 + msihid 驱动栈，控制台会按 MyCHID 或实际 ALC/Matrix PID 打开对应 KLC 主通道；未开出时暂用 PID_1167 已验证灯效。";
            }
            else
            {
                status = "检测到 ACPI\\MSI0007，但尚未检测到 VID_1038 PID_204E/2058/205A/2062 等 MI_00 usagePage FFC0 usage 0001 KLC 原生灯效接口。需要用户同意后安装随包 ssdevfactory + ssps2 + msihid 驱动。";
            }

            return new SteelSeriesDriverState
            {
                ConsentRequired = consentRequired,
                Installable = installable,
                Installed = installed,
                RebootRequired = rebootRequired,
                Status = status
            };
        }

        /// <summary>
        /// A candidate needs the ACPI keyboard device and a recognized platform, and must not have
        /// the keyboard that IsMsiMysticLightKeyboardPresent looks for.
        /// </summary>
        private static bool IsSteelSeriesLightingDriverInstallCandidate()
        {
            return DeviceInstanceExists(SteelSeriesMsiAcpiKeyboardHardwareId)
                && IsLikelySteelSeriesLightingPlatform()
                && !IsMsiMysticLightKeyboardPresent();
        }

        /// <summary>
        /// Driver state is shown for the matching vendor device types, and also for install
        /// candidates whose current device type is something else.
        /// </summary>
        private static bool ShouldExposeSteelSeriesDriverState(string deviceType)
        {
            return IsSteelSeriesDeviceType(deviceType) || IsSteelSeriesLightingDriverInstallCandidate();
        }

        private static bool IsLikelySteelSeriesLightingPlatform()
        {
            return IsLikelySteelSeriesTitan18Platform()
                || IsLikelySteelSeriesRaider18Platform()
                || IsLikelySteelSeriesGe68Platform();
        }

        /// <summary>
        /// Checks for either a USB or a HID device instance with the listed vendor and product ids.
        /// Finding one rules the machine out as an install candidate.
        /// </summary>
        private static bool IsMsiMysticLightKeyboardPresent()
        {
            return DeviceInstanceExists("USB\\VID_0DB0&PID_1605")
                || DeviceInstanceExists("HID\\VID_0DB0&PID_1605");
        }

        /// <summary>
        /// missingFile is null when every required file exists. Otherwise it names only the first
        /// missing file in array order, even if several are missing.
        /// </summary>
        private static bool AreSteelSeriesNativeDriverFilesPresent(out string missingFile)
        {
            var driverDirectory = GetSteelSeriesDriverDirectory();
            missingFile = RequiredSteelSeriesNativeDriverFiles.FirstOrDefault(file => !File.Exists(Path.Combine(driverDirectory, file)));
            return missingFile == null;
        }

        /// <summary>
        /// Restores saved requests on startup. A missing file, a null result, a version other than
        /// 1, or a key that does not match this machine leaves every field unchanged. Any exception
        /// is swallowed with the same effect.
        /// </summary>
        private void LoadKnownLightingState()
        {
            try
            {
                var path = GetKnownLightingStatePath();
                if (!File.Exists(path))
                {
                    return;
                }

                var state = JsonSerializer.Deserialize<KnownLightingState>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
                if (state == null || state.Version != 1)
                {
                    return;
                }

                // The key is compared case-insensitively, so a file written on another
                // manufacturer or model is ignored.
                if (!string.Equals(state.Key, BuildKnownLightingStateKey(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // A missing LastRequest falls back to the default request. The saved request falls
                // back to LastRequest and then to the default.
                var lastRequest = NormalizePersistentRequest((state.LastRequest ?? LightingApplyRequest.Default()).Clone(), state.DeviceType);
                var savedRequest = NormalizePersistentRequest((state.SavedRequest ?? state.LastRequest ?? LightingApplyRequest.Default()).Clone(), state.DeviceType);
                var activeRequest = ResolveKnownActiveRequest(lastRequest, savedRequest, state.ActiveRequest, state.DeviceType);
                var idleRequest = ResolveKnownIdleRequest(lastRequest, state.IdleRequest, activeRequest, state.DeviceType);

                // All five fields are assigned in one locked block, so readers under _sync never
                // see a mix of old and new values. _lastRequest and _activeRequest are both set
                // from the active request, each through its own Clone call.
                lock (_sync)
                {
                    _lastRequest = activeRequest.Clone();
                    _activeRequest = activeRequest.Clone();
                    _idleRequest = idleRequest.Clone();
                    _savedRequest = savedRequest.Clone();
                    _externalBrightnessChanged = state.ExternalBrightnessChanged;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the current set of requests to disk. When request is null, _lastRequest is used
        /// instead. Errors, including directory creation failures, are swallowed, so a failed save
        /// leaves the previous file in place or no file at all.
        /// </summary>
        private void PersistKnownLightingState(string deviceType, LightingApplyRequest request)
        {
            try
            {
                var path = GetKnownLightingStatePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                LightingApplyRequest lastRequest;
                LightingApplyRequest savedRequest;
                LightingApplyRequest activeRequest;
                LightingApplyRequest idleRequest;
                bool externalBrightnessChanged;

                lock (_sync)
                {
                    // Every request is derived inside the lock, so the snapshot reflects a single
                    // moment of the shared fields.
                    lastRequest = NormalizePersistentRequest((request ?? _lastRequest).Clone(), deviceType);
                    savedRequest = NormalizePersistentRequest((_savedRequest ?? lastRequest).Clone(), deviceType);
                    activeRequest = NormalizePersistentRequest((_activeRequest ?? lastRequest).Clone(), deviceType);
                    idleRequest = ResolveKnownIdleRequest(lastRequest, _idleRequest, activeRequest, deviceType);

                    // When the latest write targeted the active layer, it becomes the active
                    // snapshot directly. Otherwise the active request is resolved from the stored
                    // candidates.
                    if (lastRequest.layer == "active")
                    {
                        activeRequest = lastRequest.Clone();
                    }
                    else
                    {
                        activeRequest = ResolveKnownActiveRequest(lastRequest, savedRequest, activeRequest, deviceType);
                    }

                    // Both snapshots take idleShowAfter and the reactive mode and color from the
                    // latest request, so these settings stay the same across layers.
                    CopyLayerMetadata(activeRequest, lastRequest);
                    CopyLayerMetadata(idleRequest, lastRequest);
                    externalBrightnessChanged = _externalBrightnessChanged;
                }

                // UpdatedAtUtc uses the round-trip "O" format, which the handoff reader also
                // parses with invariant culture.
                var snapshot = new KnownLightingState
                {
                    Version = 1,
                    Key = BuildKnownLightingStateKey(),
                    DeviceType = deviceType,
                    LastRequest = lastRequest,
                    ActiveRequest = activeRequest,
                    IdleRequest = idleRequest,
                    SavedRequest = savedRequest,
                    ExternalBrightnessChanged = externalBrightnessChanged,
                    UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                };
                File.WriteAllText(path, JsonSerializer.Serialize(snapshot, JsonOptions), Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the first of active, last and saved whose normalized layer is "active", and falls
        /// back to the default request. For example, when active has layer "idle" and last has
        /// layer "active", last is chosen. The result then takes its metadata from last and is
        /// forced to the "active" layer before final normalization.
        /// </summary>
        private static LightingApplyRequest ResolveKnownActiveRequest(LightingApplyRequest lastRequest, LightingApplyRequest savedRequest, LightingApplyRequest activeRequest, string deviceType)
        {
            var normalizedLast = NormalizePersistentRequest((lastRequest ?? LightingApplyRequest.Default()).Clone(), deviceType);
            var normalizedSaved = NormalizePersistentRequest((savedRequest ?? normalizedLast).Clone(), deviceType);
            var normalizedActive = NormalizePersistentRequest((activeRequest ?? normalizedLast).Clone(), deviceType);

            var result = NormalizeLayer(normalizedActive.layer) == "active"
                ? normalizedActive
                : NormalizeLayer(normalizedLast.layer) == "active"
                    ? normalizedLast
                    : NormalizeLayer(normalizedSaved.layer) == "active"
                        ? normalizedSaved
                        : LightingApplyRequest.Default();

            CopyLayerMetadata(result, normalizedLast);
            result.layer = "active";
            return NormalizeRequest(result, deviceType);
        }

        /// <summary>
        /// Takes the stored idle request when its layer is "idle", otherwise last when its layer is
        /// "idle", otherwise an idle request derived from the active request, or from last when
        /// active is null. The chosen request then goes through CreateIdleLightingRequest again and
        /// takes its metadata from last.
        /// </summary>
        private static LightingApplyRequest ResolveKnownIdleRequest(LightingApplyRequest lastRequest, LightingApplyRequest idleRequest, LightingApplyRequest activeRequest, string deviceType)
        {
            var normalizedLast = NormalizePersistentRequest((lastRequest ?? LightingApplyRequest.Default()).Clone(), deviceType);
            var normalizedIdle = idleRequest == null ? null : NormalizePersistentRequest(idleRequest.Clone(), deviceType);
            var resolved = CreateIdleLightingRequest(
                normalizedIdle != null && NormalizeLayer(normalizedIdle.layer) == "idle"
                    ? normalizedIdle
                    : NormalizeLayer(normalizedLast.layer) == "idle"
                        ? normalizedLast
                        : CreateIdleLightingRequest(activeRequest ?? normalizedLast));
            CopyLayerMetadata(resolved, normalizedLast);
            return NormalizeRequest(resolved, deviceType);
        }

        /// <summary>
        /// Does nothing when either side is null. Only idleShowAfter, reactiveMode and
        /// reactiveColor are copied, and the color is normalized with the reactive default.
        /// </summary>
        private static void CopyLayerMetadata(LightingApplyRequest target, LightingApplyRequest source)
        {
            if (target == null || source == null)
            {
                return;
            }

            target.idleShowAfter = source.idleShowAfter;
            target.reactiveMode = source.reactiveMode;
            target.reactiveColor = NormalizeColor(source.reactiveColor, ReactiveFadeDefaultFlashColor);
        }

        private static string GetKnownLightingStatePath()
        {
            return Path.Combine(GetLocalStateDirectory(), "lighting-known-state.json");
        }

        private static string GetLightingHostHandoffPath()
        {
            return Path.Combine(GetLocalStateDirectory(), "lighting-host-handoff.json");
        }

        /// <summary>
        /// The known state, handoff and override files all live in an "ElneTix" folder under the
        /// user's local application data directory.
        /// </summary>
        private static string GetLocalStateDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneTix");
        }

        private static string GetSteelSeriesFnF8PoisonRecoveryOverridePath()
        {
            return Path.Combine(GetLocalStateDirectory(), SteelSeriesFnF8PoisonRecoveryOverrideFileName);
        }

        /// <summary>
        /// Returns true when the override file exists and its trimmed text is blank, "1", or
        /// "true", "enabled" or "on" in any case. For example, "ON" gives true and "0" gives false.
        /// Any read failure gives false.
        /// </summary>
        private static bool IsSteelSeriesFnF8PoisonRecoveryOverrideEnabled()
        {
            try
            {
                var path = GetSteelSeriesFnF8PoisonRecoveryOverridePath();
                if (!File.Exists(path))
                {
                    return false;
                }

                var value = File.ReadAllText(path, Encoding.UTF8).Trim();
                return string.IsNullOrWhiteSpace(value)
                    || value == "1"
                    || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("enabled", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("on", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Manufacturer and model are joined with a single space, with blank parts dropped. The
        /// state and handoff files are accepted only for a matching key.
        /// </summary>
        private static string BuildKnownLightingStateKey()
        {
            return JoinNonEmpty(" ", MsiLightingProfileCatalog.GetSystemManufacturer(), MsiLightingProfileCatalog.GetSystemModel());
        }

        /// <summary>
        /// Writes a handoff file only while a native animated effect is running. When nothing is
        /// running, the file is left as it is. Write failures are logged as warnings.
        /// </summary>
        public void PrepareLightingHostHandoff()
        {
            var snapshot = CaptureLightingHostHandoff();
            if (snapshot == null)
            {
                return;
            }

            try
            {
                var path = GetLightingHostHandoffPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(snapshot, JsonOptions), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to persist lighting host handoff state to disk");
            }
        }

        /// <summary>
        /// Returns null unless there is a request, a positive start timestamp and a native animated
        /// effect. Elapsed time is the tick difference times 1000 divided by Stopwatch.Frequency.
        /// For example, 25,000,000 ticks at 10,000,000 ticks per second gives 2500 ms, rounded and
        /// never below 0.
        /// </summary>
        private LightingHostHandoff CaptureLightingHostHandoff()
        {
            LightingApplyRequest request;
            string deviceType;
            int elapsedMs;

            lock (_sync)
            {
                if (_steelSeriesNativeAnimationRequest == null || _steelSeriesNativeAnimationStartTimestamp <= 0)
                {
                    return null;
                }

                if (!UsesSteelSeriesNativeAnimatedEffect(_steelSeriesNativeAnimationRequest.effect))
                {
                    return null;
                }

                request = _steelSeriesNativeAnimationRequest.Clone();
                deviceType = _steelSeriesNativeAnimationDevice == null
                    ? "steelseries-native"
                    : _steelSeriesNativeAnimationDevice.DeviceType;
                var elapsed = (Stopwatch.GetTimestamp() - _steelSeriesNativeAnimationStartTimestamp) * 1000.0 / Stopwatch.Frequency;
                elapsedMs = Math.Max(0, (int)Math.Round(elapsed));
            }

            // The effect is normalized here, and the reader normalizes both sides again before
            // comparing.
            return new LightingHostHandoff
            {
                Version = 1,
                Key = BuildKnownLightingStateKey(),
                Effect = NormalizeEffect(request.effect),
                DeviceType = deviceType,
                AnimationElapsedMs = elapsedMs,
                UpdatedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Sets a pending animation offset when the handoff file matches version 1, this machine's
        /// key and the requested effect, and was written at most 30 seconds ago. The offset is the
        /// recorded elapsed time plus the time since the write. For example, 4000 ms recorded and
        /// written 1200 ms ago gives 5200 ms. Other cases leave the pending offset unchanged, and
        /// errors are logged.
        /// </summary>
        private void TryApplyLightingHostHandoffOffset(LightingApplyRequest request)
        {
            if (request == null || !UsesSteelSeriesNativeAnimatedEffect(request.effect))
            {
                return;
            }

            try
            {
                var path = GetLightingHostHandoffPath();
                if (!File.Exists(path))
                {
                    return;
                }

                var handoff = JsonSerializer.Deserialize<LightingHostHandoff>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
                if (handoff == null || handoff.Version != 1)
                {
                    return;
                }

                if (!string.Equals(handoff.Key, BuildKnownLightingStateKey(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!string.Equals(NormalizeEffect(handoff.Effect), NormalizeEffect(request.effect), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                DateTime updatedAt;
                // The timestamp is read as UTC and kept in UTC, so it can be subtracted from
                // DateTime.UtcNow.
                if (!DateTime.TryParse(handoff.UpdatedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out updatedAt))
                {
                    return;
                }

                // A write time in the future, for example after a clock change, gives a delta of 0
                // instead of a negative value.
                var deltaFromHandoffWrite = Math.Max(0, (DateTime.UtcNow - updatedAt).TotalMilliseconds);
                if (deltaFromHandoffWrite > 30000)
                {
                    return;
                }

                var offsetMs = Math.Max(0, (int)Math.Round(handoff.AnimationElapsedMs + deltaFromHandoffWrite));
                lock (_sync)
                {
                    _pendingSteelSeriesNativeAnimationOffsetMs = offsetMs;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Failed to apply lighting host handoff animation offset");
            }
        }

        /// <summary>
        /// Drops null and whitespace-only values and trims the rest before joining. A null array
        /// gives an empty string. For example, (" A ", "", "B") with a space separator gives "A B".
        /// </summary>
        private static string JoinNonEmpty(string separator, params string[] values)
        {
            return string.Join(separator, (values ?? Array.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()));
        }

        /// <summary>
        /// Describes the write path for a device type. The notes come from the first matching
        /// check, in order: native, firmware-basic, Mystic Light, driver-required, generic
        /// controllable, then a fallback. The protocol and effectModel chains test the same kinds
        /// in the same order, but only effectModel has a driver-required case. Hardware readback is
        /// always reported as unavailable, and provider is "SteelSeries" only for the device types
        /// matched by IsSteelSeriesDeviceType.
        /// </summary>
        private static LightingCapability BuildCapability(string deviceType, bool supported)
        {
            var notes = new List<string>();
            if (IsSteelSeriesNativeDeviceType(deviceType))
            {
                notes.Add("通过 SteelSeries MSI KLC 原生 HID IO report 写入全局静态色、亮度和关闭。");
                notes.Add("已按 fw-tester 验证的 0x50 全局色协议工作，不需要 SteelSeries GG 或赛睿驱动常驻。");
                notes.Add("固件内置灯效使用单个主色作为固件调色板种子，覆盖范围和派生颜色由 KLC 固件决定。");
                notes.Add("PC 逐键帧动画仍在实验验证中。");
                notes.Add("后端不从硬件读回当前真实灯效，状态为本软件最后一次成功写入的已知状态。");
            }
            else if (IsSteelSeriesFwBasicDeviceType(deviceType))
            {
                notes.Add("通过 FW Tester 65-byte HID WriteFile 裸态基础通道写入关闭、纯色、逐键静态、彩虹流光、棱镜和蹦迪模式。");
                notes.Add("裸态 PID_1122 KLC 与 Matrix/ALC 的 MI_00/out=65 接口可用，不需要 SteelSeries GG 或高级 KLC 主通道。");
                notes.Add("KLC 动态走 PID_1122 0x03 软件帧；颜色控件用于 ALC/Matrix 灯条+龙盾纯色背景。");
                notes.Add("该通道不是完整 KLC 主通道；Engine 高级动态、Reactive、Idle、固件动画和 Matrix 实时动画仍需受支持的 KLC 主通道。");
                notes.Add("后端不从硬件读回当前真实灯效，状态为本软件最后一次成功写入的已知状态。");
            }
            else if (IsMsiMysticLightDeviceType(deviceType))
            {
                notes.Add("通过 MSI Mystic Light 64-byte HID Feature Report 写入关闭、纯色和 MSI Center 抓包动态效果。");
                notes.Add("该机型不走 SteelSeries KLC 路线，不需要安装 SteelSeries 驱动。");
                notes.Add("亮度由键盘快捷键/固件处理，控制台不提供软件亮度滑条。");
                notes.Add("后端不从硬件读回当前真实灯效，状态为本软件最后一次成功写入的已知状态。");
            }
            else if (IsSteelSeriesDriverRequiredDeviceType(deviceType))
            {
                notes.Add("检测到 MSI SteelSeries 键盘硬件，但尚未检测到受支持的 KLC 原生灯效主接口。");
                notes.Add("需要用户同意后安装随包 ssdevfactory + ssps2 + msihid 驱动；安装提交后通常需要重启。");
                notes.Add("未安装前仅展示基础灯效目录，不开放高级动态写入。");
            }
            else if (IsControllableDeviceType(deviceType))
            {
                notes.Add("通过 MSI HID 报告提交灯效。");
                notes.Add("后端不从硬件读回当前真实灯效，状态为本软件最后一次成功提交的已知状态。");
            }
            else
            {
                notes.Add("当前接口未进入可写入灯效通道。");
            }

            return new LightingCapability
            {
                provider = IsSteelSeriesDeviceType(deviceType) ? "SteelSeries" : "MSI",
                protocol = IsSteelSeriesNativeDeviceType(deviceType) ? "KLC HID direct_write_raw" : IsSteelSeriesFwBasicDeviceType(deviceType) ? "FW Tester 65-byte HID WriteFile" : IsMsiMysticLightDeviceType(deviceType) ? "MSI Mystic Light 64-byte HID Feature Report" : IsControllableDeviceType(deviceType) ? "HID" : "unknown",
                controlPath = BuildControlApiName(deviceType),
                effectModel = IsSteelSeriesNativeDeviceType(deviceType) ? "steelseries-native-klc-direct-write" : IsSteelSeriesFwBasicDeviceType(deviceType) ? "steelseries-fw-basic-write-all" : IsMsiMysticLightDeviceType(deviceType) ? "msi-mystic-light-feature-report" : IsSteelSeriesDriverRequiredDeviceType(deviceType) ? "steelseries-driver-consent-required" : "device-hid-effect-list",
                canApply = supported,
                canReadHardwareEffect = false,
                usesSimulatedPreview = IsSteelSeriesDeviceType(deviceType) || IsMsiMysticLightDeviceType(deviceType),
                previewBoundary = IsSteelSeriesNativeDeviceType(deviceType) || IsSteelSeriesFwBasicDeviceType(deviceType) ? "当前显示的是本软件最后一次成功写入的已知状态，不是从硬件读回。" : IsSteelSeriesDeviceType(deviceType) ? "当前显示的是本软件最后一次成功提交的已知状态，不是从硬件读回。" : "当前显示的是本软件最后一次成功提交的已知状态，未从硬件读回当前灯效。",
                notes = notes
            };
        }
    }
}
