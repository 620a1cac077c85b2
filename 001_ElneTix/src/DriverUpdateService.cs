/*
 * Builds a BIOS and driver version report for the local machine by combining WMI data with
 * download lists read from the vendor's public support pages. BuildState reads the model and BIOS
 * through WMI and turns the model into a query. It then takes a scan result from a per-model JSON
 * cache under the Documents folder, or from ScanOnline, which tries candidate support URLs through
 * a reader prefix and parses download links out of the returned markdown. BuildComparedEntries
 * pairs online entries with installed PnP drivers by category and name keywords, compares
 * versions, and marks each row update, latest or manual. Download and install requests return a
 * failure message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElneTix
{
    internal static class DriverUpdateService
    {
        /// <summary>
        /// Status values written to both status and statusText of every entry. ApplyStatus and the
        /// entry builders pick among these three.
        /// </summary>
        private const string StatusLatest = "latest";
        private const string StatusUpdate = "update";
        private const string StatusManual = "manual";

        /// <summary>
        /// Builds the anonymous result object for the UI. forceOnlineScan skips the cache and
        /// always scans online. allowOnlineScan scans only when no usable cache exists. With both
        /// false, only the cache is read and no network call is made. The counts are taken from the
        /// combined rows: update rows have updateAvailable set, latest rows are onlineKnown without
        /// an update, and manual rows are those not onlineKnown.
        /// </summary>
        public static object BuildState(bool forceOnlineScan = false, bool allowOnlineScan = false)
        {
            var computer = FirstWmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            var bios = FirstWmi("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
            string manufacturer = FirstNonEmpty(WmiString(computer, "Manufacturer"), "未知厂商");
            string model = FirstNonEmpty(WmiString(computer, "Model"), "未知机型");
            // A model such as "Model 15 A1BC (MS-1234)" becomes "Model 15 A1BC". That query keys
            // the cache folder and builds every support URL.
            string modelQuery = NormalizeMsiSupportQuery(model);
            string supportUrl = BuildMsiSupportPageUrl(modelQuery);
            // A forced scan passes null here on purpose, so a stale cache can never stand in for a
            // requested refresh.
            var scan = forceOnlineScan ? null : LoadCachedState(modelQuery);
            if (scan == null && (forceOnlineScan || allowOnlineScan))
            {
                scan = ScanOnline(modelQuery);
                // Only a scan that found entries is cached. An empty result would otherwise be
                // loaded back as no cache anyway, because LoadCachedState rejects empty entry
                // lists.
                if (scan.Entries.Count > 0)
                {
                    SaveCachedState(modelQuery, scan);
                }
            }
            // Reached when there is no cache and going online was not allowed. The empty entry
            // list makes BuildComparedEntries fall back to a manual BIOS row plus any installed
            // drivers.
            if (scan == null)
            {
                scan = new DriverScanResult
                {
                    Source = "MSI 官网支持页",
                    Message = "已读取本机驱动版本。点击检查更新后再连接 MSI 官网确认。",
                    SupportUrl = supportUrl
                };
            }
            // The scan's URL wins when set. Otherwise the guessed laptop support page is used, and
            // the search URL is the last resort.
            supportUrl = FirstNonEmpty(scan.SupportUrl, supportUrl, BuildMsiSupportSearchUrl(modelQuery));
            // Installed drivers are queried when going online was allowed or online entries need
            // comparing.
            var combined = BuildComparedEntries(bios, scan.Entries, supportUrl, forceOnlineScan || allowOnlineScan);
            // Each row falls into exactly one of the three counts, because update rows are always
            // onlineKnown. So updateAvailableCount, latestCount and manualCount add up to
            // combined.Count.
            int updateAvailableCount = combined.Count(item => item.updateAvailable);
            int latestCount = combined.Count(item => item.onlineKnown && !item.updateAvailable);
            int manualCount = combined.Count(item => !item.onlineKnown);
            // tableCount/updateTableCount/latestTableCount repeat the other counts under a second
            // set of names. Both sets are filled from the same values.
            return new
            {
                manufacturer,
                model,
                modelQuery,
                biosVersion = FormatBiosInfo(bios),
                supportUrl,
                source = FirstNonEmpty(scan.Source, "MSI 官网支持页"),
                message = BuildResultMessage(combined.Count, updateAvailableCount, latestCount, manualCount),
                tableCount = combined.Count,
                updateTableCount = updateAvailableCount,
                latestTableCount = latestCount,
                updateCount = updateAvailableCount,
                latestCount,
                manualCount,
                entries = combined
                    .OrderBy(DriverPackageOrder)
                    .ThenByDescending(item => item.updateAvailable)
                    .ThenBy(item => item.name, StringComparer.OrdinalIgnoreCase)
                    .ToArray()
            };
        }

        /// <summary>
        /// Always returns success false with a message that points the user to the vendor site.
        /// Nothing is downloaded.
        /// </summary>
        public static object DownloadPackage(string packageId)
        {
            return new
            {
                success = false,
                message = "现在仅检查版本，请打开 MSI 官网自行下载更新。"
            };
        }

        /// <summary>
        /// Like DownloadPackage, always returns success false and installs nothing.
        /// </summary>
        public static object InstallPackage(string packageId)
        {
            return new
            {
                success = false,
                message = "现在仅检查版本，请从 MSI 官网自行安装驱动更新。"
            };
        }

        /// <summary>
        /// Opens the folder in the shell. It returns false for a blank path, a missing directory or
        /// any start failure.
        /// </summary>
        public static bool OpenPackageFolder(string folder)
        {
            return OpenFolder(folder);
        }

        /// <summary>
        /// Returns the cached scan for this model, or null when there is no manifest, it has no
        /// entries, or reading or parsing throws. A corrupt file therefore behaves like a missing
        /// cache, and the next allowed scan overwrites it.
        /// </summary>
        private static DriverScanResult LoadCachedState(string modelQuery)
        {
            try
            {
                string manifestPath = GetManifestPath(modelQuery);
                if (!File.Exists(manifestPath))
                {
                    return null;
                }
                var manifest = JsonSerializer.Deserialize<DriverScanManifest>(File.ReadAllText(manifestPath, Encoding.UTF8));
                if (manifest?.entries == null || manifest.entries.Count == 0)
                {
                    return null;
                }
                // Entries are cloned so that BuildComparedEntries can change them without touching
                // the deserialized manifest.
                return new DriverScanResult
                {
                    Source = FirstNonEmpty(manifest.source, "MSI 官网支持页"),
                    Message = FirstNonEmpty(manifest.message, "已读取上次 MSI 官网检查缓存。"),
                    SupportUrl = manifest.supportUrl,
                    Entries = manifest.entries.Select(CloneEntry).ToList()
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the scan to the model's manifest. Any I/O or serialization error is swallowed, so
        /// a failed save only means the next call scans again.
        /// </summary>
        private static void SaveCachedState(string modelQuery, DriverScanResult scan)
        {
            try
            {
                // This builds the same directory that GetPackageFolder returns. It must exist
                // before GetManifestPath's file can be written.
                Directory.CreateDirectory(Path.Combine(GetDriverPackageRoot(), BuildSafeSegment(modelQuery)));
                string manifestPath = GetManifestPath(modelQuery);
                var manifest = new DriverScanManifest
                {
                    savedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    model = modelQuery,
                    source = FirstNonEmpty(scan.Source, "MSI 官网支持页"),
                    supportUrl = scan.SupportUrl,
                    message = scan.Message,
                    entries = scan.Entries
                };
                File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest), Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries each candidate support URL in order and stops at the first page that yields at
        /// least one supported entry. Because BuildSupportCandidates is lazy, later URLs are never
        /// built or fetched once one succeeds. If every page is empty or fails, the result has no
        /// entries, the guessed laptop page as its link, and an explanatory message.
        /// </summary>
        private static DriverScanResult ScanOnline(string modelQuery)
        {
            var scan = new DriverScanResult
            {
                Source = "MSI 官网支持页",
                Message = "正在检查 MSI 官网支持页..."
            };
            foreach (string supportUrl in BuildSupportCandidates(modelQuery))
            {
                string markdown = FetchMarkdown(supportUrl);
                // A fetch failure returns an empty string, so an unreachable or missing page just
                // moves on to the next candidate.
                if (string.IsNullOrWhiteSpace(markdown))
                {
                    continue;
                }
                var parsed = ParseSupportMarkdown(markdown, supportUrl);
                if (parsed.Count > 0)
                {
                    scan.SupportUrl = supportUrl;
                    scan.Source = "MSI 官网支持页";
                    scan.Message = $"已读取 {parsed.Count} 个 MSI 官网项目。";
                    scan.Entries.AddRange(parsed);
                    return scan;
                }
            }
            scan.SupportUrl = BuildMsiSupportPageUrl(modelQuery);
            scan.Message = "MSI 官网未暴露静态驱动列表，请打开官网确认。";
            return scan;
        }

        /// <summary>
        /// Finds every line holding a markdown link labelled Download (or its Chinese label) that
        /// points to the vendor's download or download-cn host. It pairs each one with the first
        /// usable text line after it. Entries that fail URL parsing or the supported-entry filter
        /// are dropped, and duplicates by category and name keep the first one found.
        /// </summary>
        private static List<DriverUpdateEntry> ParseSupportMarkdown(string markdown, string supportUrl)
        {
            var entries = new List<DriverUpdateEntry>();
            // Carriage returns are removed first so that CRLF and LF input split into the same
            // lines.
            string[] lines = markdown.Replace("\r", string.Empty).Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                Match match = Regex.Match(lines[index], @"\[(?:Download|下载)\]\((https:\/\/download(?:-cn)?\.msi\.com\/[^)]+)\)", RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    continue;
                }
                string downloadUrl = match.Groups[1].Value.Trim();
                // The search starts on the line after the link, so metadata printed before the
                // link is never used.
                string metadata = FindNextMetadataLine(lines, index + 1);
                var entry = BuildOfficialEntry(downloadUrl, metadata, supportUrl);
                if (entry != null && IsSupportedOfficialEntry(entry))
                {
                    entries.Add(entry);
                }
            }
            return Deduplicate(entries);
        }

        /// <summary>
        /// Turns one download link into an entry whose status is manual until BuildComparedEntries
        /// compares it. The version starts as the file name without extension. A metadata line can
        /// replace it with the title text after a known category prefix. For example "Audio Driver
        /// 6.0.9321.1 &lt;date&gt; 530.12 MB" yields title "Audio Driver 6.0.9321.1" and version
        /// "6.0.9321.1". The title falls back to a readable file name, then the version, then the
        /// raw file name.
        /// </summary>
        private static DriverUpdateEntry BuildOfficialEntry(string downloadUrl, string metadata, string supportUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out uri))
            {
                return null;
            }
            // The last path segment is URL-decoded, so "%20" and "+" in the file name become
            // spaces.
            string fileName = DecodeUrlString(Path.GetFileName(uri.AbsolutePath));
            string category = InferCategory(downloadUrl, metadata);
            string title = string.Empty;
            string version = Path.GetFileNameWithoutExtension(fileName);
            string releaseDate = string.Empty;
            string size = string.Empty;
            if (!string.IsNullOrWhiteSpace(metadata))
            {
                ParseMetadata(metadata, ref title, ref version, ref releaseDate, ref size);
            }
            title = FirstNonEmpty(title, CleanTitleFromFileName(fileName), version, fileName);
            // The category is inferred a second time from the title alone. A specific match there,
            // such as Audio, replaces the URL-based guess. A plain Driver result keeps the earlier
            // category.
            category = RefineCategory(category, title);
            return new DriverUpdateEntry
            {
                id = downloadUrl,
                category = category,
                type = category,
                group = category,
                name = title,
                installedVersion = string.Empty,
                onlineVersion = FirstNonEmpty(version, title),
                releaseDate = releaseDate,
                size = size,
                status = StatusManual,
                statusText = StatusManual,
                canDownload = false,
                canInstall = false,
                downloaded = false,
                downloadPath = string.Empty,
                requiresReboot = IsBiosOrFirmware(category),
                description = FirstNonEmpty(metadata, title),
                link = BuildAnchorUrl(supportUrl, IsBiosOrFirmware(category) ? "bios" : "driver"),
                fileName = fileName,
                source = "MSI 官网支持页",
                onlineKnown = true,
                updateAvailable = false
            };
        }

        /// <summary>
        /// Merges online entries with the local BIOS and installed drivers into one list. Online
        /// BIOS/firmware rows are compared with the WMI BIOS version. If there are none, a single
        /// manual BIOS row is added instead. Each online driver takes its best installed match for
        /// comparison. An unmatched one is flagged as an update with an installed text meaning not
        /// detected. Installed drivers that no online entry claimed are appended as manual rows.
        /// The result is deduplicated, filtered and capped at 120 rows.
        /// </summary>
        private static List<DriverUpdateEntry> BuildComparedEntries(ManagementObject bios, List<DriverUpdateEntry> onlineEntries, string supportUrl, bool includeInstalledDrivers)
        {
            var combined = new List<DriverUpdateEntry>();
            string biosVersion = WmiString(bios, "SMBIOSBIOSVersion");
            string biosDate = FormatWmiDate(WmiString(bios, "ReleaseDate"));
            // Null entries are removed and the rest are cloned, so the status and link changes
            // below never reach the caller's list or the cache.
            var onlineList = (onlineEntries ?? new List<DriverUpdateEntry>())
                .Where(item => item != null)
                .Select(CloneEntry)
                .ToList();
            var onlineBios = onlineList.Where(item => IsBiosOrFirmware(item.category)).ToList();
            var onlineDrivers = onlineList.Where(item => !IsBiosOrFirmware(item.category)).ToList();
            if (onlineBios.Count > 0)
            {
                foreach (var item in onlineBios)
                {
                    item.installedVersion = FirstNonEmpty(biosVersion, "未知");
                    item.link = BuildAnchorUrl(supportUrl, "bios");
                    // Every online BIOS row gets the same installed version. On a page listing
                    // several BIOS files, each is compared against it separately.
                    ApplyStatus(item, CompareVersions(item.installedVersion, item.onlineVersion));
                    combined.Add(item);
                }
            }
            else
            {
                combined.Add(CreateManualEntry("BIOS", "BIOS", FirstNonEmpty(biosVersion, "未知"), biosDate, BuildAnchorUrl(supportUrl, "bios")));
            }
            // Installed drivers are queried when an online scan was allowed or online drivers need
            // comparing. Otherwise the list is empty and there is no online driver to match.
            var installed = includeInstalledDrivers || onlineDrivers.Count > 0 ? BuildInstalledDriverEntries(supportUrl) : new List<DriverUpdateEntry>();
            var matchedInstalledIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var online in onlineDrivers)
            {
                // Two online drivers may pick the same installed driver. The matched set only
                // decides which installed rows are left out later, so one installed driver can
                // back several online rows.
                var match = FindBestInstalledMatch(online, installed);
                if (match != null)
                {
                    matchedInstalledIds.Add(match.id);
                    online.installedVersion = FirstNonEmpty(match.installedVersion, "未知");
                    ApplyStatus(online, CompareVersions(online.installedVersion, online.onlineVersion));
                    combined.Add(online);
                    continue;
                }
                // Marking an update without a comparison means that a driver the page lists but
                // Windows does not show is always counted as needing an update.
                online.installedVersion = "未检测到";
                online.status = StatusUpdate;
                online.statusText = StatusUpdate;
                online.updateAvailable = true;
                online.link = BuildAnchorUrl(supportUrl, "driver");
                combined.Add(online);
            }
            foreach (var item in installed)
            {
                if (matchedInstalledIds.Contains(item.id))
                {
                    continue;
                }
                item.link = BuildAnchorUrl(supportUrl, "driver");
                combined.Add(item);
            }
            // Online rows that became manual after comparison pass the filter through
            // !onlineKnown. Installed rows pass the same way, because they are never onlineKnown.
            // Deduplication keeps the first row per key, and rows are added as BIOS, then online
            // drivers, then installed drivers, so online rows win ties.
            return Deduplicate(combined)
                .Where(item => IsSupportedOfficialEntry(item) || !item.onlineKnown)
                .Take(120)
                .ToList();
        }

        /// <summary>
        /// Reads all signed PnP drivers that have a device name and keeps only the relevant
        /// hardware classes. When several devices share a normalized name, it keeps the one whose
        /// version text sorts highest by ordinal ignore-case comparison. An empty WMI result gives
        /// an empty list.
        /// </summary>
        private static List<DriverUpdateEntry> BuildInstalledDriverEntries(string supportUrl)
        {
            return QueryWmi("SELECT DeviceName, DriverVersion, DriverDate, DriverProviderName, InfName, DeviceClass FROM Win32_PnPSignedDriver WHERE DeviceName IS NOT NULL")
                .Select(item => BuildInstalledEntry(item, supportUrl))
                .Where(item => item != null)
                .GroupBy(item => NormalizeModelKey(item.name))
                .Select(group => group.OrderByDescending(item => item.installedVersion, StringComparer.OrdinalIgnoreCase).First())
                .OrderBy(item => DriverPackageOrder(item))
                .ThenBy(item => item.name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Maps one Win32_PnPSignedDriver object to a manual row, or returns null when the device
        /// fails IsRelevantInstalledDriver. The category is worked out before the relevance check
        /// because the check reads it.
        /// </summary>
        private static DriverUpdateEntry BuildInstalledEntry(ManagementObject item, string supportUrl)
        {
            string name = FirstNonEmpty(WmiString(item, "DeviceName"), "未知设备");
            string provider = FirstNonEmpty(WmiString(item, "DriverProviderName"), string.Empty);
            string category = NormalizeDriverCategory(WmiString(item, "DeviceClass"), name, provider);
            if (!IsRelevantInstalledDriver(name, provider, category))
            {
                return null;
            }
            string version = FirstNonEmpty(WmiString(item, "DriverVersion"), "未知");
            return new DriverUpdateEntry
            {
                id = FirstNonEmpty(WmiString(item, "InfName"), name),
                category = category,
                type = category,
                group = category,
                name = name,
                installedVersion = version,
                onlineVersion = "打开官网确认",
                releaseDate = FormatWmiDate(WmiString(item, "DriverDate")),
                size = string.Empty,
                status = StatusManual,
                statusText = StatusManual,
                canDownload = false,
                canInstall = false,
                downloaded = false,
                downloadPath = string.Empty,
                requiresReboot = false,
                description = FirstNonEmpty(provider, WmiString(item, "InfName")),
                link = BuildAnchorUrl(supportUrl, "driver"),
                fileName = WmiString(item, "InfName"),
                source = "Windows PnP",
                onlineKnown = false,
                updateAvailable = false
            };
        }

        /// <summary>
        /// Considers installed drivers that share the online entry's category key or a keyword of
        /// five or more characters. It returns the one with the highest MatchScore.
        /// OrderByDescending is stable, so on a tie the earlier entry in installed order wins. It
        /// returns null when no candidate qualifies.
        /// </summary>
        private static DriverUpdateEntry FindBestInstalledMatch(DriverUpdateEntry online, IEnumerable<DriverUpdateEntry> installed)
        {
            string onlineCategory = NormalizeCategoryKey(online.category);
            string onlineName = NormalizeModelKey(online.name);
            return installed
                .Where(item => NormalizeCategoryKey(item.category) == onlineCategory || SharesKeyword(onlineName, NormalizeModelKey(item.name)))
                .OrderByDescending(item => MatchScore(onlineName, NormalizeModelKey(item.name), onlineCategory, NormalizeCategoryKey(item.category)))
                .FirstOrDefault();
        }

        /// <summary>
        /// Scores a pairing: 40 for the same category key plus 10 for each online name word of
        /// three or more characters found inside the installed name. For example, online "REALTEK
        /// AUDIO DRIVER" against installed "REALTEK HIGH DEFINITION AUDIO", both in Audio, scores
        /// 40 + 10 + 10 = 60. DRIVER is not found, so it adds nothing.
        /// </summary>
        private static int MatchScore(string onlineName, string installedName, string onlineCategory, string installedCategory)
        {
            int score = onlineCategory == installedCategory ? 40 : 0;
            foreach (string keyword in onlineName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A substring test, so a word also counts when it sits inside a longer installed
                // word.
                if (keyword.Length >= 3 && installedName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 10;
                }
            }
            return score;
        }

        /// <summary>
        /// True when any space-separated word of left with at least five characters occurs as a
        /// substring of right, ignoring case. The higher length limit than MatchScore's keeps short
        /// words like LAN or PRO from admitting a candidate on their own.
        /// </summary>
        private static bool SharesKeyword(string left, string right)
        {
            foreach (string keyword in left.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (keyword.Length >= 5 && right.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies a CompareVersions result. null makes the row manual and not onlineKnown, which
        /// also takes it out of the latest count. A negative result means installed is older, so
        /// the row becomes update. Zero or positive becomes latest, so a locally newer version also
        /// counts as latest.
        /// </summary>
        private static void ApplyStatus(DriverUpdateEntry item, int? comparison)
        {
            if (comparison == null)
            {
                item.status = StatusManual;
                item.statusText = StatusManual;
                item.updateAvailable = false;
                item.onlineKnown = false;
                return;
            }
            item.onlineKnown = true;
            item.updateAvailable = comparison.Value < 0;
            item.status = item.updateAvailable ? StatusUpdate : StatusLatest;
            item.statusText = item.status;
        }

        /// <summary>
        /// Builds a manual placeholder row, used for the BIOS when the page lists no BIOS file. The
        /// id is category and name joined by a colon, for example "BIOS:BIOS". requiresReboot
        /// follows the category.
        /// </summary>
        private static DriverUpdateEntry CreateManualEntry(string category, string name, string installedVersion, string releaseDate, string link)
        {
            return new DriverUpdateEntry
            {
                id = category + ":" + name,
                category = category,
                type = category,
                group = category,
                name = name,
                installedVersion = installedVersion,
                onlineVersion = "打开官网确认",
                releaseDate = releaseDate,
                size = string.Empty,
                status = StatusManual,
                statusText = StatusManual,
                canDownload = false,
                canInstall = false,
                downloaded = false,
                downloadPath = string.Empty,
                requiresReboot = IsBiosOrFirmware(category),
                description = "打开 MSI 官网确认最新版本。",
                link = link,
                fileName = string.Empty,
                source = "Windows / MSI 官网支持页",
                onlineKnown = false,
                updateAvailable = false
            };
        }

        /// <summary>
        /// Splits one cleaned metadata line around its first yyyy-MM-dd date. Text before the date
        /// is the title, and the first size after it becomes the size with spaces removed and units
        /// uppercased, so "530.12 mb" gives "530.12MB". With no date the whole line becomes the
        /// title, and version, date and size keep their values. A title that is only a category
        /// prefix leaves version as it was.
        /// </summary>
        private static void ParseMetadata(string metadata, ref string title, ref string version, ref string releaseDate, ref string size)
        {
            string text = CleanText(metadata);
            Match dateMatch = Regex.Match(text, @"(?<date>\d{4}-\d{2}-\d{2})");
            if (!dateMatch.Success)
            {
                title = text;
                return;
            }
            releaseDate = dateMatch.Groups["date"].Value;
            title = text.Substring(0, dateMatch.Index).Trim();
            Match sizeMatch = Regex.Match(text.Substring(dateMatch.Index + dateMatch.Length).Trim(), @"(?<size>\d+(?:\.\d+)?\s*(?:KB|MB|GB))", RegexOptions.IgnoreCase);
            if (sizeMatch.Success)
            {
                size = sizeMatch.Groups["size"].Value.Replace(" ", string.Empty).ToUpperInvariant();
            }
            string cleanTitle = title;
            // Longest names are tried first so "Wireless LAN Driver" is removed whole instead of
            // matching the shorter "Driver". Only one prefix is removed.
            foreach (string knownCategory in KnownCategoryNames().OrderByDescending(x => x.Length))
            {
                if (cleanTitle.StartsWith(knownCategory, StringComparison.OrdinalIgnoreCase))
                {
                    cleanTitle = cleanTitle.Substring(knownCategory.Length).Trim();
                    break;
                }
            }
            version = FirstNonEmpty(cleanTitle, version);
        }

        /// <summary>
        /// Guesses a category from the lowercased URL and metadata with ordered substring tests.
        /// The first hit wins, so a text mentioning both bios and driver is BIOS. Text that matches
        /// nothing also lands on Driver, the same value as the explicit driver test.
        /// </summary>
        private static string InferCategory(string downloadUrl, string metadata)
        {
            string text = (downloadUrl + " " + metadata).ToLowerInvariant();
            if (text.Contains("/bos_exe/") || text.Contains("bios")) return "BIOS";
            if (text.Contains("intel me fw") || text.Contains("firmware") || text.Contains("/fw")) return "Firmware";
            if (text.Contains("bluetooth")) return "Bluetooth";
            if (text.Contains("wireless") || text.Contains("wlan") || text.Contains("wi-fi")) return "Wireless LAN";
            if (text.Contains(" lan") || text.Contains("/lan") || text.Contains("ethernet")) return "LAN";
            if (text.Contains("audio") || text.Contains("realtek")) return "Audio";
            if (text.Contains("graphics") || text.Contains("vga") || text.Contains("nvidia") || text.Contains("amd")) return "Graphics";
            if (text.Contains("touchpad")) return "TouchPad";
            if (text.Contains("card reader")) return "Card Reader";
            if (text.Contains("camera") || text.Contains("webcam")) return "Camera";
            if (text.Contains("rapid storage") || text.Contains("rst")) return "Intel Rapid Storage Technology";
            if (text.Contains("management engine")) return "Intel Management Engine";
            if (text.Contains("dynamic tuning") || text.Contains("ipf")) return "Dynamic Tuning";
            if (text.Contains("chipset")) return "Chipset";
            if (text.Contains("/drv_exe/") || text.Contains("/driver/") || text.Contains("driver")) return "Driver";
            if (text.Contains("/uti_exe/") || text.Contains("utility") || text.Contains("tool")) return "Utility";
            return "Driver";
        }

        /// <summary>
        /// Re-runs inference on the name alone and prefers any specific category it finds over the
        /// given one. For example, category Driver with name "Bluetooth Driver" becomes Bluetooth.
        /// A given blank category with no specific match becomes Driver.
        /// </summary>
        private static string RefineCategory(string category, string name)
        {
            string inferred = InferCategory(string.Empty, name);
            return inferred == "Driver" ? FirstNonEmpty(category, "Driver") : inferred;
        }

        /// <summary>
        /// Keeps only BIOS/firmware and known driver categories, and rejects anything that mentions
        /// a utility or a mouse driver in its category, name, file name or id. A null item gives an
        /// empty category and so returns false.
        /// </summary>
        private static bool IsSupportedOfficialEntry(DriverUpdateEntry item)
        {
            string category = FirstNonEmpty(item?.category, string.Empty);
            string text = (category + " " + item?.name + " " + item?.fileName + " " + item?.id).ToLowerInvariant();
            if (text.Contains("utility") || text.Contains("/uti_exe/"))
            {
                return false;
            }
            if (text.Contains("mouse driver") || text.Contains("gaming mouse"))
            {
                return false;
            }
            // The exclusions are tested first, so a utility row whose category is Firmware is
            // still rejected.
            return IsBiosOrFirmware(category) || IsDriverCategory(category);
        }

        /// <summary>
        /// Substring tests ignoring case, plus a whole-word EC match. A null category yields false,
        /// because ContainsText rejects blank text and the regex sees an empty string.
        /// </summary>
        private static bool IsBiosOrFirmware(string category)
        {
            return ContainsText(category, "BIOS") || ContainsText(category, "Firmware") || ContainsText(category, "FW") || Regex.IsMatch(category ?? string.Empty, @"\bEC\b", RegexOptions.IgnoreCase) || ContainsText(category, "VBIOS");
        }

        /// <summary>
        /// The category is reduced to lowercase letters and digits before comparing, so "Wireless
        /// LAN" matches wirelesslan and "Card Reader" matches cardreader.
        /// </summary>
        private static bool IsDriverCategory(string category)
        {
            string key = NormalizeCategoryKey(category);
            return key == "driver" || key == "bluetooth" || key == "wirelesslan" || key == "lan" || key == "audio" || key == "graphics" || key == "touchpad" || key == "cardreader" || key == "camera" || key == "chipset" || key == "intelmanagementengine" || key == "intelrapidstoragetechnology" || key == "dynamictuning";
        }

        /// <summary>
        /// Filters installed drivers by the lowercased name, provider and category. Any excluded
        /// word rejects the driver even when it also holds an included hardware keyword, for
        /// example a virtual audio device. Otherwise at least one keyword from the list must
        /// appear.
        /// </summary>
        private static bool IsRelevantInstalledDriver(string name, string provider, string category)
        {
            string text = (name + " " + provider + " " + category).ToLowerInvariant();
            if (text.Contains("wan miniport") || text.Contains("print") || text.Contains("remote desktop") || text.Contains("virtual") || text.Contains("enumerator") || text.Contains("root\\") || text.Contains("volume") || text.Contains("generic") || text.Contains("composite"))
            {
                return false;
            }
            return new[] { "bluetooth", "wireless", "wi-fi", "wifi", "ethernet", "killer", "realtek", "audio", "nvidia", "geforce", "radeon", "graphics", "display", "touchpad", "synaptics", "elan", "card reader", "camera", "webcam", "chipset", "management engine", "mei", "rapid storage", "rst", "dynamic tuning", "innovation platform", "serial io", "thunderbolt" }
                .Any(keyword => text.Contains(keyword));
        }

        /// <summary>
        /// Maps a device to the same category names that InferCategory produces, so
        /// NormalizeCategoryKey can match installed and online rows. Tests run in order and the
        /// first hit wins. For example, a Realtek Bluetooth adapter is Bluetooth, not Audio.
        /// </summary>
        private static string NormalizeDriverCategory(string deviceClass, string name, string provider)
        {
            string composed = (deviceClass + " " + name + " " + provider).ToLowerInvariant();
            if (composed.Contains("bluetooth")) return "Bluetooth";
            if (composed.Contains("wireless") || composed.Contains("wi-fi") || composed.Contains("wifi") || composed.Contains("wlan")) return "Wireless LAN";
            if (composed.Contains("ethernet") || composed.Contains(" lan") || composed.Contains("killer")) return "LAN";
            if (composed.Contains("audio") || composed.Contains("sound") || composed.Contains("realtek")) return "Audio";
            if (composed.Contains("nvidia") || composed.Contains("radeon") || composed.Contains("display") || composed.Contains("graphics")) return "Graphics";
            if (composed.Contains("touchpad") || composed.Contains("synaptics") || composed.Contains("elan")) return "TouchPad";
            if (composed.Contains("card reader") || composed.Contains("sd host")) return "Card Reader";
            if (composed.Contains("camera") || composed.Contains("webcam") || composed.Contains("image")) return "Camera";
            if (composed.Contains("rapid storage") || composed.Contains("rst") || composed.Contains("raid")) return "Intel Rapid Storage Technology";
            if (composed.Contains("management engine") || composed.Contains("mei")) return "Intel Management Engine";
            if (composed.Contains("dynamic tuning") || composed.Contains("innovation platform") || composed.Contains("ipf")) return "Dynamic Tuning";
            if (composed.Contains("chipset") || composed.Contains("serial io") || composed.Contains("thunderbolt") || composed.Contains("system")) return "Chipset";
            return "Driver";
        }

        /// <summary>
        /// Returns negative when installed is older, zero when equal, positive when newer, or null
        /// when the versions cannot be compared. Both values are normalized first, and text that
        /// matches after that counts as equal. Otherwise the digit runs are compared position by
        /// position, with missing positions counting as zero, so 10 and 10.0 compare equal. A text
        /// with no digits, such as a placeholder installed version, gives an empty list and so
        /// null.
        /// </summary>
        private static int? CompareVersions(string installedVersion, string onlineVersion)
        {
            string installed = NormalizeVersion(installedVersion);
            string online = NormalizeVersion(onlineVersion);
            if (string.IsNullOrWhiteSpace(installed) || string.IsNullOrWhiteSpace(online))
            {
                return null;
            }
            if (string.Equals(installed, online, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            if (online.Contains("openmsisupportpage") || installed.Contains("unknown"))
            {
                return null;
            }
            // NormalizeVersion has already removed dots and spaces, so digit runs split only where
            // letters sit between them. For example, "E16R1IMS.10A" becomes "E16R1IMS10A" and
            // yields 16, 1, 10. Against "E16R1IMS.109", which yields 16, 1, 109, the third
            // position gives -1.
            var installedNumbers = ExtractNumericVersion(installed);
            var onlineNumbers = ExtractNumericVersion(online);
            if (installedNumbers.Count == 0 || onlineNumbers.Count == 0)
            {
                return null;
            }
            int max = Math.Max(installedNumbers.Count, onlineNumbers.Count);
            for (int index = 0; index < max; index++)
            {
                int left = index < installedNumbers.Count ? installedNumbers[index] : 0;
                int right = index < onlineNumbers.Count ? onlineNumbers[index] : 0;
                if (left < right) return -1;
                if (left > right) return 1;
            }
            return 0;
        }

        /// <summary>
        /// Returns every run of decimal digits as an int, in order. A run too long for Int32 parses
        /// as 0 instead of throwing.
        /// </summary>
        private static List<int> ExtractNumericVersion(string value)
        {
            return Regex.Matches(value, @"\d+")
                .Cast<Match>()
                .Select(match =>
                {
                    int number;
                    return int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
                })
                .ToList();
        }

        /// <summary>
        /// Keeps only letters and digits, uppercased with the invariant culture. Whitespace-only or
        /// null input returns an empty string. NormalizeCategoryKey reuses this for category keys.
        /// </summary>
        private static string NormalizeVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(char.ToUpperInvariant(ch));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Category prefixes that ParseMetadata strips from a title before using the rest as the
        /// version. ParseMetadata sorts them by length, so the order here does not matter.
        /// </summary>
        private static List<string> KnownCategoryNames()
        {
            return new List<string> { "Intel Rapid Storage Technology", "Intel Management Engine", "Wireless LAN Driver", "Bluetooth Driver", "TouchPad Driver", "Card Reader Driver", "Camera Driver", "Chipset Driver", "Dynamic Tuning", "Audio Driver", "LAN Driver", "Graphics", "VGA", "BIOS", "Driver" };
        }

        /// <summary>
        /// Looks at most eight lines from startIndex for the first line that is not blank, a
        /// bullet, a link, a description or hash line, or the table header. It returns an empty
        /// string if none is found. A new download link also counts as a line to skip, so two
        /// adjacent links can share the same metadata line.
        /// </summary>
        private static string FindNextMetadataLine(string[] lines, int startIndex)
        {
            for (int i = startIndex; i < lines.Length && i < startIndex + 8; i++)
            {
                string line = CleanText(lines[i]);
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("*", StringComparison.Ordinal) || line.StartsWith("[", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.IndexOf("Description:", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("SHA-256", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("Title Version Release Date File Size", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }
                return line;
            }
            return string.Empty;
        }

        /// <summary>
        /// Fetches the page text through the reader prefix. Any network, timeout or HTTP error
        /// returns an empty string, which ScanOnline treats as a page to skip.
        /// </summary>
        private static string FetchMarkdown(string url)
        {
            try
            {
                using (var client = new TimeoutWebClient())
                {
                    // The fetched text is expected to contain markdown links, which
                    // ParseSupportMarkdown matches.
                    return client.DownloadString(BuildReaderUrl(url));
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The reader takes the page's own absolute URL after its prefix; a URL that already
        /// carries the prefix is not wrapped again.
        /// </summary>
        internal static string BuildReaderUrl(string url)
        {
            return url.StartsWith("https://r.jina.ai/", StringComparison.OrdinalIgnoreCase)
                ? url
                : "https://r.jina.ai/" + url;
        }

        /// <summary>
        /// Yields support page URLs in the order they are tried. For each of two hosts and four
        /// product segments, the family slug comes first and then the exact slug. That gives
        /// sixteen page URLs, followed by the search URL. The sub_product parameter always carries
        /// the exact slug, escaped.
        /// </summary>
        private static IEnumerable<string> BuildSupportCandidates(string modelQuery)
        {
            string slug = BuildSupportSlug(modelQuery);
            string family = BuildSupportFamilySlug(slug);
            string[] hosts = { "https://www.msi.com", "https://us.msi.com" };
            string[] segments = { "Laptop", "Business-Productivity", "Handheld", "Desktop" };
            foreach (string host in hosts)
            {
                foreach (string segment in segments)
                {
                    yield return $"{host}/{segment}/{family}/support?sub_product={Uri.EscapeDataString(slug)}";
                    yield return $"{host}/{segment}/{slug}/support?sub_product={Uri.EscapeDataString(slug)}";
                }
            }
            yield return BuildMsiSupportSearchUrl(modelQuery);
        }

        /// <summary>
        /// The default single guess: the first host's Laptop segment with the family slug, for
        /// example ".../Laptop/Model-15-A1BX/support?sub_product=Model-15-A1BC".
        /// </summary>
        internal static string BuildMsiSupportPageUrl(string modelQuery)
        {
            string slug = BuildSupportSlug(modelQuery);
            string family = BuildSupportFamilySlug(slug);
            return $"https://www.msi.com/Laptop/{family}/support?sub_product={Uri.EscapeDataString(slug)}";
        }

        /// <summary>
        /// Replaces any existing fragment with the given anchor, so applying it twice never stacks
        /// fragments. For example, "...support#bios" with anchor driver gives "...support#driver".
        /// A blank URL falls back to the download landing page.
        /// </summary>
        private static string BuildAnchorUrl(string url, string anchor)
        {
            string value = FirstNonEmpty(url, "https://www.msi.com/support/download/");
            int hashIndex = value.IndexOf('#');
            if (hashIndex >= 0)
            {
                value = value.Substring(0, hashIndex);
            }
            return value + "#" + anchor;
        }

        /// <summary>
        /// Builds a URL slug from the query by keeping letters and digits and collapsing each run
        /// of other characters into one hyphen. Leading and trailing hyphens are trimmed. For
        /// example, "Model 15 A1BC" becomes "Model-15-A1BC". Case is kept.
        /// </summary>
        private static string BuildSupportSlug(string modelQuery)
        {
            string text = NormalizeMsiSupportQuery(modelQuery);
            if (string.IsNullOrWhiteSpace(text))
            {
                return "MSI";
            }
            var sb = new StringBuilder(text.Length);
            bool lastWasSeparator = false;
            foreach (char ch in text)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(ch);
                    lastWasSeparator = false;
                }
                else if (!lastWasSeparator)
                {
                    sb.Append('-');
                    lastWasSeparator = true;
                }
            }
            return sb.ToString().Trim('-');
        }

        /// <summary>
        /// Turns a slug into a family slug by replacing the last letter of its last hyphen part
        /// with X. For example, "Model-15-A1BC" gives "Model-15-A1BX". A slug whose last part ends
        /// in a digit is returned unchanged apart from empty parts being dropped.
        /// </summary>
        private static string BuildSupportFamilySlug(string slug)
        {
            if (string.IsNullOrWhiteSpace(slug))
            {
                return slug;
            }
            var parts = slug.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return slug;
            }
            string last = parts[parts.Length - 1];
            if (last.Length > 0 && Regex.IsMatch(last, "[A-Za-z]$"))
            {
                parts[parts.Length - 1] = last.Substring(0, last.Length - 1) + "X";
            }
            return string.Join("-", parts);
        }

        /// <summary>
        /// Groups entries by PackageKey and keeps a clone of the first entry in each group, in the
        /// order the groups first appear. Null entries are dropped before grouping.
        /// </summary>
        private static List<DriverUpdateEntry> Deduplicate(IEnumerable<DriverUpdateEntry> entries)
        {
            return entries
                .Where(item => item != null)
                .GroupBy(PackageKey)
                .Select(group => CloneEntry(group.First()))
                .ToList();
        }

        /// <summary>
        /// Copies every property into a new entry, so edits to the copy never change the source
        /// list or a cached manifest. Null stays null.
        /// </summary>
        private static DriverUpdateEntry CloneEntry(DriverUpdateEntry source)
        {
            if (source == null)
            {
                return null;
            }
            return new DriverUpdateEntry
            {
                id = source.id,
                category = source.category,
                type = source.type,
                group = source.group,
                name = source.name,
                installedVersion = source.installedVersion,
                onlineVersion = source.onlineVersion,
                releaseDate = source.releaseDate,
                size = source.size,
                status = source.status,
                statusText = source.statusText,
                canDownload = source.canDownload,
                canInstall = source.canInstall,
                downloaded = source.downloaded,
                downloadPath = source.downloadPath,
                requiresReboot = source.requiresReboot,
                description = source.description,
                link = source.link,
                fileName = source.fileName,
                source = source.source,
                onlineKnown = source.onlineKnown,
                updateAvailable = source.updateAvailable
            };
        }

        /// <summary>
        /// Deduplication key: normalized category (Driver if blank) plus the first non-blank of
        /// name, id and file name. For example, category "Audio" with name "Realtek Audio" gives
        /// "AUDIO REALTEK AUDIO".
        /// </summary>
        private static string PackageKey(DriverUpdateEntry item)
        {
            return NormalizeModelKey(FirstNonEmpty(item?.category, "Driver") + " " + FirstNonEmpty(item?.name, item?.id, item?.fileName));
        }

        /// <summary>
        /// The manifest lives inside the model's package folder, so each model query has its own
        /// cache file.
        /// </summary>
        private static string GetManifestPath(string modelQuery)
        {
            return Path.Combine(GetPackageFolder(modelQuery), "driver-check-manifest.json");
        }

        private static string GetPackageFolder(string modelQuery)
        {
            return Path.Combine(GetDriverPackageRoot(), BuildSafeSegment(modelQuery));
        }

        /// <summary>
        /// Root for all per-model folders, under the current user's Documents folder.
        /// </summary>
        internal static string GetDriverPackageRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ElneTix", "DriverPackages");
        }

        /// <summary>
        /// Turns a model query into one folder name. It uppercases the text, joins words with
        /// single underscores and trims underscores at the ends. For example, "Model 15 A1BC"
        /// becomes "MODEL_15_A1BC". Blank input gives "unknown-model".
        /// </summary>
        private static string BuildSafeSegment(string value)
        {
            string normalized = NormalizeModelKey(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return "unknown-model";
            }
            var sb = new StringBuilder(normalized.Length);
            foreach (char ch in normalized)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(ch);
                }
                else if (sb.Length == 0 || sb[sb.Length - 1] != '_')
                {
                    sb.Append('_');
                }
            }
            return sb.ToString().Trim('_');
        }

        /// <summary>
        /// Opens an existing directory with the shell. UseShellExecute is needed so a folder path,
        /// which is not an executable, opens in the file browser.
        /// </summary>
        private static bool OpenFolder(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return false;
            }
            try
            {
                if (!Directory.Exists(folder))
                {
                    return false;
                }
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sort rank by category: BIOS 0, other firmware 1, platform drivers 2, graphics 3, network
        /// 4, audio 5, everything else 9. Tests use substrings in this order, so "Wireless LAN"
        /// ranks 4 and "Intel Management Engine" ranks 2.
        /// </summary>
        private static int DriverPackageOrder(DriverUpdateEntry item)
        {
            string category = FirstNonEmpty(item?.category, item?.type, string.Empty);
            if (ContainsText(category, "BIOS")) return 0;
            if (IsBiosOrFirmware(category)) return 1;
            if (ContainsText(category, "Chipset") || ContainsText(category, "Management") || ContainsText(category, "Rapid") || ContainsText(category, "Dynamic")) return 2;
            if (ContainsText(category, "Graphics")) return 3;
            if (ContainsText(category, "LAN") || ContainsText(category, "Bluetooth")) return 4;
            if (ContainsText(category, "Audio")) return 5;
            return 9;
        }

        /// <summary>
        /// Picks one summary line. No rows comes first, then any update count, then any manual
        /// count, and only when neither applies does the latest count appear. So one update hides
        /// all manual rows in the message.
        /// </summary>
        private static string BuildResultMessage(int total, int updateCount, int latestCount, int manualCount)
        {
            if (total == 0)
            {
                return "没有找到可对比的驱动项目，请打开 MSI 官网确认。";
            }
            if (updateCount > 0)
            {
                return $"发现 {updateCount} 个项目可能需要更新，请打开 MSI 官网自行更新。";
            }
            if (manualCount > 0)
            {
                return $"已检查本机驱动，{manualCount} 个项目需要打开 MSI 官网确认。";
            }
            return $"已检查 {latestCount} 个项目，未发现 MSI 官网静态版本更新。";
        }

        /// <summary>
        /// Returns "version / date", with either part left out when blank, or a fallback text when
        /// both are missing. A null BIOS object gives the fallback.
        /// </summary>
        internal static string FormatBiosInfo(ManagementObject bios)
        {
            string version = WmiString(bios, "SMBIOSBIOSVersion");
            string date = FormatWmiDate(WmiString(bios, "ReleaseDate"));
            return FirstNonEmpty(JoinNonEmpty(" / ", version, date), "未知 BIOS");
        }

        /// <summary>
        /// Reads a WMI property as trimmed text. A null object, a null value, or a property missing
        /// from the query's select list (which throws) all give an empty string.
        /// </summary>
        internal static string WmiString(ManagementObject item, string property)
        {
            try
            {
                return item?[property]?.ToString()?.Trim() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Collects every result of a WMI query. An exception during the query or enumeration is
        /// swallowed, and objects already collected are still returned, so the list may be partial
        /// or empty.
        /// </summary>
        internal static List<ManagementObject> QueryWmi(string query)
        {
            var results = new List<ManagementObject>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        results.Add(item);
                    }
                }
            }
            catch
            {
            }
            return results;
        }

        /// <summary>
        /// Returns the first result of a WMI query, or null when there are none or the query fails.
        /// Returning from inside the loop disposes the searcher. The returned object is still used
        /// afterwards by WmiString.
        /// </summary>
        internal static ManagementObject FirstWmi(string query)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        return item;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Converts a WMI datetime, which starts with yyyyMMdd, to yyyy-MM-dd. For example,
        /// "20230115000000.000000+000" gives "2023-01-15". Values that do not parse are returned as
        /// they are.
        /// </summary>
        private static string FormatWmiDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            DateTime parsed;
            if (value.Length >= 8 && DateTime.TryParseExact(value.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            return value;
        }

        /// <summary>
        /// Cuts the model at its first opening parenthesis, unless the parenthesis is the first
        /// character, and trims the result. A blank model becomes the default laptop query.
        /// </summary>
        internal static string NormalizeMsiSupportQuery(string model)
        {
            string value = FirstNonEmpty(model, "MSI Laptop");
            int idx = value.IndexOf('(');
            if (idx > 0)
            {
                value = value.Substring(0, idx);
            }
            return value.Trim();
        }

        /// <summary>
        /// Builds the site search URL. The query key is product[query] with its brackets
        /// percent-encoded, and the model is escaped as a data string.
        /// </summary>
        internal static string BuildMsiSupportSearchUrl(string model)
        {
            string product = Uri.EscapeDataString(FirstNonEmpty(model, "MSI Laptop"));
            return "https://www.msi.com/support/download/?product%5Bquery%5D=" + product;
        }

        /// <summary>
        /// Makes a readable title from a file name. It decodes it, drops the extension, and turns
        /// underscores and hyphens into spaces. For example, "Audio_Driver-v1.zip" gives "Audio
        /// Driver v1".
        /// </summary>
        private static string CleanTitleFromFileName(string fileName)
        {
            return CleanText(Path.GetFileNameWithoutExtension(DecodeUrlString(fileName)).Replace('_', ' ').Replace('-', ' '));
        }

        /// <summary>
        /// Turns "+" into an escaped space before unescaping, so both "+" and "%20" decode to
        /// spaces. Blank input gives an empty string, and an exception returns the input unchanged.
        /// </summary>
        private static string DecodeUrlString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            try
            {
                return Uri.UnescapeDataString(value.Replace("+", "%20"));
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Trims and collapses every run of whitespace to one space. Null or blank input gives an
        /// empty string.
        /// </summary>
        private static string CleanText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            return Regex.Replace(value.Trim(), @"\s+", " ");
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed. It returns an empty
        /// string when all are blank or the array is null. Callers rely on this for fallback
        /// chains, such as scan URL, then guessed page, then search URL.
        /// </summary>
        internal static string FirstNonEmpty(params string[] values)
        {
            if (values == null)
            {
                return string.Empty;
            }
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Joins the trimmed non-blank values. For example, (" / ", "E1", "") gives "E1". A null
        /// array gives an empty string.
        /// </summary>
        internal static string JoinNonEmpty(string separator, params string[] values)
        {
            return string.Join(separator, (values ?? new string[0]).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()));
        }

        /// <summary>
        /// Ordinal, case-insensitive substring test that is false whenever either argument is
        /// blank.
        /// </summary>
        internal static bool ContainsText(string text, string value)
        {
            return !string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(value) && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Letters and digits only, lowercased, so "Wireless LAN" and "wireless-lan" both become
        /// "wirelesslan". Used for category equality in matching and in IsDriverCategory.
        /// </summary>
        private static string NormalizeCategoryKey(string category)
        {
            return NormalizeVersion(category).ToLowerInvariant();
        }

        /// <summary>
        /// Uppercases the text and replaces each run of non-letter, non-digit characters with one
        /// space, then trims. For example, "Realtek(R) Audio" becomes "REALTEK R AUDIO". Used as
        /// the name key for grouping installed drivers, for matching, and in PackageKey.
        /// </summary>
        private static string NormalizeModelKey(string model)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return string.Empty;
            }
            string upper = model.Trim().ToUpperInvariant();
            var sb = new StringBuilder(upper.Length);
            bool lastWasSeparator = false;
            foreach (char ch in upper)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(ch);
                    lastWasSeparator = false;
                }
                else if (!lastWasSeparator)
                {
                    sb.Append(' ');
                    lastWasSeparator = true;
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// One result row, shared by online, installed and placeholder entries. The camel-case
        /// property names are what System.Text.Json writes into the cache manifest and what the UI
        /// receives, so renaming one changes both the stored and the returned shape.
        /// </summary>
        private sealed class DriverUpdateEntry
        {
            public string id { get; set; }
            public string category { get; set; }
            public string type { get; set; }
            public string group { get; set; }
            public string name { get; set; }
            public string installedVersion { get; set; }
            public string onlineVersion { get; set; }
            public string releaseDate { get; set; }
            public string size { get; set; }
            public string status { get; set; }
            public string statusText { get; set; }
            public bool canDownload { get; set; }
            public bool canInstall { get; set; }
            public bool downloaded { get; set; }
            public string downloadPath { get; set; }
            public bool requiresReboot { get; set; }
            public string description { get; set; }
            public string link { get; set; }
            public string fileName { get; set; }
            public string source { get; set; }
            public bool onlineKnown { get; set; }
            public bool updateAvailable { get; set; }
        }

        /// <summary>
        /// Result of one cache load or online scan. Entries starts as an empty list, so callers can
        /// read Count and call AddRange without a null check.
        /// </summary>
        private sealed class DriverScanResult
        {
            public string Source { get; set; }
            public string Message { get; set; }
            public string SupportUrl { get; set; }
            public List<DriverUpdateEntry> Entries { get; set; } = new List<DriverUpdateEntry>();
        }

        /// <summary>
        /// Shape of the per-model cache file. After deserialization entries can be null, which
        /// LoadCachedState treats as no cache.
        /// </summary>
        private sealed class DriverScanManifest
        {
            public string savedAt { get; set; }
            public string model { get; set; }
            public string source { get; set; }
            public string supportUrl { get; set; }
            public string message { get; set; }
            public List<DriverUpdateEntry> entries { get; set; }
        }

        /// <summary>
        /// WebClient with the timeout applied to each request it creates, a browser-like user agent
        /// and Accept header, and no proxy.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            /// <summary>
            /// Milliseconds. The default of 30000 applies both to getting a response and to each
            /// read or write on the stream.
            /// </summary>
            public int Timeout { get; set; } = 30000;

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                request.Timeout = Timeout;
                var httpRequest = request as HttpWebRequest;
                if (httpRequest != null)
                {
                    httpRequest.ReadWriteTimeout = Timeout;
                    httpRequest.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) ElneTix";
                    httpRequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                    // A null proxy sends requests directly, without any system-configured proxy.
                    httpRequest.Proxy = null;
                }
                return request;
            }
        }
    }
}
