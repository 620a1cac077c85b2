/*
 * Defines the data shapes the keyboard lighting controller passes around: a preview profile
 * record, the request a caller sends to apply lighting, and the state, result, capability, effect
 * and zone objects handed back to the page. It also holds private records for the controller's own
 * use: stored lighting state and handoffs, HID device descriptions, native key positions, reactive
 * flash overlays, animation phases and route choices. LightingApplyRequest is the only type with
 * behaviour. Default gives a starting request, and Clone makes a copy whose palette and custom map
 * can be changed without touching the source. Everything else is plain properties, so the other
 * parts of the partial class fill and read them. LASTINPUTINFO is laid out for the Win32
 * last-input call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ElneTix.Core
{
    /// <summary>
    /// A lighting preview family the page draws; MsiLightingProfileCatalog holds the list.
    /// </summary>
    public sealed class LightingPreviewProfile
    {
        public string id { get; set; }
        public string label { get; set; }
        public string family { get; set; }
        public string previewTemplate { get; set; }
        public string layoutKind { get; set; }
        public string matchSource { get; set; }
        public int zones { get; set; }
        public bool hasLogo { get; set; }
        public bool hasFrontLightbar { get; set; }
        public bool hasAmbientLightbar { get; set; }
        public bool hasTouchpadGlow { get; set; }
        public string description { get; set; }
        public List<string> aliases { get; set; }
        public List<string> sourceSpecifications { get; set; }
    }

    public sealed partial class MsiKeyboardLightingController
    {
        public sealed class LightingApplyRequest
        {
            public string layer { get; set; }
            public string effect { get; set; }
            public string zone { get; set; }
            public string color { get; set; }
            public string direction { get; set; }
            /// <summary>
            /// Nullable so a request can leave brightness or speed unset; null means no value was
            /// given, not zero.
            /// </summary>
            public int? brightness { get; set; }
            public int? speed { get; set; }
            /// <summary>
            /// The array is replaced, not shared, by Clone, so editing a clone's palette leaves the
            /// source request unchanged.
            /// </summary>
            public string[] palette { get; set; }
            /// <summary>
            /// Clone rebuilds this map with a case-insensitive comparer, so a copy treats keys such
            /// as "A" and "a" as the same key.
            /// </summary>
            public Dictionary<string, string> customMap { get; set; }
            public string idleShowAfter { get; set; }
            public string reactiveMode { get; set; }
            public string reactiveColor { get; set; }

            /// <summary>
            /// Gives a copy that can be normalized or edited without changing the request it came
            /// from, such as one already stored as the last, active, idle or saved request.
            /// </summary>
            public LightingApplyRequest Clone()
            {
                // MemberwiseClone copies every field shallowly; the strings and nullable ints need
                // nothing more because strings are immutable and the ints are values.
                var copy = (LightingApplyRequest)MemberwiseClone();
                // ToArray allocates a new array with the same colour strings; a null palette stays
                // null.
                copy.palette = palette?.ToArray();
                // If the source map uses a case-sensitive comparer and holds two keys differing
                // only in case, this constructor throws ArgumentException on the duplicate.
                copy.customMap = customMap == null ? null : new Dictionary<string, string>(customMap, StringComparer.OrdinalIgnoreCase);
                return copy;
            }

            /// <summary>The active layer's steady colour at brightness 8; the rest is filled by normalization.</summary>
            public static LightingApplyRequest Default()
            {
                // Fields not named here (direction, speed, palette, customMap, idleShowAfter) stay
                // null, so later steps must supply them when they are needed.
                return new LightingApplyRequest
                {
                    layer = "active",
                    effect = "steady",
                    zone = "all",
                    color = "#D23D1D",
                    brightness = 8,
                    reactiveMode = "off",
                    reactiveColor = ReactiveFadeDefaultFlashColor
                };
            }
        }

        public sealed class LightingState
        {
            public bool supported { get; set; }
            public string deviceType { get; set; }
            public string deviceName { get; set; }
            public ushort productId { get; set; }
            public ushort keyboardProductId { get; set; }
            public ushort auxiliaryProductId { get; set; }
            public string auxiliaryDeviceName { get; set; }
            public string lightingLayoutKind { get; set; }
            public bool hasSeparateLightbarDevice { get; set; }
            /// <summary>
            /// A count from the device route; the route type starts its own count at -1 rather than
            /// zero.
            /// </summary>
            public int lightbarZoneCount { get; set; }
            public bool hideSoftwareReactiveLayer { get; set; }
            public string message { get; set; }
            public string currentEffect { get; set; }
            public string currentEffectLabel { get; set; }
            public string currentEffectCategory { get; set; }
            public string currentLayer { get; set; }
            public string idleShowAfter { get; set; }
            public string idleEffect { get; set; }
            public string idleZone { get; set; }
            public string idleColor { get; set; }
            public int? idleBrightness { get; set; }
            public int? idleSpeed { get; set; }
            public string idleDirection { get; set; }
            public List<string> idlePalette { get; set; }
            public string reactiveMode { get; set; }
            public string reactiveColor { get; set; }
            public string zone { get; set; }
            public string color { get; set; }
            public int? brightness { get; set; }
            public int? speed { get; set; }
            public string direction { get; set; }
            public List<string> palette { get; set; }
            /// <summary>
            /// Lists field names as strings, so the page can tell which values came from stored
            /// state rather than defaults.
            /// </summary>
            public List<string> knownStateFields { get; set; }
            public bool canSave { get; set; }
            public bool canCancel { get; set; }
            public bool hardwareReadbackSupported { get; set; }
            public bool previewSimulated { get; set; }
            public string previewMessage { get; set; }
            public string stateSource { get; set; }
            public string controlApi { get; set; }
            public string systemManufacturer { get; set; }
            public string systemModel { get; set; }
            public bool steelSeriesDriverConsentRequired { get; set; }
            public bool steelSeriesDriverInstallable { get; set; }
            public bool steelSeriesDriverInstalled { get; set; }
            public bool steelSeriesDriverRebootRequired { get; set; }
            public string steelSeriesDriverStatus { get; set; }
            public LightingPreviewProfile previewProfile { get; set; }
            public List<LightingPreviewProfile> previewProfiles { get; set; }
            public LightingCapability capability { get; set; }
            public List<string> supportedFeatures { get; set; }
            public List<string> effects { get; set; }
            public List<LightingEffectDefinition> effectCatalog { get; set; }
            public List<LightingZone> zones { get; set; }
            public string diagnosticSummary { get; set; }
            public List<string> diagnostics { get; set; }
        }

        public sealed class LightingOperationResult
        {
            public bool success { get; set; }
            public string message { get; set; }
            public LightingState state { get; set; }
            /// <summary>
            /// Carried on the result itself as well as inside state, so the flag can be read even
            /// when state is null.
            /// </summary>
            public bool steelSeriesDriverRebootRequired { get; set; }
        }

        public sealed class LightingCapability
        {
            public string provider { get; set; }
            public string protocol { get; set; }
            public string controlPath { get; set; }
            public string effectModel { get; set; }
            public string previewBoundary { get; set; }
            public bool canApply { get; set; }
            public bool canReadHardwareEffect { get; set; }
            public bool usesSimulatedPreview { get; set; }
            public List<string> notes { get; set; }
        }

        public sealed class LightingEffectDefinition
        {
            public string id { get; set; }
            public string label { get; set; }
            public string category { get; set; }
            public string apiMode { get; set; }
            public string applyPath { get; set; }
            public string hardwareBehavior { get; set; }
            public string previewBehavior { get; set; }
            public bool requiresGameSense { get; set; }
            public bool supportsColor { get; set; }
            public bool supportsPalette { get; set; }
            public bool supportsBrightness { get; set; }
            public bool supportsSpeed { get; set; }
            public bool previewOnly { get; set; }
            public bool applyBlocked { get; set; }
            public bool requiresSteelSeriesDriver { get; set; }
        }

        public sealed class LightingZone
        {
            public string id { get; set; }
            public string label { get; set; }
        }

        private sealed class SteelSeriesDriverState
        {
            public bool ConsentRequired { get; set; }
            public bool Installable { get; set; }
            public bool Installed { get; set; }
            public bool RebootRequired { get; set; }
            public string Status { get; set; }
        }

        /// <summary>
        /// Each field is read and written by the controller's other parts; nothing here checks that
        /// Version matches or that Key is set.
        /// </summary>
        private sealed class LightingHostHandoff
        {
            public int Version { get; set; }
            public string Key { get; set; }
            public string Effect { get; set; }
            public string DeviceType { get; set; }
            /// <summary>
            /// Milliseconds already spent in the running animation, so a later host can continue
            /// the effect from that point instead of restarting it.
            /// </summary>
            public int AnimationElapsedMs { get; set; }
            /// <summary>
            /// Stored as a string rather than a DateTime, so whoever reads it must parse it.
            /// </summary>
            public string UpdatedAtUtc { get; set; }
        }

        /// <summary>
        /// Holds four separate request snapshots. Storing clones in them keeps later edits to one
        /// from changing the others.
        /// </summary>
        private sealed class KnownLightingState
        {
            public int Version { get; set; }
            public string Key { get; set; }
            public string DeviceType { get; set; }
            public string UpdatedAtUtc { get; set; }
            public LightingApplyRequest LastRequest { get; set; }
            public LightingApplyRequest ActiveRequest { get; set; }
            public LightingApplyRequest IdleRequest { get; set; }
            public LightingApplyRequest SavedRequest { get; set; }
            /// <summary>
            /// Records whether brightness was changed outside a lighting request, alongside the
            /// stored requests.
            /// </summary>
            public bool ExternalBrightnessChanged { get; set; }
        }

        /// <summary>One HID collection of a lighting device, with the lengths its reports take.</summary>
        private sealed class HidDeviceInfo
        {
            public string DeviceType { get; set; }
            public string Path { get; set; }
            public ushort VendorId { get; set; }
            public ushort ProductId { get; set; }
            public ushort UsagePage { get; set; }
            public ushort Usage { get; set; }
            /// <summary>
            /// Report lengths come from the HID collection; a buffer sized for an output or feature
            /// report has to match the matching length here.
            /// </summary>
            public int OutputReportLength { get; set; }
            public int FeatureReportLength { get; set; }
        }

        /// <summary>
        /// A value type, so assigning it copies the three channels; each channel is a byte in the
        /// range 0 to 255.
        /// </summary>
        private struct RgbColor
        {
            public byte R { get; set; }
            public byte G { get; set; }
            public byte B { get; set; }
        }

        private sealed class SteelSeriesNativeKey
        {
            /// <summary>
            /// Chains to the four-argument constructor with sharesPosition false, so most keys need
            /// only a code and a position.
            /// </summary>
            public SteelSeriesNativeKey(byte hidCode, int x, int y)
                : this(hidCode, x, y, false)
            {
            }

            /// <summary>sharesPosition marks a key drawn where a Raider18 extra key also sits.</summary>
            public SteelSeriesNativeKey(byte hidCode, int x, int y, bool sharesPosition)
            {
                HidCode = hidCode;
                X = x;
                Y = y;
                SharesPosition = sharesPosition;
            }

            /// <summary>
            /// Get-only, so a key's code, position and shared flag are fixed once built and a key
            /// table can be shared freely.
            /// </summary>
            public byte HidCode { get; }
            public int X { get; }
            public int Y { get; }
            public bool SharesPosition { get; }
        }

        /// <summary>A key flash fading out from its start time.</summary>
        private sealed class ReactiveFadeAnimationOverlay
        {
            public byte HidCode { get; set; }
            /// <summary>
            /// Timestamps are longs, so the fade's progress comes from the gap between now and
            /// StartTimestamp, or ReleasedTimestamp once Released is set.
            /// </summary>
            public long StartTimestamp { get; set; }
            public RgbColor Color { get; set; }
            public bool Released { get; set; }
            public long ReleasedTimestamp { get; set; }
        }

        /// <summary>Where a running native animation stood, so it can resume from there.</summary>
        private sealed class SteelSeriesNativeAnimationPhase
        {
            public string Effect { get; set; }
            /// <summary>
            /// A double, so a resumed animation keeps fractional milliseconds rather than drifting
            /// by rounding.
            /// </summary>
            public double ElapsedMs { get; set; }
        }

        private enum SteelSeriesLightingRouteKind
        {
            /// <summary>
            /// None comes first, so an unset RouteKind, including a new SteelSeriesLightingRoute,
            /// reads as None.
            /// </summary>
            None,
            NativeRealtime,
            FwBasic
        }

        private enum SteelSeriesLightingEffectCatalogKind
        {
            /// <summary>
            /// Default comes first, so a route that never sets EffectCatalogKind uses the Default
            /// catalog.
            /// </summary>
            Default,
            Ge68Engine,
            Raider18Native,
            Pid1167Native
        }

        private sealed class SteelSeriesLightingRoute
        {
            public SteelSeriesLightingRouteKind RouteKind { get; set; }
            public bool PrismV2Whitelisted { get; set; }
            public bool RealtimeFrame { get; set; }
            public bool HideSoftwareReactiveLayer { get; set; }
            public string LayoutKind { get; set; }
            /// <summary>
            /// Starts at -1 rather than the int default of zero, so a route that never sets a count
            /// can be told apart from one with no lightbar zones.
            /// </summary>
            public int LightbarZoneCount { get; set; } = -1;
            public SteelSeriesLightingEffectCatalogKind EffectCatalogKind { get; set; }
        }

        /// <summary>
        /// Sequential layout keeps cbSize before dwTime as the Win32 structure expects. The caller
        /// must set cbSize to the struct's size before the call, and dwTime then holds the tick
        /// count of the last input.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }
    }
}
