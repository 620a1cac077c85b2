/*
 * Matches the running machine to one of a fixed set of MSI laptop lighting preview profiles, and
 * reads the system manufacturer and model through WMI to supply that match. Resolve merges
 * manufacturer, model and device type into one normalized key and compares it against each
 * profile's aliases in array order. If nothing matches, it falls back to a profile chosen from the
 * device type. Every profile handed out is a fresh copy, so callers can change it without touching
 * the shared static table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace ElneTix.Core;

/// <summary>
/// Holds the read-only profile table and the lookup, normalization and copy helpers that Resolve
/// and AllProfiles build on.
/// </summary>
internal static class MsiLightingProfileCatalog
{
    /// <summary>
    /// The order here is the match priority, because Resolve returns the first profile whose alias
    /// occurs in the key. The specific chassis families come first and the broad generic entry
    /// comes last, since its aliases such as "MSI" or "KLC" would otherwise match almost any MSI
    /// machine. The positional arguments after the layout kind are zone count, logo, front
    /// lightbar, ambient lightbar and touchpad glow, in that order.
    /// </summary>
    private static readonly LightingPreviewProfile[] Profiles =
    {
        Profile(
            "msi-raider-ge78",
            "Raider / GE78",
            "Raider / GE",
            "msi-raider-ge78",
            "alc-99-key-front-lightbar",
            24,
            true,
            true,
            true,
            true,
            "SteelSeries-style GE78/Raider preview family with lid logo, full-size keyboard, deck glow, and front lightbar.",
            new[] { "GE78", "RAIDER18", "RAIDER 18", "RAIDER16", "RAIDER 16", "MSI GE78", "MSI RAIDER" },
            new[] { "msi_ge78_alc", "msi_ge78_alc_072", "msi_ge78_klc", "msi_ge78_stp_alc", "msi_ge78_stp_klc", "msi_steelseries_gaming_kb_ge78_alc", "msi_steelseries_gaming_kb_ge78_alc_496", "msi_steelseries_gaming_kb_ge78_klc", "msi_raider16_max", "msi_raider18_alc", "msi_raider18_klc" }),
        Profile(
            "msi-titan18",
            "Titan 18",
            "Titan / GT",
            "msi-titan18",
            "alc-18-inch-front-lightbar",
            24,
            true,
            true,
            true,
            true,
            "Large Titan 18/GT preview family with a wider chassis, lid logo, and segmented lower lightbar.",
            new[] { "TITAN18", "TITAN 18", "GT77", "GT83", "GT80", "GT76", "GT75", "GT73", "GT72" },
            new[] { "msi_titan18_alc", "msi_titan18_klc", "msi_titan18_dragon_edition_alc", "msi_titan18_dragon_edition_klc", "msi_gt77_alc", "msi_gt77_alc_072", "msi_gt77_klc", "msi_gt77_rpl_klc", "msi_gt80", "msi_gt83", "msi-gt83-klc", "msi-gt83-klc-coffee-lake", "msi-gt76-alc", "msi-gt76-klc", "msi-gt75-klc", "msi-gt75-klc-coffee-lake", "msi_gt73", "msi_gt72" }),
        Profile(
            "msi-stealth-vector-18",
            "Stealth / Vector 18",
            "Stealth / Vector",
            "msi-stealth-vector-18",
            "thin-18-inch-keyboard-lightbar",
            24,
            true,
            true,
            true,
            true,
            "Thin Stealth/Vector 18 and GP68/GP78 preview family with full-size keyboard and ambient strips.",
            new[] { "STEALTH18", "STEALTH 18", "STEALTH17", "STEALTH 17", "VECTOR18", "VECTOR 18", "GP68", "GP78" },
            new[] { "msi_stealth18_alc", "msi_stealth18_klc", "msi_stealth18_1833_alc", "msi_stealth18_1833_klc", "msi_stealth18_183k_klc", "msi_stealth18_amg_alc", "msi_stealth18_amg_klc", "msi_vector18_klc", "msi_gp68_gp78_stealth_16_17_klc" }),
        Profile(
            "msi-ge66-ge76",
            "GE66 / GE76",
            "GE / GP / GS 15-17",
            "msi-ge66-ge76",
            "klc-front-lightbar",
            24,
            true,
            true,
            false,
            true,
            "GE66/GE76/GP66/GP76/GS66/GS76 preview family with front lightbar and full-size keyboard.",
            new[] { "GE66", "GE76", "GP66", "GP76", "GS66", "GS76", "GS77" },
            new[] { "msi-ge66-alc", "msi-ge66-alc-chip-refresh", "msi-ge66-klc", "msi-ge66-klc-colie", "msi-ge66-klc-disco", "msi-ge76-alc", "msi-ge76-alc-chip-refresh", "msi-ge76-klc", "msi-ge76-klc-disco", "msi-gp66-klc-disco", "msi-gp76-klc", "msi-gp76-klc-disco", "msi-gs66-klc", "msi-gs66-klc-disco", "msi-gs76-klc", "msi-gs77-klc" }),
        Profile(
            "msi-classic-klc-17",
            "Classic 17 KLC",
            "GE / GS / GP Classic",
            "msi-classic-klc-17",
            "classic-17-keyboard",
            24,
            true,
            false,
            false,
            false,
            "Classic GE63/GE73/GS63/GS73/GT62 KLC preview family.",
            new[] { "GE63", "GE73", "GS63", "GS73", "GX63", "GT62", "GT63", "GP63", "GP73" },
            new[] { "msi-ge63-klc", "msi-ge73-klc", "msi-gs63-klc", "msi-gs73-klc", "msi-gt62-klc", "msi-gt63-klc-coffee-lake", "msi-gx63-klc", "msi_gp63", "msi_gp73", "msi_ge62", "msi_ge72", "msi_gs60", "msi_gs72" }),
        Profile(
            "msi-compact-14-16",
            "Compact 14-16",
            "Stealth / Creator / Z",
            "msi-compact-14-16",
            "compact-no-numpad",
            4,
            true,
            false,
            false,
            true,
            "Compact Stealth 14, Z16/Z17, P65/P75, and GS-style preview family.",
            new[] { "STEALTH14", "STEALTH 14", "Z16", "Z17", "P65", "P75", "GS40", "GS43", "GS65" },
            new[] { "msi-stealth14-klc", "msi-z16-klc", "msi-z16-z17-99-key-klc", "msi-p65-klc", "msi_p75_klc", "msi-gs40", "msi_gs43", "msi-gs65-klc" }),
        Profile(
            "msi-4zone-classic",
            "MSI 4-Zone",
            "4-Zone",
            "msi-4zone-classic",
            "classic-four-zone",
            4,
            false,
            false,
            false,
            false,
            "MSI Keyboard Lighting Manager four-zone keyboard preview family.",
            new[] { "4ZONE", "FOURZONE", "4 ZONE", "GF62", "GF72", "GP62", "GP72" },
            new[] { "msi_gf62", "msi_gf72", "msi_gp62", "msi_gp72", "MSI_NB_4Zone" }),
        Profile(
            "msi-generic-steelseries",
            "SteelSeries MSI Generic",
            "Generic",
            "msi-generic-steelseries",
            "generic-steelseries",
            24,
            true,
            true,
            false,
            true,
            "Generic SteelSeries MSI preview family used when the exact chassis cannot be matched.",
            new[] { "STEELSERIES", "KLC", "ALC", "MSI" },
            new[] { "msi-klc", "msi-klc071", "msi-klc496", "msi-klm_base", "msi-klm_apis", "msi-steelseries-gaming-kb", "msi-steelseries-gaming-kb-gp76", "msi-steelseries-per-key-rgb", "common_lighting" })
    };

    /// <summary>
    /// Returns a detached copy whose matchSource is "system-model" when an alias matched, or
    /// "device-type" when the fallback was used. It never returns null.
    /// </summary>
    public static LightingPreviewProfile Resolve(string manufacturer, string model, string deviceType)
    {
        // Blank or null parts are dropped before joining, and normalization then strips every
        // separator, so "MSI", "Raider GE78HX" gives "MSIRAIDERGE78HX". The device type is part of
        // this key too, so its text can match an alias as well.
        var normalized = NormalizeKey(string.Join(" ", new[] { manufacturer, model, deviceType }.Where(item => !string.IsNullOrWhiteSpace(item))));
        // Matching is a plain substring test, so an alias like "GE78" also matches "GE78HX".
        // Aliases such as "RAIDER 18" normalize to "RAIDER18" and behave exactly like their
        // unspaced twin.
        foreach (var profile in Profiles)
        {
            if (profile.aliases == null)
            {
                continue;
            }

            if (profile.aliases.Any(alias => normalized.Contains(NormalizeKey(alias))))
            {
                // Cloning before setting matchSource keeps the shared static profile unchanged for
                // later calls.
                var match = Clone(profile);
                match.matchSource = "system-model";
                return match;
            }
        }

        // Only the raw device type, lowercased but not normalized, picks the fallback, so
        // "four-zone" must appear with its hyphen. The steelseries branch and the final default
        // both pick the generic profile. First would throw if an id were missing from the table,
        // so these ids must stay in step with it.
        var lowered = (deviceType ?? string.Empty).ToLowerInvariant();
        var fallback = Clone(lowered.Contains("steelseries")
            ? Profiles.First(item => item.id == "msi-generic-steelseries")
            : lowered.Contains("four-zone")
                ? Profiles.First(item => item.id == "msi-4zone-classic")
                : Profiles.First(item => item.id == "msi-generic-steelseries"));
        fallback.matchSource = "device-type";
        return fallback;
    }

    /// <summary>
    /// Returns copies in table order. Their matchSource is null, because the factory never sets it.
    /// </summary>
    public static List<LightingPreviewProfile> AllProfiles()
    {
        return Profiles.Select(Clone).ToList();
    }

    public static string GetSystemManufacturer()
    {
        // Returns an empty string when WMI gives no usable value, and Resolve then simply leaves
        // that part out of the key.
        return QueryWmiString("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer");
    }

    public static string GetSystemModel()
    {
        return QueryWmiString("SELECT Model FROM Win32_ComputerSystem", "Model");
    }

    /// <summary>
    /// Returns the trimmed value of the first instance where the property is non-blank, skipping
    /// null or whitespace values. If there are no instances, or any exception is thrown while
    /// querying, it returns an empty string, so callers never see a WMI failure.
    /// </summary>
    private static string QueryWmiString(string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            foreach (ManagementObject obj in searcher.Get())
            {
                var value = obj[property] == null ? string.Empty : obj[property].ToString().Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Builds a table entry with matchSource left unset. The alias and specification arrays are
    /// copied into lists, so a null array here would throw while the static table is initialized.
    /// </summary>
    private static LightingPreviewProfile Profile(
        string id,
        string label,
        string family,
        string previewTemplate,
        string layoutKind,
        int zones,
        bool hasLogo,
        bool hasFrontLightbar,
        bool hasAmbientLightbar,
        bool hasTouchpadGlow,
        string description,
        string[] aliases,
        string[] sourceSpecifications)
    {
        return new LightingPreviewProfile
        {
            id = id,
            label = label,
            family = family,
            previewTemplate = previewTemplate,
            layoutKind = layoutKind,
            zones = zones,
            hasLogo = hasLogo,
            hasFrontLightbar = hasFrontLightbar,
            hasAmbientLightbar = hasAmbientLightbar,
            hasTouchpadGlow = hasTouchpadGlow,
            description = description,
            aliases = aliases.ToList(),
            sourceSpecifications = sourceSpecifications.ToList()
        };
    }

    /// <summary>
    /// Makes a copy with new lists, so a caller that adds to the aliases or sourceSpecifications of
    /// a returned profile cannot change the catalog. A null list becomes an empty one, so consumers
    /// can enumerate it without a null check.
    /// </summary>
    private static LightingPreviewProfile Clone(LightingPreviewProfile profile)
    {
        return new LightingPreviewProfile
        {
            id = profile.id,
            label = profile.label,
            family = profile.family,
            previewTemplate = profile.previewTemplate,
            layoutKind = profile.layoutKind,
            matchSource = profile.matchSource,
            zones = profile.zones,
            hasLogo = profile.hasLogo,
            hasFrontLightbar = profile.hasFrontLightbar,
            hasAmbientLightbar = profile.hasAmbientLightbar,
            hasTouchpadGlow = profile.hasTouchpadGlow,
            description = profile.description,
            aliases = profile.aliases == null ? new List<string>() : profile.aliases.ToList(),
            sourceSpecifications = profile.sourceSpecifications == null ? new List<string>() : profile.sourceSpecifications.ToList()
        };
    }

    /// <summary>
    /// Uppercases first and then removes every run of characters other than A–Z and 0–9, so "Raider
    /// 18" and "raider-18" both become "RAIDER18". Null gives an empty string, and any letters
    /// outside A–Z are removed entirely.
    /// </summary>
    private static string NormalizeKey(string value)
    {
        return Regex.Replace((value ?? string.Empty).ToUpperInvariant(), "[^A-Z0-9]+", string.Empty);
    }
}
