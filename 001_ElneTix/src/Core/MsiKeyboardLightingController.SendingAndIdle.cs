/*
 * Sends raw HID reports to lighting devices, switches between active and idle lighting based on
 * system idle time, and tracks reactive keypress lighting sessions. Every send helper opens a
 * fresh handle per access mode, tries one or more write paths in a fixed order, and reports
 * success as a bool rather than throwing. Idle lighting runs on a one-second timer that compares
 * system idle time with the configured delay. It applies the idle or active request outside the
 * lock and commits the new state only if no restart or stop happened meanwhile. Idle and reactive
 * state live behind separate locks (_idleLightingSync, _reactiveLightingSync, _sync), which are
 * taken one after another and never nested here. Entering idle parks any reactive session and
 * animation phase, and leaving idle hands them back.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace ElneTix.Core
{
    public sealed partial class MsiKeyboardLightingController : IDisposable
    {
        /// <summary>
        /// Looks up the captured frame track for the effect and the zone slot for the key, then
        /// lets TryReadGgRaider18CapturedColor pick the color for the frame and speed. It returns
        /// false with a default color when the effect has no track or the code is outside zones 0
        /// to 5.
        /// </summary>
        private static bool TryBuildSteelSeriesTitan18GgCapturedAlcPresetColor(
            string effect,
            byte hidCode,
            int frameIndex,
            int speed,
            out RgbColor color)
        {
            // The track data stays wrapped in a Lazy and is handed on as is, so resolving a track
            // does not itself force the bytes to load.
            Lazy<byte[]> sourceData;
            int frameCount;
            if (!TryResolveGgTitan18CapturedAlcTrack(effect, out sourceData, out frameCount))
            {
                color = default(RgbColor);
                return false;
            }

            // The HID code is used directly as the zone id, so for example 2 selects zone slot 2,
            // while 6 or larger gives -1 and ends the lookup.
            int zi = ResolveGgTitan18CapturedAlcZoneIndex(hidCode);
            if (zi < 0)
            {
                color = default(RgbColor);
                return false;
            }

            return TryReadGgRaider18CapturedColor(
                sourceData,
                frameCount,
                GgTitan18CapturedAlcFrameLength,
                zi,
                frameIndex,
                speed,
                out color);
        }

        /// <summary>
        /// Accepts only ids 0 through 5 and returns them unchanged; for example 5 yields 5, while
        /// -1 or 6 yields -1 as the "no zone" signal.
        /// </summary>
        private static int ResolveGgTitan18CapturedAlcZoneIndex(int zoneId)
        {
            if (zoneId < 0 || zoneId >= 6)
            {
                return -1;
            }

            return zoneId;
        }

        /// <summary>
        /// Matches the effect with exact, case-sensitive string equality against ten names, each
        /// with its own frame data and frame count. Any other value, including null, returns false
        /// with a null source and zero frames.
        /// </summary>
        private static bool TryResolveGgTitan18CapturedAlcTrack(string effect, out Lazy<byte[]> source, out int frameCount)
        {
            if (effect == "prism-flow")
            {
                source = GgTitan18PrismCapturedAlcFrameData;
                frameCount = GgTitan18PrismCapturedAlcFrameCount;
                return true;
            }

            if (effect == "color-fusion-flow")
            {
                source = GgTitan18ColorFusionCapturedAlcFrameData;
                frameCount = GgTitan18ColorFusionCapturedAlcFrameCount;
                return true;
            }

            if (effect == "freeway-flow")
            {
                source = GgTitan18FreewayCapturedAlcFrameData;
                frameCount = GgTitan18FreewayCapturedAlcFrameCount;
                return true;
            }

            if (effect == "comet-flow")
            {
                source = GgTitan18CometCapturedAlcFrameData;
                frameCount = GgTitan18CometCapturedAlcFrameCount;
                return true;
            }

            if (effect == "rainbow-split-flow")
            {
                source = GgTitan18RainbowSplitCapturedAlcFrameData;
                frameCount = GgTitan18RainbowSplitCapturedAlcFrameCount;
                return true;
            }

            if (effect == "warp-drive-flow")
            {
                source = GgTitan18WarpDriveCapturedAlcFrameData;
                frameCount = GgTitan18WarpDriveCapturedAlcFrameCount;
                return true;
            }

            if (effect == "chasing-ghosts-flow")
            {
                source = GgTitan18ChasingGhostsCapturedAlcFrameData;
                frameCount = GgTitan18ChasingGhostsCapturedAlcFrameCount;
                return true;
            }

            if (effect == "solar-flow")
            {
                source = GgTitan18SolarCapturedAlcFrameData;
                frameCount = GgTitan18SolarCapturedAlcFrameCount;
                return true;
            }

            if (effect == "drain-flow")
            {
                source = GgTitan18DrainCapturedAlcFrameData;
                frameCount = GgTitan18DrainCapturedAlcFrameCount;
                return true;
            }

            if (effect == "haze-flow")
            {
                source = GgTitan18HazeCapturedAlcFrameData;
                frameCount = GgTitan18HazeCapturedAlcFrameCount;
                return true;
            }

            source = null;
            frameCount = 0;
            return false;
        }

        /// <summary>
        /// Returns true as soon as any write path is accepted. Otherwise it tries, for each of two
        /// access modes, a feature report, then an output report, then a plain WriteFile. It
        /// returns false when no handle opens or every path fails.
        /// </summary>
        private static bool SendReport(HidDeviceInfo device, byte[] report)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.Path) || report == null)
            {
                return false;
            }

            // Read-write access is tried first. Write-only access is the fallback for devices that
            // refuse a read-write open.
            foreach (uint desiredAccess in new uint[] { GENERIC_READ | GENERIC_WRITE, GENERIC_WRITE })
            {
                // Each access mode gets its own handle, and the using block closes it before the
                // next mode is tried.
                using (SafeFileHandle handle = OpenDevice(device.Path, desiredAccess))
                {
                    if (handle == null || handle.IsInvalid)
                    {
                        continue;
                    }

                    if (HidD_SetFeature(handle, report, report.Length))
                    {
                        return true;
                    }
                    if (HidD_SetOutputReport(handle, report, report.Length))
                    {
                        return true;
                    }

                    int written;
                    // A WriteFile that writes fewer bytes than the report holds counts as a
                    // failure, so the loop goes on to the next access mode.
                    if (WriteFile(handle, report, report.Length, out written, IntPtr.Zero) && written == report.Length)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Runs up to three rounds over three access modes, with a delay between rounds. In each
        /// round it tries a feature report, then an output report, then WriteFile, stopping at the
        /// first success.
        /// </summary>
        private static bool SendSteelSeriesNativeFeatureReport(HidDeviceInfo device, byte[] report)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.Path) || report == null)
            {
                return false;
            }

            // Access 0 asks for neither read nor write rights. It is tried first here, before the
            // read-write and write-only opens.
            uint[] accesses = new uint[]
            {
                0,
                GENERIC_READ | GENERIC_WRITE,
                GENERIC_WRITE
            };
            // WriteFile is only tried when the report length equals the device's declared output
            // report length. For example, a report one byte longer than OutputReportLength skips
            // straight from the two HidD calls to the next access mode.
            var preferOutputReport = device.OutputReportLength == report.Length;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                foreach (uint desiredAccess in accesses)
                {
                    using (SafeFileHandle handle = OpenDevice(device.Path, desiredAccess))
                    {
                        if (handle == null || handle.IsInvalid)
                        {
                            continue;
                        }

                        if (HidD_SetFeature(handle, report, report.Length))
                        {
                            return true;
                        }
                        if (HidD_SetOutputReport(handle, report, report.Length))
                        {
                            return true;
                        }

                        int written;
                        if (preferOutputReport && WriteFile(handle, report, report.Length, out written, IntPtr.Zero) && written == report.Length)
                        {
                            return true;
                        }
                    }
                }

                // The sleep only runs between rounds, so a call that fails completely waits two
                // times SteelSeriesNativeReportRetryDelayMs in all.
                if (attempt + 1 < 3)
                {
                    Thread.Sleep(SteelSeriesNativeReportRetryDelayMs);
                }
            }

            return false;
        }

        /// <summary>
        /// Sends the report only through the HID set-output-report IOCTL. It makes up to three
        /// rounds over read-write, write-only and no-rights access, and it only accepts reports
        /// whose length equals SteelSeriesNativeFeatureReportLength.
        /// </summary>
        private static bool SendSteelSeriesNativeIoctlOutputReport(HidDeviceInfo device, byte[] report)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.Path) || report == null)
            {
                return false;
            }
            if (report.Length != SteelSeriesNativeFeatureReportLength)
            {
                return false;
            }

            uint[] accesses = new uint[]
            {
                GENERIC_READ | GENERIC_WRITE,
                GENERIC_WRITE,
                0
            };

            for (int attempt = 0; attempt < 3; attempt++)
            {
                foreach (uint desiredAccess in accesses)
            {
                using (SafeFileHandle handle = OpenDevice(device.Path, desiredAccess))
                {
                    if (handle == null || handle.IsInvalid)
                    {
                        continue;
                    }

                    // DeviceIoControl receives the same array as input and output buffer. The copy
                    // keeps the caller's report array from being overwritten by anything the
                    // driver returns.
                    byte[] buffer = report.ToArray();

                    int bytesReturned;
                    if (DeviceIoControl(
                        handle,
                        IoctlHidSetOutputReport,
                        buffer,
                        buffer.Length,
                        buffer,
                        buffer.Length,
                        out bytesReturned,
                        IntPtr.Zero))
                    {
                        return true;
                    }
                }
            }

                if (attempt + 1 < 3)
                {
                    Thread.Sleep(SteelSeriesNativeReportRetryDelayMs);
                }
            }

            return false;
        }

        /// <summary>
        /// Has no logic of its own: retries, access modes and write order all come from
        /// SendOutputReport.
        /// </summary>
        private static bool SendSteelSeriesNativeIoReport(HidDeviceInfo device, byte[] report)
        {
            return SendOutputReport(device, report);
        }

        /// <summary>
        /// Uses WriteFile only, with up to three rounds over read-write and write-only access. The
        /// report length must match SteelSeriesNativeIoReportLength, and only a complete write
        /// counts.
        /// </summary>
        private static bool SendSteelSeriesOfficialWriteFileIoReport(HidDeviceInfo device, byte[] report)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.Path) || report == null)
            {
                return false;
            }
            if (report.Length != SteelSeriesNativeIoReportLength)
            {
                return false;
            }

            uint[] accesses = new uint[]
            {
                GENERIC_READ | GENERIC_WRITE,
                GENERIC_WRITE
            };

            for (int attempt = 0; attempt < 3; attempt++)
            {
                foreach (uint desiredAccess in accesses)
                {
                    using (SafeFileHandle handle = OpenDevice(device.Path, desiredAccess))
                    {
                        if (handle == null || handle.IsInvalid)
                        {
                            continue;
                        }

                        int written;
                        if (WriteFile(handle, report, report.Length, out written, IntPtr.Zero) && written == report.Length)
                        {
                            return true;
                        }
                    }
                }

                if (attempt + 1 < 3)
                {
                    Thread.Sleep(SteelSeriesNativeReportRetryDelayMs);
                }
            }

            return false;
        }

        /// <summary>
        /// Sends through output-report paths only, never as a feature report. SteelSeries native
        /// device types get three rounds with WriteFile first, then HidD_SetOutputReport. Every
        /// other type gets one round with HidD_SetOutputReport first, then WriteFile.
        /// </summary>
        private static bool SendOutputReport(HidDeviceInfo device, byte[] report)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.Path) || report == null)
            {
                return false;
            }

            uint[] accesses = new uint[]
            {
                GENERIC_READ | GENERIC_WRITE,
                GENERIC_WRITE
            };
            var steelSeriesNative = IsSteelSeriesNativeDeviceType(device.DeviceType);
            // The retry count depends on the same device-type check as the write order. For
            // example, a native device that never accepts the report costs three rounds and two
            // sleeps, while any other device fails after a single round.
            var attemptCount = IsSteelSeriesNativeDeviceType(device.DeviceType)
                ? 3
                : 1;

            for (int attempt = 0; attempt < attemptCount; attempt++)
            {
                foreach (uint desiredAccess in accesses)
                {
                    using (SafeFileHandle handle = OpenDevice(device.Path, desiredAccess))
                    {
                        if (handle == null || handle.IsInvalid)
                        {
                            continue;
                        }

                        int written;
                        // The two WriteFile checks are guarded by opposite flags, so each device
                        // type tries WriteFile exactly once per handle, either before or after the
                        // output-report call.
                        if (steelSeriesNative && WriteFile(handle, report, report.Length, out written, IntPtr.Zero) && written == report.Length)
                        {
                            return true;
                        }

                        if (HidD_SetOutputReport(handle, report, report.Length))
                        {
                            return true;
                        }

                        if (!steelSeriesNative && WriteFile(handle, report, report.Length, out written, IntPtr.Zero) && written == report.Length)
                        {
                            return true;
                        }
                    }
                }

                if (attempt + 1 < attemptCount)
                {
                    Thread.Sleep(SteelSeriesNativeReportRetryDelayMs);
                }
            }

            return false;
        }

        /// <summary>
        /// Writes through a handle the caller already opened and still owns, so it neither opens
        /// nor disposes one. Each of up to three attempts tries WriteFile, then
        /// HidD_SetOutputReport, with the retry delay between attempts.
        /// </summary>
        private static bool TrySendSteelSeriesKlc071SingleKeyIoReport(SafeFileHandle handle, byte[] report)
        {
            if (handle == null || handle.IsInvalid || report == null)
            {
                return false;
            }

            for (int attempt = 0; attempt < 3; attempt++)
            {
                int written;
                if (WriteFile(handle, report, report.Length, out written, IntPtr.Zero) && written == report.Length)
                {
                    return true;
                }
                if (HidD_SetOutputReport(handle, report, report.Length))
                {
                    return true;
                }
                if (attempt + 1 < 3)
                {
                    Thread.Sleep(SteelSeriesNativeReportRetryDelayMs);
                }
            }

            return false;
        }

        /// <summary>
        /// Opens the existing device path with shared read and write. A null or invalid handle is
        /// treated by every caller as "skip this access mode".
        /// </summary>
        private static SafeFileHandle OpenDevice(string path, uint desiredAccess)
        {
            return CreateFile(
                path,
                desiredAccess,
                FILE_SHARE_READ | FILE_SHARE_WRITE,
                IntPtr.Zero,
                OPEN_EXISTING,
                FILE_ATTRIBUTE_NORMAL,
                IntPtr.Zero);
        }

        /// <summary>
        /// Bounds a value to the range min to max inclusive; for example Clamp(12, 0, 10) gives 10
        /// and Clamp(-3, 0, 10) gives 0.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Idle lighting is stopped without restoring the active scheme, so disposing sends nothing
        /// to the device on that path. Reactive tracking and the native animation are stopped after
        /// it.
        /// </summary>
        public void Dispose()
        {
            StopIdleLighting(restoreActive: false);
            StopReactiveLighting();
            StopSteelSeriesNativeAnimation();
        }

        /// <summary>
        /// Validates the device, builds a normalized idle request and snapshots the currently known
        /// active request. It then resets all idle state under _idleLightingSync and arms or
        /// disarms the one-second timer. It returns false only for a missing path, an
        /// uncontrollable device type, or an unsupported idle effect.
        /// </summary>
        private bool StartIdleLighting(HidDeviceInfo device, HidDeviceInfo auxiliaryDevice, LightingApplyRequest request)
        {
            if (device == null || string.IsNullOrWhiteSpace(device.Path))
            {
                return false;
            }
            if (!IsControllableDeviceType(device.DeviceType))
            {
                return false;
            }

            // A null request falls back to LightingApplyRequest.Default(). The clone keeps the
            // caller's object unchanged while NormalizeRequest and CreateIdleLightingRequest
            // rewrite it.
            request = CreateIdleLightingRequest(NormalizeRequest(
                (request ?? LightingApplyRequest.Default()).Clone(),
                device.DeviceType));
            if (!IsIdleLightingEffectSupported(request.effect))
            {
                return false;
            }

            // A delay of 0, which covers any idleShowAfter value outside the known set, means idle
            // lighting stays configured but the timer is stopped.
            int delayMs = ResolveIdleShowAfterMilliseconds(request.idleShowAfter);
            LightingApplyRequest activeRequest;
            lock (_sync)
            {
                // The active request that idle will later restore is resolved under _sync from the
                // last, saved and active requests before the idle lock is taken.
                activeRequest = ResolveKnownActiveRequest(_lastRequest, _savedRequest, _activeRequest, device.DeviceType);
            }
            HidDeviceInfo restoreDevice = null;
            HidDeviceInfo restoreAuxiliaryDevice = null;
            LightingApplyRequest restoreRequest = null;
            lock (_idleLightingSync)
            {
                // Bumping the generation makes any evaluation already running on the timer discard
                // its result instead of overwriting the state set below.
                _idleLightingGeneration++;
                // Only when the new configuration has no delay and the device is currently showing
                // idle lighting is the previous active scheme captured for an immediate restore.
                if (delayMs <= 0 &&
                    _idleLightingIsIdle &&
                    _idleLightingDevice != null &&
                    _idleLightingActiveRequest != null)
                {
                    restoreDevice = CloneDevice(_idleLightingDevice);
                    restoreAuxiliaryDevice = CloneDevice(_idleLightingActiveAuxiliaryDevice);
                    restoreRequest = _idleLightingActiveRequest.Clone();
                }
                _idleLightingDevice = CloneDevice(device);
                _idleLightingAuxiliaryDevice = CloneDevice(auxiliaryDevice);
                _idleLightingRequest = request.Clone();
                _idleLightingActiveRequest = activeRequest.Clone();
                _idleLightingActiveAuxiliaryDevice = CloneDevice(auxiliaryDevice);
                _idleLightingActiveAnimationPhase = null;
                _idleLightingIsIdle = false;
                _idleLightingApplyInFlight = false;
                _idleSuspendedReactiveDevice = null;
                _idleSuspendedReactiveRequest = null;

                // With a positive delay the timer first fires after 1000 ms and then every 1000
                // ms. An existing timer is re-armed, not replaced.
                if (delayMs <= 0)
                {
                    if (_idleLightingTimer != null)
                    {
                        _idleLightingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
                else if (_idleLightingTimer == null)
                {
                    _idleLightingTimer = new Timer(
                        EvaluateIdleLighting,
                        null,
                        1000,
                        1000);
                }
                else
                {
                    _idleLightingTimer.Change(1000, 1000);
                }
            }

            // The restore runs after the lock is released, so device writes do not happen while
            // _idleLightingSync is held. Because the suspended reactive session was cleared above,
            // this restore does not restart reactive lighting.
            if (restoreDevice != null && restoreRequest != null)
            {
                ApplyIdleLightingTransition(restoreDevice, restoreAuxiliaryDevice, restoreRequest, false);
            }

            return true;
        }

        /// <summary>
        /// Reads the stored idle request under _sync and turns idle lighting off, restoring the
        /// active scheme, when there is none or its delay is 0. Otherwise it restarts idle lighting
        /// only when the configuration differs from the running one, so repeated calls with the
        /// same setup keep the current idle state and timer.
        /// </summary>
        private void EnsureIdleLightingConfigured(HidDeviceInfo device, HidDeviceInfo auxiliaryDevice)
        {
            if (device == null || !IsControllableDeviceType(device.DeviceType))
            {
                return;
            }

            LightingApplyRequest request;
            lock (_sync)
            {
                request = _idleRequest == null ? null : _idleRequest.Clone();
            }
            if (request == null || ResolveIdleShowAfterMilliseconds(request.idleShowAfter) <= 0)
            {
                StopIdleLighting(restoreActive: true);
                return;
            }

            bool mismatch;
            lock (_idleLightingSync)
            {
                // The comparison covers the device path and auxiliary path (case-insensitive, with
                // null matching null), the normalized effect and the normalized idle delay. Color,
                // brightness and other fields do not trigger a restart.
                mismatch = _idleLightingRequest == null ||
                           _idleLightingDevice == null ||
                           !string.Equals(_idleLightingDevice.Path, device.Path, StringComparison.OrdinalIgnoreCase) ||
                           !string.Equals(
                               _idleLightingAuxiliaryDevice == null ? null : _idleLightingAuxiliaryDevice.Path,
                               auxiliaryDevice == null ? null : auxiliaryDevice.Path,
                               StringComparison.OrdinalIgnoreCase) ||
                           NormalizeEffect(_idleLightingRequest.effect) != NormalizeEffect(request.effect) ||
                           NormalizeIdleShowAfter(_idleLightingRequest.idleShowAfter) !=
                           NormalizeIdleShowAfter(request.idleShowAfter);
            }

            if (mismatch)
            {
                StartIdleLighting(device, auxiliaryDevice, request);
            }
        }

        /// <summary>
        /// Disarms the timer, clears all idle state and, when asked, puts back the active scheme if
        /// idle lighting is currently shown. The generation bump makes any running evaluation drop
        /// its result.
        /// </summary>
        private void StopIdleLighting(bool restoreActive)
        {
            HidDeviceInfo restoreDevice = null;
            HidDeviceInfo restoreAuxiliaryDevice = null;
            LightingApplyRequest restoreRequest = null;
            bool shouldRestoreActive = false;
            lock (_idleLightingSync)
            {
                _idleLightingGeneration++;
                if (_idleLightingTimer != null)
                {
                    _idleLightingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
                // A restore needs all of these: it was requested, the device is in the idle state,
                // and both a device and an active request are known. Otherwise nothing is sent.
                shouldRestoreActive = restoreActive &&
                                      _idleLightingIsIdle &&
                                      _idleLightingDevice != null &&
                                      _idleLightingActiveRequest != null;
                if (shouldRestoreActive)
                {
                    restoreDevice = CloneDevice(_idleLightingDevice);
                    restoreAuxiliaryDevice = CloneDevice(_idleLightingActiveAuxiliaryDevice);
                    restoreRequest = _idleLightingActiveRequest.Clone();
                }
                // The timer object itself is kept and only disarmed, so a later StartIdleLighting
                // can re-arm it with Change.
                _idleLightingDevice = null;
                _idleLightingAuxiliaryDevice = null;
                _idleLightingRequest = null;
                _idleLightingActiveRequest = null;
                _idleLightingActiveAuxiliaryDevice = null;
                _idleLightingActiveAnimationPhase = null;
                _idleLightingIsIdle = false;
                _idleLightingApplyInFlight = false;
                _idleSuspendedReactiveDevice = null;
                _idleSuspendedReactiveRequest = null;
            }

            if (shouldRestoreActive)
            {
                ApplyIdleLightingTransition(restoreDevice, restoreAuxiliaryDevice, restoreRequest, false);
            }
        }

        /// <summary>
        /// Updates the scheme that leaving idle will restore, but only for active-layer requests
        /// and only while idle lighting is configured. For SteelSeries native devices it also looks
        /// up the matching auxiliary device.
        /// </summary>
        private void RefreshIdleLightingActiveRequest(HidDeviceInfo device, LightingApplyRequest activeRequest)
        {
            if (device == null || activeRequest == null || NormalizeLayer(activeRequest.layer) != "active")
            {
                return;
            }
            var auxiliaryDevice = IsSteelSeriesNativeDeviceType(device.DeviceType)
                ? FindSteelSeriesAuxiliaryLightingDevice(device)
                : null;

            lock (_idleLightingSync)
            {
                if (_idleLightingRequest == null)
                {
                    return;
                }

                _idleLightingDevice = CloneDevice(device);
                _idleLightingAuxiliaryDevice = CloneDevice(auxiliaryDevice);
                _idleLightingActiveRequest = activeRequest.Clone();
                _idleLightingActiveAuxiliaryDevice = CloneDevice(auxiliaryDevice);
                _idleLightingActiveAnimationPhase = null;
                // Marking the device as not idle means the next timer tick re-enters idle when the
                // system is still idle, so the new active scheme is replaced by idle lighting
                // again within about a second.
                _idleLightingIsIdle = false;
                _idleSuspendedReactiveDevice = null;
                _idleSuspendedReactiveRequest = null;
            }
        }

        /// <summary>
        /// Timer callback wrapper that logs any exception instead of letting it escape the
        /// thread-pool callback.
        /// </summary>
        private void EvaluateIdleLighting(object state)
        {
            try
            {
                EvaluateIdleLightingCore(state);
            }
            catch (Exception ex)
            {
                AppendLightingRuntimeLog("Idle lighting evaluation failed; the lighting host will keep running.", ex);
                lock (_idleLightingSync)
                {
                    // Clearing the in-flight flag after a failure matters: otherwise every later
                    // tick would return early and idle switching would stop for good.
                    _idleLightingApplyInFlight = false;
                }
            }
        }

        /// <summary>
        /// On each tick it compares system idle time with the delay and acts only when the wanted
        /// state differs from the current one. It snapshots what it needs under the lock, applies
        /// the transition outside it, and commits the result only if the generation is unchanged.
        /// </summary>
        private void EvaluateIdleLightingCore(object state)
        {
            HidDeviceInfo device;
            HidDeviceInfo auxiliaryDevice;
            HidDeviceInfo activeAuxiliaryDevice;
            LightingApplyRequest idleRequest;
            LightingApplyRequest activeRequest;
            int generation;
            bool shouldBeIdle;
            bool wasIdle;

            lock (_idleLightingSync)
            {
                // The in-flight flag keeps an overlapping tick from starting a second transition
                // while a slow device write is still running.
                if (_idleLightingApplyInFlight ||
                    _idleLightingDevice == null ||
                    _idleLightingRequest == null ||
                    _idleLightingActiveRequest == null)
                {
                    return;
                }

                var delayMs = ResolveIdleShowAfterMilliseconds(_idleLightingRequest.idleShowAfter);
                if (delayMs <= 0)
                {
                    return;
                }

                // For example, with idleShowAfter "1m" the delay is 60000 ms, so 59999 ms without
                // input keeps the active scheme and 60000 ms switches to idle.
                shouldBeIdle = GetSystemIdleMilliseconds() >= delayMs;
                wasIdle = _idleLightingIsIdle;
                if (shouldBeIdle == wasIdle)
                {
                    return;
                }

                _idleLightingApplyInFlight = true;
                generation = _idleLightingGeneration;
                device = CloneDevice(_idleLightingDevice);
                auxiliaryDevice = CloneDevice(_idleLightingAuxiliaryDevice);
                activeAuxiliaryDevice = CloneDevice(_idleLightingActiveAuxiliaryDevice);
                idleRequest = _idleLightingRequest.Clone();
                activeRequest = _idleLightingActiveRequest.Clone();
            }

            // Entering idle uses the idle request with the configured auxiliary device. Leaving
            // idle uses the saved active request with the auxiliary device recorded alongside it.
            var nextAuxiliaryDevice = shouldBeIdle ? auxiliaryDevice : activeAuxiliaryDevice;
            var nextRequest = shouldBeIdle ? idleRequest : activeRequest;
            var applied = ApplyIdleLightingTransition(device, nextAuxiliaryDevice, nextRequest, shouldBeIdle);
            LightingApplyRequest restoredRequest = null;

            lock (_idleLightingSync)
            {
                // When the generation changed, a start or stop already reset the flags, so this
                // result is dropped and the in-flight flag is left as the reset set it.
                if (_idleLightingGeneration == generation)
                {
                    if (applied)
                    {
                        _idleLightingIsIdle = shouldBeIdle;
                        restoredRequest = (shouldBeIdle ? idleRequest : activeRequest).Clone();
                    }
                    _idleLightingApplyInFlight = false;
                }
            }

            // _lastRequest is updated under _sync after the idle lock is released, so it reflects
            // whichever scheme is now on the device.
            if (restoredRequest != null)
            {
                lock (_sync)
                {
                    _lastRequest = restoredRequest;
                }
            }
        }

        /// <summary>
        /// Applies one request to the device, choosing the path by device type. It saves the native
        /// animation phase and parks reactive lighting when entering idle, and brings both back
        /// when leaving. It returns whether the device accepted the lighting.
        /// </summary>
        private bool ApplyIdleLightingTransition(
            HidDeviceInfo device,
            HidDeviceInfo auxiliaryDevice,
            LightingApplyRequest request,
            bool enteringIdle)
        {
            if (device == null || request == null)
            {
                return false;
            }
            // The request is cloned before normalizing, so the caller's stored idle or active
            // request is not modified.
            request = NormalizeRequest(request.Clone(), device.DeviceType);

            SteelSeriesNativeAnimationPhase animationPhase = null;
            if (enteringIdle)
            {
                animationPhase = CaptureSteelSeriesNativeAnimationPhase();
                SuspendReactiveLightingForIdle();
            }
            else
            {
                // The saved phase is taken and cleared in one step, so it is used for at most one
                // resume.
                lock (_idleLightingSync)
                {
                    animationPhase = _idleLightingActiveAnimationPhase;
                    _idleLightingActiveAnimationPhase = null;
                }
                PrepareSteelSeriesNativeAnimationPhaseResume(device, request, animationPhase);
            }

            bool applied;
            // Each branch stops the running native animation before writing, so an old animation
            // cannot overwrite the new scheme.
            if (string.Equals(device.DeviceType, "basic", StringComparison.Ordinal))
            {
                StopSteelSeriesNativeAnimation();
                applied = ApplyBasicDevice(device, request);
            }
            else if (string.Equals(device.DeviceType, "steelseries-native", StringComparison.Ordinal))
            {
                StopSteelSeriesNativeAnimation();
                // When primary KLC lighting is skipped, the primary part counts as done. The
                // auxiliary device is only written after the primary succeeds.
                var applyPrimaryKlcLighting = ShouldApplySteelSeriesPrimaryKlcLighting(device, request);
                var nativeAnimated = applyPrimaryKlcLighting && UsesSteelSeriesNativeAnimatedEffect(request.effect);
                var primary = !applyPrimaryKlcLighting || ApplySteelSeriesNativeDevice(device, request);
                var auxiliary = primary && ApplySteelSeriesAuxiliaryLightingDevice(auxiliaryDevice, request);
                // An animated native effect counts as applied even if the auxiliary write fails.
                // For example, primary true, animated true and auxiliary false gives applied true,
                // while the same case with a static effect gives false.
                applied = primary && (auxiliary || nativeAnimated);
                if (applied && ShouldStartSteelSeriesNativeAnimationAfterApply(device, request))
                {
                    StartSteelSeriesNativeAnimation(device, request, auxiliaryDevice);
                }
            }
            else
            {
                StopSteelSeriesNativeAnimation();
                applied = ApplyZoneDevice(device, request);
            }

            // The captured phase is stored only when the idle lighting actually applied. A failed
            // entry leaves nothing to resume.
            if (enteringIdle)
            {
                lock (_idleLightingSync)
                {
                    _idleLightingActiveAnimationPhase = applied ? animationPhase : null;
                }
            }

            // Reactive lighting is only resumed on a successful return to the active scheme, never
            // while entering idle.
            if (applied && !enteringIdle)
            {
                ResumeReactiveLightingAfterIdle(device, request);
            }
            return applied;
        }

        /// <summary>
        /// Saves a copy of the current reactive session into the idle state, then stops it. The two
        /// locks are taken one after the other, never nested. Nothing is saved when no session is
        /// running.
        /// </summary>
        private void SuspendReactiveLightingForIdle()
        {
            HidDeviceInfo reactiveDevice = null;
            LightingApplyRequest reactiveRequest = null;
            lock (_reactiveLightingSync)
            {
                if (_reactiveLightingDevice != null && _reactiveLightingRequest != null)
                {
                    reactiveDevice = CloneDevice(_reactiveLightingDevice);
                    reactiveRequest = _reactiveLightingRequest.Clone();
                }
            }

            if (reactiveDevice == null || reactiveRequest == null)
            {
                return;
            }

            lock (_idleLightingSync)
            {
                _idleSuspendedReactiveDevice = reactiveDevice;
                _idleSuspendedReactiveRequest = reactiveRequest;
            }

            StopReactiveLighting();
        }

        /// <summary>
        /// Takes and clears the parked reactive session, then restarts it unless it is missing, its
        /// mode is "off", or the restored active scheme is firmware-flow. A parked session without
        /// a device falls back to the active device.
        /// </summary>
        private void ResumeReactiveLightingAfterIdle(HidDeviceInfo activeDevice, LightingApplyRequest activeRequest)
        {
            HidDeviceInfo reactiveDevice;
            LightingApplyRequest reactiveRequest;
            lock (_idleLightingSync)
            {
                reactiveDevice = _idleSuspendedReactiveDevice == null ? null : CloneDevice(_idleSuspendedReactiveDevice);
                reactiveRequest = _idleSuspendedReactiveRequest == null ? null : _idleSuspendedReactiveRequest.Clone();
                _idleSuspendedReactiveDevice = null;
                _idleSuspendedReactiveRequest = null;
            }

            if (reactiveRequest == null || NormalizeReactiveMode(reactiveRequest.reactiveMode) == "off")
            {
                return;
            }
            if (ShouldDisableReactiveLightingForActiveRequest(activeRequest))
            {
                return;
            }

            StartReactiveLighting(reactiveDevice ?? activeDevice, reactiveRequest);
        }

        /// <summary>
        /// Only "steady" and "firmware-flow", after normalization, can be shown as idle lighting.
        /// </summary>
        private static bool IsIdleLightingEffectSupported(string effect)
        {
            effect = NormalizeEffect(effect);
            return effect == "steady" || effect == "firmware-flow";
        }

        /// <summary>
        /// Builds an idle-layer copy of the source and fills each field with a normalized value.
        /// Unsupported effects become "steady", a blank zone becomes "all", and missing brightness
        /// and speed default to 8 and 5 before clamping.
        /// </summary>
        private static LightingApplyRequest CreateIdleLightingRequest(LightingApplyRequest source)
        {
            var request = source == null ? LightingApplyRequest.Default() : source.Clone();
            request.layer = "idle";
            request.effect = IsIdleLightingEffectSupported(request.effect)
                ? NormalizeEffect(request.effect)
                : "steady";
            request.zone = string.IsNullOrWhiteSpace(request.zone) ? "all" : request.zone;
            request.color = NormalizeColor(request.color, "#D23D1D");
            request.brightness = Clamp(request.brightness ?? 8, 0, SteelSeriesDriverInstallThrottleMinutes);
            request.speed = Clamp(request.speed ?? 5, 0, SteelSeriesDriverInstallThrottleMinutes);
            request.direction = NormalizeRainbowFlowDirection(request.direction);
            request.idleShowAfter = NormalizeIdleShowAfter(request.idleShowAfter);
            request.reactiveMode = NormalizeReactiveMode(request.reactiveMode);
            // The palette is normalized against the request color and stored as hex strings.
            request.palette = NormalizePalette(request.palette, request.color)
                .Select(ColorToHex)
                .ToArray();
            return request;
        }

        /// <summary>
        /// Maps the normalized idleShowAfter value to milliseconds; for example "5m" gives 300000.
        /// Every other value gives 0, which callers treat as idle lighting being off.
        /// </summary>
        private static int ResolveIdleShowAfterMilliseconds(string value)
        {
            switch (NormalizeIdleShowAfter(value))
            {
                case "30s":
                    return 30000;
                case "1m":
                    return 60000;
                case "5m":
                    return 300000;
                case "10m":
                    return 600000;
                case "30m":
                    return 1800000;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns milliseconds since the last user input, or 0 when GetLastInputInfo fails.
        /// </summary>
        private static long GetSystemIdleMilliseconds()
        {
            var info = new LASTINPUTINFO();
            info.cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO));
            if (!GetLastInputInfo(ref info))
            {
                return 0;
            }

            var now = GetTickCount64();
            if (now < info.dwTime)
            {
                return 0;
            }
            // Both ticks are subtracted as 32-bit values with wrap-around. For example, a 64-bit
            // tick of 4294967396 (low 32 bits are 100) minus a last-input tick of 4294967196 gives
            // 200.
            return (long)unchecked((uint)now - info.dwTime);
        }

        /// <summary>
        /// Starts or replaces a reactive session. "off" stops any session and still counts as
        /// success. Unsupported modes, a missing path and non-native devices return false without
        /// touching the current session.
        /// </summary>
        private bool StartReactiveLighting(HidDeviceInfo device, LightingApplyRequest request)
        {
            request = request == null ? LightingApplyRequest.Default() : request.Clone();
            request.reactiveMode = NormalizeReactiveMode(request.reactiveMode);
            if (request.reactiveMode == "off")
            {
                StopReactiveLighting();
                return true;
            }
            if (!IsSupportedReactiveMode(request.reactiveMode))
            {
                return false;
            }
            if (device == null || string.IsNullOrWhiteSpace(device.Path))
            {
                return false;
            }
            if (!IsSteelSeriesNativeDeviceType(device.DeviceType))
            {
                return false;
            }

            LightingApplyRequest candidateBase;
            lock (_sync)
            {
                candidateBase = _lastRequest == null ? null : _lastRequest.Clone();
            }

            lock (_reactiveLightingSync)
            {
                // The base scheme is the last request when it is on the active layer. Otherwise it
                // is the base kept from an earlier session, which StopReactiveLighting leaves in
                // place, or the default request.
                if (candidateBase == null || NormalizeLayer(candidateBase.layer) != "active")
                {
                    candidateBase = _reactiveLightingBaseRequest == null
                        ? LightingApplyRequest.Default()
                        : _reactiveLightingBaseRequest.Clone();
                }

                // The generation bump and the cleared overlays and held keys drop any
                // in-progress fades or lines from the earlier session.
                _reactiveLightingGeneration++;
                _reactiveLightingDevice = CloneDevice(device);
                _reactiveLightingRequest = request;
                _reactiveLightingBaseRequest = candidateBase.Clone();
                _reactiveFadeAnimationOverlays.Clear();
                _reactiveHeldHidCodes.Clear();
            }

            return true;
        }

        /// <summary>
        /// The supported reactive modes are "line", "ripple" and "fade", after normalization.
        /// </summary>
        private static bool IsSupportedReactiveMode(string mode)
        {
            mode = NormalizeReactiveMode(mode);

            return mode == "line" || mode == "ripple" || mode == "fade";
        }

        /// <summary>
        /// True only for "line" and "ripple"; "fade" and every other mode give false.
        /// </summary>
        private static bool IsReactiveLineOrRippleMode(string mode)
        {
            mode = NormalizeReactiveMode(mode);
            return mode != "fade" && (mode == "line" || mode == "ripple");
        }

        /// <summary>
        /// Ends the session but keeps _reactiveLightingBaseRequest, which the next
        /// StartReactiveLighting can fall back to.
        /// </summary>
        private void StopReactiveLighting()
        {
            lock (_reactiveLightingSync)
            {
                _reactiveLightingGeneration++;
                _reactiveLightingDevice = null;
                _reactiveLightingRequest = null;
                _reactiveFadeAnimationOverlays.Clear();
                _reactiveHeldHidCodes.Clear();
            }
        }

        private void RefreshReactiveLightingBaseRequest(LightingApplyRequest activeRequest)
        {
            if (activeRequest == null || NormalizeLayer(activeRequest.layer) != "active")
            {
                return;
            }

            lock (_reactiveLightingSync)
            {
                // The base only changes while a reactive session is running with a mode other than
                // "off".
                if (_reactiveLightingRequest == null || NormalizeReactiveMode(_reactiveLightingRequest.reactiveMode) == "off")
                {
                    return;
                }

                // A new active scheme becomes the reactive base. Running animations are dropped,
                // but held keys are kept.
                _reactiveLightingBaseRequest = activeRequest.Clone();
                _reactiveFadeAnimationOverlays.Clear();
            }
        }

        /// <summary>
        /// Reads the last request under _sync and reports whether its active-layer firmware-flow
        /// effect rules out reactive lighting.
        /// </summary>
        private bool IsReactiveLayerBlockedByFirmwareFlow()
        {
            LightingApplyRequest activeRequest;
            lock (_sync)
            {
                activeRequest = _lastRequest == null ? null : _lastRequest.Clone();
            }

            return ShouldDisableReactiveLightingForActiveRequest(activeRequest);
        }

        /// <summary>
        /// True only for an active-layer request whose normalized effect is "firmware-flow"; a null
        /// request never blocks reactive lighting.
        /// </summary>
        private static bool ShouldDisableReactiveLightingForActiveRequest(LightingApplyRequest activeRequest)
        {
            return activeRequest != null &&
                   NormalizeLayer(activeRequest.layer) == "active" &&
                   NormalizeEffect(activeRequest.effect) == "firmware-flow";
        }
    }
}
