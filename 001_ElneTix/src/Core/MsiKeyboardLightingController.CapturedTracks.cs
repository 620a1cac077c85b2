/*
 * Declares static captured-frame fields for the partial keyboard lighting controller, in pairs of
 * a lazily produced byte array and a constant frame count. Every data field comes from
 * MissingCapturedTrack, so reading its Value gives null. Every declared count is the compile-time
 * constant 0. The effects share one naming pattern: a base track, then Raider18 Klc, Raider18 Alc
 * and Titan18 Alc variants.
 */
using System;

namespace ElneTix.Core
{
    /// <summary>
    /// The captured SteelSeries GG animation tracks are not in this tree. Each track is an empty
    /// placeholder: its data is null and its frame count 0, so every captured-track lookup returns
    /// false and the effect is drawn procedurally.
    /// </summary>
    public sealed partial class MsiKeyboardLightingController
    {
        /// <summary>
        /// Lazy defers the factory until Value is first read and then caches the result, so the
        /// null here is produced once per field and returned on every later read.
        /// </summary>
        private static readonly Lazy<byte[]> GgPrismCapturedFrameData = MissingCapturedTrack();
        /// <summary>
        /// As a const, 0 is substituted wherever the count is used, so no code can read a different
        /// value at run time.
        /// </summary>
        private const int GgPrismCapturedFrameCount = 0;
        /// <summary>
        /// The Raider18 fields keep separate Klc and Alc tracks, each with its own count, while the
        /// Titan18 fields here carry only an Alc track.
        /// </summary>
        private static readonly Lazy<byte[]> GgRaider18PrismCapturedKlcFrameData = MissingCapturedTrack();
        private const int GgRaider18PrismCapturedKlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18PrismCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgRaider18PrismCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgTitan18PrismCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgTitan18PrismCapturedAlcFrameCount = 0;
        /// <summary>
        /// The four-field layout starting here repeats for each later effect, with names following
        /// the same prefix and suffix pattern as the Prism group above.
        /// </summary>
        private static readonly Lazy<byte[]> GgColorFusionCapturedFrameData = MissingCapturedTrack();
        private const int GgColorFusionCapturedFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18ColorFusionCapturedKlcFrameData = MissingCapturedTrack();
        private const int GgRaider18ColorFusionCapturedKlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18ColorFusionCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgRaider18ColorFusionCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgTitan18ColorFusionCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgTitan18ColorFusionCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgFreewayCapturedFrameData = MissingCapturedTrack();
        private const int GgFreewayCapturedFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18FreewayCapturedKlcFrameData = MissingCapturedTrack();
        private const int GgRaider18FreewayCapturedKlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18FreewayCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgRaider18FreewayCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgTitan18FreewayCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgTitan18FreewayCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgCometCapturedFrameData = MissingCapturedTrack();
        private static readonly Lazy<byte[]> GgRaider18CometCapturedKlcFrameData = MissingCapturedTrack();
        private const int GgRaider18CometCapturedKlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18CometCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgRaider18CometCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgTitan18CometCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgTitan18CometCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgRainbowSplitCapturedFrameData = MissingCapturedTrack();
        private const int GgRainbowSplitCapturedFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18RainbowSplitCapturedKlcFrameData = MissingCapturedTrack();
        private const int GgRaider18RainbowSplitCapturedKlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18RainbowSplitCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgRaider18RainbowSplitCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgTitan18RainbowSplitCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgTitan18RainbowSplitCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgWarpDriveCapturedFrameData = MissingCapturedTrack();
        private const int GgWarpDriveCapturedFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18WarpDriveCapturedKlcFrameData = MissingCapturedTrack();
        private const int GgRaider18WarpDriveCapturedKlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18WarpDriveCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgRaider18WarpDriveCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgTitan18WarpDriveCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgTitan18WarpDriveCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgChasingGhostsCapturedFrameData = MissingCapturedTrack();
        private const int GgChasingGhostsCapturedFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18ChasingGhostsCapturedKlcFrameData = MissingCapturedTrack();
        private const int GgRaider18ChasingGhostsCapturedKlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18ChasingGhostsCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgRaider18ChasingGhostsCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgTitan18ChasingGhostsCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgTitan18ChasingGhostsCapturedAlcFrameCount = 0;
        /// <summary>
        /// As with the groups above, each field below gets its own Lazy instance, so reading one
        /// never runs another's factory.
        /// </summary>
        private static readonly Lazy<byte[]> GgSolarCapturedFrameData = MissingCapturedTrack();
        private const int GgSolarCapturedFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18SolarCapturedKlcFrameData = MissingCapturedTrack();
        private const int GgRaider18SolarCapturedKlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18SolarCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgRaider18SolarCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgTitan18SolarCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgTitan18SolarCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgDrainCapturedFrameData = MissingCapturedTrack();
        private const int GgDrainCapturedFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18DrainCapturedKlcFrameData = MissingCapturedTrack();
        private const int GgRaider18DrainCapturedKlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18DrainCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgRaider18DrainCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgTitan18DrainCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgTitan18DrainCapturedAlcFrameCount = 0;
        /// <summary>
        /// The Haze group is the last in the file; as with every group, its data fields all come
        /// from MissingCapturedTrack and its counts are 0.
        /// </summary>
        private static readonly Lazy<byte[]> GgHazeCapturedFrameData = MissingCapturedTrack();
        private const int GgHazeCapturedFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18HazeCapturedKlcFrameData = MissingCapturedTrack();
        private const int GgRaider18HazeCapturedKlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgRaider18HazeCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgRaider18HazeCapturedAlcFrameCount = 0;
        private static readonly Lazy<byte[]> GgTitan18HazeCapturedAlcFrameData = MissingCapturedTrack();
        private const int GgTitan18HazeCapturedAlcFrameCount = 0;

        /// <summary>
        /// Each call builds a new Lazy whose factory returns null. The parameterless Lazy
        /// constructor uses thread-safe initialization, so concurrent first reads all see the same
        /// cached null, and IsValueCreated becomes true even though the value is null.
        /// </summary>
        private static Lazy<byte[]> MissingCapturedTrack()
        {
            return new Lazy<byte[]>(() => null);
        }
    }
}
