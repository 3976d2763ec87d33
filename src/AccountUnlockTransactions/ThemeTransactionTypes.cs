/*
 * Pinned SHA-256 values for the setup checks, plus two field-only data holders for a theme run.
 * Keys in HelperPins and CodecPins are relative paths, compared case-insensitively.
 * ThemeServiceFactory joins them to the helper and codec folders before passing them on.
 */
using System;
using System.Collections.Generic;
namespace AccountUnlockTransactions {
    internal static class ThemeHashPins {
        /// <summary>
        /// Checked with ThemeArchiveGuard's hash comparison, together with the length 6119936 that
        /// the factory supplies.
        /// </summary>
        internal const string ExactStockArchiveSha256 = "a6371a8b2f065eca33fd306a16cbe2baca9d4ce75806c71e42f74e1ab9295032";
        /// <summary>
        /// Compared in VerifyExactGame with the lowercase hex SHA-256 of the executable. Any other
        /// build makes setup fail, which leaves the service unavailable.
        /// </summary>
        internal const string ExactGameSha256 = "13d5060d4efb9d2a6a6b1b349bc4257231056cc2a055df4bb15d816262cc3499";
        /// <summary>
        /// Keys containing backslashes address files in subfolders of the helper folder.
        /// </summary>
        internal static readonly IDictionary<string, string> HelperPins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "calrafen.BaseThemeSaveHelper.dll", "68642cdae51bf0d326dc5855b9d1d84c6b7de8898d871c9ac5307c39cf6a5da0" },
            { "calrafen.BaseThemeSaveHelper.runtimeconfig.json", "ed2598932801a65dafc6157c366f098e4951a2e9789d4384ac7e61c5e52b69af" },
            { @"data\definitions.json", "c36dd7a252282c96a3c352c13f8e8fa62e4007359efb798bc3ebd882b3887cdf" },
            { @"data\policy.json", "f9e7855a51dfbe670ec06527f1c50ec27470c35a4171671dc87e2c24891de577" }
        };
        /// <summary>
        /// Relative to the folder LocateCodecRoot returns. The dotnet executable is not listed
        /// here; the factory adds it with its current hash.
        /// </summary>
        internal static readonly IDictionary<string, string> CodecPins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "Newtonsoft.Json.dll", "a28c251dfe36d881e9e2462e171441b8b0ec156fe3f452602c9149b1b9efe05b" }, { "libNOM.io.dll", "fd141e8ef968ce1102b8c95bf9947398196c573840d2350ba1899c74712afd29" }, { "libNOM.map.dll", "30627dbe971a3c7680c288c8e5ce073e5e1c1f3c50f1b3c5c8d7d3e609f6e758" },
            { "CommunityToolkit.Diagnostics.dll", "614bca8503390d42347fb3b87dc4f7140956e0ccec10eb03d72da5c0e3b90354" }, { "CommunityToolkit.HighPerformance.dll", "196607c6d4d704b5ee95c80f8e3cd799595b7d8a08108701894c211b138d2839" }, { "Microsoft.Extensions.Logging.Abstractions.dll", "d575c9d1543ca726ce14dbdffd103e93ea527cd46bb28316da1f4122dbc55d56" }, { "Microsoft.Extensions.Primitives.dll", "07ceca42e6c7739a280c0df47c71333a5966a3281c75c0987b6e14b7e6b27cf3" }, { "Microsoft.Extensions.Caching.Abstractions.dll", "c9193c06366fbf8bce3583832c768efbdabd6dd487895476815e2edcfe75ddd0" }, { "Microsoft.Extensions.Caching.Memory.dll", "5a1617df2bf42c1dd2d51f32e31843b468347f745d9723300ee72230be63e0ae" }, { "Microsoft.Extensions.Options.dll", "4e0b13152ac4e724b35e2dee57148bbeb19bbfdae5107aaee715812eb5f92f33" }, { "Microsoft.Extensions.DependencyInjection.Abstractions.dll", "175dd59c6ef443c8350f5365db3ac262a2f72016d38e1abb304538dacbbe0918" }, { "LazyCache.dll", "3c399ddb67c3b141b5d29e763db084a57bcf457fc594986efbcf8f8e994c0ff3" }, { "SpookilySharp.dll", "16af6e03ae2279742ae1bc93ca5c98146da60be49066341e1d000fb405c81b5c" }, { "K4os.Compression.LZ4.dll", "03e4aa79013cf55498961efec2655662307897df59597119e08ef098e0d8fbe1" }, { @"download\mapping.json", "f16808680baedd5a24e027d982271fa6bf8ba92aac17774b885b83bf03f83db9" }
        };
    }

/// <summary>
/// Field-only holder with no checks of its own. The Original and Desired snapshots each come as a
/// data and metadata pair.
/// </summary>
internal sealed class ThemeTransaction {
        internal string RequestId;
        internal string PreviewToken;
        internal string LiveDirectory;
        internal string Name;
        internal string BackupDirectory;
        internal string StagedDirectory;
        internal PrefabPlacement.FileSnapshot OriginalData;
        internal PrefabPlacement.FileSnapshot OriginalMetadata;
        internal PrefabPlacement.FileSnapshot DesiredData;
        internal PrefabPlacement.FileSnapshot DesiredMetadata;
        public ThemeTransaction(){}}
    /// <summary>
    /// Field-only result holder. Its fields stay null, false or the enum default until a caller
    /// sets them.
    /// </summary>
    internal sealed class ThemeRunResult { internal NmsLiveTrainer.BaseThemeOutcome Outcome; internal string Backup; internal string Message; internal bool PairVerified; public ThemeRunResult(){}}
}
