namespace PrideLin.Compatibility
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly, here EvaluateCore, creates
    /// results, and all properties are fixed after construction.
    /// </summary>
    public sealed class BentleyHostCompatibilityResult
    {
        internal BentleyHostCompatibilityResult(
            string productFamily,
            string? versionText,
            System.Version? parsedVersion,
            int? majorVersion,
            BentleyHostCompatibilityStatus status)
        {
            // Null text becomes empty strings, while a missing parsed or major version stays null.
            ProductFamily = productFamily ?? string.Empty;
            VersionText = versionText ?? string.Empty;
            ParsedVersion = parsedVersion;
            MajorVersion = majorVersion;
            Status = status;
        }

        public string ProductFamily { get; private init; }
        public string VersionText { get; private init; }
        public System.Version? ParsedVersion { get; private init; }
        public int? MajorVersion { get; private init; }
        public BentleyHostCompatibilityStatus Status { get; private init; }

        /// <summary>
        /// UnsupportedHostFamily and UnknownVersion set neither flag, so RequiresVersionAttention
        /// is false for them.
        /// </summary>
        public bool RequiresMinimumVersionBlock =>
            Status == BentleyHostCompatibilityStatus.UnsupportedOlderVersion;

        public bool RequiresNewerGenerationWarning =>
            Status == BentleyHostCompatibilityStatus.UnverifiedNewerGeneration;

        public bool RequiresVersionAttention =>
            RequiresMinimumVersionBlock || RequiresNewerGenerationWarning;
    }

    public static class BentleyHostCompatibility
    {
        /// <summary>
        /// MinimumBentleyVersionText must stay the text form of this value.
        /// </summary>
        public static readonly System.Version MinimumBentleyVersion = new System.Version(10, 17, 0, 0);
        public const string MinimumBentleyVersionText = "10.17.0.0";
        public const int MaximumBentleyGenerationMajorVersion = 26;
        /// <summary>
        /// The calendar-year spelling of the same ceiling, since NormalizeCalendarMajor maps 2026
        /// to 26.
        /// </summary>
        public const int MaximumBentleyGenerationYear = 2026;

        /// <summary>
        /// Matched case-insensitively after trimming and stripping ".exe".
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> KnownHostFamilies =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "MicroStation",
                "OpenBuildingsDesigner",
                "OpenRoadsDesigner",
                "OpenRailDesigner",
                "OpenBridgeModeler",
                "OpenSiteDesigner",
                "MapStandalone",
                "MapPowerView",
                "MapAdvanced",
                "MapUltimate"
            };

        /// <summary>
        /// For example " microstation.EXE " is known, and null or blank is not.
        /// </summary>
        public static bool IsKnownHostFamily(string? productFamily) =>
            !string.IsNullOrWhiteSpace(productFamily) &&
            KnownHostFamilies.Contains(NormalizeProductFamily(productFamily));

        /// <summary>
        /// Tries a full version first, then a leading integer; e.g. "24 Update 1" fails the full
        /// parse, yields major 24 and a null parsed version, and so cannot trigger the 10.17
        /// minimum check.
        /// </summary>
        public static BentleyHostCompatibilityResult Evaluate(
            string? productFamily,
            string? versionText)
        {
            if (TryParseBentleyVersion(versionText, out var version))
            {
                return EvaluateCore(productFamily, versionText, version, version!.Major);
            }

            if (!TryParseBentleyMajorVersion(versionText, out var majorVersion))
            {
                return EvaluateCore(productFamily, versionText, null, null);
            }

            return EvaluateCore(productFamily, versionText, null, majorVersion);
        }

        /// <summary>
        /// Full version text wins over the supplied major. Otherwise the major is folded, e.g. 2023
        /// becomes 23 and evaluates as CompatibleGeneration, while 0 or a negative major becomes
        /// null and gives UnknownVersion for a known family.
        /// </summary>
        public static BentleyHostCompatibilityResult Evaluate(
            string? productFamily,
            int majorVersion,
            string? versionText)
        {
            if (TryParseBentleyVersion(versionText, out var version))
            {
                return EvaluateCore(productFamily, versionText, version, version!.Major);
            }

            var normalized = NormalizeCalendarMajor(majorVersion);
            return EvaluateCore(productFamily, versionText, null, normalized <= 0 ? null : normalized);
        }

        private static BentleyHostCompatibilityResult EvaluateCore(
            string? productFamily,
            string? versionText,
            System.Version? parsedVersion,
            int? majorVersion)
        {
            var normalizedFamily = NormalizeProductFamily(productFamily);
            // The family is checked before the version, so an unknown family reports
            // UnsupportedHostFamily even when the version is unreadable.
            if (!IsKnownHostFamily(normalizedFamily))
            {
                return new BentleyHostCompatibilityResult(
                    normalizedFamily,
                    versionText,
                    parsedVersion,
                    majorVersion,
                    BentleyHostCompatibilityStatus.UnsupportedHostFamily);
            }

            if (majorVersion is null)
            {
                return new BentleyHostCompatibilityResult(
                    normalizedFamily,
                    versionText,
                    parsedVersion,
                    null,
                    BentleyHostCompatibilityStatus.UnknownVersion);
            }

            BentleyHostCompatibilityStatus status;
            if (parsedVersion is not null && parsedVersion < MinimumBentleyVersion)
            {
                status = BentleyHostCompatibilityStatus.UnsupportedOlderVersion;
            }
            else if (majorVersion.Value > MaximumBentleyGenerationMajorVersion)
            {
                status = BentleyHostCompatibilityStatus.UnverifiedNewerGeneration;
            }
            else if (majorVersion.Value < MinimumBentleyVersion.Major &&
                parsedVersion is null)
            {
                status = BentleyHostCompatibilityStatus.UnsupportedOlderVersion;
            }
            else
            {
                status = BentleyHostCompatibilityStatus.CompatibleGeneration;
            }

            return new BentleyHostCompatibilityResult(
                normalizedFamily,
                versionText,
                parsedVersion,
                majorVersion,
                status);
        }

        /// <summary>
        /// System.Version.TryParse needs two to four numeric parts, so a bare "24" fails here and
        /// is left to TryParseBentleyMajorVersion. Missing parts come back as -1 and are clamped to
        /// 0.
        /// </summary>
        public static bool TryParseBentleyVersion(
            string? versionText,
            out System.Version? version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(versionText))
            {
                return false;
            }

            if (!System.Version.TryParse(versionText.Trim(), out var parsed))
            {
                return false;
            }

            var normalizedMajor = NormalizeCalendarMajor(parsed.Major);
            // Rejects a major that folds to 0, e.g. "2000.1" or "0.5".
            if (normalizedMajor <= 0)
            {
                return false;
            }

            version = new System.Version(
                normalizedMajor,
                System.Math.Max(0, parsed.Minor),
                System.Math.Max(0, parsed.Build),
                System.Math.Max(0, parsed.Revision));
            return true;
        }

        /// <summary>
        /// Accepts anything whose first token is an integer. On false, the out value may still hold
        /// the folded number, e.g. 0 for "0 beta".
        /// </summary>
        public static bool TryParseBentleyMajorVersion(
            string? versionText,
            out int majorVersion)
        {
            majorVersion = 0;
            if (string.IsNullOrWhiteSpace(versionText))
            {
                return false;
            }

            if (TryParseBentleyVersion(versionText, out var version))
            {
                majorVersion = version!.Major;
                return true;
            }

            var text = versionText.Trim();
            // A leading '-' gives an empty first token, so negative numbers are rejected.
            var separator = text.IndexOfAny(new[] { '.', ',', ' ', '-' });
            var first = separator < 0 ? text : text[..separator];

            if (!int.TryParse(first, out var rawMajor))
            {
                return false;
            }

            majorVersion = NormalizeCalendarMajor(rawMajor);
            return majorVersion > 0;
        }

        /// <summary>
        /// Only trims and strips one trailing ".exe"; case is kept, and the set comparer handles
        /// case.
        /// </summary>
        private static string NormalizeProductFamily(string? productFamily)
        {
            if (string.IsNullOrWhiteSpace(productFamily))
            {
                return string.Empty;
            }

            var value = productFamily.Trim();
            if (value.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase))
            {
                value = value[..^4];
            }

            return value;
        }

        /// <summary>
        /// Only 2000–2099 are folded, e.g. 2024 becomes 24, while 1999 and 2100 pass through
        /// unchanged; 2000 folds to 0, which every caller treats as invalid.
        /// </summary>
        private static int NormalizeCalendarMajor(int majorVersion) =>
            majorVersion >= 2000 && majorVersion <= 2099
                ? majorVersion - 2000
                : majorVersion;
    }
}
